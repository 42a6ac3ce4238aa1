/*
 * Records carry token counts and costs for usage, grouped as totals by day, by provider and model,
 * or by name, plus message and tool counts. UsageTotals keeps the set of reported fields so a
 * reported zero can be told apart from an absent field.
 */
namespace SelvaVia.Shared.Usage;

/// <summary>Usage counters that distinguish reported zero from absent and irrecoverable values.</summary>
public sealed record UsageTotals
{
    private IReadOnlySet<string>? reportedFields;

    /// <summary>Null means legacy in-memory totals; an empty set means JSON with no accepted fields.</summary>
    public IReadOnlySet<string>? ReportedFields
    {
        get => reportedFields;
        init => reportedFields = value;
    }

    /// <summary>
    /// With null ReportedFields every field counts as present, so HasValue("Input") is true for
    /// legacy totals but false for Empty.
    /// </summary>
    public bool HasValue(string field) => ReportedFields is null || ReportedFields.Contains(field);

    public UsageReportState Report { get; init; }
    public long Input { get; init; }
    public long Output { get; init; }
    public long CacheRead { get; init; }
    public long CacheWrite { get; init; }
    public long TotalTokens { get; init; }
    public double TotalCost { get; init; }
    public double InputCost { get; init; }
    public double OutputCost { get; init; }
    public double CacheReadCost { get; init; }
    public double CacheWriteCost { get; init; }
    public int MissingCostEntries { get; init; }

    /// <summary>
    /// Only the Unavailable report state marks these totals as a lower bound.
    /// </summary>
    public bool IsLowerBound => Report == UsageReportState.Unavailable;

    /// <summary>
    /// Unlike new UsageTotals(), whose ReportedFields is null, Empty reports no field at all.
    /// </summary>
    public static readonly UsageTotals Empty = new() { ReportedFields = new HashSet<string>() };
}

public sealed record UsageDailyTotals(string Date, UsageTotals Totals);

public sealed record UsageMessageCounts(
    int Total,
    int User,
    int Assistant,
    int ToolCalls,
    int ToolResults,
    int Errors)
{
    /// <summary>
    /// Records built through the constructor count as data; only Empty sets this false.
    /// </summary>
    public bool HasData { get; init; } = true;

    public static readonly UsageMessageCounts Empty = new(0, 0, 0, 0, 0, 0) { HasData = false };
}

public sealed record UsageToolSummary(int TotalCalls, int UniqueTools)
{
    public bool HasData { get; init; } = true;

    public static readonly UsageToolSummary Empty = new(0, 0) { HasData = false };
}

public sealed record UsageModelBreakdown(string Provider, string Model, int Count, UsageTotals Totals);

public sealed record UsageNamedTotals(string Name, UsageTotals Totals);
