using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EvdeVio.Chat;

/// <summary>
/// Cleans model and tool text before it is parsed as markdown: control characters and the
/// invisible direction overrides that can make text read other than it runs are dropped, and raw
/// HTML is shown as its plain text.
/// </summary>
internal static partial class ChatMarkdownSanitizer
{
    /// <summary>
    /// Tabs and line breaks stay; other control characters and bidi overrides go. With
    /// includeTranscriptWarning, text that lost characters ends with a note saying so.
    /// </summary>
    internal static string Sanitize(string text, bool includeTranscriptWarning)
    {
        var builder = new StringBuilder(text.Length);
        var removed = false;
        foreach (var c in text.Replace("\r\n", "\n"))
        {
            if (IsHidden(c))
            {
                removed = true;
                continue;
            }
            builder.Append(c);
        }

        if (removed && includeTranscriptWarning)
            builder.Append("\n\n_").Append(ChatMarkdownPresentation.Localized(
                "Chat_Markdown_HiddenCharactersRemoved", "Hidden characters were removed from this message.")).Append('_');
        return builder.ToString();
    }

    /// <summary>"&lt;p&gt;a &amp;amp; &lt;b&gt;b&lt;/b&gt;&lt;/p&gt;" gives "a &amp; b": tags dropped, entities decoded, runs of whitespace made one space.</summary>
    internal static string FlattenRawHtmlBlockToInertText(string raw)
    {
        var text = WebUtility.HtmlDecode(Tag().Replace(raw, " "));
        return Sanitize(Whitespace().Replace(text, " ").Trim(), false);
    }

    private static bool IsHidden(char c) =>
        (char.IsControl(c) && c is not '\n' and not '\t') ||
        c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069' or '\u200E' or '\u200F' or '\u061C';

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
