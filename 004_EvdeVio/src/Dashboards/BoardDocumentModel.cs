/*
 * Keeps one dashboard board's view state as an immutable snapshot and republishes it through
 * Changed whenever a Gateway load, a tab choice, a widget report or a progress-card read changes
 * it. LoadAsync folds overlapping load requests into one trailing reload. Each load takes a
 * generation number, and Apply checks that number inside the posted callback before publishing.
 * Gateway events become queued refreshes or progress reads rather than direct state changes. Every
 * publish passes through ReconcileProgress, which maps the active tab's progress widgets onto
 * shared per-session read records and starts any reads still owed.
 */
using SelvaVia.Shared;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Services;
using System.Collections.Immutable;

namespace EvdeVio.Dashboards;

/// <summary>
/// Per-dashboard document state.  All public members are tray-UI-thread only;
/// the supplied post delegate marshals Gateway-callback results back onto the
/// resolved UI context.  A newer document generation discards older snapshot
/// and ticket-refresh results, so a second session can never replace a first
/// session's board.
/// </summary>
internal sealed class BoardDocumentModel : IDisposable
{
    /// <summary>
    /// Number of unauthorized reports for one widget at which refreshing stops. With 3, the first
    /// two reports queue a refresh and the third records a RepeatedRejection failure instead.
    /// </summary>
    public const int MaxUnauthorizedRefreshes = 3;

    private readonly IBoardGatewayClient _client;
    private readonly BoardSessionTarget _target;
    private readonly Action<Action> _post;
    private readonly Func<TimeSpan, Action, IDisposable> _schedule;
    /// <summary>
    /// Rejection count per widget name. It is cleared when the widget reports ready or is retried,
    /// so counting restarts from 1.
    /// </summary>
    private readonly Dictionary<string, int> _unauthorizedCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Names whose frame ticket was rejected and that wait for a load to deliver a different
    /// FrameUrl. A failed load marks every name here RefreshUnavailable.
    /// </summary>
    private readonly HashSet<string> _waitingForTicket = new(StringComparer.Ordinal);
    /// <summary>
    /// One read record per normalized session key, so widgets pointing at the same session share
    /// one fetch and one view state.
    /// </summary>
    private readonly Dictionary<string, ProgressRead> _progressReads = new(StringComparer.Ordinal);
    /// <summary>
    /// Widget name to its _progressReads key. It is rebuilt on every reconcile from the active
    /// tab's widgets only.
    /// </summary>
    private readonly Dictionary<string, string> _widgetProgressTargets = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _loading, _reloadPending and _loadTask, because RunLoadsAsync resumes off the UI
    /// context after ConfigureAwait(false).
    /// </summary>
    private readonly object _loadGate = new();
    /// <summary>
    /// The running load chain, returned to callers that arrive while it is still going.
    /// </summary>
    private Task _loadTask = Task.CompletedTask;
    private BoardSessionDefaults? _sessionDefaults;
    /// <summary>
    /// Timer for the next ticket renewal, replaced after each successful load.
    /// </summary>
    private IDisposable? _renewal;
    /// <summary>
    /// Bumped at the start of each load and in Dispose. A posted result applies only while its
    /// captured value still equals this, so results from older loads are dropped.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set to 1 while a refresh is posted but not yet run, so a burst of events posts a single
    /// LoadAsync.
    /// </summary>
    private int _refreshQueued;
    private bool _loading;
    private bool _reloadPending;
    /// <summary>
    /// Tab asked for by a focus command before the board had it, plus the generation at request
    /// time. A load that shows the tab selects it. A load started after the request that still
    /// lacks the tab drops it, while a load already running keeps it pending.
    /// </summary>
    private (string Key, int Generation)? _pendingFocus;
    private bool _disposed;
    /// <summary>
    /// Floor on the renewal delay, so short ticket lifetimes cannot schedule reloads closer
    /// together than this.
    /// </summary>
    private static readonly TimeSpan s_minimumRenewal = TimeSpan.FromSeconds(5);

    public BoardDocumentSnapshot Snapshot { get; private set; } = BoardDocumentSnapshot.Initial;
    public event Action<BoardDocumentSnapshot>? Changed;

    public BoardDocumentModel(
        IBoardGatewayClient client,
        BoardSessionTarget target,
        Action<Action> post,
        Func<TimeSpan, Action, IDisposable> schedule,
        BoardDocumentSnapshot? previousView = null)
    {
        _client = client;
        _target = target;
        _post = post;
        _schedule = schedule;
        // Only the tab selection carries over; board, status and failures start from Initial and
        // come from the first load.
        if (previousView is not null)
        {
            Snapshot = BoardDocumentSnapshot.Initial with
            {
                ActiveTabId = previousView.ActiveTabId,
                VisitedTabs = previousView.VisitedTabs
            };
        }
        // Each handler is detached again in Dispose.
        _client.BoardChanged += OnBoardChanged;
        _client.BoardCommandReceived += OnBoardCommand;
        _client.ProgressCardChanged += OnProgressCardChanged;
        _client.SessionListChanged += OnSessionListChanged;
    }

    public Task LoadAsync()
    {
        lock (_loadGate)
        {
            // A call during a running load only marks one more pass and shares the running task.
            // Three calls during one load still give just the current pass plus one reload.
            if (_loading)
            {
                _reloadPending = true;
                return _loadTask;
            }
            _loading = true;
            return _loadTask = RunLoadsAsync();
        }
    }

    public Task RefreshAsync()
    {
        // Asks for every tracked progress card again before reloading the board; reads already in
        // flight are marked for replay instead.
        RefreshProgressCards();
        return LoadAsync();
    }

    private async Task RunLoadsAsync()
    {
        while (true)
        {
            await LoadOnceAsync().ConfigureAwait(false);
            lock (_loadGate)
            {
                // Tested under the lock so a LoadAsync call cannot set _reloadPending between this
                // check and clearing _loading and be lost. Disposal also ends the loop.
                if (!_reloadPending || _disposed)
                {
                    _loading = false;
                    return;
                }
                _reloadPending = false;
            }
        }
    }

    private async Task LoadOnceAsync()
    {
        // Tags every Apply from this pass; if another load or Dispose bumps the counter before the
        // post runs, this pass's result is discarded.
        var generation = Interlocked.Increment(ref _generation);
        // Keeps any shown board and changes only the status.
        if (!_client.IsConnectedToGateway)
        {
            await Apply(generation, current => current with { Status = DashboardLoadStatus.Disconnected }).ConfigureAwait(false);
            return;
        }
        // Without read access the board is removed, not just flagged.
        if (!BoardAccessPolicy.CanRead(_client))
        {
            await Apply(generation, current => current with
            {
                Status = DashboardLoadStatus.Unavailable,
                Board = null
            }).ConfigureAwait(false);
            return;
        }
        try
        {
            var board = await _client.GetBoardAsync(_target, 15000).ConfigureAwait(false);
            var tabIds = board.Tabs.Select(tab => tab.TabId).ToHashSet(StringComparer.Ordinal);
            // A widget pointing at an unlisted tab rejects the whole board; the catch below
            // reports it like any other load failure.
            if (board.Widgets.Any(widget => !tabIds.Contains(widget.TabId)))
                throw new InvalidOperationException("The Gateway returned a board with widgets referencing missing tabs.");
            // Read here, alongside the board, and captured into the posted update.
            var kinds = _client.PluginWidgetKinds;
            var gatewayOrigin = _client.GatewayHttpOrigin;
            // Renewal is scheduled only after a publish that actually happened, so a stale board
            // never sets the timer.
            await Apply(generation, current => ApplyPendingFocus(AcceptTickets(current, board, kinds, gatewayOrigin), generation),
                () => ScheduleRenewal(board)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failure keeps any board already shown and its status, recording only the message;
            // with no board yet the status becomes Error. Widgets still waiting for a ticket get
            // RefreshUnavailable, since no new URL came.
            await Apply(generation, current => current with
            {
                Status = current.Board is null ? DashboardLoadStatus.Error : current.Status,
                Error = ex.Message,
                TicketFailures = current.TicketFailures.SetItems(_waitingForTicket
                    .Select(name => KeyValuePair.Create(name, BoardWidgetTicketFailure.RefreshUnavailable)))
            }).ConfigureAwait(false);
        }
    }

    public void SelectTab(string tabId)
    {
        var current = Snapshot;
        // Before a board exists, for unknown tabs and for the tab already active, nothing is
        // published, so Changed fires only on a real switch.
        if (current.Board is null || !HasTab(current.Board, tabId) || current.ActiveTabId == tabId)
            return;
        Publish(current with { ActiveTabId = tabId, VisitedTabs = current.VisitedTabs.Add(tabId) });
    }

    public void ReportWidgetUnauthorized(string name)
    {
        // TryGetValue leaves count at 0 for a new name, so the first report stores 1.
        _unauthorizedCounts.TryGetValue(name, out var count);
        _unauthorizedCounts[name] = ++count;
        // At the limit the widget stops waiting and shows a failure instead of triggering another
        // reload.
        if (count >= MaxUnauthorizedRefreshes)
        {
            _waitingForTicket.Remove(name);
            Publish(Snapshot with
            {
                TicketFailures = Snapshot.TicketFailures.SetItem(name, BoardWidgetTicketFailure.RepeatedRejection)
            });
            return;
        }
        // Below the limit the widget waits for a load that brings a new FrameUrl.
        _waitingForTicket.Add(name);
        QueueRefresh();
    }

    public void ReportWidgetReady(string name)
    {
        _unauthorizedCounts.Remove(name);
        _waitingForTicket.Remove(name);
        if (Snapshot.TicketFailures.ContainsKey(name))
            Publish(Snapshot with { TicketFailures = Snapshot.TicketFailures.Remove(name) });
    }

    public void RetryWidget(string name)
    {
        // Clears both the count and the failure, so the widget gets the full number of refreshes
        // again.
        _unauthorizedCounts.Remove(name);
        _waitingForTicket.Remove(name);
        Publish(Snapshot with { TicketFailures = Snapshot.TicketFailures.Remove(name) });
        QueueRefresh();
    }

    public void RetryProgress(string widgetName)
    {
        // Returns quietly unless the widget was a progress widget on the active tab at the last
        // reconcile.
        if (!_widgetProgressTargets.TryGetValue(widgetName, out var key)
            || !_progressReads.TryGetValue(key, out var read))
            return;
        // If RequestProgressRead returns early because the client is offline or lacks access, this
        // stays false and a later connected reconcile starts the read.
        read.HasAttempted = false;
        // A cached card stays visible; Loading is shown only when there is none.
        if (read.State.Card is null)
            read.State = new BoardProgressViewState(BoardProgressLoadStatus.Loading);
        RequestProgressRead(read);
        // Republishes so the new state reaches the shared entries of every widget in the group.
        Publish(Snapshot);
    }

    private BoardDocumentSnapshot AcceptTickets(
        BoardDocumentSnapshot current,
        BoardSnapshot board,
        ImmutableArray<PluginWidgetKind> kinds,
        Uri? gatewayOrigin)
    {
        var failures = current.TicketFailures;
        foreach (var name in _waitingForTicket.ToArray())
        {
            var replacement = board.Widgets.FirstOrDefault(widget => widget.Name == name);
            var previous = current.Board?.Widgets.FirstOrDefault(widget => widget.Name == name);
            // A waiting widget is satisfied only when the new board has it with a non-null
            // FrameUrl different from the one shown. If the same URL comes back, it keeps waiting
            // and its failure entry stays.
            if (replacement is null || replacement.FrameUrl is null || replacement.FrameUrl == previous?.FrameUrl)
                continue;
            _waitingForTicket.Remove(name);
            failures = failures.Remove(name);
        }
        // Accept copies the current failures; the pruned set replaces them.
        return Accept(current, board, kinds, gatewayOrigin) with { TicketFailures = failures };
    }

    /// <summary>Pure snapshot acceptance rule used by UI and unit tests.</summary>
    internal static BoardDocumentSnapshot Accept(
        BoardDocumentSnapshot current,
        BoardSnapshot board,
        ImmutableArray<PluginWidgetKind> kinds,
        Uri? gatewayOrigin)
    {
        // Keeps the current tab if the new board still has it, otherwise falls back to
        // DefaultTabId; visited tabs are pruned to those still present.
        var active = HasTab(board, current.ActiveTabId) ? current.ActiveTabId : board.DefaultTabId;
        var visited = current.VisitedTabs
            .Where(tab => HasTab(board, tab))
            .ToImmutableHashSet(StringComparer.Ordinal);
        // An empty active id is never added to the visited set.
        if (active.Length > 0)
            visited = visited.Add(active);
        return current with
        {
            Status = DashboardLoadStatus.Ready,
            Board = board,
            Error = null,
            ActiveTabId = active,
            VisitedTabs = visited,
            PluginWidgetKinds = kinds,
            GatewayOrigin = gatewayOrigin
        };
    }

    private BoardDocumentSnapshot ApplyPendingFocus(BoardDocumentSnapshot next, int generation)
    {
        // Nothing pending means the snapshot passes through unchanged.
        if (_pendingFocus is not var (tabId, requestedGeneration))
            return next;
        if (next.Board is { } board && HasTab(board, tabId))
        {
            _pendingFocus = null;
            return next with { ActiveTabId = tabId, VisitedTabs = next.VisitedTabs.Add(tabId) };
        }
        // A load with a later generation than the request that still lacks the tab ends the wait.
        if (generation > requestedGeneration)
            _pendingFocus = null;
        return next;
    }

    private void FocusTab(string tabId)
    {
        // A tab already on the shown board is selected at once and any older pending request is
        // dropped.
        if (Snapshot.Board is { } board && HasTab(board, tabId))
        {
            _pendingFocus = null;
            SelectTab(tabId);
            return;
        }
        // Volatile.Read because LoadOnceAsync bumps _generation off the UI context.
        _pendingFocus = (tabId, Volatile.Read(ref _generation));
        QueueRefresh();
    }

    /// <summary>
    /// A tab counts as present if listed in Tabs or named by any widget; an empty id never matches.
    /// </summary>
    private static bool HasTab(BoardSnapshot board, string tabId) =>
        tabId.Length > 0 && (board.Tabs.Any(tab => tab.TabId == tabId) || board.Widgets.Any(widget => widget.TabId == tabId));

    private void ScheduleRenewal(BoardSnapshot board)
    {
        _renewal?.Dispose();
        _renewal = null;
        // Shortest TTL among widgets that hold a ticket with a positive TTL. It is 0 when there
        // are none, and then no timer is set.
        var ttl = board.Widgets
            .Where(widget => widget.ViewTicket is not null && widget.ViewTicketTtlMs is > 0)
            .Select(widget => widget.ViewTicketTtlMs!.Value)
            .DefaultIfEmpty(0)
            .Min();
        if (ttl <= 0 || _disposed)
            return;
        // Renews at 80% of the shortest TTL. A 60000 ms TTL gives 48 s; a 4000 ms TTL gives 3.2 s,
        // which is raised to the 5 s floor.
        var delay = TimeSpan.FromMilliseconds(ttl * 0.8);
        _renewal = _schedule(delay < s_minimumRenewal ? s_minimumRenewal : delay, QueueRefresh);
    }

    private void OnBoardChanged(object? sender, BoardChangedEvent e)
    {
        // Matches either the session key on the loaded board or the key this model was opened
        // with.
        var sessionKey = Snapshot.Board?.SessionKey ?? _target.SessionKey;
        if (string.Equals(e.SessionKey, sessionKey, StringComparison.Ordinal)
            || string.Equals(e.SessionKey, _target.SessionKey, StringComparison.Ordinal))
            QueueRefresh();
    }

    private void OnBoardCommand(object? sender, BoardCommandEvent e)
    {
        // Only focus_tab commands that carry a tab id are handled.
        if (e.Kind != "focus_tab" || e.TabId is null)
            return;
        var sessionKey = Snapshot.Board?.SessionKey ?? _target.SessionKey;
        if (!string.Equals(e.SessionKey, sessionKey, StringComparison.Ordinal)
            && !string.Equals(e.SessionKey, _target.SessionKey, StringComparison.Ordinal))
            return;
        // FocusTab runs on the UI context, where Snapshot and _pendingFocus are read and written.
        _post(() => FocusTab(e.TabId));
    }

    private void QueueRefresh()
    {
        // Exchange returns 1 while a refresh is already posted, so repeated calls add nothing
        // until it runs.
        if (_disposed || Interlocked.Exchange(ref _refreshQueued, 1) == 1)
            return;
        _post(() =>
        {
            // Reset before loading, so an event during the load can queue another refresh, which
            // LoadAsync folds into a pending reload.
            Interlocked.Exchange(ref _refreshQueued, 0);
            if (!_disposed)
                _ = LoadAsync();
        });
    }

    private Task Apply(
        int generation,
        Func<BoardDocumentSnapshot, BoardDocumentSnapshot> update,
        Action? afterPublish = null)
    {
        // RunContinuationsAsynchronously keeps the awaiting load loop from resuming inside this UI
        // callback.
        var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _post(() =>
        {
            try
            {
                // Stale generations and disposal skip the update. The finally still completes the
                // task, so the load loop never waits forever, even when update throws.
                if (!_disposed && generation == _generation)
                {
                    Publish(update(Snapshot));
                    afterPublish?.Invoke();
                }
            }
            finally
            {
                applied.TrySetResult();
            }
        });
        return applied.Task;
    }

    private void Publish(BoardDocumentSnapshot snapshot)
    {
        if (_disposed)
            return;
        // Progress states are folded in before storing, so listeners never see a snapshot without
        // them.
        var next = ReconcileProgress(snapshot, out var toLoad);
        Snapshot = next;
        Changed?.Invoke(next);
        // Reads start after Changed, so listeners see the Loading state first.
        foreach (var read in toLoad)
            RequestProgressRead(read);
    }

    private BoardDocumentSnapshot ReconcileProgress(
        BoardDocumentSnapshot snapshot,
        out List<ProgressRead> toLoad)
    {
        toLoad = new List<ProgressRead>();
        var board = snapshot.Board;
        // Only progress widgets on the active tab get reads; hidden tabs start theirs when
        // selected.
        var progressWidgets = (board?.WidgetsForTab(snapshot.ActiveTabId) ?? ImmutableArray<BoardWidget>.Empty)
            .Where(widget => BoardWidgetBodyPolicy.Resolve(widget, snapshot.PluginWidgetKinds) == BoardWidgetBodyKind.Progress)
            .ToArray();
        var widgetGroups = progressWidgets
            .Select(widget => (Widget: widget, Target: ProgressTarget(widget)))
            .GroupBy(item => ProgressCardSessionIdentity.NormalizeSessionKeyForComparison(item.Target.WireKey), StringComparer.Ordinal)
            .ToArray();
        var activeKeys = widgetGroups.Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        // Records for sessions no longer shown are dropped. Any fetch still running for them then
        // fails IsCurrent and is ignored.
        foreach (var key in _progressReads.Keys.Where(key => !activeKeys.Contains(key)).ToArray())
            _progressReads.Remove(key);
        _widgetProgressTargets.Clear();

        var connected = _client.IsConnectedToGateway && BoardAccessPolicy.CanReadProgress(_client);
        var builder = ImmutableDictionary.CreateBuilder<string, BoardProgressViewState>(StringComparer.Ordinal);
        foreach (var group in widgetGroups)
        {
            if (!_progressReads.TryGetValue(group.Key, out var read))
            {
                // The group's first widget supplies the target for the whole group, since all
                // share one normalized key.
                read = new ProgressRead(group.Key, group.First().Target);
                _progressReads.Add(group.Key, read);
            }
            var names = group.Select(item => item.Widget.Name).ToArray();
            foreach (var name in names)
                _widgetProgressTargets[name] = group.Key;

            // Without progress access the state becomes Unavailable and counts as attempted, so no
            // read starts.
            if (!BoardAccessPolicy.CanReadProgress(_client))
            {
                read.State = new BoardProgressViewState(BoardProgressLoadStatus.Unavailable);
                read.HasAttempted = true;
            }
            else if (!connected && read.State.Card is null)
            {
                read.State = new BoardProgressViewState(BoardProgressLoadStatus.Unavailable);
            }
            else if (connected && !read.HasAttempted && !read.InFlight)
            {
                if (read.State.Card is null)
                    read.State = new BoardProgressViewState(BoardProgressLoadStatus.Loading);
                toLoad.Add(read);
            }

            foreach (var name in names)
                builder[name] = read.State;
        }
        return snapshot with { ProgressCards = builder.ToImmutable() };
    }

    private ProgressCardTarget ProgressTarget(BoardWidget widget)
    {
        var sessionKey = _target.SessionKey;
        // A non-blank string sessionKey in the widget's props overrides the board's key, trimmed.
        if (widget.Props is { ValueKind: System.Text.Json.JsonValueKind.Object } props
            && props.TryGetProperty("sessionKey", out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString()))
        {
            sessionKey = value.GetString()!.Trim();
        }
        // The agent id comes from the widget key's suffix, else from the board key's suffix, else
        // from the target's AgentId.
        var boardAgentSuffix = ProgressCardSessionIdentity.TryParseAgentSessionKey(sessionKey, out var suffixAgentId, out _)
            ? suffixAgentId
            : ProgressCardSessionIdentity.TryParseAgentSessionKey(_target.SessionKey, out var boardSuffixAgentId, out _)
                ? boardSuffixAgentId
                : _target.AgentId;
        var board = new BoardSessionTarget(sessionKey, boardAgentSuffix);
        return ProgressCardSessionIdentity.Resolve(board, SessionDefaults());
    }

    private BoardSessionDefaults SessionDefaults() =>
        _sessionDefaults ??= _client.SessionDefaults;

    /// <summary>
    /// Only the exact instance still stored under its key counts. A record dropped and recreated
    /// for the same key does not match, so old results cannot land on it.
    /// </summary>
    private bool IsCurrent(ProgressRead read) =>
        !_disposed
        && _progressReads.TryGetValue(read.Key, out var current)
        && ReferenceEquals(current, read);

    private void RequestProgressRead(ProgressRead read)
    {
        if (_disposed || !_client.IsConnectedToGateway || !BoardAccessPolicy.CanReadProgress(_client))
            return;
        // A second request during a fetch is remembered and replayed once that fetch finishes.
        if (read.InFlight)
        {
            read.RefreshPending = true;
            return;
        }
        read.InFlight = true;
        read.HasAttempted = true;
        _ = LoadProgressAsync(read);
    }

    private async Task LoadProgressAsync(ProgressRead read)
    {
        BoardProgressCard? card = null;
        ProgressReadFailure? failure = null;
        try
        {
            card = await _client.GetProgressCardAsync(read.Target, 15000).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failure = ClassifyProgressFailure(ex);
            Logger.Warn($"Progress card read failed ({ex.GetType().Name}, {GatewayRequestErrors.Code(ex) ?? "local"}).");
        }
        // Results are applied on the UI context, where read records and Snapshot are changed.
        _post(() =>
        {
            if (!IsCurrent(read))
                return;
            read.InFlight = false;
            // A transient failure with a cached card keeps that card, marked Stale; without one it
            // becomes Error. A success that returns no card shows Unavailable.
            read.State = failure switch
            {
                ProgressReadFailure.Transient when read.State.Card is not null =>
                    new BoardProgressViewState(BoardProgressLoadStatus.Ready, read.State.Card, Stale: true),
                ProgressReadFailure.Transient =>
                    new BoardProgressViewState(BoardProgressLoadStatus.Error),
                ProgressReadFailure.Denied =>
                    new BoardProgressViewState(BoardProgressLoadStatus.Denied),
                ProgressReadFailure.Unavailable =>
                    new BoardProgressViewState(BoardProgressLoadStatus.Unavailable),
                _ when card is null => new BoardProgressViewState(BoardProgressLoadStatus.Unavailable),
                _ => new BoardProgressViewState(BoardProgressLoadStatus.Ready, card)
            };
            // Dirty clears only on success, so after a failure the next change event for the
            // session still triggers a read.
            if (failure is null)
                read.Dirty = false;
            var replay = read.RefreshPending;
            read.RefreshPending = false;
            Publish(Snapshot);
            // Re-checked because Publish can drop this record during reconcile.
            if (replay && IsCurrent(read))
                RequestProgressRead(read);
        });
    }

    private static ProgressReadFailure ClassifyProgressFailure(Exception ex)
    {
        // The order matters: FORBIDDEN with MISSING_SCOPE means Unavailable and is tested before
        // plain FORBIDDEN means Denied. Anything unrecognized is Transient.
        if (ex is NotSupportedException)
            return ProgressReadFailure.Unavailable;
        var code = GatewayRequestErrors.Code(ex);
        var detail = GatewayRequestErrors.DetailCode(ex);
        if (code == "METHOD_NOT_FOUND" || (code == "FORBIDDEN" && detail == "MISSING_SCOPE"))
            return ProgressReadFailure.Unavailable;
        if (code == "FORBIDDEN" || detail == "SESSION_PARTICIPATION_REQUIRED")
            return ProgressReadFailure.Denied;
        return ProgressReadFailure.Transient;
    }

    private void RefreshProgressCards()
    {
        foreach (var read in _progressReads.Values.ToArray())
            RequestProgressRead(read);
    }

    private void OnProgressCardChanged(object? sender, BoardProgressChangedEvent e) =>
        _post(() =>
        {
            if (_disposed)
                return;
            foreach (var read in _progressReads.Values.ToArray())
            {
                if (!ProgressCardSessionIdentity.SameSession(e.SessionKey, read.Target.WireKey))
                    continue;
                // Skips only an idle, clean record whose cached revision is already at or past the
                // event's. Cached 7 with event 7 is skipped; event 8 triggers a read. Events
                // without a revision always trigger.
                if (!read.InFlight && !read.Dirty
                    && e.Revision is int eventRevision
                    && read.State.Card is { } cached
                    && cached.Revision >= eventRevision)
                    continue;
                read.Dirty = true;
                RequestProgressRead(read);
            }
        });

    private void OnSessionListChanged(object? sender, SessionListChange e)
    {
        if (e.Reason is not ("reset" or "delete") || string.IsNullOrWhiteSpace(e.SessionKey))
            return;
        _post(() =>
        {
            if (_disposed)
                return;
            // Resolved the same way as record targets so SameSession compares like with like.
            var key = ProgressCardSessionIdentity.Resolve(
                new BoardSessionTarget(e.SessionKey, e.AgentId), SessionDefaults()).WireKey;
            var affected = false;
            foreach (var read in _progressReads.Values.ToArray())
            {
                if (!ProgressCardSessionIdentity.SameSession(key, read.Target.WireKey))
                    continue;
                // A reset or deleted session's cached card is discarded rather than shown stale.
                read.State = new BoardProgressViewState(BoardProgressLoadStatus.Loading);
                read.Dirty = true;
                RequestProgressRead(read);
                affected = true;
            }
            if (affected)
                Publish(Snapshot);
        });
    }

    public void Dispose()
    {
        _disposed = true;
        // Bumping the generation makes every pending Apply callback skip its update.
        Interlocked.Increment(ref _generation);
        _renewal?.Dispose();
        _client.BoardChanged -= OnBoardChanged;
        _client.BoardCommandReceived -= OnBoardCommand;
        _client.ProgressCardChanged -= OnProgressCardChanged;
        _client.SessionListChanged -= OnSessionListChanged;
        // Emptying the reads makes posted progress results fail IsCurrent.
        _progressReads.Clear();
        _widgetProgressTargets.Clear();
        Changed = null;
    }

    /// <summary>
    /// Mutable per-session progress state shared by every widget that resolves to the same key. It
    /// is changed only on the UI context.
    /// </summary>
    private sealed class ProgressRead(string key, ProgressCardTarget target)
    {
        public string Key { get; } = key;
        public ProgressCardTarget Target { get; } = target;
        public BoardProgressViewState State { get; set; } = new(BoardProgressLoadStatus.Loading);
        /// <summary>
        /// Set once a read was started or access was refused; blocks further automatic reads from
        /// reconcile.
        /// </summary>
        public bool HasAttempted { get; set; }
        public bool InFlight { get; set; }
        /// <summary>
        /// A request arrived while InFlight; one more read follows the current one.
        /// </summary>
        public bool RefreshPending { get; set; }
        /// <summary>
        /// Marks a record that a change event or session reset has made outdated.
        /// </summary>
        public bool Dirty { get; set; }
    }

    /// <summary>
    /// Transient failures keep a cached card as stale, while Unavailable and Denied replace the
    /// state outright.
    /// </summary>
    private enum ProgressReadFailure
    {
        Transient,
        Unavailable,
        Denied
    }
}
