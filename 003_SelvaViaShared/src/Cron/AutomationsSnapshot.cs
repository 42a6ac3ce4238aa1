using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using SelvaVia.Shared.Cron;

namespace SelvaVia.Shared.Cron;

/// <summary>
/// One immutable frame of the Automations surface - everything the reducer needs to decide
/// what the user sees: the connection posture, the list query and its loaded page, the bounded
/// all-agents overview, the shared cron status, the selected job and its run history (each with
/// their own loading/error memory), the in-flight Run Now ids, the explicit busy set, and
/// the current notice. Holding this as ONE value is what lets
/// the reducer be a pure <c>(state, event) → state</c> function and every state — empty, denied,
/// no match, loading, failure-with-previous-data — be a fixture instead of an emergent behavior
/// of a spinner.
/// </summary>
/// <remarks>
/// <para>
/// Nothing here loads anything. The coordinator seeds the filter, runs the loads, and feeds the
/// results back. The empty state defaults both <c>AgentId</c> and <c>AgentFilter</c> to
/// <c>"main"</c>.
/// </para>
/// <para>
/// <c>CanManage</c> is the current write permission; <c>LastKnownCanManage</c> keeps the last
/// known answer.
/// </para>
/// </remarks>
public sealed record AutomationsSnapshot
{
    /// <summary>
    /// The session's agent. Also the fallback when the filter is <see cref="IsAllAgents"/> but a
    /// mutation still needs an owner.
    /// </summary>
    public string AgentId { get; init; } = "main";

    /// <summary>
    /// The agent the loaded page is scoped to, or <see langword="null"/> for every agent.
    /// </summary>
    public string? AgentFilter { get; init; } = "main";

    // MARK: Connection ---------------------------------------------------------------------------

    /// <summary>Whether the gateway is connected.</summary>
    public bool Connected { get; init; }

    /// <summary>Whether the manage verbs are currently permitted.</summary>
    public bool CanManage { get; init; }

    /// <summary>The last known write permission.</summary>
    public bool LastKnownCanManage { get; init; }

    /// <summary>
    /// The filter bar's query, status, and scheduling facets.
    /// </summary>
    public CronListQuery ListQuery { get; init; } = new();

    // MARK: Loaded page & workspace inventory ----------------------------------------------------

    /// <summary>
    /// The loaded list page, appended by "Load more".
    /// </summary>
    public IReadOnlyList<CronJob> Jobs { get; init; } = System.Array.Empty<CronJob>();

    /// <summary>The boundary's <c>total</c> for <see cref="AgentFilter"/>, if known.</summary>
    public int? Total { get; init; }

    /// <summary>
    /// Whether the store has more rows than appear loaded — the "Load more" affordance holds
    /// exactly while true.
    /// </summary>
    public bool HasMore { get; init; }

    /// <summary>Whether a page load is in flight.</summary>
    public bool ListLoading { get; init; }

    /// <summary>
    /// Whether a "Load more" append is in flight.
    /// </summary>
    public bool ListLoadingMore { get; init; }

    /// <summary>Whether a page has ever settled — gates the honest success/empty distinction, so an
    /// empty store after a successful load reads as empty and not as an error.</summary>
    public bool ListLoaded { get; init; }

    /// <summary>Message for a failed list load.</summary>
    public string? ListError { get; init; }

    /// <summary>Whether the list request was denied.</summary>
    public bool ReadDenied { get; init; }

    /// <summary>
    /// The bounded cross-agent overview — NOT the loaded page.
    /// </summary>
    public IReadOnlyList<CronJob> OverviewJobs { get; init; } = System.Array.Empty<CronJob>();

    /// <summary>Whether the overview has loaded.</summary>
    public bool OverviewLoaded { get; init; }

    /// <summary>Message for a failed overview load.</summary>
    public string? OverviewError { get; init; }

    /// <summary>Event clock used for "last seen N ago" copy.</summary>
    public long? LastSeenAtMs { get; init; }

    // MARK: Scheduler health ---------------------------------------------------------------------

    /// <summary>
    /// The backing scheduler's status, or <see langword="null"/> until a status probe lands.
    /// </summary>
    public CronSchedulerStatus? Status { get; init; }

    /// <summary>Message for a failed status probe.</summary>
    public string? StatusError { get; init; }

    // MARK: Agent-scoped truths -------------------------------------------------------------------

    /// <summary>
    /// The agent-matching inventory count, or <see langword="null"/> when unknown.
    /// </summary>
    public int? ScopedTotal { get; init; }

    /// <summary>
    /// The scoped store's failing count, or <see langword="null"/> when no failure scale is known.
    /// </summary>
    public int? FailingCount { get; init; }

    /// <summary>
    /// Earliest next fire across the scoped store, or <see langword="null"/> when unknown, so the
    /// card never invents a wake time.
    /// </summary>
    public long? ScopedNextWakeAtMs { get; init; }

    /// <summary>The selected job's id.</summary>
    public string? SelectedJobId { get; init; }

    /// <summary>The fetched job currently described by the detail pane. This deliberately never consults <see cref="Jobs"/>: the selected job is not always present in the current list page.</summary>
    public CronJob? SelectedJob { get; init; }

    /// <summary>Failure message for the selected job.</summary>
    public string? SelectedError { get; init; }

    /// <summary>
    /// In-flight Run Now ids.
    /// </summary>
    public ImmutableHashSet<string> RunningJobIds { get; init; } = System.Collections.Immutable.ImmutableHashSet<string>.Empty;

    /// <summary>
    /// Ids with Save/Run/Remove in flight.
    /// </summary>
    public ImmutableHashSet<string> BusyJobIds { get; init; } = System.Collections.Immutable.ImmutableHashSet<string>.Empty;

    /// <summary>
    /// The run-history filter: which past runs to ask for. Lives here, beside
    /// <see cref="ListQuery"/>, not inside any job's saved state.
    /// </summary>
    public CronRunsQuery RunsQuery { get; init; } = new();

    /// <summary>
    /// The selected job's loaded run-history page, appended across "Load more".
    /// </summary>
    public IReadOnlyList<CronRunEntry> Runs { get; init; } = System.Array.Empty<CronRunEntry>();

    /// <summary>Whether a run-history load is in flight.</summary>
    public bool RunsLoading { get; init; }

    /// <summary>Whether a run-history page has ever settled.</summary>
    public bool RunsLoaded { get; init; }

    /// <summary>Failure message for the run-history load.</summary>
    public string? RunsError { get; init; }

    /// <summary>
    /// The current notice shown in the Activity card.
    /// </summary>
    public AutomationsNotice? Notice { get; init; }

    // MARK: Derived ------------------------------------------------------------------------------

    /// <summary>Whether no agent filter is active, so the page covers every agent.</summary>
    public bool IsAllAgents => AgentFilter == null;

    /// <summary>
    /// The Inventory strip's Total — the overview's job count once it has loaded, otherwise
    /// <see cref="ScopedTotal"/>.
    /// </summary>
    public int? InventoryTotal => OverviewLoaded ? OverviewJobs.Count : ScopedTotal;

    /// <summary>"Active" — enabled and not circuit-disabled — over the overview set the strip reads.
    /// <see langword="null"/> until the overview has loaded: the strip renders the segment absent
    /// rather than "0".</summary>
    public int? ActiveCount => OverviewLoaded ? OverviewJobs.Count(j => j.Enabled && !j.IsAutoDisabled) : null;

    /// <summary>"Paused" — disabled OR circuit-disabled — over the overview set the strip reads.
    /// <see langword="null"/> until the overview has loaded, for the same reason as
    /// <see cref="ActiveCount"/>.</summary>
    public int? PausedCount => OverviewLoaded ? OverviewJobs.Count(j => !j.Enabled || j.IsAutoDisabled) : null;

    /// <summary>
    /// The agent new jobs are created under: the active restriction, else the connected home agent.
    /// </summary>
    public string DefaultAgentId => AgentFilter ?? AgentId;

    /// <summary>Whether the list has narrowed from the plain default view (query and/or a non-All status OR any advanced facet) — selects the "No matching jobs." empty copy only.</summary>
    public bool IsFiltered => ListQuery.Query.Trim().Length > 0 || ListQuery.Enabled != CronEnabledFilter.All || ListQuery.HasAdvancedFilters;

    /// <summary>Whether Run Now is in flight for one job.</summary>
    public bool IsRunning(string jobId) => RunningJobIds.Contains(jobId);

    /// <summary>The agent choices the filter bar offers: the connected agent first, then the
    /// known ids — the given ones, the loaded page's, the overview's and the active filter —
    /// trimmed and sorted, without duplicates. Tolerant of empty and blank owners.</summary>
    public IReadOnlyList<string> FilterAgents(IEnumerable<string> known) =>
        new[] { AgentId }
            .Concat(known
                .Concat(Jobs.Concat(OverviewJobs).Select(j => j.Owner).OfType<string>())
                .Append(AgentFilter ?? "")
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Order(StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>Whether Save, Run Now or Remove is in flight on one job.</summary>
    public bool IsBusy(string jobId) => BusyJobIds.Contains(jobId);
}
