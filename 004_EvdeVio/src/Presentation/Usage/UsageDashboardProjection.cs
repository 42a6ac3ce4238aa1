/*
 * Turns a SessionsUsageReport into the view models a usage dashboard draws: a summary, a daily
 * chart, activity rates, ranked contributors and a page of session rows. Project calls DailyChart,
 * Activity, Contributors and Sessions on the same report, and each of them can also be called
 * alone. A figure counts as exact only when its totals report the field, are not a lower bound,
 * and the report has no Partial marker and no incomplete cache. Otherwise the gap reaches the view
 * as a flag or a null instead of a zero.
 */
using SelvaVia.Shared.Usage;

namespace EvdeVio.Presentation.Usage;

internal static class UsageDashboardProjection
{
    /// <summary>
    /// Cap on chart points: when the filtered range holds more dated entries than this, only the
    /// latest 366 are kept.
    /// </summary>
    public const int MaxChartDays = 366;

    public static UsageDashboard Project(
        SessionsUsageReport report, UsageFilters filters, UsageMetric metric, string? selectedKey = null)
    {
        var totals = report.Totals;
        var overview = report.Overview;
        var sessions = Sessions(report, selectedKey);
        // The count comes from the aggregate count first, then the overview's total, then the
        // sessions view. With neither of the first two and 40 rows, Sessions gives Max(40, 40) =
        // 40.
        var count = report.Aggregates.SessionCount ?? overview?.Total ?? sessions.Total;
        var summary = new UsageSummary(
            totals.TotalTokens,
            totals.TotalCost,
            count,
            totals.IsLowerBound,
            report.Partial is not null || report.CacheStatus?.IsIncomplete == true,
            totals.MissingCostEntries,
            report.Aggregates.SessionCount is null && sessions.MayHaveMore,
            totals.HasValue("totalTokens"),
            totals.HasValue("totalCost"),
            report.Aggregates.SessionCount is not null || overview is not null || report.SessionsKnown);
        // The empty state needs every signal to agree: sessions known, no rows, a zero count, no
        // unfiltered sessions, both totals reported and zero, and no incomplete cache. Any unknown
        // keeps the dashboard out of it.
        var empty = report.SessionsKnown &&
            report.Sessions.Count == 0 &&
            count == 0 &&
            (overview is null || overview.UnfilteredSessionCount == 0) &&
            totals.HasValue("totalTokens") &&
            totals.HasValue("totalCost") &&
            totals.TotalTokens == 0 &&
            totals.TotalCost == 0 &&
            report.CacheStatus?.IsIncomplete != true;
        return new UsageDashboard(
            summary,
            DailyChart(report, filters, metric),
            Activity(report),
            Contributors(report.Aggregates),
            sessions,
            overview?.QueryWarnings ?? [],
            overview?.FilterOptions ?? new Dictionary<string, IReadOnlyList<string>>(),
            empty);
    }

    public static UsageDailyChart DailyChart(
        SessionsUsageReport report, UsageFilters filters, UsageMetric metric)
    {
        // Entries whose date fails to parse are dropped, and a later entry with the same parsed
        // date replaces an earlier one.
        var byDate = new Dictionary<DateOnly, UsageDailyTotals>();
        foreach (var day in report.Aggregates.CostDaily)
            if (UsageFormat.TryParseIso(day.Date, out var parsed)) byDate[parsed] = day;
        // Only dates that have an entry are charted, and gaps inside the range are not filled. The
        // chart counts as covering the range only when the number of kept days equals
        // filters.RangeDays.
        var days = byDate.Keys
            .Where(d => d >= filters.Start && d <= filters.End)
            .Order()
            .TakeLast(MaxChartDays)
            .Select(date =>
            {
                byDate.TryGetValue(date, out var day);
                var totals = day?.Totals ?? UsageTotals.Empty;
                // The plotted value follows the chosen metric and is clamped to zero below. The
                // raw token and cost totals are still passed on, so the view can show both.
                var value = metric == UsageMetric.Cost ? totals.TotalCost : totals.TotalTokens;
                return new UsageChartDay(
                    date,
                    UsageFilters.Iso(date),
                    Math.Max(0, value),
                    totals.TotalTokens,
                    totals.TotalCost,
                    day is null || !totals.HasValue(metric == UsageMetric.Cost ? "totalCost" : "totalTokens"),
                    totals.IsLowerBound,
                    totals.MissingCostEntries > 0,
                    totals.HasValue("totalTokens"),
                    totals.HasValue("totalCost"));
            })
            .ToList();
        // An empty chart has a maximum of 0, and NiceCeiling turns the maximum into the axis top.
        var maximum = days.Count == 0 ? 0 : days.Max(d => d.Value);
        return new UsageDailyChart(metric, days, UsageFormat.NiceCeiling(maximum), days.Count == filters.RangeDays);
    }

    public static UsageActivitySummary Activity(SessionsUsageReport report)
    {
        var totals = report.Totals;
        var messages = report.Aggregates.Messages;
        // Rates are only computed from complete data. The error rate and the cache ratio become
        // null when totals are a lower bound, the report is partial, or the cache is incomplete.
        var complete = !totals.IsLowerBound && report.Partial is null && report.CacheStatus?.IsIncomplete != true;
        var fields = new[] { "input", "cacheRead", "cacheWrite" };
        // The denominator is all prompt-side tokens. With input 600, cacheRead 300 and cacheWrite
        // 100, the ratio is 300 / 1000 = 0.3. It is null when the denominator is 0 or less, or
        // when any of the three fields is unreported.
        var denominator = totals.Input + totals.CacheRead + totals.CacheWrite;
        var errorRate = messages.HasData && messages.Total > 0 && complete
            ? (double)messages.Errors / messages.Total
            : (double?)null;
        return new UsageActivitySummary(
            messages,
            report.Aggregates.Tools.HasData ? report.Aggregates.Tools.TotalCalls : messages.ToolCalls,
            errorRate,
            denominator <= 0 || !complete || !fields.All(totals.HasValue) ? null : (double)totals.CacheRead / denominator,
            totals.CacheRead,
            denominator,
            !complete,
            report.Aggregates.Tools.HasData || messages.HasData);
    }

    /// <summary>
    /// Provider rows are grouped by provider, with null becoming "", and their totals are merged
    /// with Add. The group key then serves as both the name and the provider column.
    /// </summary>
    public static IReadOnlyDictionary<UsageContributorKind, IReadOnlyList<UsageContributor>> Contributors(UsageAggregates aggregates)
        => new Dictionary<UsageContributorKind, IReadOnlyList<UsageContributor>>
        {
            [UsageContributorKind.Agent] = Ranked(aggregates.ByAgent.Select(a => (a.Name, (string?)null, a.Totals))),
            [UsageContributorKind.Model] = Ranked(aggregates.ByModel.Select(m => (m.Model ?? "", m.Provider, m.Totals))),
            [UsageContributorKind.Provider] = Ranked(aggregates.ByProvider.GroupBy(p => p.Provider ?? "")
                .Select(g => (g.Key, (string?)g.Key, g.Select(p => p.Totals).Aggregate(Add))))
        };

    /// <summary>
    /// Contributors with no tokens and no cost are left out of every ranking.
    /// </summary>
    private static bool Used(UsageTotals t) => t.TotalTokens > 0 || t.TotalCost > 0;

    // Token counts give a tiny positive weight when cost is unavailable.
    private static double Weight(UsageTotals t) => t.TotalCost > 0 ? t.TotalCost : t.TotalTokens / 1e12;

    /// <summary>
    /// Items are ordered by cost, descending. Because token-only items weigh tokens / 1e12, an item
    /// with cost outranks one without cost unless the second has more than a trillion times as many
    /// tokens. Ties fall back to an ordinal name order, so the ranking is deterministic. The cost
    /// is flagged unknown when it is zero but some cost entries are missing.
    /// </summary>
    private static IReadOnlyList<UsageContributor> Ranked(
        IEnumerable<(string Name, string? Provider, UsageTotals Totals)> source)
        => source
            .Where(i => Used(i.Totals))
            .OrderByDescending(i => Weight(i.Totals))
            .ThenBy(i => i.Name, StringComparer.Ordinal)
            .Select(i => new UsageContributor(
                i.Name,
                i.Provider,
                i.Totals.TotalTokens,
                i.Totals.TotalCost,
                i.Totals.TotalCost == 0 && i.Totals.MissingCostEntries > 0,
                i.Totals.IsLowerBound,
                i.Totals.HasValue("totalTokens"),
                i.Totals.HasValue("totalCost"),
                i.Totals.MissingCostEntries > 0))
            .ToList();

    /// <summary>
    /// Merges two totals. LowerBound wins over Invalid, and Invalid wins over Exact. Every count
    /// and cost is summed, including MissingCostEntries.
    /// </summary>
    public static UsageTotals Add(UsageTotals a, UsageTotals b) => new()
    {
        // Missing field metadata is incomplete coverage. Empty totals are a
        // legitimate reported zero and therefore keep their vacuous intersection.
        ReportedFields = a.ReportedFields is null ? b.ReportedFields
            : b.ReportedFields is null ? a.ReportedFields
            : new HashSet<string>(a.ReportedFields.Intersect(b.ReportedFields), StringComparer.Ordinal),
        Report = a.IsLowerBound || b.IsLowerBound ? UsageReportState.LowerBound
            : a.Report == UsageReportState.Invalid || b.Report == UsageReportState.Invalid ? UsageReportState.Invalid
            : UsageReportState.Exact,
        Input = a.Input + b.Input,
        Output = a.Output + b.Output,
        CacheRead = a.CacheRead + b.CacheRead,
        CacheWrite = a.CacheWrite + b.CacheWrite,
        TotalTokens = a.TotalTokens + b.TotalTokens,
        TotalCost = a.TotalCost + b.TotalCost,
        InputCost = a.InputCost + b.InputCost,
        OutputCost = a.OutputCost + b.OutputCost,
        CacheReadCost = a.CacheReadCost + b.CacheReadCost,
        CacheWriteCost = a.CacheWriteCost + b.CacheWriteCost,
        MissingCostEntries = a.MissingCostEntries + b.MissingCostEntries
    };

    /// <summary>
    /// With an overview, the rows are a server page: they keep their order and use its total,
    /// offset and limit, and a limit of 0 falls back to the row count, at least 1. Without one,
    /// rows are sorted by latest activity, with missing activity last and the key breaking ties.
    /// The total is never below the row count. More may exist when the count is unknown and there
    /// are 1,000 rows or more.
    /// </summary>
    public static UsageSessionsView Sessions(SessionsUsageReport report, string? selectedKey = null)
    {
        var overview = report.Overview;
        var rows = report.Sessions.Select(r => Row(r, r.Key == selectedKey)).ToList();
        if (overview is not null)
            return new UsageSessionsView(
                rows,
                overview.Total,
                overview.Offset,
                overview.Limit > 0 ? overview.Limit : Math.Max(rows.Count, 1),
                true,
                false,
                true);
        rows = rows.OrderByDescending(r => r.LastActivity ?? DateTimeOffset.MinValue)
            .ThenBy(r => r.Key, StringComparer.Ordinal)
            .ToList();
        var count = report.Aggregates.SessionCount;
        return new UsageSessionsView(
            rows,
            Math.Max(count ?? rows.Count, rows.Count),
            0,
            Math.Max(rows.Count, 1),
            false,
            count is null && rows.Count >= 1_000,
            count.HasValue || report.SessionsKnown);
    }

    /// <summary>
    /// The label falls back to the key when it is blank, and the last activity falls back to
    /// UpdatedAt. A row without usage shows zero tokens and cost, with both fields marked
    /// unreported.
    /// </summary>
    public static UsageSessionRowView Row(SessionUsageRow row, bool selected)
    {
        var usage = row.Usage;
        var counts = usage?.MessageCounts;
        return new UsageSessionRowView(
            row.Key,
            string.IsNullOrWhiteSpace(row.Label) ? row.Key : row.Label!,
            row.AgentId,
            row.EffectiveProvider,
            row.EffectiveModel,
            counts?.Errors ?? 0,
            usage?.Totals.TotalTokens ?? 0,
            usage?.Totals.TotalCost ?? 0,
            usage?.Totals.IsLowerBound ?? false,
            row.Computing,
            selected,
            usage?.LastActivity ?? row.UpdatedAt,
            usage?.Totals.HasValue("totalTokens") ?? false,
            usage?.Totals.HasValue("totalCost") ?? false,
            usage?.Totals.MissingCostEntries > 0);
    }
}
