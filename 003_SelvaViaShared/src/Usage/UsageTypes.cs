using System;
using System.Collections.Generic;

namespace SelvaVia.Shared.Usage;

/// <summary>Aggregate usage summary.</summary>
public sealed record UsageAggregates
{
    /// <summary>
    /// Init-only properties keep this shared instance unchanged; a with expression copies it.
    /// </summary>
    public static readonly UsageAggregates Empty = new();

    public int? SessionCount { get; init; }
    /// <summary>
    /// Members default to empty instances rather than null, so callers can enumerate a default
    /// record without null checks.
    /// </summary>
    public UsageMessageCounts Messages { get; init; } = UsageMessageCounts.Empty;
    public UsageToolSummary Tools { get; init; } = UsageToolSummary.Empty;
    public IReadOnlyList<UsageModelBreakdown> ByModel { get; init; } = Array.Empty<UsageModelBreakdown>();
    public IReadOnlyList<UsageModelBreakdown> ByProvider { get; init; } = Array.Empty<UsageModelBreakdown>();
    public IReadOnlyList<UsageNamedTotals> ByAgent { get; init; } = Array.Empty<UsageNamedTotals>();
    public IReadOnlyList<UsageDailyTotals> CostDaily { get; init; } = Array.Empty<UsageDailyTotals>();
}

/// <summary>
/// Reason and message describing why a usage result is only partial.
/// </summary>
public sealed record UsagePartial(string Reason, string Message);

/// <summary>
/// Usage cache refresh status. <see cref="IsIncomplete"/> is true while the status is partial, stale
/// or refreshing, or while files are pending or stale.
/// </summary>
public sealed record UsageCacheStatus(string Status, int PendingFiles, int StaleFiles, UsagePartial? Partial)
{
    /// <summary>
    /// The status match is exact and case-sensitive, and any one condition is enough: status "ok"
    /// with one pending file still counts as incomplete. Partial is not consulted, so a non-null
    /// Partial with no matching status and zero counts reports complete.
    /// </summary>
    public bool IsIncomplete =>
        Status is "partial" or "stale" or "refreshing" || PendingFiles > 0 || StaleFiles > 0;
}

/// <summary>Per-session usage summary.</summary>
public sealed record SessionUsageSummary
{
    public UsageTotals Totals { get; init; } = UsageTotals.Empty;
    public DateTimeOffset? FirstActivity { get; init; }
    public DateTimeOffset? LastActivity { get; init; }
    public long? DurationMs { get; init; }
    public UsageMessageCounts? MessageCounts { get; init; }
    public UsageToolSummary? ToolUsage { get; init; }
}

/// <summary>
/// Session summary row with its usage. The effective provider and model prefer the overrides.
/// </summary>
public sealed record SessionUsageRow
{
    public string Key { get; init; } = "";
    public string? Label { get; init; }
    public string? Scope { get; init; }
    public int? HistoricalInstanceCount { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public string? AgentId { get; init; }
    public string? Channel { get; init; }
    public string? ModelOverride { get; init; }
    public string? ProviderOverride { get; init; }
    public string? ModelProvider { get; init; }
    public string? Model { get; init; }
    public SessionUsageSummary? Usage { get; init; }
    public bool Computing { get; init; }

    /// <summary>
    /// The ?? operator falls back only on null, so an empty-string override still wins over
    /// ModelProvider and EffectiveModel behaves the same.
    /// </summary>
    public string? EffectiveProvider => ProviderOverride ?? ModelProvider;
    public string? EffectiveModel => ModelOverride ?? Model;
}
