/*
 * Turns dashboard session rows into gallery content: FreshToday picks a short "updated today"
 * strip, Apply filters by a free-text query and sorts, and ResolveAuthor supplies the author whose
 * label Apply searches. All members are static and read only their arguments and the current
 * culture.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace SelvaVia.Shared.Dashboards;

public sealed record DashboardAuthor(string Id, string Label)
{
    public string Initial
    {
        get
        {
            // Takes the first text element rather than the first char, so a surrogate pair or a
            // letter with combining marks stays whole; a blank label gives "?".
            var trimmed = Label.Trim();
            return trimmed.Length == 0
                ? "?"
                : StringInfo.GetNextTextElement(trimmed).ToUpper(CultureInfo.CurrentCulture);
        }
    }
}

public static class DashboardGalleryPolicy
{
    public static ImmutableArray<DashboardSessionRow> FreshToday(
        ImmutableArray<DashboardSessionRow> rows,
        DateTimeOffset now)
    {
        // Under five rows the strip is suppressed entirely, and it is also dropped below when
        // fewer than two rows qualify.
        if (rows.Length < 5)
        {
            return [];
        }

        var today = now.LocalDateTime.Date;
        // Bounds run from local midnight to the next local midnight as Unix milliseconds; rows
        // without UpdatedAtMs never count.
        var start = new DateTimeOffset(today).ToUnixTimeMilliseconds();
        var end = new DateTimeOffset(today.AddDays(1)).ToUnixTimeMilliseconds();
        var fresh = rows
            .Where(row => row.UpdatedAtMs is { } value && value >= start && value < end)
            .OrderByDescending(row => row.UpdatedAtMs)
            .Take(3)
            .ToImmutableArray();
        return fresh.Length < 2 ? [] : fresh;
    }

    public static DashboardAuthor ResolveAuthor(DashboardSessionRow row, string fallbackAgentId)
    {
        // Created actor wins over owner, and the label falls back to the resolved id, so both come
        // out empty only when every source is blank.
        var actor = row.CreatedActor ?? row.OwnerActor;
        var id = FirstNonBlank(actor?.Id, row.AgentId, fallbackAgentId) ?? "";
        var label = FirstNonBlank(actor?.Label, id) ?? "";
        return new DashboardAuthor(id, label);
    }

    public static ImmutableArray<DashboardSessionRow> Apply(
        IEnumerable<DashboardSessionRow> rows,
        DashboardGalleryFilters filters,
        string fallbackAgentId,
        Func<DashboardSessionRow, string> title)
    {
        ArgumentNullException.ThrowIfNull(title);
        var query = filters.Query.Trim();
        var filtered = rows.Where(row =>
        {
            var author = ResolveAuthor(row, fallbackAgentId);
            return query.Length == 0
                || Contains(title(row), query)
                || Contains(author.Label, query)
                || Contains(row.LastMessagePreview, query)
                || Contains(row.Key, query);
        });

        return filters.Sort == DashboardGallerySort.Title
            ? filtered.OrderBy(title, StringComparer.CurrentCulture).ToImmutableArray()
            : filtered.OrderByDescending(row => row.UpdatedAtMs.GetValueOrDefault()).ToImmutableArray();
    }

    private static bool Contains(string? value, string query) =>
        value is not null && CultureInfo.CurrentCulture.CompareInfo.IndexOf(
            value,
            query,
            CompareOptions.IgnoreCase) >= 0;

    private static string? FirstNonBlank(params string?[] values) =>
        values.Select(value => value?.Trim()).FirstOrDefault(value => !string.IsNullOrEmpty(value));
}
