/*
 * Keeps an immutable AutomationsSnapshot of a Gateway's cron jobs, scoped to one agent or to every
 * agent. Each change replaces the snapshot through Set, which raises Changed. Loads for the list,
 * stats, scoped overview, selected job and runs call the client from the client factory, then pass
 * their results to the post callback, which applies them only while the store is not disposed.
 * Each load kind bumps its own generation counter when it starts and drops any result whose
 * captured generation is no longer current. Mutations mark the job busy, raise a notice and
 * refetch. Refresh sets Connected and CanManage, which loads and mutations check first.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;

namespace SelvaVia.Shared.Cron;

public sealed class AutomationsStore : IDisposable
{
    /// <summary>
    /// Page size for each run-log lookup in PollRunCompletedAsync.
    /// </summary>
    private const int RunPollLimit = 20;
    /// <summary>
    /// With the three-second interval below, 30 attempts take about 30 × 3 = 90 seconds of waiting,
    /// which matches RunSafetyTimeout. The timeout still ends the loop early when the polls
    /// themselves add time.
    /// </summary>
    public const int RunPollAttempts = 30;
    public static readonly TimeSpan RunPollInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Wall-clock bound for one run watcher. It is measured from the watcher's start, not from the
    /// number of attempts.
    /// </summary>
    public static readonly TimeSpan RunSafetyTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Thrown by the three paging loops when a page reports HasMore but carries no jobs. Without it
    /// the offset would never advance and the loop would never end.
    /// </summary>
    private const string IncompletePageMessage =
        "The Gateway returned an incomplete automation page.";
    /// <summary>
    /// Called at the start of each operation, so a replaced client is picked up on the next call. A
    /// null result makes the operation return without doing anything.
    /// </summary>
    private readonly Func<IOperatorGatewayClient?> _client;
    /// <summary>
    /// Each async result reaches the state through Post, which wraps this callback with a disposed
    /// check.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// Defaults to Task.Delay. Only the run watcher waits through it, so the polling cadence can be
    /// replaced.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Started without awaiting after a successful update, remove or save. It is not started after
    /// a run request.
    /// </summary>
    private readonly Func<Task>? _afterSuccessfulMutationAsync;
    private readonly AutomationsOverviewSource _overviewSource;
    /// <summary>
    /// True only when the constructor created the overview source itself. Dispose disposes the
    /// source only in that case.
    /// </summary>
    private readonly bool _ownsOverviewSource;

    /// <summary>
    /// Replaced as a whole by Set and never mutated in place. Readers holding an older snapshot
    /// keep a consistent view.
    /// </summary>
    private AutomationsSnapshot _state;
    /// <summary>
    /// The list generation is shared by LoadListAsync and RevealAsync, so either one supersedes the
    /// other's in-flight result.
    /// </summary>
    private long _listGeneration;
    private long _runsGeneration;
    private long _statsGeneration;
    private long _selectionGeneration;
    private long _overviewGeneration;
    /// <summary>
    /// Increments for each notice, so two notices with identical content still get distinct Ids.
    /// </summary>
    private long _noticeId;
    /// <summary>
    /// Set when a full list reload is requested while another list load is in flight.
    /// ReloadListIfPending starts the deferred reload once that load finishes.
    /// </summary>
    private bool _listReloadPending;
    /// <summary>
    /// Query of the last applied page, with Offset forced to 0. A refresh whose query still equals
    /// it restores as many rows as were on screen.
    /// </summary>
    private CronListQuery? _loadedListQuery;
    private bool _disposed;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One linked token source per job with an active watcher. OwnsWatcher compares by reference,
    /// so callbacks from a replaced watcher are ignored.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _runWatchers = new(StringComparer.Ordinal);
    /// <summary>
    /// Run requests started by this store, keyed by job id. Listed jobs keep their running marker
    /// while their id is here, even if the Gateway row says the job is not running.
    /// </summary>
    private readonly Dictionary<string, RunInvocation> _localRuns = new(StringComparer.Ordinal);
    /// <summary>
    /// Jobs this store is removing or has removed. DetectFinishedOneShots skips them, so a user
    /// removal is never reported as a completed one-shot.
    /// </summary>
    private readonly HashSet<string> _removedByUser = new(StringComparer.Ordinal);

    /// <summary>
    /// Convenience overload that forwards with no after-mutation callback. The delay and overview
    /// source parameters are in a different order than in the full constructor.
    /// </summary>
    public AutomationsStore(
        string? agentId,
        Func<IOperatorGatewayClient?> client,
        Action<Action> post,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        AutomationsOverviewSource? overviewSource = null)
        : this(agentId, client, post, null, overviewSource, delay)
    {
    }

    public AutomationsStore(
        string? agentId,
        Func<IOperatorGatewayClient?> client,
        Action<Action> post,
        Func<Task>? afterSuccessfulMutationAsync,
        AutomationsOverviewSource? overviewSource = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _client = client;
        _afterSuccessfulMutationAsync = afterSuccessfulMutationAsync;
        _post = post;
        _delay = delay ?? Task.Delay;
        // Captured before the null fallback on the next line replaces the null, so it records
        // whether the source was created here.
        _ownsOverviewSource = overviewSource is null;
        _overviewSource = overviewSource ?? new AutomationsOverviewSource(client, post);
        // Dispose removes this subscription.
        _overviewSource.Changed += OnGlobalOverviewChanged;
        // A null or blank agent becomes "main", so a new store always starts scoped to one agent
        // rather than to every agent.
        var agent = NormalizeAgent(agentId);
        _state = new AutomationsSnapshot
        {
            AgentId = agent,
            AgentFilter = agent,
            ListQuery = new CronListQuery { AgentId = agent },
            RunsQuery = new CronRunsQuery { AgentId = agent },
        };
    }

    public event EventHandler<AutomationsSnapshot>? Changed;
    public event EventHandler<AutomationsNotice>? NoticeRaised;
    public AutomationsSnapshot State => _state;

    /// <summary>
    /// For example, null or "  " gives "main", and " ops " gives "ops".
    /// </summary>
    private static string NormalizeAgent(string? agentId) =>
        string.IsNullOrWhiteSpace(agentId) ? "main" : agentId.Trim();

    /// <summary>
    /// Does nothing after disposal. Otherwise it applies the update to the current snapshot and
    /// raises Changed synchronously with the result.
    /// </summary>
    private void Set(Func<AutomationsSnapshot, AutomationsSnapshot> update)
    {
        if (_disposed) return;
        _state = update(_state);
        Changed?.Invoke(this, _state);
    }

    /// <summary>
    /// Checks the disposed flag when the action runs, not when it is queued. A result that arrives
    /// after Dispose is therefore dropped.
    /// </summary>
    private void Post(Action action) =>
        _post(() =>
        {
            if (!_disposed) action();
        });

    /// <summary>
    /// Stamps the next id, stores the notice in the snapshot, then raises NoticeRaised with the
    /// same numbered instance.
    /// </summary>
    private void Notify(AutomationsNotice notice)
    {
        var numbered = notice with { Id = ++_noticeId };
        Set(s => s with { Notice = numbered });
        NoticeRaised?.Invoke(this, numbered);
    }

    public void DismissNotice() => Set(s => s with { Notice = null });

    /// <summary>
    /// Re-reads the client, passes it to the overview source, and recomputes the connection and
    /// admin flags.
    /// </summary>
    public void Refresh()
    {
        var client = _client();
        _overviewSource.SetConnection(client);
        var connected = client?.IsConnectedToGateway == true;
        // Managing requires the exact scope "operator.admin", matched ordinally.
        // LastKnownCanManage keeps its previous value while disconnected.
        var canManage = connected
            && client!.GrantedOperatorScopes.Contains(
                "operator.admin",
                StringComparer.Ordinal);
        Set(s => s with
        {
            Connected = connected,
            CanManage = canManage,
            LastKnownCanManage = connected ? canManage : s.LastKnownCanManage,
        });
        // On disconnect, the overview, stats and list generations are bumped, so results still in
        // flight for those loads are discarded. Local run tracking and watchers are dropped, and
        // busy and running markers are cleared.
        if (!connected)
        {
            _overviewGeneration++;
            _statsGeneration++;
            _listGeneration++;
            CancelAllRunWatchers();
            _localRuns.Clear();
            Set(s => s with
            {
                ListLoading = false,
                ListLoadingMore = false,
                RunsLoading = false,
                RunningJobIds = ImmutableHashSet<string>.Empty,
                BusyJobIds = ImmutableHashSet<string>.Empty,
            });
            return;
        }
        // Reloads the list and stats on each connected refresh. Runs reload only when a job is
        // selected or runs had been loaded before.
        _ = LoadListAsync();
        _ = LoadStatsAsync();
        if (_state.SelectedJobId is { } selected) _ = LoadSelectedAsync(selected);
        if (_state.SelectedJobId is not null || _state.RunsLoaded) _ = LoadRunsAsync();
    }

    /// <summary>
    /// Called when the Gateway reports a cron change. Pass globalOverviewHandled = true when the
    /// caller already refreshed the shared overview, so it is not fetched twice. The selected job
    /// and runs reload quietly, without flashing errors or loading flags.
    /// </summary>
    public void OnGatewayCronEvent(bool globalOverviewHandled = false)
    {
        if (!_state.Connected) return;
        // Immediate refetches; supersession tokens discard stale ones.
        _ = LoadListAsync();
        _ = LoadStatsAsync(refreshGlobalOverview: !globalOverviewHandled);
        if (_state.SelectedJobId is { } selected) _ = LoadSelectedAsync(selected, quiet: true);
        if (_state.RunsLoaded) _ = LoadRunsAsync(quiet: true);
    }

    /// <summary>
    /// The query's own AgentId and Offset are ignored: the agent always follows the current filter,
    /// and the list restarts at the first row.
    /// </summary>
    public void SetQuery(CronListQuery query)
    {
        Set(s => s with
        {
            ListQuery = query with { AgentId = s.AgentFilter, Offset = 0 },
        });
        _ = LoadListAsync();
    }

    /// <summary>
    /// null = every agent. Switching agents retires the selection load generation
    /// first, clears the now-stale vetting snapshot and current-agent run target,
    /// and only then fetches, so the vets that gate controls can gate nothing old.
    /// </summary>
    public void SetAgentFilter(string? agentId)
    {
        SetAgentFilter(agentId, reloadList: true);
    }

    /// <summary>
    /// A blank id becomes null here, which means every agent; NormalizeAgent would turn it into
    /// "main" instead. Setting the current filter again returns immediately without reloading
    /// anything.
    /// </summary>
    private void SetAgentFilter(string? agentId, bool reloadList)
    {
        string? agent = string.IsNullOrWhiteSpace(agentId) ? null : agentId.Trim();
        if (agent == _state.AgentFilter) return;
        var current = _state.SelectedJob
            ?? _state.Jobs.FirstOrDefault(job => job.Id == _state.SelectedJobId);
        // The selection is retired only when a job is selected, a specific agent is chosen, and
        // the job's Owner differs from that agent. For example, with a job owned by "ops"
        // selected, switching to "main" clears it, while switching to all agents keeps it.
        bool retireSelection = _state.SelectedJobId is not null
            && agent is not null
            && !string.Equals(current?.Owner, agent, StringComparison.Ordinal);
        if (retireSelection)
        {
            _selectionGeneration++;
            _runsGeneration++;
        }
        // Bumping the list and overview generations discards in-flight results for the old agent.
        // The pending reload is dropped because this call starts its own load, unless a reveal
        // passes reloadList false.
        _listGeneration++;
        _overviewGeneration++;
        _listReloadPending = false;
        // Rows, counts and overview are emptied, so nothing from the previous agent is shown while
        // the new scope loads.
        Set(s =>
        {
            var next = s with
            {
                AgentFilter = agent,
                ListQuery = s.ListQuery with { AgentId = agent, Offset = 0 },
                Jobs = [],
                Total = null,
                HasMore = false,
                ListLoaded = false,
                ListLoading = false,
                ListLoadingMore = false,
                ListError = null,
                ScopedTotal = null,
                FailingCount = null,
                ScopedNextWakeAtMs = null,
                OverviewJobs = [],
                OverviewLoaded = false,
                OverviewError = null,
                LastSeenAtMs = null,
            };
            return retireSelection
                ? next with
                {
                    SelectedJobId = null,
                    SelectedJob = null,
                    SelectedError = null,
                    RunsQuery = new CronRunsQuery { AgentId = agent },
                    Runs = [],
                    RunsLoaded = false,
                    RunsLoading = false,
                    RunsError = null,
                }
                : next;
        });
        // RevealAsync passes false because it applies its own scanned page right after switching.
        if (reloadList) _ = LoadListAsync();
        _ = LoadStatsAsync();
    }

    /// <summary>
    /// With append, fetches the next page after the rows already shown. Without it, refreshes from
    /// offset 0.
    /// </summary>
    public async Task LoadListAsync(bool append = false)
    {
        var client = _client();
        if (client is null || !_state.Connected) return;
        // An append is ignored when there is nothing more to load or any list load is running.
        if (append && (!_state.HasMore || _state.ListLoadingMore || _state.ListLoading)) return;
        // A refresh during another load is deferred rather than dropped. The running load's
        // finally step starts it.
        if (!append && (_state.ListLoading || _state.ListLoadingMore))
        {
            _listReloadPending = true;
            return;
        }
        var generation = ++_listGeneration;
        // An append starts at the current row count. For example, with 50 rows shown, the next
        // page is requested at Offset 50.
        var query = _state.ListQuery with { Offset = append ? _state.Jobs.Count : 0 };
        Set(s => append
            ? s with { ListLoadingMore = true }
            : s with { ListLoading = true, ListError = null });
        try
        {
            var loaded = new List<CronJob>();
            // A refresh restores every row the operator had loaded, walking pages
            // until the same number is back. Older pages can shift before the
            // fetch, so this is best-effort; append requests a single page.
            var goal = !append && _loadedListQuery == query
                ? Math.Max(query.Limit, _state.Jobs.Count) : query.Limit;
            CronListPage page;
            do
            {
                page = await client.ListCronJobsAsync(
                    query with { Offset = query.Offset + loaded.Count }).ConfigureAwait(false);
                // Checked after every page. Returning here still runs the finally block, but its
                // generation check then skips it as well.
                if (generation != _listGeneration || !_state.Connected || _disposed) return;
                loaded.AddRange(page.Jobs);
                if (page.HasMore && page.Jobs.Count == 0)
                    throw new InvalidOperationException(IncompletePageMessage);
            } while (!append && page.HasMore && loaded.Count < goal);
            // Presents the walked rows as one page that starts at the query's original offset.
            var refreshed = page with { Jobs = loaded, Offset = query.Offset };
            Post(() =>
            {
                if (generation != _listGeneration) return;
                ApplyListPage(refreshed, append, query);
            });
        }
        catch (Exception ex)
        {
            // A forbidden read empties the rows and marks the list loaded, so the denied state
            // counts as loaded. Other errors keep the rows already shown.
            Post(() =>
            {
                if (generation != _listGeneration) return;
                bool denied = CronGatewayRequests.IsForbidden(ex);
                Set(s => s with
                {
                    ListError = ex.Message,
                    ReadDenied = denied,
                    Jobs = denied ? [] : s.Jobs,
                    ListLoaded = s.ListLoaded || denied,
                });
            });
        }
        finally
        {
            // Clears both loading flags and then starts any refresh that was deferred while this
            // load ran.
            Post(() =>
            {
                if (generation != _listGeneration) return;
                Set(s => s with { ListLoading = false, ListLoadingMore = false });
                ReloadListIfPending();
            });
        }
    }

    /// <summary>
    /// Clears the flag before loading. Otherwise the new load would see it set and defer itself
    /// again.
    /// </summary>
    private void ReloadListIfPending()
    {
        if (!_listReloadPending) return;
        _listReloadPending = false;
        _ = LoadListAsync();
    }

    /// <summary>
    /// Applies a fetched page to the snapshot: rows, totals, running markers and the selected job.
    /// </summary>
    private void ApplyListPage(CronListPage page, bool append, CronListQuery? loadedQuery = null)
    {
        // Offset is forced to 0, so an appended page and a refresh of the same query compare equal
        // in LoadListAsync.
        _loadedListQuery = (loadedQuery ?? _state.ListQuery) with { Offset = 0 };
        // Capture before applying so overlapping pages still produce a
        // true one-shot instead of comparing the page against itself.
        var previous = _state.Jobs;
        // Within the page, duplicate ids keep their first row. An append also drops ids already in
        // the list, so overlapping pages do not duplicate rows.
        var jobs = append
            ? previous.Concat(page.Jobs.DistinctBy(j => j.Id, StringComparer.Ordinal)
                .Where(j => previous.All(p => p.Id != j.Id))).ToList()
            : page.Jobs.DistinctBy(j => j.Id, StringComparer.Ordinal).ToList();
        // Only a full refresh covers the earlier rows, so only a refresh can tell that a job
        // really vanished.
        if (!append) DetectFinishedOneShots(previous, jobs);
        var running = _state.RunningJobIds;
        var rows = jobs.ToDictionary(job => job.Id, StringComparer.Ordinal);
        if (_state.SelectedJob is { } selectedJob) rows.TryAdd(selectedJob.Id, selectedJob);
        // Rows the Gateway reports as running are added to the markers. A marker is removed unless
        // this store tracks the run locally or the listed or selected row still says it is
        // running. For example, an untracked id whose row has IsRunning false is removed.
        foreach (var job in jobs.Where(job => job.IsRunning)) running = running.Add(job.Id);
        foreach (var id in running)
        {
            if (!IsTrackedRun(id)
                && (!rows.TryGetValue(id, out var listed) || !listed.IsRunning))
                running = running.Remove(id);
        }
        var selected = _state.SelectedJob;
        // The list row refreshes the selected job only if it is at least as recent. A missing
        // UpdatedAtMs counts as 0, so an undated row still refreshes an undated detail.
        if (_state.SelectedJobId is { } selectedId
            && jobs.FirstOrDefault(j => j.Id == selectedId) is { } row
            && (selected is null || (row.UpdatedAtMs ?? 0) >= (selected.UpdatedAtMs ?? 0)))
        {
            selected = MergeRow(selected, row);
        }
        Set(s => s with
        {
            Jobs = jobs,
            Total = page.Total,
            HasMore = page.HasMore,
            ListLoaded = true,
            ListError = null,
            ReadDenied = false,
            RunningJobIds = running,
            SelectedJob = selected,
        });
    }

    // A detail fetch always wins for its own id; the list row only refreshes
    // state and the enabled flag.
    private static CronJob MergeRow(CronJob? exact, CronJob row) =>
        exact is null ? row : exact with { State = row.State, Enabled = row.Enabled };

    /// <summary>
    /// Looks at jobs that were listed before and are gone after this refresh.
    /// </summary>
    private void DetectFinishedOneShots(
        IReadOnlyList<CronJob> previous,
        IReadOnlyList<CronJob> current)
    {
        var ids = current.Select(j => j.Id).ToHashSet(StringComparer.Ordinal);
        // A remove in flight is already accounted for; only unattended removal
        // of a run-once job is interesting.
        _removedByUser.RemoveWhere(
            id => !ids.Contains(id) && previous.All(j => j.Id != id));
        foreach (var job in previous.Where(j => !ids.Contains(j.Id)))
        {
            // A vanished job the store removed is consumed once and skipped. Only a
            // delete-after-run job with an At schedule is then checked for completion.
            if (_removedByUser.Remove(job.Id)) continue;
            if (job.DeleteAfterRun == true && job.Schedule.Kind == CronScheduleKind.At)
                _ = ConfirmOneShotFinishedAsync(job);
        }
    }

    /// <summary>
    /// A not-found answer from the detail read is the only outcome treated as completion. It clears
    /// the running marker, raises JobCompleted and drops the selection if it pointed at that job.
    /// </summary>
    private async Task ConfirmOneShotFinishedAsync(CronJob job)
    {
        var client = _client();
        if (client is null) return;
        try
        {
            await client.GetCronJobAsync(job.Id).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (CronGatewayRequests.IsJobNotFound(ex))
        {
            Post(() =>
            {
                ClearRunning(job.Id);
                Notify(new AutomationsNotice(AutomationsNoticeKind.JobCompleted, job.Title));
                if (_state.SelectedJobId == job.Id)
                    Set(s => s with { SelectedJobId = null, SelectedJob = null });
            });
        }
        catch (Exception)
        {
            // Still present or unknown: keep the displayed state.
        }
    }

    /// <summary>
    /// In all-agents mode, the shared overview is applied at once and optionally refreshed without
    /// being awaited. Otherwise the agent's own overview loads in the background.
    /// </summary>
    public async Task LoadStatsAsync(bool refreshGlobalOverview = true)
    {
        var client = _client();
        if (client is null || !_state.Connected) return;
        // The overview source owns all-agent selection, caching, and throttling.
        // Scoped mode has a propagated filter, so its server counts are truthful.
        if (_state.IsAllAgents)
        {
            ApplyGlobalOverview(_overviewSource.State);
            if (refreshGlobalOverview) _overviewSource.RefreshAsync();
        }
        else
            _ = LoadScopedOverviewAsync();
        // The scoped strip fills independently: a failed wake read must not
        // keep the whole page spinning, and the other panels must appear early.
        var agent = _state.AgentFilter;
        // Stats get their own generation, so this strip can be superseded without touching the
        // overview or the list.
        var generation = ++_statsGeneration;
        try
        {
            // The four reads run concurrently. Two of the list queries ask for one row and use
            // only Total: the job count for the filter and the count with last run status "error".
            // The third takes the next run time of the first enabled job returned. If any read
            // fails, all four values are cleared together.
            var statusTask = client.GetCronStatusAsync();
            var allTask = client.ListCronJobsAsync(
                new CronListQuery { AgentId = agent, Limit = 1 });
            var nextTask = client.ListCronJobsAsync(
                new CronListQuery
                {
                    AgentId = agent,
                    Enabled = CronEnabledFilter.Enabled,
                    Limit = 1,
                });
            var failingTask = client.ListCronJobsAsync(
                new CronListQuery { AgentId = agent, LastRunStatus = "error", Limit = 1 });
            await Task.WhenAll(statusTask, allTask, nextTask, failingTask).ConfigureAwait(false);
            Post(() =>
            {
                if (generation != _statsGeneration) return;
                Set(s => s with
                {
                    Status = statusTask.Result,
                    StatusError = null,
                    ScopedTotal = allTask.Result.Total,
                    ScopedNextWakeAtMs = nextTask.Result.Jobs.FirstOrDefault()?.State.NextRunAtMs,
                    FailingCount = failingTask.Result.Total,
                });
            });
        }
        catch (Exception ex)
        {
            Post(() =>
            {
                if (generation != _statsGeneration) return;
                Set(s => s with
                {
                    Status = null,
                    StatusError = ex.Message,
                    ScopedTotal = null,
                    ScopedNextWakeAtMs = null,
                    FailingCount = null,
                });
            });
        }
    }

    /// <summary>
    /// Updates from the shared overview source are ignored while a single agent is selected.
    /// </summary>
    private void OnGlobalOverviewChanged(object? sender, AutomationsOverviewSnapshot snapshot)
    {
        if (_state.IsAllAgents) ApplyGlobalOverview(snapshot);
    }

    private void ApplyGlobalOverview(AutomationsOverviewSnapshot snapshot) =>
        Set(s => s with
        {
            OverviewJobs = snapshot.Jobs,
            OverviewLoaded = snapshot.HasLoaded,
            OverviewError = snapshot.Error,
            // Global "Last seen" follows the overview sync time rather than the
            // current filtered list, so filtering and pagination do not change it.
            LastSeenAtMs = snapshot.LastSyncAtMs,
        });

    /// <summary>
    /// Loads every job of the current agent, enabled jobs first and then disabled ones, 200 per
    /// page, sorted by next run time.
    /// </summary>
    private async Task LoadScopedOverviewAsync()
    {
        var client = _client();
        if (client is null || !_state.Connected) return;
        // The generation is bumped before the null-agent return, so an all-agents call still
        // retires any scoped load in flight.
        var generation = ++_overviewGeneration;
        var agent = _state.AgentFilter;
        if (agent is null) return;
        try
        {
            var jobs = new List<CronJob>();
            foreach (var enabled in new[] { CronEnabledFilter.Enabled, CronEnabledFilter.Disabled })
            {
                var offset = 0;
                while (true)
                {
                    var page = await client.ListCronJobsAsync(
                        new CronListQuery
                        {
                            AgentId = agent,
                            Enabled = enabled,
                            SortBy = CronSortBy.NextRunAtMs,
                            Limit = 200,
                            Offset = offset,
                        }).ConfigureAwait(false);
                    if (generation != _overviewGeneration || !_state.Connected || _disposed) return;
                    jobs.AddRange(page.Jobs);
                    if (!page.HasMore) break;
                    // A non-advancing cursor would otherwise poll this agent forever.
                    if (page.Jobs.Count == 0)
                        throw new InvalidOperationException(IncompletePageMessage);
                    offset += page.Jobs.Count;
                }
            }
            Post(() =>
            {
                // The agent check also drops a result that finishes after the filter moved, even
                // if no newer scoped load was started.
                if (generation != _overviewGeneration || agent != _state.AgentFilter) return;
                Set(s => s with
                {
                    OverviewJobs = [.. jobs.DistinctBy(job => job.Id, StringComparer.Ordinal)],
                    OverviewLoaded = true,
                    OverviewError = null,
                    LastSeenAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
            });
        }
        catch (Exception ex)
        {
            Post(() =>
            {
                if (generation != _overviewGeneration || agent != _state.AgentFilter) return;
                // A forbidden read empties the overview and marks it not loaded. Other errors keep
                // the previous jobs and loaded flag.
                bool denied = CronGatewayRequests.IsForbidden(ex);
                Set(s => s with
                {
                    OverviewError = ex.Message,
                    OverviewJobs = denied ? [] : s.OverviewJobs,
                    OverviewLoaded = !denied && s.OverviewLoaded,
                });
            });
        }
    }

    /// <summary>
    /// Finds a job by walking list pages, optionally widening to every agent, then selects it. The
    /// returned outcome is decided before the posted apply runs, so Revealed can still be returned
    /// if that apply is later superseded.
    /// </summary>
    public async Task<AutomationRevealOutcome> RevealAsync(
        string jobId, bool widenToAllAgents = false)
    {
        var client = _client();
        if (client is null || !_state.Connected) return AutomationRevealOutcome.Failed;
        // Bump even on scope-preserving reveals: a mutate tap can capture that
        // same generation, and its success must not refetch the agent list
        // the operator just deliberately left behind.
        var generation = ++_listGeneration;
        _listReloadPending = false;
        string? agent = _state.AgentFilter;
        var query = new CronListQuery { AgentId = agent };
        // The list query goes back to the defaults for the current agent, so sort and filter
        // choices are dropped for the reveal.
        Set(s => s with { ListQuery = query, ListLoading = true, ListLoadingMore = false });
        try
        {
            // Walk pages; reveal never appends to the visible list.
            var scan = await ScanForJobAsync(client, query, jobId, generation).ConfigureAwait(false);
            if (scan is null) return AutomationRevealOutcome.Superseded;
            // Widens only when the job was not found, the caller asked for it, and a specific
            // agent is filtered. A failed widening keeps the original agent's scan.
            if (!scan.Value.Found && widenToAllAgents && agent is not null)
            {
                // Widen to every agent only on explicit request; a reminder's own
                // agent might not be in the operator's current filter.
                var widened = await ScanForJobAsync(
                    client, query with { AgentId = null }, jobId, generation).ConfigureAwait(false);
                if (widened is null) return AutomationRevealOutcome.Superseded;
                if (widened.Value.Found) scan = widened;
            }
            bool found = scan.Value.Found;
            Post(() =>
            {
                if (generation != _listGeneration) return;
                // Capture before SetAgentFilter's bump, or apply re-arms it.
                var pendingQuery = _listReloadPending ? _state.ListQuery : null;
                // Moves the filter to the scanned scope, which is null after widening, without
                // starting another list load.
                if (scan.Value.Query.AgentId != _state.AgentFilter)
                    SetAgentFilter(scan.Value.Query.AgentId, reloadList: false);
                if (pendingQuery is not null)
                {
                    _listReloadPending = true;
                    Set(s => s with
                    {
                        ListQuery = pendingQuery with { AgentId = s.AgentFilter },
                    });
                }
                // Shows every row the scan walked through, then selects the job or raises
                // JobUnavailable with its id.
                ApplyListPage(scan.Value.Page, append: false, scan.Value.Query);
                Set(s => s with { ListLoading = false });
                if (found) Select(jobId);
                else Notify(new AutomationsNotice(AutomationsNoticeKind.JobUnavailable, jobId));
                ReloadListIfPending();
            });
            return found ? AutomationRevealOutcome.Revealed : AutomationRevealOutcome.NotFound;
        }
        catch (Exception ex)
        {
            Post(() =>
            {
                if (generation != _listGeneration) return;
                Set(s => s with { ListLoading = false, ListError = ex.Message });
                ReloadListIfPending();
            });
            return AutomationRevealOutcome.Failed;
        }
    }

    private readonly record struct RevealScan(
        CronListQuery Query, CronListPage Page, bool Found);

    // A null result means the walk was superseded — no scan result exists —
    // while (default, false) would look like an empty, successful scan.
    private async Task<RevealScan?> ScanForJobAsync(
        IOperatorGatewayClient client, CronListQuery query, string jobId, long generation)
    {
        var jobs = new List<CronJob>();
        while (true)
        {
            var page = await client.ListCronJobsAsync(
                query with { Offset = jobs.Count }).ConfigureAwait(false);
            if (generation != _listGeneration || !_state.Connected || _disposed) return null;
            jobs.AddRange(page.Jobs);
            if (page.HasMore && page.Jobs.Count == 0)
                throw new InvalidOperationException(IncompletePageMessage);
            if (!page.HasMore || jobs.Any(j => j.Id == jobId))
                return new RevealScan(query, page with { Jobs = jobs }, jobs.Any(j => j.Id == jobId));
        }
    }

    /// <summary>
    /// Re-selecting the current id does nothing. The list row stands in as the selection until the
    /// detail read returns, and recent runs load alongside it.
    /// </summary>
    public void Select(string? jobId)
    {
        if (jobId == _state.SelectedJobId) return;
        var row = jobId is null ? null : _state.Jobs.FirstOrDefault(j => j.Id == jobId);
        Set(s => s with { SelectedJobId = jobId, SelectedJob = row, SelectedError = null });
        if (jobId is null) return;
        _ = LoadSelectedAsync(jobId);
        ShowRecentRuns(jobId);
    }

    /// <summary>
    /// Reads one job's detail. The result is applied only if it is still the newest detail load and
    /// the job is still selected. A quiet load hides its errors.
    /// </summary>
    public async Task LoadSelectedAsync(string jobId, bool quiet = false)
    {
        var client = _client();
        if (client is null || !_state.Connected) return;
        var generation = ++_selectionGeneration;
        try
        {
            var job = await client.GetCronJobAsync(jobId).ConfigureAwait(false);
            Post(() =>
            {
                if (generation != _selectionGeneration || _state.SelectedJobId != jobId) return;
                // Keeps a known EffectiveAgentId from the list or the earlier selection when the
                // detail omits it.
                var current = _state.Jobs.FirstOrDefault(row => row.Id == jobId)
                    ?? _state.SelectedJob;
                job = job with
                {
                    EffectiveAgentId = job.EffectiveAgentId ?? current?.EffectiveAgentId,
                };
                // A running detail adds the marker. A non-running detail removes it unless this
                // store is tracking a run of its own for that job.
                var running = job.IsRunning
                    ? _state.RunningJobIds.Add(jobId)
                    : IsTrackedRun(jobId)
                        ? _state.RunningJobIds
                        : _state.RunningJobIds.Remove(jobId);
                Set(s => s with
                {
                    SelectedJob = job,
                    SelectedError = null,
                    Jobs = ReplaceRow(s.Jobs, job),
                    RunningJobIds = running,
                });
            });
        }
        catch (Exception ex)
        {
            Post(() =>
            {
                if (generation != _selectionGeneration
                    || _state.SelectedJobId != jobId || quiet) return;
                Set(s => s with { SelectedError = ex.Message });
            });
        }
    }

    /// <summary>
    /// Returns a new list in the same order. If the id is not in the list, nothing is added.
    /// </summary>
    private static IReadOnlyList<CronJob> ReplaceRow(IReadOnlyList<CronJob> jobs, CronJob job) =>
        [.. jobs.Select(j => j.Id == job.Id ? job : j)];

    // Optional, idempotent recent-history preview. It never moves the selected
    // agent, and any failure leaves every editing control exactly as it was.
    private void ShowRecentRuns(string jobId)
    {
        // The runs query is scoped by job id only, with no agent, so the history follows the job
        // across filters.
        Set(s => s with
        {
            RunsQuery = new CronRunsQuery { JobId = jobId },
            Runs = [],
            RunsLoaded = false,
            RunsError = null,
        });
        _ = LoadRunsAsync();
    }

    /// <summary>
    /// Loads the first page of runs for the job-scoped runs query. A quiet load skips the loading
    /// flag and does not clear an earlier error, but a failure still records the new error.
    /// </summary>
    public async Task LoadRunsAsync(bool quiet = false)
    {
        var client = _client();
        if (client is null || !_state.Connected) return;
        // Global history belongs to the Gateway's run-log surface, not this
        // per-job editor.
        if (!_state.RunsQuery.IsJobScope) return;
        var generation = ++_runsGeneration;
        var query = _state.RunsQuery with { Offset = 0 };
        if (!quiet)
            Set(s => s with { RunsLoading = true, RunsError = null });
        try
        {
            var page = await client.ListCronRunsAsync(query).ConfigureAwait(false);
            Post(() =>
            {
                if (generation != _runsGeneration) return;
                Set(s => s with { Runs = [.. page.Entries], RunsLoaded = true, RunsError = null });
            });
        }
        catch (Exception ex)
        {
            Post(() =>
            {
                if (generation != _runsGeneration) return;
                Set(s => s with { RunsError = ex.Message, RunsLoaded = true });
            });
        }
        finally
        {
            Post(() =>
            {
                if (generation != _runsGeneration) return;
                Set(s => s with { RunsLoading = false });
            });
        }
    }

    /// <summary>
    /// Prefers the selected job's detail over its list row, because the detail carries the freshest
    /// data.
    /// </summary>
    private CronJob? FindJob(string jobId) =>
        _state.SelectedJob?.Id == jobId
            ? _state.SelectedJob
            : _state.Jobs.FirstOrDefault(j => j.Id == jobId);

    /// <summary>
    /// Refuses when disconnected, without admin rights, or when the job is already busy. Passing a
    /// job also requires a ConfigRevision. On success the job is marked busy, and each path that
    /// continues must call EndMutation.
    /// </summary>
    private bool BeginMutation(string jobId, CronJob? revisioned = null)
    {
        if (!_state.Connected || !_state.CanManage || _state.BusyJobIds.Contains(jobId))
            return false;
        if (revisioned is not null && !HasRevision(revisioned)) return false;
        Set(s => s with { BusyJobIds = s.BusyJobIds.Add(jobId) });
        return true;
    }

    private void EndMutation(string jobId) =>
        Set(s => s with { BusyJobIds = s.BusyJobIds.Remove(jobId) });

    // run is async: it returns once the Gateway has ACCEPTED the run. Whether
    // a run is still in flight is read back from the Gateway, so one lost
    // response can never leave a control stuck forever.
    public async Task RunNowAsync(string jobId, CronRunMode mode = CronRunMode.Force)
    {
        // A job that already shows the running marker cannot be run again until the marker clears.
        var client = _client();
        var job = FindJob(jobId);
        if (client is null || job is null || _state.RunningJobIds.Contains(jobId)
            || !BeginMutation(jobId))
            return;
        // The invocation object's identity ties later callbacks to this request. A newer run or
        // ClearRunning replaces or removes it, and OwnsRun then makes this request's posted work a
        // no-op.
        var invocation = new RunInvocation();
        _localRuns[jobId] = invocation;
        Set(s => s with { RunningJobIds = s.RunningJobIds.Add(jobId) });
        try
        {
            var result = await client.RunCronJobDetailedAsync(
                jobId, force: mode == CronRunMode.Force, 12000).ConfigureAwait(false);
            Post(() =>
            {
                // Ownership is checked before the busy marker is released, so a stale response
                // cannot touch a newer run's state.
                if (!OwnsRun(jobId, invocation)) return;
                EndMutation(jobId);
                if (!result.Accepted || !result.Enqueued)
                {
                    // The running marker was already added before this request.
                    // A rejected run must clear it without recording completion.
                    ClearRunning(jobId);
                    Notify(new AutomationsNotice(
                        AutomationsNoticeKind.RunNotStarted, job.Title,
                        Reason: result.Reason, Detail: result.Error));
                    // Invalid specs can touch their own bookkeeping row.
                    if (result.Reason == "invalid-spec") _ = LoadRunsAsync(quiet: true);
                    // Another run already owns the job: adopt its state. An invalid
                    // spec still carries a full row, so stale enabled state reconciles.
                    _ = LoadListAsync();
                    return;
                }
                Notify(new AutomationsNotice(
                    AutomationsNoticeKind.RunQueued, job.Title, RunId: result.RunId));
                // A blank run id becomes null. The watcher then cannot match a run-log entry and
                // clears the marker only when its attempts or timeout run out.
                invocation.RunId = string.IsNullOrWhiteSpace(result.RunId)
                    ? null : result.RunId;
                StartRunWatcher(jobId, invocation);
            });
        }
        catch (Exception ex)
        {
            Post(() =>
            {
                if (!OwnsRun(jobId, invocation)) return;
                EndMutation(jobId);
                ClearRunning(jobId);
                Notify(new AutomationsNotice(
                    AutomationsNoticeKind.RunFailed, job.Title, Detail: ex.Message));
            });
        }
    }

    /// <summary>
    /// One watcher per invocation. Polling is grounded in the Gateway's run-log:
    /// once the accepted runId has an entry, the list is refreshed. Ninety
    /// seconds is only a leak guard; cancellation releases it as soon as the
    /// store is disposed.
    /// </summary>
    private void StartRunWatcher(string jobId, RunInvocation invocation)
    {
        // Starts only for the current invocation and cancels any older watcher for the same job
        // first.
        if (!OwnsRun(jobId, invocation)) return;
        CancelRunWatcher(jobId);
        // Linked to the store's lifetime, so Dispose cancels every watcher through one token.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _runWatchers[jobId] = cts;
        var token = cts.Token;
        var runId = invocation.RunId;
        _ = Task.Run(async () =>
        {
            try
            {
                var startedUtc = DateTimeOffset.UtcNow;
                // Each attempt waits first and then polls. If each poll took one second, every
                // attempt would cost about four seconds, and the time check would end the loop
                // after about 23 attempts (92 s) instead of 30.
                for (int attempt = 0; attempt < RunPollAttempts && !token.IsCancellationRequested; attempt++)
                {
                    await _delay(RunPollInterval, token).ConfigureAwait(false);
                    if (await PollRunCompletedAsync(jobId, runId, cts).ConfigureAwait(false)) return;
                    if (DateTimeOffset.UtcNow - startedUtc >= RunSafetyTimeout) break;
                }
                // On timeout, the marker is cleared and the list reloads, so the Gateway's row
                // decides again whether the job is running.
                Post(() =>
                {
                    if (!OwnsWatcher(jobId, cts)) return;
                    ClearRunning(jobId);
                    _ = LoadListAsync();
                });
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// Asks the run log for this job and run id, and checks the returned entries locally for both
    /// ids. Without a run id it reports not completed.
    /// </summary>
    private async Task<bool> PollRunCompletedAsync(
        string jobId, string? runId, CancellationTokenSource watcher)
    {
        var client = _client();
        if (client is null || runId is null) return false;
        try
        {
            var page = await client.ListCronRunsAsync(
                new CronRunsQuery { JobId = jobId, RunId = runId, Limit = RunPollLimit })
                .ConfigureAwait(false);
            bool completed = page.Entries.Any(entry =>
                entry.JobId == jobId && string.Equals(entry.RunId, runId, StringComparison.Ordinal));
            if (completed)
                Post(() =>
                {
                    // Only the current watcher may clear the marker. A replaced or cancelled
                    // watcher's result is ignored.
                    if (!OwnsWatcher(jobId, watcher)) return;
                    ClearRunning(jobId);
                    // A deleteAfterRun job disappears from the list once it ends.
                    _ = LoadListAsync();
                    // Also refreshes stats, and the selected detail and run history when they
                    // belong to this job.
                    _ = LoadStatsAsync();
                    if (_state.SelectedJobId == jobId) _ = LoadSelectedAsync(jobId, quiet: true);
                    if (_state.RunsLoaded && _state.RunsQuery.JobId == jobId)
                        _ = LoadRunsAsync(quiet: true);
                });
            return completed;
        }
        catch (Exception)
        {
            // A transient failure must not silently truncate the 90-second run guard.
            return false;
        }
    }

    /// <summary>
    /// Both checks compare by reference, so a new watcher or invocation for the same job id does
    /// not count as the same one.
    /// </summary>
    private bool OwnsWatcher(string jobId, CancellationTokenSource watcher) =>
        _runWatchers.TryGetValue(jobId, out var current) && ReferenceEquals(current, watcher);

    private bool OwnsRun(string jobId, RunInvocation invocation) =>
        _localRuns.TryGetValue(jobId, out var current) && ReferenceEquals(current, invocation);

    private bool IsTrackedRun(string jobId) => _localRuns.ContainsKey(jobId);

    /// <summary>
    /// Cancels the watcher and drops the local invocation. Run markers in the snapshot stay
    /// unchanged.
    /// </summary>
    private void ForgetRun(string jobId)
    {
        CancelRunWatcher(jobId);
        _localRuns.Remove(jobId);
    }

    /// <summary>
    /// Removes the marker only when present, so no Changed event is raised when there is nothing to
    /// change.
    /// </summary>
    private void ClearRunning(string jobId)
    {
        ForgetRun(jobId);
        if (_state.RunningJobIds.Contains(jobId))
            Set(s => s with { RunningJobIds = s.RunningJobIds.Remove(jobId) });
    }

    private void CancelRunWatcher(string jobId)
    {
        // The entry is removed before cancelling, so OwnsWatcher already fails for this source
        // when its loop reacts.
        if (_runWatchers.Remove(jobId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private void CancelAllRunWatchers()
    {
        // Iterates over a copy because CancelRunWatcher removes entries from the dictionary.
        foreach (var id in _runWatchers.Keys.ToList()) CancelRunWatcher(id);
    }

    private void AfterSuccessfulMutation()
    {
        if (_afterSuccessfulMutationAsync is { } after) _ = after();
    }

    /// <summary>
    /// Sends a patch containing only the enabled flag, so the job's other settings stay as they
    /// are.
    /// </summary>
    public Task SetEnabledAsync(string jobId, bool enabled) =>
        UpdateAsync(
            jobId, new JsonObject { ["enabled"] = enabled },
            enabled ? AutomationsNoticeKind.Enabled : AutomationsNoticeKind.Disabled);

    /// <summary>
    /// Runs a revisioned patch on a listed or selected job. It refuses jobs without a revision, and
    /// on success applies the returned job, notifies and refetches.
    /// </summary>
    private async Task UpdateAsync(
        string jobId, JsonObject patch, AutomationsNoticeKind successNotice)
    {
        var client = _client();
        var job = FindJob(jobId);
        if (client is null || job is null || !BeginMutation(jobId, job)) return;
        try
        {
            var updated = await client.UpdateCronJobDetailedAsync(
                jobId, job.ConfigRevision!, patch).ConfigureAwait(false);
            Post(() =>
            {
                EndMutation(jobId);
                ApplyUpdated(updated);
                Notify(new AutomationsNotice(successNotice, updated.Title));
                _ = LoadListAsync();
                _ = LoadStatsAsync();
                AfterSuccessfulMutation();
            });
        }
        catch (Exception ex)
        {
            await HandleMutationFailureAsync(client, job, ex).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Releases the busy marker on every branch. A revision conflict refetches the job, applies it
    /// when the read succeeds, and reports whether that refresh worked.
    /// </summary>
    private async Task HandleMutationFailureAsync(
        IOperatorGatewayClient client, CronJob job, Exception ex)
    {
        if (!CronGatewayRequests.IsRevisionConflict(ex))
        {
            Post(() =>
            {
                EndMutation(job.Id);
                Notify(new AutomationsNotice(
                    AutomationsNoticeKind.OperationFailed, job.Title, Detail: ex.Message));
            });
            return;
        }
        CronJob? latest = null;
        try
        {
            latest = await client.GetCronJobAsync(job.Id).ConfigureAwait(false);
        }
        catch (Exception) { }
        Post(() =>
        {
            EndMutation(job.Id);
            if (latest is not null) ApplyUpdated(latest);
            Notify(new AutomationsNotice(
                latest is null
                    ? AutomationsNoticeKind.RevisionConflictRefreshFailed
                    : AutomationsNoticeKind.RevisionConflictRefreshed,
                job.Title));
            _ = LoadListAsync();
        });
    }

    /// <summary>
    /// Also raises a MissingRevision notice when it returns false, so callers need not report it
    /// again.
    /// </summary>
    private bool HasRevision(CronJob job)
    {
        if (!string.IsNullOrEmpty(job.ConfigRevision)) return true;
        // Guessing a revision instead would just guarantee a conflict.
        Notify(new AutomationsNotice(AutomationsNoticeKind.MissingRevision, job.Title));
        return false;
    }

    /// <summary>
    /// Replaces the row only if it is listed, and the selection only if it points at this job.
    /// </summary>
    private void ApplyUpdated(CronJob job)
    {
        Set(s => s with
        {
            Jobs = ReplaceRow(s.Jobs, job),
            SelectedJob = s.SelectedJobId == job.Id ? job : s.SelectedJob,
        });
    }

    /// <summary>
    /// Running jobs cannot be removed. The job is marked as removed by the user before the request,
    /// so a list refresh during the request does not report it as a finished one-shot.
    /// </summary>
    public async Task RemoveAsync(string jobId)
    {
        var client = _client();
        var job = FindJob(jobId);
        if (client is null || job is null || _state.RunningJobIds.Contains(jobId)
            || !BeginMutation(jobId, job))
            return;
        _removedByUser.Add(jobId);
        try
        {
            await client.RemoveCronJobDetailedAsync(jobId, job.ConfigRevision!).ConfigureAwait(false);
            Post(() =>
            {
                EndMutation(jobId);
                Set(s => s with
                {
                    Jobs = [.. s.Jobs.Where(j => j.Id != jobId)],
                    Total = s.Total is { } total ? Math.Max(0, total - 1) : null,
                    SelectedJobId = s.SelectedJobId == jobId ? null : s.SelectedJobId,
                    SelectedJob = s.SelectedJobId == jobId ? null : s.SelectedJob,
                });
                Notify(new AutomationsNotice(AutomationsNoticeKind.Removed, job.Title));
                _ = LoadListAsync();
                _ = LoadStatsAsync();
                AfterSuccessfulMutation();
            });
        }
        catch (Exception ex) when (CronGatewayRequests.IsJobNotFound(ex))
        {
            // A removal retry must converge: a first attempt whose response was
            // lost has already removed the job, and the retry's miss is that
            // same success rather than an error.
            Post(() =>
            {
                EndMutation(jobId);
                Set(s => s with
                {
                    Jobs = [.. s.Jobs.Where(j => j.Id != jobId)],
                    Total = s.Total is { } total ? Math.Max(0, total - 1) : null,
                    SelectedJobId = s.SelectedJobId == jobId ? null : s.SelectedJobId,
                    SelectedJob = s.SelectedJobId == jobId ? null : s.SelectedJob,
                });
                Notify(new AutomationsNotice(AutomationsNoticeKind.Removed, job.Title));
                _ = LoadListAsync();
                _ = LoadStatsAsync();
                AfterSuccessfulMutation();
            });
        }
        catch (Exception ex)
        {
            // Any other failure undoes the removal mark, so a later disappearance is judged
            // normally.
            Post(() => _removedByUser.Remove(jobId));
            await HandleMutationFailureAsync(client, job, ex).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks, in order, the connection, admin rights, form problems, the revision when editing,
    /// and building the definition, before any request is sent. Each failure returns its own result
    /// variant. Unlike the other mutations, it does not mark the job busy.
    /// </summary>
    public async Task<AutomationsSaveResult> SaveAsync(
        CronJobForm form, CronJob? editing, CronJob? cloneSource = null, bool runAfterCreate = false)
    {
        var client = _client();
        if (client is null || !_state.Connected)
            return new AutomationsSaveResult.Failed("The Gateway is not connected.");
        if (!_state.CanManage)
            return new AutomationsSaveResult.Failed(
                "Automation changes require operator.admin access.");
        var normalized = form.Normalize();
        var problems = normalized.ValidateForNative(editing, cloneSource);
        if (problems.Count > 0) return new AutomationsSaveResult.Invalid(problems);
        if (editing is not null && string.IsNullOrEmpty(editing.ConfigRevision))
            return new AutomationsSaveResult.MissingRevision();

        JsonObject definition;
        try
        {
            // Only FormatException and InvalidOperationException from building become Failed.
            // Other exception types are not caught here.
            definition = normalized.BuildDefinition(editing, cloneSource);
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            return new AutomationsSaveResult.Failed(ex.Message);
        }

        try
        {
            CronJob saved;
            if (editing is not null)
            {
                saved = await client.UpdateCronJobDetailedAsync(
                    editing.Id, editing.ConfigRevision!, definition).ConfigureAwait(false);
            }
            else
            {
                // Gateway validation rejects an owner it cannot resolve, so pin
                // create to the visible agent unless the native preset asked for
                // another known existing agent.
                if (!definition.ContainsKey("agentId"))
                    definition["agentId"] = _state.DefaultAgentId;
                saved = await client.AddCronJobDetailedAsync(definition).ConfigureAwait(false);
            }
            Post(() =>
            {
                ApplyUpdated(saved);
                Notify(new AutomationsNotice(editing is null
                    ? AutomationsNoticeKind.Created : AutomationsNoticeKind.Saved, saved.Title));
                // The saved job becomes the selection, and its run history loads.
                Set(s => s with { SelectedJobId = saved.Id, SelectedJob = saved });
                ShowRecentRuns(saved.Id);
                _ = LoadListAsync();
                _ = LoadStatsAsync();
                AfterSuccessfulMutation();
                // Only a new job runs after saving, using RunNowAsync's default Force mode.
                if (runAfterCreate && editing is null)
                    _ = RunNowAsync(saved.Id);
            });
            return new AutomationsSaveResult.Saved(saved);
        }
        catch (Exception ex) when (editing is not null && CronGatewayRequests.IsRevisionConflict(ex))
        {
            CronJob? latest = null;
            try
            {
                latest = await client.GetCronJobAsync(editing.Id).ConfigureAwait(false);
            }
            catch (Exception) { }
            if (latest is not null) Post(() => ApplyUpdated(latest));
            return new AutomationsSaveResult.Conflict(latest);
        }
        catch (Exception ex)
        {
            return new AutomationsSaveResult.Failed(ex.Message);
        }
    }

    public void Dispose()
    {
        // Watchers are cancelled before the lifetime source is disposed. Setting _disposed then
        // turns later Set and Post calls into no-ops.
        if (_disposed) return;
        CancelAllRunWatchers();
        _lifetime.Cancel();
        _lifetime.Dispose();
        _disposed = true;
        _overviewSource.Changed -= OnGlobalOverviewChanged;
        if (_ownsOverviewSource) _overviewSource.Dispose();
    }

    /// <summary>
    /// Identifies one run request by reference. RunId stays null until the Gateway accepts the run
    /// with a non-blank id.
    /// </summary>
    private sealed class RunInvocation
    {
        public string? RunId { get; set; }
    }
}
