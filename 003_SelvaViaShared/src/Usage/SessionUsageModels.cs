/*
 * Immutable records for a sessions usage report and its paging and filter overview; collections
 * and totals start as empty instances rather than null, while cache status, overview and partial
 * data stay nullable.
 */
namespace SelvaVia.Shared.Usage;

public sealed record UsageOverview
{
    public UsageReportState Report { get; init; }
    public int Total { get; init; }
    public int UnfilteredSessionCount { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; }
    public IReadOnlyList<string> QueryWarnings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each filter key maps to a list of strings, and the map starts empty.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> FilterOptions { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();
}

public sealed record SessionsUsageReport
{
    /// <summary>
    /// Defaults to true, so only an explicit false marks the session list as unknown.
    /// </summary>
    public bool SessionsKnown { get; init; } = true;
    public DateTimeOffset? UpdatedAt { get; init; }
    /// <summary>
    /// Start and end dates are plain strings, empty unless set.
    /// </summary>
    public string StartDate { get; init; } = "";
    public string EndDate { get; init; } = "";
    public IReadOnlyList<SessionUsageRow> Sessions { get; init; } = Array.Empty<SessionUsageRow>();
    public UsageTotals Totals { get; init; } = UsageTotals.Empty;
    public UsageAggregates Aggregates { get; init; } = UsageAggregates.Empty;
    public UsageCacheStatus? CacheStatus { get; init; }
    public UsageOverview? Overview { get; init; }
    public UsagePartial? Partial { get; init; }
}
