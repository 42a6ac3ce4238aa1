using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>The title a session row shows: its label, else its display name, else its derived title, else its key.</summary>
internal static class SessionTitleFormatter
{
    public static string Format(SessionInfo session) =>
        NonBlank(session.Label) ?? NonBlank(session.DisplayName) ?? NonBlank(session.DerivedTitle) ?? session.Key;

    /// <summary>Titles in the order of the sessions; a title several sessions share gets each one's key appended.</summary>
    public static IReadOnlyList<string> FormatUnique(IReadOnlyList<SessionInfo> sessions)
    {
        var titles = sessions.Select(Format).ToArray();
        var shared = titles.GroupBy(title => title, StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        return [.. titles.Select((title, index) => shared.Contains(title) && title != sessions[index].Key
            ? $"{title} ({sessions[index].Key})" : title)];
    }

    private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
