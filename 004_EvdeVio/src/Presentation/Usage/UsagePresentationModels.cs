/*
 * Records that carry usage data to the presentation layer: a summary of token, cost and session
 * totals with flags marking how complete each total is, and a dashboard that bundles it with its
 * other sections.
 */
using System.Collections.Generic;
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Presentation.Usage;

/// <summary>
/// SessionsAtLeast defaults to false and the three Known flags to true, so a caller that sets only
/// the first six values gets all three totals marked known.
/// </summary>
internal sealed record UsageSummary(
    long Tokens,
    double Cost,
    int Sessions,
    bool LowerBound,
    bool Partial,
    int MissingCostEntries,
    bool SessionsAtLeast = false,
    bool TokensKnown = true,
    bool CostKnown = true,
    bool SessionsKnown = true);

/// <summary>
/// Summary, Chart, Activity and Sessions may be null, while the collections may not; IsEmpty is
/// supplied by the caller rather than computed from the sections.
/// </summary>
internal sealed record UsageDashboard(
    UsageSummary? Summary,
    UsageDailyChart? Chart,
    UsageActivitySummary? Activity,
    IReadOnlyDictionary<UsageContributorKind, IReadOnlyList<UsageContributor>> Contributors,
    UsageSessionsView? Sessions,
    IReadOnlyList<string> QueryWarnings,
    IReadOnlyDictionary<string, IReadOnlyList<string>> FilterOptions,
    bool IsEmpty);
