/*
 * Turns sessions into hub search entries and ranks entries against a typed query. Sessions builds
 * one chat entry per visible session, and Find scores each entry with Rank, keeps one match per
 * Id, orders groups by their best match and caps each group. Normalize puts titles, keywords and
 * the query into the same Unicode form before they are compared.
 */
namespace EvdeVio.Presentation;

using SelvaVia.Shared;
using EvdeVio.Services;

internal sealed record HubSearchItem(
    string Id,
    HubSearchGroup Group,
    string Title,
    string Subtitle,
    string Icon,
    HubSearchTarget Target,
    string Keywords = "",
    string? DashboardPath = null,
    bool ServerMatch = false,
    double Score = 0,
    DateTime? UpdatedAt = null)
{
    public bool OpensDashboard => Target.Kind == HubSearchTargetKind.Dashboard;
}

internal sealed record HubSearchMatch(HubSearchItem Item, int Rank);

internal static class HubSearch
{
    internal const int GroupLimit = 5;

    internal static IReadOnlyList<HubSearchMatch> Find(
        IEnumerable<HubSearchItem> items,
        string? text,
        int perGroupLimit = GroupLimit)
    {
        var query = Normalize(text).Trim();
        // When the query is blank, every rank is 0 but all items are kept, so the order falls to
        // Score, UpdatedAt, Title and Id. For a duplicate Id, the higher rank wins; on a tie, the
        // non-Messages copy wins because false sorts before true. Groups are then ordered by their
        // highest rank, with ties broken by enum order.
        return items
            .Select(item => new HubSearchMatch(item, Rank(item, query)))
            .Where(match => query.Length == 0 || match.Rank > 0)
            .GroupBy(match => match.Item.Id, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(match => match.Rank)
                .ThenBy(match => match.Item.Group == HubSearchGroup.Messages)
                .First())
            .GroupBy(match => match.Item.Group)
            .OrderByDescending(group => group.Max(match => match.Rank))
            .ThenBy(group => group.Key)
            .SelectMany(group => group
                .OrderByDescending(match => match.Rank)
                .ThenByDescending(match => match.Item.Score)
                .ThenByDescending(match => match.Item.UpdatedAt)
                .ThenBy(match => match.Item.Title, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(match => match.Item.Id, StringComparer.Ordinal)
                .Take(perGroupLimit))
            .ToArray();
    }

    /// <summary>
    /// Ranks are 3 for an exact title or keywords match, 2 for a title prefix, and 1 for a
    /// substring of the newline-joined fields. Rank is also 1 when ServerMatch is set or every term
    /// appears somewhere; for example, "foo bar" against title "bar baz" and subtitle "foo" gives
    /// 1. Otherwise the rank is 0.
    /// </summary>
    private static int Rank(HubSearchItem item, string query)
    {
        if (query.Length == 0) return 0;
        var title = Normalize(item.Title);
        if (title.Equals(query, StringComparison.OrdinalIgnoreCase) ||
            Normalize(item.Keywords).Equals(query, StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }
        if (title.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 2;
        var fields = $"{title}\n{Normalize(item.Subtitle)}\n{Normalize(item.Keywords)}";
        if (fields.Contains(query, StringComparison.OrdinalIgnoreCase)) return 1;
        // A null separator array splits on whitespace, so each word is tested on its own.
        return item.ServerMatch || query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .All(term => fields.Contains(term, StringComparison.OrdinalIgnoreCase))
            ? 1
            : 0;
    }

    internal static IEnumerable<HubSearchItem> Sessions(
        IEnumerable<SessionInfo> source,
        bool serverMatch = false)
    {
        // The filter is materialized so positions stay fixed, because titles is read by the same
        // index below.
        var sessions = source
            .Where(session => !session.Archived && !SessionDisplayResolver.IsBackground(session))
            .ToArray();
        var titles = SessionTitleFormatter.FormatUnique(sessions);
        return sessions
            .Select((session, index) => new HubSearchItem(
            $"session:{session.Key}",
            HubSearchGroup.Chats,
            titles[index],
            SessionDisplayResolver.Resolve(session).AgentId,
            "\uE8BD",
            new HubSearchTarget(HubSearchTargetKind.Session, session.Key, null),
            $"{session.Label} {session.Subject} {session.AgentId} {session.Key}",
            HubSearchCatalog.SessionPath(session.Key),
            serverMatch,
            UpdatedAt: session.UpdatedAt))
            .ToArray();
    }

    /// <summary>
    /// A null input becomes empty, and FormC composition lets precomposed and combining forms
    /// compare equal.
    /// </summary>
    internal static string Normalize(string? text) => (text ?? "").Normalize(System.Text.NormalizationForm.FormC);
}
