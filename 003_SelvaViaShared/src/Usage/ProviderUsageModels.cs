/*
 * Immutable records for provider usage: percentage windows, billing amounts with an optional limit
 * and reset time, and daily cost entries keyed by a string date.
 */
namespace SelvaVia.Shared.Usage;

public sealed record ProviderUsageWindow(
    string Label,
    string? GroupLabel,
    double UsedPercent,
    DateTimeOffset? ResetAt);

public sealed record ProviderUsageBilling(
    string Type,
    string Label,
    double Amount,
    double? Limit,
    string Unit,
    DateTimeOffset? ResetAt);

public sealed record ProviderUsageCostDay(
    string Date,
    double Amount);
