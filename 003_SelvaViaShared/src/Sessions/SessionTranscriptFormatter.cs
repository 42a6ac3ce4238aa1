using System.Globalization;
using System.Text;

namespace SelvaVia.Shared.Sessions;

internal static class SessionTranscriptFormatter
{
    /// <summary>
    /// The session key with every character a file name cannot hold, and ':', replaced by '-',
    /// plus ".txt"; "agent:main:main" gives "agent-main-main.txt".
    /// </summary>
    public static string SuggestFileName(string sessionKey)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string(sessionKey.Trim().Select(c => c == ':' || invalid.Contains(c) ? '-' : c).ToArray());
        return (name.Length == 0 ? "session" : name) + ".txt";
    }

    /// <summary>
    /// One block per message: the role, with the UTC time when known, then the text.
    /// </summary>
    public static string Format(ChatHistoryInfo history)
    {
        var text = new StringBuilder();
        foreach (var message in history.Messages)
        {
            if (text.Length > 0) text.Append('\n');
            text.Append(message.Role);
            if (message.TimestampMs is { } ms)
                text.Append(" (")
                    .Append(DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                    .Append(" UTC)");
            text.Append(":\n").Append(message.Text.TrimEnd()).Append('\n');
        }
        return text.ToString();
    }
}
