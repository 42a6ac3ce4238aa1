/*
 * Derives display facts from loaded usage data: the leading agent and model with the agent's share
 * of total cost, the costliest loaded session, the session rows to show, providers needing
 * attention, and the rows that belong to one contributor. Each method is static and works only on
 * its arguments. The one exception is Attention, which reads the clock when no time is passed in.
 * Where any figure involved is partial, a lower bound, unpriced or incomplete, the share and the
 * costliest session come back null.
 */
namespace EvdeVio.Presentation.Usage;

internal static class UsageInsights
{
    public static (string? Agent, double? ShareOfTotal, string? Model) HeroContributors(UsageDashboard dashboard)
    {
        // Takes the first contributor in list order that has a non-blank label. Blank-labelled
        // entries are skipped rather than shown.
        var agent = dashboard.Contributors.GetValueOrDefault(UsageContributorKind.Agent)?
            .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Label))
            ?? null;
        var model = dashboard.Contributors.GetValueOrDefault(UsageContributorKind.Model)?
            .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Label))
            ?? null;
        var summary = dashboard.Summary;
        // A share is given only when the agent's and the total's costs are both exact and
        // complete. For example, an agent cost of 3 against a total of 12 gives 0.25. An agent
        // cost above the total gives null rather than a share above 1.
        var share = agent is { CostKnown: true, Unpriced: false, LowerBound: false, CostIncomplete: false }
            && summary is { CostKnown: true, LowerBound: false, Partial: false, MissingCostEntries: 0, Cost: > 0 }
            && agent.Cost > 0
            && agent.Cost <= summary.Cost
                ? agent.Cost / summary.Cost
                : (double?)null;
        return (agent?.Label, share, model?.Label);
    }

    /// <summary>
    /// True only when the shared session resolver classifies this key as "cron".
    /// </summary>
    public static bool IsAutomation(string? key)
        => SelvaVia.Shared.SessionDisplayResolver.Resolve(new SelvaVia.Shared.SessionInfo { Key = key }).Classification == "cron";

    /// <summary>
    /// For the Cost metric, any summary entry that lacks a cost rules the shares out. For other
    /// metrics, only the token counts must be known.
    /// </summary>
    public static bool ContributorSharesKnown(
        UsageSummary summary,
        IReadOnlyList<UsageContributor> contributors,
        UsageMetric metric)
        => !summary.Partial
            && !summary.LowerBound
            && !(metric == UsageMetric.Cost && summary.MissingCostEntries > 0)
            && contributors.All(item => !item.LowerBound
                && (metric == UsageMetric.Cost
                    ? item.CostKnown && !item.CostIncomplete && !item.Unpriced
                    : item.TokensKnown));

    public static UsageSessionRowView? CostliestLoadedSession(UsageDashboard dashboard)
    {
        // A single row that is unpriced, incomplete, a lower bound or still computing makes the
        // maximum unreliable, so no session is named.
        if (dashboard.Summary.Partial
            || dashboard.Sessions.Rows.Any(row => !row.CostKnown || row.CostIncomplete || row.LowerBound || row.Computing))
        {
            return null;
        }

        return dashboard.Sessions.Rows
            .Where(row => row.Cost > 0)
            .OrderByDescending(row => row.Cost)
            .FirstOrDefault();
    }

    public static IReadOnlyList<UsageSessionRowView> VisibleSessions(UsageSessionsView sessions, int limit, string? selectedKey)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        // Server-paged rows are already the current page, so neither the limit nor the selection
        // is applied.
        if (sessions.ServerPaged)
        {
            return sessions.Rows;
        }
        var visible = sessions.Rows.Take(limit).ToList();
        // A selected row beyond the limit is put first, so the list can hold limit + 1 rows. With
        // limit 5 and the selection at index 8, six rows come back.
        if (selectedKey is not null && visible.All(row => row.Key != selectedKey))
        {
            var selected = sessions.Rows.FirstOrDefault(row => row.Key == selectedKey);
            if (selected is not null)
            {
                visible.Insert(0, selected);
            }
        }
        return visible;
    }

    public static IReadOnlyList<SelvaVia.Shared.Usage.ProviderUsageSnapshot> Attention(
        UsagePageState state,
        DateTimeOffset? now = null)
        => state is { Availability: UsageAvailability.Connected, Providers.Phase: UsageLoadPhase.Loaded, Providers.Value: { Refreshing: false } summary }
            ? UsageProviderAttention.Select(summary, now ?? DateTimeOffset.Now)
            : Array.Empty<SelvaVia.Shared.Usage.ProviderUsageSnapshot>();

    public static IReadOnlyList<UsageSessionRowView> LoadedSessions(
        UsageSessionsView sessions,
        UsageContributorKind kind,
        UsageContributor contributor)
        => sessions.Rows.Where(row => kind switch
        {
            UsageContributorKind.Agent => row.AgentId == contributor.Label,
            UsageContributorKind.Model => row.Model == contributor.Label && row.Provider == contributor.Provider,
            _ => row.Provider == contributor.Label
        }).ToList();
}
