using SelvaVia.Shared.Usage;

namespace EvdeVio.Presentation.Usage;

internal static class UsageSessionDetailProjection
{
    /// <summary>
    /// The session's share of the range's cost, given only when both costs are exact and complete,
    /// the session's cost is positive and not above the total. For example, 2.5 of 10 gives 0.25.
    /// </summary>
    public static double? CostShare(SessionsUsageReport? report, SessionUsageRow? session) =>
        report is { Partial: null } && Exact(report.Totals) && report.Totals.TotalCost > 0
        && session?.Usage?.Totals is { } totals && Exact(totals) && totals.TotalCost > 0
        && totals.TotalCost <= report.Totals.TotalCost
            ? totals.TotalCost / report.Totals.TotalCost
            : null;

    private static bool Exact(UsageTotals totals) =>
        !totals.IsLowerBound && totals.HasValue("totalCost") && totals.MissingCostEntries == 0;
}
