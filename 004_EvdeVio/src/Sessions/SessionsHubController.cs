/*
 * Drives a sessions hub by keeping one immutable SessionsHubState and replacing it through Update,
 * which raises Changed after every replacement. The host supplies the gateway client, tracked
 * sessions, agent list and window handles, and the post delegate carries gateway events onto the
 * UI thread. Each connection epoch gets a WorkspaceSessionOperation in _binding, and every async
 * load, search or mutation captures that binding or a generation counter so late results from an
 * old connection or query are dropped. Mutations run through GuardedAsync or
 * WorktreeOperationAsync, which check the binding, hold a busy flag and turn failures into
 * notices. Confirmations are dialogs in state that callers await until CloseDialog completes them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using EvdeVio.Dialogs;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Services;
using EvdeVio.Windows;

namespace EvdeVio.Sessions;

/// <summary>
/// State and mutations for Reactor's native Sessions hub. The owning window
/// supplies live data and UI-thread posting; UI implementations stay private.
/// </summary>
internal sealed class SessionsHubController
{
    /// <summary>
    /// Debounce delays in milliseconds: typed search waits 200 ms and gateway change notifications
    /// wait 300 ms before a reload is sent.
    /// </summary>
    private const int SearchDebounceMs = 200;
    private const int ChangeDebounceMs = 300;
    /// <summary>
    /// Worktree GC is polled once a second for at most 60 polls, so CleanWorktreesAsync gives a
    /// pending job roughly one minute plus request time before reporting it as still running.
    /// </summary>
    private const int GcPollIntervalMs = 1000;
    private const int GcMaxPolls = 60;

    private readonly ISessionsHubHost _host;
    private readonly Action<Action> _post;
    private readonly WorkspaceSessionMenuController _menu;
    /// <summary>
    /// The client whose SessionsUpdated and SessionListChanged events are attached; event senders
    /// are compared with it by reference so events from a replaced client are ignored.
    /// </summary>
    private IOperatorGatewayClient? _subscribed;
    /// <summary>
    /// Generation counters: each async operation captures its counter when it starts and drops its
    /// result if the counter has moved, so incrementing one discards pending work of that kind
    /// without cancelling the request.
    /// </summary>
    private int _loadGeneration;
    private int _searchGeneration;
    private int _changeGeneration;
    private int _transcriptGeneration;
    private int _worktreeGeneration;
    private int _branchGeneration;
    private int _noticeGeneration;
    /// <summary>
    /// Connection binding for the current epoch, null while disconnected; an operation counts as
    /// current only when it is this exact instance and it reports IsCurrent.
    /// </summary>
    private WorkspaceSessionOperation? _binding;
    /// <summary>
    /// Last tracked-sessions signature seen; OnSessionsUpdated reloads only when the signature
    /// differs, and a new epoch sets it to null so the first live update always differs.
    /// </summary>
    private string? _liveSignature;
    /// <summary>
    /// Set by UseSnapshot; nothing in this class clears it, so RefreshConnection returns at once
    /// for the rest of the controller's life and the snapshot rows stay in place.
    /// </summary>
    private bool _snapshotOnly;
    private SessionsHubState _state = new();

    /// <summary>
    /// The menu controller gets lambdas rather than values, so it reads the host client, window and
    /// roster at the moment each action runs; row lookup prefers the loaded roster and falls back
    /// to tracked sessions, and failure callbacks show the ActionFailed title with the exception
    /// message.
    /// </summary>
    public SessionsHubController(ISessionsHubHost host, Action<Action> post)
    {
        _host = host;
        _post = post;
        _menu = new WorkspaceSessionMenuController(
            () => _host.Client,
            key => _state.Rows.FirstOrDefault(row => row.Key == key)
                ?? _host.TrackedSessions.FirstOrDefault(row => row.Key == key),
            () => _host.TrackedSessions,
            () => _host.XamlRoot,
            () => _host.WindowHandle,
            ForkAsync,
            key => CloseDetails(key),
            (message, severity) => ShowNotice(string.Empty, message, severity),
            (title, ex) => ShowNotice(T("ActionFailed"), ex.Message, InfoBarSeverity.Error),
            () => _state.CanMutateRows,
            NotifyRowsUnavailable);
    }

    public SessionsHubState State => _state;

    /// <summary>True after the current connection's roster has settled and
    /// before another load or mutation can race a user-triggered command.</summary>
    public bool CanMutateRows => _state.CanMutateRows;
    public ElementTheme ActualTheme => _host.ActualTheme;
    /// <summary>
    /// Raised synchronously after every Update, including ones whose change returns an equal state.
    /// </summary>
    public event Action? Changed;

    /// <summary>A restored thread may land anywhere in the current authority's
    /// roster; the tray owns route focus and composer opening.</summary>
    public event Action<string>? ArchiveRestored;

    /// <summary>
    /// Both helpers prefix the key with "SessionsHub_", so T("Label") reads the resource
    /// SessionsHub_Label.
    /// </summary>
    internal static string T(string key) => LocalizationHelper.GetString("SessionsHub_" + key);

    internal static string F(string key, params object[] args)
        => LocalizationHelper.Format("SessionsHub_" + key, args);

    /// <summary>
    /// The single place state is replaced; the change function sees the state at call time, and
    /// Changed handlers run before Update returns, so they always observe the new state.
    /// </summary>
    private void Update(Func<SessionsHubState, SessionsHubState> change)
    {
        _state = change(_state);
        Changed?.Invoke();
    }

    /// <summary>
    /// Agents are read first so filters and facts can resolve names; the route agent id wins over
    /// the saved one, ShowCompleted comes from the host setting, and reload is off because
    /// RefreshConnection reloads when connected. SetFilters still clears the roster if the server
    /// query changed.
    /// </summary>
    public void Activate(string? routeAgentId)
    {
        Update(s => s with { Agents = ReadAgents(_host.AgentsList) });
        SetFilters(_state.Filters with { AgentId = routeAgentId ?? _state.Filters.AgentId,
            ShowCompleted = _host.ShowCompletedSessions }, reload: false);
        RefreshConnection();
    }

    /// <summary>
    /// Closing the dialog completes any awaiting prompt with null, and bumping the load generation
    /// makes a reload still in flight discard its response.
    /// </summary>
    public void Deactivate()
    {
        CloseDialog(false);
        Unsubscribe();
        _loadGeneration++;
        Update(s => s with { IsReloading = false, IsBusy = false, RowReveal = null });
    }

    public void RefreshAgents() => Update(s => s with { Agents = ReadAgents(_host.AgentsList) });

    /// <summary>
    /// Installs fixed rows with read-only permissions (only operator.read scope and the
    /// sessions.list method) and marks them loaded without contacting any gateway.
    /// </summary>
    public void UseSnapshot(IReadOnlyList<SessionInfo> rows)
    {
        _snapshotOnly = true;
        Update(s => s with
        {
            IsConnected = true,
            Permissions = new SessionsHubPermissions(
                true,
                new[] { "operator.read" },
                new[] { "sessions.list" }),
            Load = SessionsHubLoad.Loaded,
            Rows = rows,
            LastLoadedAtUtc = DateTime.UtcNow
        });
    }

    public void RefreshConnection()
    {
        // Snapshot mode ignores the live client entirely.
        if (_snapshotOnly) return;
        var connection = _host.Client;
        var connected = connection?.IsConnectedToGateway == true;
        // When the host swaps clients, handlers move to the new instance, and the current tracked
        // signature is recorded so an unchanged first live update does not trigger a reload.
        if (!ReferenceEquals(connection, _subscribed))
        {
            Unsubscribe();
            if (connection is not null)
            {
                connection.SessionsUpdated += OnSessionsUpdated;
                connection.SessionListChanged += OnSessionListChanged;
                _subscribed = connection;
                _liveSignature = SessionsHubProjection.LiveSignature(_host.TrackedSessions);
            }
        }
        // Relogin to the same gateway discards method/scope state while the
        // new connection settles. Re-enter the loading branches whenever this
        // selected client is not bound to an exact successful connect, and
        // also cover the first branch-free disconnected update.
        if ((_binding?.IsCurrent != true)
            && (_binding is not null || connected))
        {
            // Cases: no binding and disconnected does nothing; no binding and connected opens a
            // bound epoch; a stale binding opens a new epoch, bound if connected and null
            // otherwise; a current binding skips this step entirely.
            StartConnectionEpoch(connection, connected);
        }
        // Permissions come from the client's granted scopes and advertised methods only while
        // connected; otherwise the disconnected set applies.
        var permissions = connected && connection is not null
            ? new SessionsHubPermissions(
                connected,
                connection.GrantedOperatorScopes,
                connection.AdvertisedServerMethods)
            : SessionsHubPermissions.Disconnected;
        // While connected the load state and rows are kept for the reload below; when disconnected
        // rows, transcript results and worktrees are cleared and IsBusy is forced false.
        Update(s => s with
        {
            IsConnected = connected,
            Permissions = permissions,
            GatewayName = _host.GatewayName,
            Load = connected ? s.Load : SessionsHubLoad.Idle,
            Rows = connected ? s.Rows : Array.Empty<SessionInfo>(),
            Transcript = connected ? s.Transcript : s.Transcript with { IsSearching = false, Result = null, Error = null },
            Worktrees = connected ? s.Worktrees : new WorktreesState(),
            IsBusy = connected && s.IsBusy
        });
        // Every connected refresh reloads the roster, even within an unchanged epoch, and also
        // reloads worktrees when that tab is showing.
        if (!connected) return;
        _ = ReloadAsync();
        if (_state.Tab == SessionsHubTab.Worktrees)
            _ = LoadWorktreesAsync();
    }

    private void StartConnectionEpoch(IOperatorGatewayClient? client, bool connected)
    {
        // The operation is built from this client plus a getter for the host's current client, and
        // is null when the epoch starts disconnected.
        _binding = connected && client is not null
            ? new WorkspaceSessionOperation(client, () => _host.Client)
            : null;
        // Load, transcript and worktree generations move so responses from the previous connection
        // are discarded; search, change, branch and notice counters are left alone.
        _loadGeneration++;
        _transcriptGeneration++;
        _worktreeGeneration++;
        // Every row the previous connection returned belongs to it. Never
        // promote it as current before this reload's own response arrives.
        _liveSignature = null;
        // Only a connected epoch closes the dialog here; a dialog left open while disconnected
        // still cannot be confirmed, because CloseDialog requires IsConnected.
        if (connected) CloseDialog(false);
        // Everything tied to the old roster is reset, including expansion, details, label draft
        // and busy flags; LastLoadedAtUtc is kept only when the epoch starts disconnected.
        Update(s => s with
        {
            Notice = null,
            Load = connected ? SessionsHubLoad.Loading : SessionsHubLoad.Idle,
            LoadError = null,
            Rows = Array.Empty<SessionInfo>(),
            LastLoadedAtUtc = connected ? null : s.LastLoadedAtUtc,
            HasMore = false,
            NextOffset = null,
            TotalCount = null,
            DetailsKey = null,
            ExpandedKeys = new HashSet<string>(StringComparer.Ordinal),
            RowReveal = null,
            LabelDraft = (null, string.Empty, null),
            IsBusy = false,
            IsReloading = false,
            Transcript = s.Transcript with { IsSearching = false, Result = null, Error = null },
            Worktrees = new WorktreesState()
        });
    }

    private void Unsubscribe()
    {
        // Detaches both handlers from the subscribed client, if any, so a dropped client can no
        // longer schedule reloads.
        if (_subscribed is null) return;
        _subscribed.SessionsUpdated -= OnSessionsUpdated;
        _subscribed.SessionListChanged -= OnSessionListChanged;
        _subscribed = null;
    }

    private void OnSessionsUpdated(object? sender, SessionInfo[] _)
    {
        // Match the legacy actively-viewed-agent behavior: the live snapshot's
        // rows never replace paged/filter authority. Its signature does invalidate
        // a settled all-agents roster after a run state changes.
        var binding = _binding;
        // The binding is captured on the raising thread before posting, so if an epoch change
        // happens before the posted work runs, the work is dropped.
        _post(() =>
        {
            if (!ReferenceEquals(sender, _subscribed) || !IsCurrent(binding)) return;
            var signature = SessionsHubProjection.LiveSignature(_host.TrackedSessions);
            // Only a changed signature schedules a reload; repeated identical live updates are
            // ignored.
            if (signature == _liveSignature) return;
            _liveSignature = signature;
            ScheduleChangeReload();
        });
    }

    private void OnSessionListChanged(object? sender, SessionListChange change)
    {
        // Checks only the sender, not the binding; under the Active status filter, changes that
        // IsTrackedRunChange matches are skipped here, while OnSessionsUpdated still reloads when
        // the tracked signature changes.
        _post(() =>
        {
            if (!ReferenceEquals(sender, _subscribed)) return;
            if (_state.Filters.Status == SessionArchiveFilter.Active
                && SessionsHubProjection.IsTrackedRunChange(change, _host.TrackedSessions))
                return;
            ScheduleChangeReload();
        });
    }

    private void ScheduleChangeReload()
    {
        // Only the last call within the window reloads. Example: notifications at 0, 100 and 250
        // ms take generations 1, 2 and 3; the first two timers wake to see 3 and stop, and the
        // third reloads at about 550 ms with preserveCount.
        var generation = ++_changeGeneration;
        _ = DebounceAsync(ChangeDebounceMs, () => generation == _changeGeneration, () => ReloadAsync(true));
    }

    /// <summary>
    /// Both conditions are needed: the instance must be the controller's binding, and that binding
    /// must still report itself current.
    /// </summary>
    private bool IsCurrent(WorkspaceSessionOperation? binding)
        => binding is { IsCurrent: true } && ReferenceEquals(binding, _binding);

    /// <summary>
    /// Nothing cancels the delay; the predicate is checked only after it expires, and the work runs
    /// only if it still returns true.
    /// </summary>
    private static async Task DebounceAsync(int delayMs, Func<bool> stillCurrent, Func<Task> work)
    {
        await Task.Delay(delayMs);
        if (stillCurrent()) await work();
    }

    private static IReadOnlyList<SessionsHubAgent> ReadAgents(JsonElement? agentsList)
    {
        // The agent list must be an object holding an "agents" array; any other shape gives an
        // empty list.
        if (agentsList is not { ValueKind: JsonValueKind.Object } value ||
            !value.TryGetProperty("agents", out var agents) || agents.ValueKind != JsonValueKind.Array)
            return Array.Empty<SessionsHubAgent>();
        return agents.EnumerateArray()
            .Where(agent => agent.ValueKind == JsonValueKind.Object)
            .Select(agent =>
            {
                // Display name falls back from identity.name to the agent's name to its id.
                // Example: {"id":"a","name":"Alpha"} with no identity yields name Alpha and no
                // emoji; entries without a string id are dropped, and duplicate ids keep the first
                // entry.
                var id = AttrString(agent, "id");
                var identity = agent.TryGetProperty("identity", out var value)
                    && value.ValueKind == JsonValueKind.Object;
                var identityName = identity ? AttrString(value, "name") : null;
                var emoji = identity ? AttrString(value, "emoji") : null;
                return id is null ? null
                    : new SessionsHubAgent(id, identityName ?? AttrString(agent, "name") ?? id, emoji);
            })
            .OfType<SessionsHubAgent>()
            .DistinctBy(agent => agent.Id)
            .ToArray();
    }

    public async Task ReloadAsync(bool preserveCount = false)
    {
        var client = _host.Client;
        // Reload needs a connected host client; it reads the client fresh rather than through the
        // binding.
        if (client is null || !client.IsConnectedToGateway) return;
        // This increment is what lets later callers predict the generation (_loadGeneration + 1)
        // and detect whether their reload was the latest.
        var generation = ++_loadGeneration;
        // A settled roster stays Loaded during a refresh so rows remain visible; IsReloading marks
        // the refresh, and CanMutateRows uses that state.
        Update(s => s with
        {
            Load = s.Load == SessionsHubLoad.Loaded ? SessionsHubLoad.Loaded : SessionsHubLoad.Loading,
            LoadError = null,
            IsReloading = true
        });
        try
        {
            // With preserveCount the request asks for as many rows as are already loaded from
            // offset zero, so a refresh after a mutation keeps pages added by LoadMore. Example:
            // 75 rows loaded with a page size of 50 request limit 75.
            var page = await client.ListSessionsPageAsync(_state.Filters.ToQuery(
                limitOverride: preserveCount ? _state.Rows.Count : _state.PageSize,
                offset: 0));
            if (generation != _loadGeneration) return;
            ApplyPage(page, append: false);
        }
        catch (NotSupportedException)
        {
            if (generation != _loadGeneration) return;
            // An unsupported listing clears rows; other failures below keep existing rows and only
            // record the error message.
            Update(s => s with { Load = SessionsHubLoad.Unsupported, Rows = Array.Empty<SessionInfo>(), IsReloading = false });
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            if (generation != _loadGeneration) return;
            Update(s => s with { Load = SessionsHubLoad.Failed, LoadError = ex.Message });
        }
        finally { if (generation == _loadGeneration) Update(s => s with { IsReloading = false }); }
    }

    public async Task LoadMoreAsync()
    {
        var client = _host.Client;
        if (client is null || !client.IsConnectedToGateway || _state.IsReloading
            || _state.IsBusy || !_state.HasMore || _state.NextOffset is not { } offset) return;
        // LoadMore does not bump the load generation, so a reload or filter change started
        // meanwhile makes this page stale.
        var generation = _loadGeneration;
        var binding = _binding;
        // IsBusy doubles as the paging flag and also blocks GuardedAsync until the page arrives.
        Update(s => s with { IsBusy = true });
        try
        {
            var page = await client.ListSessionsPageAsync(_state.Filters.ToQuery(offset, null));
            // A filter/agent reload bumps the generation. Never append a late
            // result from the previous scope into the new one.
            if (generation != _loadGeneration) return;
            ApplyPage(page, append: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            if (generation != _loadGeneration) return;
            ShowNotice(T("LoadFailedTitle"), ex.Message, InfoBarSeverity.Error);
        }
        finally { if (ReferenceEquals(binding, _binding)) Update(s => s with { IsBusy = false }); }
    }

    private void ApplyPage(SessionListPage page, bool append)
    {
        Update(s =>
        {
            // Appended rows are deduplicated by key, keeping the existing row. Example: loaded A,
            // B and a page of B, C give A, B, C with the old B.
            var rows = append
                ? s.Rows.Concat(page.Sessions.Where(row => s.Rows.All(existing => existing.Key != row.Key))).ToArray()
                : page.Sessions;
            // A background roster page must not reset text being typed into an
            // expanded row during a paging/filter/search reload. The draft is
            // bound to the row's current session id; if that row was recreated,
            // discard it rather than guessing that another session with the
            // same main key is safe.
            var labelDraft = s.LabelDraft;
            // A draft whose row is absent from the new rows survives; only a present row with a
            // blank or different session id discards it.
            if (labelDraft.Key is string draftKey)
            {
                var draftRow = rows.FirstOrDefault(row => row.Key == draftKey);
                if (draftRow is not null
                    && (string.IsNullOrWhiteSpace(labelDraft.SessionId)
                        || labelDraft.SessionId != draftRow.SessionId))
                    labelDraft = (null, string.Empty, null);
            }
            return s with
            {
                Load = SessionsHubLoad.Loaded,
                Rows = rows,
                LastLoadedAtUtc = DateTime.UtcNow,
                HasMore = page.HasMore,
                NextOffset = page.NextOffset,
                TotalCount = page.TotalCount,
                LabelDraft = labelDraft
            };
        });
    }

    public void SetTab(SessionsHubTab tab)
    {
        if (tab == _state.Tab) return;
        Update(s => s with { Tab = tab, RowReveal = null });
        // Worktrees load lazily on first entry or after a failure; Loading, Loaded and Unsupported
        // states are left as they are.
        if (tab == SessionsHubTab.Worktrees && _state.Worktrees.Load is SessionsHubLoad.Idle or SessionsHubLoad.Failed)
            _ = LoadWorktreesAsync();
    }

    public void OpenWorktree(string id)
    {
        // The list is fetched when not loaded or when the requested id is missing from it; the
        // details id is set either way.
        var needsLoad = _state.Worktrees.Load != SessionsHubLoad.Loaded
            || _state.Worktrees.Rows is null
            || _state.Worktrees.Rows.All(record => record.Id != id);
        Update(s => s with { Tab = SessionsHubTab.Worktrees, Worktrees = s.Worktrees with { DetailsId = id } });
        if (needsLoad)
            _ = LoadWorktreesAsync();
    }

    public void SetWorktreeDetails(string id)
        => Update(s => s with { Worktrees = s.Worktrees with { DetailsId = id } });

    public void SetFilters(SessionsHubFilters filters, bool reload = true, bool persist = true, bool resetTranscript = true)
    {
        var previous = _state.Filters;
        // Any filter change returns to the first page and drops a pending row reveal.
        Update(s => s with { Filters = filters, PageIndex = 0, RowReveal = null });
        // ShowCompleted is written back to the host only when it changed and persisting is
        // allowed.
        if (persist && filters.ShowCompleted != previous.ShowCompleted)
            _host.ShowCompletedSessions = filters.ShowCompleted;
        // Transcript results are dropped when the search scope derived from the query changes, not
        // on every filter edit.
        if (resetTranscript && !previous.ToQuery(0).ToSearchScope().SequenceEqual(filters.ToQuery(0).ToSearchScope()))
            InvalidateTranscriptSearch();
        // Only a change in the server query clears the roster; the roster is cleared even when
        // reload is false, leaving Load Idle until the caller reloads.
        var queryChanged = !SameServerQuery(previous, filters);
        if (queryChanged) ResetRosterForQueryChange();
        if (reload && queryChanged) _ = ReloadAsync();
    }

    public void SetSearch(string text)
    {
        var previous = _state.Filters;
        // Identical text changes nothing.
        if (text == previous.Search) return;
        // Comma join/partition is presentation grammar, not query text. Commit
        // its normalized draft immediately; no request had been sent for the
        // raw intermediate value anyway.
        if (text.Trim() == previous.Search.Trim())
        {
            Update(s => s with { Filters = s.Filters with { Search = text } });
            return;
        }
        // A real change clears the roster immediately and schedules a reload 200 ms later; the
        // reset bumps the search generation, and the increment below bumps it again so earlier
        // pending searches fail their check.
        Update(s => s with { Filters = s.Filters with { Search = text }, PageIndex = 0 });
        InvalidateTranscriptSearch();
        ResetRosterForQueryChange();
        var generation = ++_searchGeneration;
        _ = DebounceAsync(SearchDebounceMs, () => generation == _searchGeneration, () => ReloadAsync());
    }

    private void ResetRosterForQueryChange()
    {
        // Bumping the load generation drops page responses for the old query, and bumping the
        // search generation stops a debounced search reload from firing afterward.
        _loadGeneration++;
        _searchGeneration++;
        Update(s => s with
        {
            Load = SessionsHubLoad.Idle,
            LoadError = null,
            IsReloading = false,
            Rows = Array.Empty<SessionInfo>(),
            RowReveal = null,
            HasMore = false,
            NextOffset = null,
            TotalCount = null
        });
    }

    /// <summary>
    /// Two filter sets match when their queries at offset zero are equal under the query type's ==
    /// operator.
    /// </summary>
    private static bool SameServerQuery(SessionsHubFilters left, SessionsHubFilters right)
        => left.ToQuery(0) == right.ToQuery(0);

    public void ClearFilters() => SetFilters(_state.Filters.Cleared());
    /// <summary>
    /// Grouping and sorting are local to the loaded rows and never trigger a reload.
    /// </summary>
    public void SetGroupBy(SessionsGroupBy groupBy) => Update(s => s with { GroupBy = groupBy, PageIndex = 0, RowReveal = null });

    public void SetSort(SessionsSortColumn column, bool descending)
        => Update(s => s with { SortColumn = column, SortDescending = descending, RowReveal = null });

    public void SetPageSize(int size) => Update(s => s with { PageSize = size, PageIndex = 0, RowReveal = null });
    /// <summary>
    /// Negative page indexes clamp to zero; no upper bound is applied here.
    /// </summary>
    public void SetPage(int index) => Update(s => s with { PageIndex = Math.Max(0, index), RowReveal = null });

    /// <summary>
    /// A new set is built so the previous state's ExpandedKeys is never mutated.
    /// </summary>
    public void OpenDetails(string key)
        => Update(s => s with { DetailsKey = key, ExpandedKeys = new HashSet<string>(s.ExpandedKeys, StringComparer.Ordinal) { key } });

    /// <summary>Ask the next Reactor idle turn either to reveal an already
    /// rendered row (scroll + host-owned logical focus) or realize the exact
    /// page containing collection index zero with roving focus on that row.</summary>
    public void RequestRowReveal(string key, bool focus)
        => Update(s => s with { RowReveal = new SessionsHubRowReveal(key, focus) });

    public void CompleteRowReveal(SessionsHubRowReveal request)
    {
        // Reference comparison clears only the request that was handled, so a newer request made
        // in the meantime survives.
        if (ReferenceEquals(_state.RowReveal, request))
            Update(s => s with { RowReveal = null });
    }

    /// <summary>Prepare a fixed attention answer without granting row commands.
    /// A row may be evicted/refreshed after this data await; reload/disconnect
    /// clears IsReloading, and the disjoint expansion state is never repaired.</summary>
    public async Task<bool> LoadAttentionRowAsync(string key)
    {
        // Steps: return at once if the row is loaded; otherwise bind to the current epoch, replace
        // filters with a search for the key across every agent and status, close the transcript
        // panel, reload, then page forward until the key appears or paging stops progressing.
        if (_state.Rows.Any(row => row.Key == key)) return true;
        // Bind to the current roster transaction before the awaited foreground
        // load. Connection changes rejoin at this binding via IsCurrent.
        var binding = PromptBinding();
        if (binding is null) return false;
        var target = (AttentionSessionKey: key,
            Filters: _state.Filters.Cleared() with
            {
                AgentId = null,
                Search = key,
                Status = SessionArchiveFilter.All,
                IncludeUnknown = true
            });
        // reload is false because ReloadAsync is awaited explicitly below; persist is false so the
        // temporary filter does not change the host's ShowCompleted setting.
        SetFilters(target.Filters, reload: false, persist: false);
        SetTranscriptOpen(false);
        // Computed after SetFilters has already reset the roster, so it predicts the increment
        // inside ReloadAsync; if ReloadAsync returns early because the client is disconnected, the
        // generations differ and the method returns false.
        var generation = _loadGeneration + 1;
        await ReloadAsync();
        // A stale old-filter response after navigation has no settled roster
        // and must not drive exact-key pagination recursively.
        if (!IsCurrent(binding) || generation != _loadGeneration || _state.Load != SessionsHubLoad.Loaded)
            return false;
        SessionsHubNotice? noticeBefore = null;
        // stopped becomes true after each LoadMore and returns to false only when rows grew and
        // the cursor advanced, so it stays true only when the loop broke for lack of progress.
        var stopped = false;
        while (_state.Rows.All(row => row.Key != key) && _state.HasMore
            && _state.NextOffset is { } scanOffset)
        {
            var countBefore = _state.Rows.Count;
            noticeBefore = _state.Notice;
            await LoadMoreAsync();
            if (!IsCurrent(binding) || generation != _loadGeneration) return false;
            stopped = true;
            if (_state.Rows.Count == countBefore) break;
            // A paging failure may surface a notice without setting Load;
            // applied pages always mint a new, strictly later cursor.
            if (_state.NextOffset is not { } nextScanOffset || nextScanOffset <= scanOffset) break;
            stopped = false;
        }
        // If paging stalled and LoadMore raised its own failure notice, return false without
        // adding a second notice.
        if (stopped && _state.Notice is not null && !ReferenceEquals(_state.Notice, noticeBefore)) return false;
        if (_state.Rows.Any(row => row.Key == key)) return true;
        // Paging finished cleanly but the key never appeared, so a warning is shown.
        ShowNotice(T("LoadFailedTitle"), T("SessionUnavailable"), InfoBarSeverity.Warning);
        return false;
    }

    public void CloseDetails(string? key = null)
        => Update(s =>
        {
            // A copied set keeps the earlier state untouched; a null key collapses every row and
            // clears details and the label draft, while a key affects only that row.
            var expanded = new HashSet<string>(s.ExpandedKeys, StringComparer.Ordinal);
            if (key is null) expanded.Clear(); else expanded.Remove(key);
            return s with
            {
                ExpandedKeys = expanded,
                DetailsKey = key is null || s.DetailsKey == key ? null : s.DetailsKey,
                LabelDraft = key is null || s.LabelDraft.Key == key ? (null, string.Empty, null) : s.LabelDraft
            };
        });

    public void SetLabelDraft(string key, string text)
    {
        // Drafts are kept only for expanded rows, and they record the row's current session id
        // (null if the row is not loaded) for ApplyPage to check.
        if (_state.ExpandedKeys.Contains(key))
            Update(s => s with { LabelDraft = (key, text, s.Rows.FirstOrDefault(row => row.Key == key)?.SessionId) });
    }

    public void DismissNotice(SessionsHubNotice? expected = null)
    {
        // A caller holding a specific notice clears it only if it is still showing; with no
        // argument any notice is cleared.
        if (expected is null || ReferenceEquals(_state.Notice, expected))
            Update(s => s with { Notice = null });
    }

    private void ShowNotice(string title, string message, InfoBarSeverity severity,
        string? actionLabel = null, Action? action = null, bool persistent = false)
    {
        // Each notice replaces the previous one and takes a new generation; non-persistent notices
        // auto-dismiss after 4 s, or after 7 s when they carry an action.
        var notice = new SessionsHubNotice(title, message, severity, actionLabel, action);
        var generation = ++_noticeGeneration;
        Update(s => s with { Notice = notice });
        if (!persistent)
            _ = DismissNoticeAfterAsync(generation, actionLabel is null ? 4000 : 7000);
    }

    private async Task DismissNoticeAfterAsync(int generation, int delayMs)
    {
        await Task.Delay(delayMs);
        // Only the timer of the latest notice can clear it, so an older timer cannot remove a
        // newer notice.
        if (generation == _noticeGeneration && _state.Notice is not null)
            Update(s => s with { Notice = null });
    }

    public void OpenInChat(string key) => _host.OpenChat(key);
    public void OpenSessionDashboard(string key) => _host.OpenSessionDashboard(key);
    public void OpenConnection() => _host.OpenConnection();
    public void OpenDashboard() => _host.OpenDashboard();

    public void SearchTranscriptsForCurrentQuery()
    {
        // Blank search text does nothing; otherwise the trimmed roster search becomes the
        // transcript query and the panel opens.
        if (_state.Filters.Search.Trim().Length == 0) return;
        Update(s => s with { Transcript = s.Transcript with
        {
            Query = s.Filters.Search.Trim(),
            IsOpen = true,
            Result = null,
            Error = null
        }});
        _ = RunTranscriptSearchAsync();
    }

    /// <summary>
    /// Main-state resolution uses the row key and flag, the client's main key (null when there is
    /// no client) and a copy of tracked sessions.
    /// </summary>
    public SessionMainState MainState(SessionInfo row)
        => SessionActionPlanner.ResolveMainState(row.Key, row.IsMain, _host.Client?.MainSessionKey,
            _host.TrackedSessions.ToArray());

    public bool IsMain(SessionInfo row) => MainState(row) != SessionMainState.No;

    public static WorkspaceSession ToWorkspaceSession(SessionInfo row, string title)
        => new(row.Key, title, SessionsHubProjection.AgentId(row), row.Pinned, row.Unread,
            row.Archived, SessionRunState.IsWorking(row), false, false, false);

    public async Task RunSharedActionAsync(WorkspaceSessionMenuAction action, SessionInfo row, string title)
    {
        // Row mutations need a current settled roster; export and other actions not listed in
        // IsRowMutation skip this check.
        if (IsRowMutation(action) && !RequireCurrentRoster()) return;
        if (action == WorkspaceSessionMenuAction.Reset)
        {
            await ResetAsync(row, title);
            return;
        }
        if (action == WorkspaceSessionMenuAction.ExportTranscript)
        {
            await ExportTranscriptAsync(row);
            return;
        }
        await _menu.ExecuteAsync(action, ToWorkspaceSession(row, title), row);
        // Non-returning actions other than Fork, Rename and Compact reload with preserveCount
        // afterward.
        if (action is not WorkspaceSessionMenuAction.Fork
           and not WorkspaceSessionMenuAction.Rename
           and not WorkspaceSessionMenuAction.Compact
           and not WorkspaceSessionMenuAction.ExportTranscript)
            await ReloadAsync(true);
    }

    private async Task ForkAsync(SessionCreateRequest request)
    {
        // Runs from the menu controller; the binding is taken before the prompt so the create call
        // uses the connection the user saw.
        if (!RequireCurrentRoster() || PromptBinding() is not { } binding) return;
        var parent = _state.Rows.FirstOrDefault(row => row.Key == request.ParentSessionKey);
        // The parent's display title comes from the loaded roster; a parent not loaded falls back
        // to its key, or to the untitled label when the key is null.
        var parentName = parent is not null
            ? SessionsHubPresentation.Titles(new[] { parent })[parent.Key]
            : request.ParentSessionKey ?? T("UntitledSession");

        var title = T("ForkDialogTitle");
        var body = T("ForkDialogBody");
        var confirmLabel = WorkspaceWindow.Text("SessionMenu_Fork");
        var initial = F("ForkDefaultName", parentName);
        var placeholder = T("LabelPlaceholder");
        var icon = "\uE8AB";
        var inputLabel = T("Label");
        var facts = parent is null ? null : new[]
        {
            new SessionsHubDialogFact(T("FactAgent"), SessionsHubProjection.AgentId(parent) switch
            {
                null => T("NotAvailable"),
                var agent => _state.Agents.FirstOrDefault(candidate => candidate.Id == agent)?.Name ?? agent
            })
        };
        // A null name means the dialog was cancelled or refused; the roster is checked again
        // because the await may span a reload or disconnect.
        var name = await PromptAsync(title, body, confirmLabel, initial, placeholder, icon, inputLabel, facts);
        if (name is null || !RequireCurrentRoster()) return;
        // RequireBound throws WorkspaceSessionConnectionChangedException if the connection changed
        // during the prompt; ForkAsync does not catch it, so it reaches the caller.
        RequireBound(binding);
        var result = await binding.Client.CreateSessionAsync(request);
        RequireBound(binding);
        // Unsupported forks show an informational notice; a failure or a success without a key
        // shows an error.
        if (!result.IsSupported)
            ShowNotice(string.Empty, WorkspaceWindow.Text("ForkUnsupported"), InfoBarSeverity.Informational);
        else if (!result.Ok || string.IsNullOrWhiteSpace(result.Key))
            ShowNotice(WorkspaceWindow.Text("ForkFailed"), result.Error ?? string.Empty, InfoBarSeverity.Error);
        else
        {
            // A blank confirmed name skips the rename patch, leaving the gateway's default name.
            if (!string.IsNullOrWhiteSpace(name))
            {
                try
                {
                    await binding.PatchAsync(result.Key!, WorkspaceSessionMenu.RenamePatch(name));
                }
                catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or NotSupportedException)
                {
                    // The fork itself succeeded. A downstream rename outage
                    // must not masquerade as no session; leave the created row
                    // directly actionable for a retry rather than reporting
                    // total failure.
                    ShowNotice(T("ForkCreatedTitle"), F("ForkRenameFailed", ex.Message),
                        InfoBarSeverity.Warning, T("OpenInChat"),
                        () => _host.OpenChat(result.Key!));
                    return;
                }
            }
            ShowNotice(string.Empty, F("ForkCreated", name),
                InfoBarSeverity.Success, T("OpenInChat"), () => _host.OpenChat(result.Key!));
        }
    }

    private async Task ResetAsync(SessionInfo row, string title)
    {
        // The binding is captured before the confirmation await; GuardedAsync checks it again
        // along with the roster.
        if (PromptBinding() is not { } binding) return;
        var confirmed = await ConfirmAsync(
            F("ResetSessionTitle", title),
            T("ResetSessionBody"),
            LocalizationHelper.GetString("SessionActionPrompt_Reset_ConfirmLabel"),
            destructive: true,
            icon: "\uE72C",
            facts: new[]
            {
                new SessionsHubDialogFact(T("WorktreeOwnerSession"), title),
                new SessionsHubDialogFact(T("FactAgent"), SessionsHubProjection.AgentId(row) switch
                {
                    null => T("NotAvailable"),
                    var agent => _state.Agents.FirstOrDefault(candidate => candidate.Id == agent)?.Name ?? agent
                })
            });
        if (!confirmed) return;
        if (await GuardedAsync(T("ActionFailed"), async operation =>
        {
            // A false reply becomes InvalidOperationException so GuardedAsync shows the
            // ResetRejected text under the ActionFailed title.
            if (!await operation.Client.ResetSessionAsync(row.Key))
                throw new InvalidOperationException(T("ResetRejected"));
        }, binding, requireCurrentRoster: true))
        {
            ShowNotice(string.Empty, F("ResetDone", title), InfoBarSeverity.Success);
            await ReloadAsync(true);
        }
    }

    private async Task ExportTranscriptAsync(SessionInfo row)
    {
        // Export needs a connected client and an owner window for the picker; either missing shows
        // the same empty-export notice.
        if (_host.Client is not { IsConnectedToGateway: true } || _host.WindowHandle == IntPtr.Zero)
        {
            ShowNotice(string.Empty, WorkspaceWindow.Text("ExportEmpty"), InfoBarSeverity.Informational);
            return;
        }
        ChatHistoryInfo history;
        try { history = await _host.Client.RequestChatHistoryAsync(row.Key); }
        catch (NotSupportedException)
        { ShowNotice(string.Empty, WorkspaceWindow.Text("HistoryUnsupported"), InfoBarSeverity.Informational); return; }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        { ShowNotice(T("ActionFailed"), ex.Message, InfoBarSeverity.Error); return; }
        // A history with no messages writes no file.
        if (history.Messages.Count == 0)
        { ShowNotice(string.Empty, WorkspaceWindow.Text("ExportEmpty"), InfoBarSeverity.Informational); return; }
        try
        {
            // The suggested name has its extension stripped because the picker supplies .txt from
            // the single file type choice.
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = Path.GetFileNameWithoutExtension(
                    SessionTranscriptFormatter.SuggestFileName(row.Key))
            };
            picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });
            // The picker must be tied to the host window before it is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, _host.WindowHandle);
            var file = await picker.PickSaveFileAsync();
            // A cancelled picker returns null and ends the export silently.
            if (file is null) return;
            await FileIO.WriteTextAsync(file, SessionTranscriptFormatter.Format(history));
            var folder = Path.GetDirectoryName(file.Path);
            // The OpenFolder action is offered only when a containing folder path can be derived.
            ShowNotice(string.Empty, LocalizationHelper.Format(
                    "WorkspaceShell_ExportDone", history.Messages.Count, file.Name),
                InfoBarSeverity.Success,
                string.IsNullOrWhiteSpace(folder) ? null : T("OpenFolder"),
                string.IsNullOrWhiteSpace(folder) ? null : () => _ = OpenFolderAsync(folder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { ShowNotice(T("ActionFailed"), ex.Message, InfoBarSeverity.Error); }
    }

    private static async Task OpenFolderAsync(string folderPath)
    {
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
            await Launcher.LaunchFolderAsync(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type name is logged, not the path or message.
            new AppLogger().Warn($"[SessionsHub] Couldn't open exported transcript folder ({ex.GetType().Name}).");
        }
    }

    /// <summary>
    /// Fire-and-forget: the continuation runs only when the request faults and logs the inner
    /// exception's type name.
    /// </summary>
    private static void RefreshTrackedSessions(IOperatorGatewayClient client)
        => _ = client.RequestSessionsAsync().ContinueWith(task =>
            new AppLogger().Warn("[SessionsHub] Tracked session refresh failed (" +
                $"{task.Exception?.InnerException?.GetType().Name}).")
        , TaskContinuationOptions.OnlyOnFaulted);

    private WorkspaceSessionOperation? PromptBinding()
    {
        // A null binding shows ConnectionRequired, while a stale one shows
        // SessionConnectionChanged.
        if (IsCurrent(_binding)) return _binding;
        ShowNotice(string.Empty, WorkspaceWindow.Text(_binding is null
            ? "ConnectionRequired"
            : "SessionConnectionChanged"), InfoBarSeverity.Error);
        return null;
    }

    private void RequireBound(WorkspaceSessionOperation operation)
    {
        if (!IsCurrent(operation))
            throw new WorkspaceSessionConnectionChangedException();
    }

    private void NotifyRowsUnavailable()
        => ShowNotice(string.Empty, T("RosterNotCurrent"), InfoBarSeverity.Informational);

    /// <summary>Only a row and gateway response from the current settled roster
    /// may name a destructive or patch target. Controller action outcomes still
    /// sign the exact key/main-state expectation; this guard prevents a
    /// disconnect, relogin, search, page change, or background refresh from
    /// turning a surviving key into an authority the user never saw.</summary>
    private bool RequireCurrentRoster()
    {
        // A stale binding reports through PromptBinding; a roster that cannot be mutated shows
        // RosterNotCurrent, except while IsBusy, when the check fails without a notice.
        if (!IsCurrent(_binding))
        {
            PromptBinding();
            return false;
        }
        if (_state.CanMutateRows) return true;
        if (!_state.IsBusy) NotifyRowsUnavailable();
        return false;
    }

    /// <summary>
    /// Eight actions count as row mutations; only these require a current roster before running.
    /// </summary>
    private static bool IsRowMutation(WorkspaceSessionMenuAction action) => action is
        WorkspaceSessionMenuAction.TogglePin or WorkspaceSessionMenuAction.Rename
        or WorkspaceSessionMenuAction.ToggleUnread or WorkspaceSessionMenuAction.ToggleArchive
        or WorkspaceSessionMenuAction.Fork
        or WorkspaceSessionMenuAction.Reset or WorkspaceSessionMenuAction.Compact
        or WorkspaceSessionMenuAction.Delete;

    private async Task<bool> GuardedAsync(string failureTitle, Func<WorkspaceSessionOperation, Task> work,
        WorkspaceSessionOperation? binding = null, bool requireCurrentRoster = false)
    {
        // Single flight: while another guarded action or a LoadMore page holds IsBusy, the call
        // returns false without a notice.
        if (_state.IsBusy) return false;
        // An explicit binding, captured before an awaited prompt, takes precedence over the
        // binding installed now.
        var operation = binding ?? _binding;
        if (operation is null)
        {
            ShowNotice(string.Empty,
                WorkspaceWindow.Text("ConnectionRequired"), InfoBarSeverity.Error);
            return false;
        }
        if (!IsCurrent(operation))
        {
            // Never name or mutate a row from a connection that has gone.
            ShowNotice(failureTitle, WorkspaceWindow.Text("SessionConnectionChanged"), InfoBarSeverity.Error);
            return false;
        }
        if (requireCurrentRoster && !_state.CanMutateRows)
        {
            NotifyRowsUnavailable();
            return false;
        }
        Update(s => s with { IsBusy = true });
        try
        {
            await work(operation);
            // After the work's awaits, the connection must still be the same one; a changed
            // connection goes to the catch below.
            RequireBound(operation);
            // On success the tracked session list is refreshed in the background.
            RefreshTrackedSessions(operation.Client);
            return true;
        }
        catch (WorkspaceSessionConnectionChangedException)
        {
            ShowNotice(failureTitle, WorkspaceWindow.Text("SessionConnectionChanged"), InfoBarSeverity.Error);
            return false;
        }
        catch (TimeoutException)
        {
            ShowNotice(failureTitle, WorkspaceWindow.Text("SessionActionTimedOut"), InfoBarSeverity.Error);
            return false;
        }
        catch (NotSupportedException)
        {
            ShowNotice(failureTitle, T("Unsupported"), InfoBarSeverity.Informational);
            return false;
        }
        catch (InvalidOperationException ex)
        {
            ShowNotice(failureTitle, ex.Message, InfoBarSeverity.Error);
            return false;
        }
        finally { if (ReferenceEquals(operation, _binding)) Update(s => s with { IsBusy = false }); }
    }

    public Task PatchAsync(SessionInfo row, SessionPatch patch, WorkspaceSessionOperation? binding = null)
        => GuardedAsync(T("UpdateFailed"), async operation =>
        {
            // The reload runs inside the guarded work, so IsBusy stays set until the refreshed
            // roster lands.
            await operation.PatchAsync(row.Key, patch);
            await ReloadAsync(true);
        }, binding, requireCurrentRoster: true);

    public async Task SaveLabelAsync(SessionInfo row, string text)
    {
        var trimmed = text.Trim();
        // No request when the trimmed text equals the current label, with a null label counted as
        // empty. Example: label "Notes" and text " Notes " send nothing.
        if (trimmed == (row.Label ?? string.Empty).Trim()) return;
        if (!await GuardedAsync(T("UpdateFailed"),
            operation => operation.PatchAsync(row.Key, WorkspaceSessionMenu.RenamePatch(trimmed)),
            requireCurrentRoster: true)) return;
        // The draft clears only if it still holds exactly this text for this row and session, so
        // text typed during the request is kept.
        Update(s => s with
        {
            LabelDraft = s.LabelDraft.Key == row.Key && s.LabelDraft.Text == text
                && s.LabelDraft.SessionId == row.SessionId ? (null, string.Empty, null) : s.LabelDraft,
            Rows = s.Rows.Select(existing =>
            {
                // The matching row, same key and same session, is cloned and given the new label
                // before the reload, with empty text stored as null.
                if (existing.Key != row.Key || existing.SessionId != row.SessionId) return existing;
                var updated = existing.Clone();
                updated.Label = trimmed.Length == 0 ? null : trimmed;
                return updated;
            }).ToArray()
        });
        await ReloadAsync(true);
    }

    public async Task ArchiveAsync(SessionInfo row, string title)
    {
        if (!WorkspaceSessionMenu.CanArchiveOrDelete(MainState(row)))
        {
            ShowNotice(string.Empty, T("MainCannotArchive"), InfoBarSeverity.Informational);
            return;
        }
        // Captured so Undo targets the same connection; a null binding makes GuardedAsync fail
        // with ConnectionRequired, so past this point the binding is non-null.
        var binding = _binding;
        if (!await GuardedAsync(T("ArchiveFailed"), operation =>
            operation.PatchAsync(row.Key, WorkspaceSessionMenu.ArchivePatch(true, row.SessionId)),
            binding, requireCurrentRoster: true)) return;
        CloseDetails(row.Key);
        var channel = SessionDisplayResolver.Resolve(row).Channel;
        // The channel is added to the message only when another loaded row formats to the same
        // title and the channel is not blank.
        var duplicatesTitle = _state.Rows.Any(other => other.Key != row.Key &&
            SessionTitleFormatter.Format(other) == SessionTitleFormatter.Format(row));
        var message = duplicatesTitle && !string.IsNullOrWhiteSpace(channel)
            ? F("ArchivedNamedChannel", title, channel)
            : F("ArchivedFormat", title);
        // The undo notice is persistent, so it stays until replaced or dismissed.
        ShowNotice(string.Empty, message, InfoBarSeverity.Success,
            T("Undo"), () => _ = UndoArchiveAsync(row, binding!), persistent: true);
        await ReloadAsync(true);
    }

    private async Task UndoArchiveAsync(SessionInfo row, WorkspaceSessionOperation binding)
    {
        // The load generation and whole state are recorded before the awaited patch so any
        // navigation during it can be detected.
        var navigationGeneration = _loadGeneration;
        var navigation = _state;
        var patch = WorkspaceSessionMenu.ArchivePatch(false, row.SessionId);
        // A pinned row comes back pinned.
        if (row.Pinned) patch.Pinned = true;
        if (await GuardedAsync(T("UndoFailed"),
            operation => operation.PatchAsync(row.Key, patch), binding,
            requireCurrentRoster: true))
        {
            if (!IsCurrent(binding)) return;
            // Any notice showing is cleared, which normally is the undo notice itself.
            DismissNotice();
            bool NavigationChanged() => navigation.Tab != _state.Tab
                || navigation.Filters != _state.Filters
                || navigation.PageIndex != _state.PageIndex
                || navigation.PageSize != _state.PageSize
                || navigation.GroupBy != _state.GroupBy
                || navigation.SortColumn != _state.SortColumn
                || navigation.SortDescending != _state.SortDescending;
            // If the user navigated or another load started while the patch ran, the restore stops
            // here without reloading or focusing.
            if (navigationGeneration != _loadGeneration || NavigationChanged()) return;
            // Predicts the increment inside ReloadAsync, as in LoadAttentionRowAsync.
            var generation = _loadGeneration + 1;
            await ReloadAsync(true);
            // Reload may have no notice even when it drops a response from a
            // previous roster (tab/page/filter navigation while it was pending).
            if (!IsCurrent(binding) || generation != _loadGeneration || NavigationChanged()) return;
            // LoadAttentionRowAsync replaces the filters to find the row, and the event fires only
            // if the row was found on this connection.
            if (await LoadAttentionRowAsync(row.Key) && IsCurrent(binding))
                ArchiveRestored?.Invoke(row.Key);
        }
    }

    public async Task UnarchiveAsync(SessionInfo row, string title)
    {
        // Unlike ArchiveAsync this uses whatever binding is current when called and offers no
        // undo.
        if (!await GuardedAsync(T("UnarchiveFailed"),
            operation => operation.PatchAsync(row.Key, WorkspaceSessionMenu.ArchivePatch(false, row.SessionId)),
            requireCurrentRoster: true)) return;
        ShowNotice(string.Empty, F("UnarchivedFormat", title), InfoBarSeverity.Success);
        await ReloadAsync(true);
    }

    public async Task DeleteAsync(SessionInfo row, string title)
    {
        // Window status/roster work may yield after initial dispatch. Re-check
        // before preparing a prompt, not just inside GuardedAsync.
        if (!RequireCurrentRoster()) return;
        // Delete is checked in order: main-state rules, then delete permission, then a current
        // binding, before any prompt.
        var mainState = MainState(row);
        if (!SessionActionPlanner.IsAllowed(SessionActionKind.Delete, mainState, out var mainReason))
        {
            ShowNotice(string.Empty, mainReason ?? T("DeleteBlocked"), InfoBarSeverity.Informational);
            return;
        }
        if (!_state.Permissions.CanDelete(row))
        {
            ShowNotice(string.Empty, T("DeleteNeedsAdmin"), InfoBarSeverity.Informational);
            return;
        }
        if (PromptBinding() is not { } binding) return;
        // The rows array is captured by reference; any page apply or roster reset replaces it,
        // which the check below detects.
        var rowsBefore = _state.Rows;
        // The prompt is an awaited user interaction. Capture the roster before
        // it and require it again at the mutation boundary.
        var prompt = SessionActionPlanner.BuildPrompt(SessionActionKind.Delete, row.Key, title);
        // A confirmation appears only when the planner builds a prompt for this key.
        if (prompt is not null)
        {
            var localized = SessionActionPromptLocalizer.Localize(prompt);
            if (!await ConfirmAsync(
                F("DeleteSessionTitle", title),
                T("DeleteSessionBody"),
                localized.ConfirmLabel,
                destructive: true,
                icon: "\uE74D",
                facts: SessionFacts(row),
                noteTitle: row.Worktree is null ? null : T("DeleteSessionWorktreeNoteTitle"),
                noteMessage: row.Worktree is null ? null : T("DeleteSessionWorktreeNoteBody"))) return;
        }
        // A row with no session id cannot send ExpectedSessionId, so it may be deleted only if the
        // roster is still the one the user confirmed against and no reload is running.
        if (string.IsNullOrWhiteSpace(row.SessionId)
            && (!ReferenceEquals(rowsBefore, _state.Rows) || _state.IsReloading))
        {
            ShowNotice(string.Empty, T("DeleteRosterChanged"), InfoBarSeverity.Informational);
            return;
        }
        // ArchivedOnly follows the row's archived flag.
        var request = new SessionDeleteRequest(row.Key)
        {
            AgentId = SessionsHubProjection.AgentId(row),
            ExpectedSessionId = string.IsNullOrWhiteSpace(row.SessionId) ? null : row.SessionId,
            ArchivedOnly = row.Archived
        };
        SessionDeleteOutcome? outcome = null;
        if (!await GuardedAsync(T("DeleteFailed"), async operation =>
        {
            outcome = await operation.Client.DeleteSessionDetailedAsync(request);
        }, binding, requireCurrentRoster: true) || outcome is null) return;
        // Only a confirmed delete closes the row's details and tells the host.
        if (outcome.Deleted)
        {
            CloseDetails(row.Key);
            _host.SessionDeleted(row.Key);
        }
        var message = outcome.Deleted ? T("DeletedOne") : T("DeleteRefused");
        if (outcome.PreservedWorktree is { } preserved)
            message = $"{message} {F("PreservedWorktrees", $"{preserved.Branch} ({PreservationReason(preserved.Reason)})")}";
        // Refused deletes warn; a delete that kept a worktree is informational; a clean delete is
        // a success.
        var severity = !outcome.Deleted ? InfoBarSeverity.Warning
            : outcome.PreservedWorktree is not null ? InfoBarSeverity.Informational : InfoBarSeverity.Success;
        ShowNotice(string.Empty, message, severity);
        await ReloadAsync(true);
    }

    /// <summary>
    /// Known reason codes map to their own text; any other code, including an empty one, uses the
    /// cleanup-failed text.
    /// </summary>
    internal static string PreservationReason(string reason) => reason switch
    {
        "owner-mismatch" => T("PreservedOwnerMismatch"),
        "busy" => T("PreservedBusy"),
        "foreign-lock" => T("PreservedLocked"),
        "snapshot-failed" => T("PreservedSnapshotFailed"),
        _ => T("PreservedCleanupFailed")
    };

    /// <summary>
    /// The dialog coordinator treats the hub as available while the host still has a XamlRoot, and
    /// notices are adapted to the Task-returning callback it expects.
    /// </summary>
    public async Task ShowCheckpointsAsync(SessionInfo row, string title)
        => await SessionCheckpointDialogCoordinator.ShowAsync(_host.XamlRoot,
            row.Key, () => _host.XamlRoot is not null,
            (noticeTitle, message, severity) => { ShowNotice(noticeTitle, message, severity); return Task.CompletedTask; },
            title, row.IsMain);

    /// <summary>
    /// Categories are drawn from loaded rows only, with no extra seed categories.
    /// </summary>
    public IReadOnlyList<string> KnownGroups()
        => SessionsHubProjection.KnownCategories(Array.Empty<string>(), _state.Rows.Select(row => row.Category));

    /// <summary>Single canonical category mutation path shared by row menu and bulk move.</summary>
    public async Task MoveToGroupAsync(
        SessionInfo row,
        string? group,
        WorkspaceSessionOperation? binding = null)
        => await PatchAsync(
            row,
            new SessionPatch { Category = group is null ? SessionPatch.Clear : group },
            binding);

    public void SetTranscriptOpen(bool open) => Update(s => s with { Transcript = s.Transcript with { IsOpen = open } });
    public void SetTranscriptQuery(string query)
    {
        // Results are dropped only when the trimmed query changes.
        if (query.Trim() != _state.Transcript.Query.Trim()) InvalidateTranscriptSearch();
        Update(s => s with { Transcript = s.Transcript with { Query = query } });
    }

    private void InvalidateTranscriptSearch()
    {
        // The generation bump makes an in-flight search discard its result.
        _transcriptGeneration++;
        Update(s => s with { Transcript = s.Transcript with { IsSearching = false, Result = null, Error = null } });
    }

    public async Task RunTranscriptSearchAsync()
    {
        var client = _host.Client;
        // Scope and text are read before the await, and the search text is the roster search, not
        // the transcript query field.
        var scope = _state.Filters.ToQuery();
        var query = _state.Filters.Search.Trim();
        // Without a connection only an error is set; the generation is not bumped.
        if (client is null || !client.IsConnectedToGateway)
        {
            Update(s => s with { Transcript = s.Transcript with { Error = T("TranscriptNeedsConnection") } });
            return;
        }
        var generation = ++_transcriptGeneration;
        // An empty query clears state after bumping the generation, so an earlier search in flight
        // is discarded.
        if (query.Length == 0)
        {
            Update(s => s with { Transcript = s.Transcript with { IsSearching = false, Result = null, Error = null } });
            return;
        }
        Update(s => s with { Transcript = s.Transcript with { IsSearching = true, Result = null, Error = null } });
        try
        {
            // Results are capped at 50 and scoped by agent and the global and unknown flags.
            var result = await client.SearchSessionLogsAsync(new SessionSearchRequest(query,
                scope.AgentId, scope.IncludeGlobal, scope.IncludeUnknown, MaximumResults: 50));
            if (generation != _transcriptGeneration) return;
            Update(s => s with { Transcript = s.Transcript with
            {
                IsSearching = false,
                Result = result,
                Error = result.IsSupported ? null : T("TranscriptUnsupported")
            }});
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            if (generation != _transcriptGeneration) return;
            Update(s => s with { Transcript = s.Transcript with { IsSearching = false, Error = ex.Message } });
        }
    }

    public async Task LoadWorktreesAsync()
    {
        var client = _host.Client;
        var binding = _binding;
        // Needs a binding, although the binding is not required to be current.
        if (client is null || !client.IsConnectedToGateway || binding is null) return;
        var generation = ++_worktreeGeneration;
        Update(s => s with { Worktrees = s.Worktrees with { Load = SessionsHubLoad.Loading, Error = null } });
        try
        {
            var rows = await client.ListWorktreesAsync();
            if (generation != _worktreeGeneration) return;
            Update(s => s with
            {
                Worktrees = rows is not null
                    ? s.Worktrees with { Load = SessionsHubLoad.Loaded, Rows = WorktreesProjection.Sort(rows) }
                    : new WorktreesState(SessionsHubLoad.Unsupported)
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            if (generation != _worktreeGeneration) return;
            Update(s => s with { Worktrees = s.Worktrees with { Load = SessionsHubLoad.Failed, Error = ex.Message } });
        }
    }

    private async Task<bool> WorktreeOperationAsync(string? busyId, string failureTitle,
        Func<IOperatorGatewayClient, Task> work, WorkspaceSessionOperation? binding = null)
    {
        var operation = binding ?? _binding;
        // Single flight: a busy row or a running clean returns false without a notice.
        if (operation is null || _state.Worktrees.BusyId is not null
            || _state.Worktrees.IsCleaning) return false;
        if (!IsCurrent(operation))
        {
            ShowNotice(failureTitle, WorkspaceWindow.Text("SessionConnectionChanged"), InfoBarSeverity.Error);
            return false;
        }
        // A null busy id is stored as an empty string, so a non-null BusyId always means an
        // operation is running.
        Update(s => s with { Worktrees = s.Worktrees with { BusyId = busyId ?? string.Empty } });
        try
        {
            await work(operation.Client);
            RequireBound(operation);
            return true;
        }
        catch (WorkspaceSessionConnectionChangedException)
        {
            ShowNotice(failureTitle, WorkspaceWindow.Text("SessionConnectionChanged"), InfoBarSeverity.Error);
            return false;
        }
        catch (NotSupportedException)
        {
            ShowNotice(failureTitle, T("Unsupported"), InfoBarSeverity.Informational);
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            ShowNotice(failureTitle, ex.Message, InfoBarSeverity.Error);
            return false;
        }
        finally { if (ReferenceEquals(operation, _binding)) Update(s => s with { Worktrees = s.Worktrees with { BusyId = null } }); }
    }

    public async Task CreateWorktreeAsync()
    {
        var dialog = new SessionsHubDialog(SessionsHubDialogKind.NewWorktree, T("NewWorktreeTitle"),
            string.Empty, T("NewWorktreeCreate"), false, new()) { Repo = DefaultWorktreeRepo(), Icon = "\uE710" };
        // The binding is checked before the dialog opens and passed explicitly, so creation fails
        // if the connection changes while the dialog is open.
        if (PromptBinding() is not { } binding) return;
        var pending = OpenDialog(dialog);
        // Branch discovery is posted and runs after OpenDialog has put the dialog into state,
        // which LoadDialogBranchesAsync reads.
        _post(() => _ = LoadDialogBranchesAsync());
        var request = await pending;
        // Null means the dialog was cancelled, replaced, invalid or closed while disconnected.
        if (request is null) return;
        WorktreeRecord? createdRecord = null;
        // Blank name and base ref are sent as null; a null record counts as failure with no
        // notice.
        if (!await WorktreeOperationAsync(null, T("WorktreeCreateFailed"), async client =>
        {
            createdRecord = await client.CreateWorktreeAsync(request.Repo.Trim(),
                NullIfBlank(request.Name),
                NullIfBlank(request.BaseRef));
        }, binding) || createdRecord is null) return;
        ShowNotice(string.Empty, T("WorktreeCreated"), InfoBarSeverity.Success);
        await LoadWorktreesAsync();
    }

    private string DefaultWorktreeRepo()
    {
        // Looks for the default agent's workspace path in the agent list.
        if (_host.AgentsList is { ValueKind: JsonValueKind.Object } value
            && value.TryGetProperty("agents", out var agents) && agents.ValueKind == JsonValueKind.Array)
        {
            var defaultId = value.TryGetProperty("defaultId", out var id)
                && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
            foreach (var agent in agents.EnumerateArray())
            {
                if (agent.ValueKind != JsonValueKind.Object) continue;
                // With a defaultId only that agent is considered; without one the first agent with
                // a string workspace wins.
                if (defaultId is not null
                    && (!agent.TryGetProperty("id", out var agentId) || agentId.GetString() != defaultId)) continue;
                if (agent.TryGetProperty("workspace", out var workspace)
                    && workspace.ValueKind == JsonValueKind.String)
                    return workspace.GetString() ?? "";
            }
        }
        // Falls back to the first loaded worktree's repo root, then to an empty repo.
        return _state.Worktrees.Rows?.FirstOrDefault()?.RepoRoot ?? "";
    }

    public async Task RemoveWorktreeAsync(WorktreeRecord record)
    {
        if (PromptBinding() is not { } binding) return;
        if (!await ConfirmAsync(T("RemoveWorktreeTitle"), F("RemoveWorktreeBody", record.Name), T("Remove"),
            destructive: true, icon: "\uE74D", facts: WorktreeFacts(record))) return;
        WorktreeRemoveResult? result = null;
        // The first attempt is unforced.
        if (!await WorktreeOperationAsync(record.Id, T("RemoveWorktreeFailed"), async client =>
        {
            result = await client.RemoveWorktreeAsync(record.Id, false);
        }, binding)) return;
        // A refused removal offers a forced retry that shows the refusal reason; declining only
        // refreshes the list.
        if (result is { Removed: false })
        {
            if (!IsCurrent(binding)) return;
            var reason = result.SnapshotError ?? T("RemoveWorktreeRefused");
            if (!await ConfirmAsync(T("ForceRemoveTitle"), F("ForceRemoveBody", record.Name, reason),
                T("ForceRemove"), destructive: true, icon: "\uE7BA",
                facts: WorktreeFacts(record), noteTitle: T("ForceRemoveTitle"), noteMessage: reason))
            {
                await LoadWorktreesAsync();
                return;
            }
            if (!await WorktreeOperationAsync(record.Id, T("RemoveWorktreeFailed"), async client =>
            {
                result = await client.RemoveWorktreeAsync(record.Id, true);
            }, binding)) return;
        }
        // Reaches here with a null result or another refusal, shows a warning and refreshes.
        if (result?.Removed != true)
        {
            ShowNotice(T("RemoveWorktreeFailed"), result?.SnapshotError ?? T("RemoveWorktreeRefused"), InfoBarSeverity.Warning);
            await LoadWorktreesAsync();
            return;
        }
        // The Restore action calls RestoreWorktreeAsync with whatever binding is current when
        // clicked.
        ShowNotice(string.Empty, F("WorktreeRemoved", record.Name), InfoBarSeverity.Success,
            T("Restore"), () => _ = RestoreWorktreeAsync(record));
        await LoadWorktreesAsync();
    }

    public async Task RestoreWorktreeAsync(WorktreeRecord record)
    {
        WorktreeRecord? restoredRecord = null;
        if (!await WorktreeOperationAsync(record.Id, T("RestoreWorktreeFailed"), async client =>
        {
            // A null restored record counts as failure without a notice.
            restoredRecord = await client.RestoreWorktreeAsync(record.Id);
        }) || restoredRecord is null) return;
        ShowNotice(string.Empty, F("WorktreeRestored", record.Name), InfoBarSeverity.Success);
        await LoadWorktreesAsync();
    }

    public async Task CleanWorktreesAsync()
    {
        var binding = _binding;
        // IsCleaning alone guards cleaning; a busy row does not block it, but cleaning blocks row
        // operations.
        if (!IsCurrent(binding) || _state.Worktrees.IsCleaning) return;
        var client = binding!.Client;
        Update(s => s with { Worktrees = s.Worktrees with { IsCleaning = true } });
        try
        {
            var result = await client.RunWorktreeGcAsync();
            var poll = 0;
            // Polls only while the job is pending with a job id, fewer than 60 polls have run and
            // the binding is current.
            while (result.IsPending && result.JobId is { } jobId
                && poll < GcMaxPolls && IsCurrent(binding))
            {
                await Task.Delay(GcPollIntervalMs);
                if (!IsCurrent(binding)) break;
                result = await client.RunWorktreeGcAsync(jobId);
                poll++;
            }
            if (!IsCurrent(binding)) return;
            // A failed state, partial outcome or error warns, using the error text or else the
            // joined issue reasons.
            if (result.State == "failed" || result.Outcome == "partial" || result.Error is not null)
                ShowNotice(T("CleanFailed"), result.Error
                    ?? string.Join("; ", result.IssueReasons), InfoBarSeverity.Warning);
            else if (result.IsPending)
                ShowNotice(string.Empty, T("CleanStillRunning"), InfoBarSeverity.Informational);
            else
            {
                // The summary counts removed worktrees, deleted orphans and pruned snapshots, with
                // issue reasons appended when any exist.
                var summary = F("CleanDone", result.Removed.Count,
                    result.OrphansDeleted, result.SnapshotsPruned);
                if (result.IssueReasons.Count > 0)
                    summary += " " + F("CleanIssues", string.Join("; ", result.IssueReasons));
                ShowNotice(string.Empty, summary, result.IssueReasons.Count > 0
                    ? InfoBarSeverity.Informational : InfoBarSeverity.Success);
            }
        }
        catch (NotSupportedException)
        {
            if (IsCurrent(binding))
                ShowNotice(T("CleanFailed"), T("Unsupported"), InfoBarSeverity.Informational);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            if (IsCurrent(binding)) ShowNotice(T("CleanFailed"), ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            if (ReferenceEquals(binding, _binding))
                Update(s => s with { Worktrees = s.Worktrees with { IsCleaning = false } });
        }
        // The list is refreshed only if the connection survived the whole clean.
        if (IsCurrent(binding)) await LoadWorktreesAsync();
    }

    private Task<SessionsHubDialog?> OpenDialog(SessionsHubDialog dialog)
    {
        // A dialog still open is completed with null first, so its awaiter sees a cancel and never
        // hangs; only one dialog exists at a time.
        _state.Dialog?.Completion.TrySetResult(null);
        Update(s => s with { Dialog = dialog });
        return dialog.Completion.Task;
    }

    /// <summary>
    /// No-op when no dialog is open.
    /// </summary>
    public void UpdateDialog(Func<SessionsHubDialog, SessionsHubDialog> change)
        => Update(s => s.Dialog is null ? s : s with { Dialog = change(s.Dialog) });

    public void CloseDialog(bool confirmed)
    {
        var dialog = _state.Dialog;
        if (dialog is null) return;
        // State is cleared before completion; the dialog is returned only when confirmed, valid
        // and still connected, and null otherwise.
        Update(s => s with { Dialog = null });
        dialog.Completion.TrySetResult(confirmed && dialog.IsValid && _state.IsConnected ? dialog : null);
    }

    /// <summary>
    /// True only when the dialog came back non-null.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string body, string confirmLabel, bool destructive,
        string? icon = null, IReadOnlyList<SessionsHubDialogFact>? facts = null,
        string? noteTitle = null, string? noteMessage = null)
        => await OpenDialog(new SessionsHubDialog(SessionsHubDialogKind.Confirm, title, body, confirmLabel,
            destructive, new())
        { Icon = icon ?? (destructive ? "\uE74D" : "\uE73E"), Facts = facts ?? Array.Empty<SessionsHubDialogFact>(),
            NoteTitle = noteTitle, NoteMessage = noteMessage }) is not null;

    /// <summary>
    /// Returns the trimmed input, or null when the dialog was cancelled or refused.
    /// </summary>
    private async Task<string?> PromptAsync(string title, string body, string confirmLabel,
        string initial = "", string? placeholder = null, string? icon = null,
        string? inputLabel = null, IReadOnlyList<SessionsHubDialogFact>? facts = null)
        => (await OpenDialog(new SessionsHubDialog(SessionsHubDialogKind.Prompt, title, body,
            confirmLabel, false, new()) { Text = initial, Placeholder = placeholder,
            Icon = icon ?? "\uE8AC", InputLabel = inputLabel,
            Facts = facts ?? Array.Empty<SessionsHubDialogFact>() }))?.Text.Trim();

    private IReadOnlyList<SessionsHubDialogFact> SessionFacts(SessionInfo row)
    {
        // Agent ids resolve to loaded agent names, falling back to the raw id, or to NotAvailable
        // when absent.
        var display = SessionDisplayResolver.Resolve(row);
        var list = new List<SessionsHubDialogFact>
        {
            new(T("FactAgent"), display.AgentId switch
            {
                null => T("NotAvailable"),
                var agent => _state.Agents.FirstOrDefault(candidate => candidate.Id == agent)?.Name ?? agent
            }),
            new(T("FactUpdated"), SessionsHubPresentation.AbsoluteTime(row.UpdatedAt))
        };
        // A worktree fact shows branch and repository name, using an empty path when the repo root
        // is null.
        if (row.Worktree is { } worktree)
            list.Add(new(T("FactWorktree"), $"{worktree.Branch} · {WorktreesProjection.RepoName(worktree.RepoRoot ?? "")}"));
        return list;
    }

    /// <summary>
    /// The path fact falls back to the repo root when the record has no path.
    /// </summary>
    private static IReadOnlyList<SessionsHubDialogFact> WorktreeFacts(WorktreeRecord record)
        => new[]
        {
            new SessionsHubDialogFact(T("NewWorktreeBase"), record.Branch),
            new SessionsHubDialogFact(T("FactPath"), record.Path ?? record.RepoRoot),
            new SessionsHubDialogFact(T("WorktreeColOwner"), record.OwnerKind)
        };

    public async Task LoadDialogBranchesAsync()
    {
        var binding = _binding;
        var dialog = _state.Dialog;
        var repo = dialog?.Repo.Trim() ?? "";
        // Runs only for an open new-worktree dialog with a non-blank repo on a current connection.
        if (dialog is null || dialog.Kind != SessionsHubDialogKind.NewWorktree
            || repo.Length == 0
            || !IsCurrent(binding)) return;
        // Each lookup takes a new generation, so a repo edit makes an earlier lookup's result
        // stale.
        var generation = ++_branchGeneration;
        UpdateDialog(d => d with
        {
            Status = T("NewWorktreeBranchesLoading")
        });
        WorktreeBranchList? result = null;
        try
        {
            result = await binding!.Client.ListWorktreeBranchesAsync(repo);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException
            or NotSupportedException)
        {
            // Treat a transport/decode race like an absent repository: keep
            // create disabled until the user fixes it, but do not surface a
            // speculative error from this discovery bundle.
        }
        // Stale lookups and lookups from a changed connection are dropped.
        if (generation != _branchGeneration || !IsCurrent(binding)) return;
        UpdateDialog(d =>
        {
            // Late background discovery must never write into a different
            // dialog instance, even when it happens to produce the same path.
            if (!ReferenceEquals(d.Completion, dialog.Completion)
                || d.Repo.Trim() != repo) return d;
            // A null, unavailable or empty branch list clears branches; the status says not a git
            // repository only when the server reports not_git.
            if (result is null || result.BranchesUnavailable || result.Branches.Count == 0)
                return d with
                {
                    Branches = Array.Empty<string>(),
                    Status = result?.RepositoryStatus == "not_git"
                        ? T("NewWorktreeNotGit")
                        : T("NewWorktreeBranchesUnavailable")
                };
            // A base ref already chosen is kept; otherwise the default branch, then the head
            // branch, then the first listed branch. Example: no default and head "main" gives
            // "main".
            return d with
            {
                Branches = result.Branches.Select(branch => branch.Name).ToArray(),
                BaseRef = d.BaseRef.Length > 0 ? d.BaseRef
                    : result.DefaultBranch ?? result.HeadBranch ?? result.Branches[0].Name,
                Status = null
            };
        });
    }

    /// <summary>
    /// Blank input becomes null and other input is trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Missing, non-string and whitespace-only properties all give null.
    /// </summary>
    internal static string? AttrString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : null;
}
