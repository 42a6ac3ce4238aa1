using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>The title a session shows wherever it is listed.</summary>
internal static class SessionTitleFormatter
{
    /// <summary>The first non-blank of label, display name, derived title and subject, else the key.</summary>
    public static string Format(SessionInfo session)
        => new[] { session.Label, session.DisplayName, session.DerivedTitle, session.Subject }
            .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text))?.Trim() ?? session.Key;

    /// <summary>
    /// Titles in the order of <paramref name="sessions"/>; a title several sessions share gets the
    /// last part of each key appended, so the rows can be told apart.
    /// </summary>
    public static IReadOnlyList<string> FormatUnique(IReadOnlyList<SessionInfo> sessions)
    {
        var titles = sessions.Select(Format).ToArray();
        var counts = titles.CountBy(title => title, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.CurrentCultureIgnoreCase);
        for (var index = 0; index < titles.Length; index++)
            if (counts[titles[index]] > 1 && titles[index] != sessions[index].Key)
                titles[index] = $"{titles[index]} · {sessions[index].Key.Split(':')[^1]}";
        return titles;
    }
}
