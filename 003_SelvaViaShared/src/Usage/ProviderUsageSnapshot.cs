using System.Collections.Immutable;

namespace SelvaVia.Shared.Usage;

/// <summary>
/// Normalized usage state for one AI provider.
/// </summary>
public sealed record ProviderUsageSnapshot
{
    /// <summary>
    /// Empty rather than null when unset, as with DisplayName.
    /// </summary>
    public string Provider { get; init; } = "";

    public string DisplayName { get; init; } = "";

    /// <summary>
    /// Defaults to empty, never null, when unset. The record's generated equality compares this
    /// list by reference, so snapshots built from separate lists are unequal.
    /// </summary>
    public IReadOnlyList<ProviderUsageWindow> Windows { get; init; } = ImmutableArray<ProviderUsageWindow>.Empty;

    /// <summary>Provider-native account balances and pre-payment totals.</summary>
    public IReadOnlyList<ProviderUsageBilling> Billing { get; init; } = ImmutableArray<ProviderUsageBilling>.Empty;

    /// <summary>Daily spend series. This is separate from rate-limit windows.</summary>
    public ProviderUsageCostHistory? CostHistory { get; init; }

    public string? Summary { get; init; }

    /// <summary>Provider-supplied plan or package, e.g. "Team" or "Pro 20x".</summary>
    public string? Plan { get; init; }

    /// <summary>Provider-supplied signed-in account email.</summary>
    public string? AccountEmail { get; init; }

    public string? Error { get; init; }
}

public sealed record ProviderUsageCostHistory(
    string Unit,
    int PeriodDays,
    IReadOnlyList<ProviderUsageCostDay> Daily);

public sealed record ProviderUsageSummary(
    DateTimeOffset? UpdatedAt,
    IReadOnlyList<ProviderUsageSnapshot> Providers,
    bool Refreshing = false);
