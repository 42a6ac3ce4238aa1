/*
 * Drives the usage page from a gateway client by holding an immutable UsagePageState, replacing it
 * only through Update and raising Changed after each new state. Filter and selection changes flow
 * through Query, ChangeFilters and Reload, which start overview and detail reads. Their results
 * come back through the post callback and are dropped when a generation counter, a cancellation
 * token or the selected key shows they are stale. The client is re-read from its delegate at each
 * entry point, and when a different client replaces an earlier one, ForgetReplacedGateway cancels
 * outstanding work and wipes the state. Incomplete reports trigger a capped series of delayed
 * rechecks, provider summaries are taken from a read source filtered to the bound client, and
 * exports run on a token that only Dispose cancels.
 */
using SelvaVia.Shared.Usage;

namespace EvdeVio.Presentation.Usage;

/// <summary>
/// State owner for the usage page. Every asynchronous completion is applied through the supplied
/// post callback.
/// </summary>
internal sealed class UsagePageController : IDisposable
{
    /// <summary>
    /// Re-read at each entry point rather than cached, so a reconnect or a swapped gateway is
    /// noticed by comparing the returned instance with _stateClient by reference.
    /// </summary>
    private readonly Func<SelvaVia.Shared.IOperatorGatewayClient?> _client;
    private readonly Func<DateOnly> _today;
    private readonly Func<DateOnly> _utcToday;
    /// <summary>
    /// Marshals a callback back to the UI context. Every async continuation applies its result
    /// through it, because the awaits use ConfigureAwait(false).
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// Replaceable delay used by the notice timer and by rechecks. It defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IUsageProviderReadSource _providers;
    /// <summary>
    /// Non-null only when the constructor created the provider source itself. Only then does the
    /// controller bind its connection in Activate and dispose it in Dispose.
    /// </summary>
    private readonly UsageProviderReadSource? _ownedProviders;
    /// <summary>
    /// Incremented each time a new client instance is bound, and passed to the owned provider
    /// source alongside that client.
    /// </summary>
    private long _providerBindingRevision;
    private CancellationTokenSource _overviewCts = new();
    private CancellationTokenSource _detailCts = new();
    private CancellationTokenSource _recheckCts = new();
    /// <summary>
    /// Never replaced and cancelled only in Dispose, so an export keeps running across filter
    /// changes and CancelAll.
    /// </summary>
    private readonly CancellationTokenSource _exportCts = new();
    private CancellationTokenSource _noticeCts = new();
    /// <summary>
    /// Generation counters: each request captures the value it was started with, and its posted
    /// result is applied only if the counter has not moved since.
    /// </summary>
    private int _overviewGeneration;
    private int _detailGeneration;
    /// <summary>
    /// Automatic rechecks made since the last user-driven reload, compared against
    /// UsageRefreshPolicy.MaxAutomaticRechecks.
    /// </summary>
    private int _rechecks;
    private bool _disposed;
    /// <summary>
    /// Set by Activate after it starts a reload, and consumed by RefreshBoundProviders once the
    /// provider source is bound to the same connected client.
    /// </summary>
    private bool _providerRefreshPending;
    /// <summary>
    /// The client the current state belongs to. It stays null until the first non-null client is
    /// seen and is never reset to null by a disconnect.
    /// </summary>
    private SelvaVia.Shared.IOperatorGatewayClient? _stateClient;
    /// <summary>
    /// Pending answer to a daily-export offer. It resolves to false when superseded, when the
    /// gateway is replaced or on Dispose.
    /// </summary>
    private TaskCompletionSource<bool>? _exportAlternative;

    public UsagePageController(
        Func<SelvaVia.Shared.IOperatorGatewayClient?> client,
        Func<DateOnly> today,
        Action<Action> post,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateOnly>? utcToday = null,
        IUsageProviderReadSource? providers = null)
    {
        _client = client;
        _today = today;
        _utcToday = utcToday ?? (() => DateOnly.FromDateTime(DateTime.UtcNow));
        _post = post;
        _delay = delay ?? Task.Delay;
        // The initial range is computed from the local date, whatever the time zone of the default
        // filters.
        State = new UsagePageState { Filters = UsageFilters.Default(today()) };
        // The assignment inside the null-coalescing operator records ownership only when no source
        // was supplied.
        _providers = providers ?? (_ownedProviders = new UsageProviderReadSource(post));
        _providers.Changed += OnProvidersChanged;
    }

    public UsagePageState State { get; private set; }

    internal object? ExportConnectionIdentity => _client();

    public event Action? Changed;

    /// <summary>
    /// Posts an action that is skipped if the controller has been disposed by the time it runs.
    /// </summary>
    internal void PostUi(Action action) => _post(() =>
    {
        if (!_disposed)
        {
            action();
        }
    });

    public void Activate()
    {
        // Cleared first so a provider Changed event raised during the steps below cannot start a
        // refresh before the overview reload is under way.
        _providerRefreshPending = false;
        var client = _client();
        // May wipe the state when the gateway was swapped. The provider source is then rebound
        // using the revision this call just incremented.
        ForgetReplacedGateway(client);
        _ownedProviders?.SetConnection(client, _providerBindingRevision);
        if (client is null || !client.IsConnectedToGateway)
        {
            _providerRefreshPending = false;
            CancelAll();
            Update(s => SettleLoading(s) with { Availability = UsageAvailability.Disconnected, AutoRefreshing = false });
            return;
        }

        // Moves a relative preset forward if the date has changed since the last load. A custom
        // range is kept as it is.
        ChangeFilters(Rebased(State.Filters));
        // Only the Disconnected state is cleared here. A Forbidden or Unsupported availability
        // stays until the new overview result replaces it.
        Update(s => s with { Availability = s.Availability == UsageAvailability.Disconnected
            ? UsageAvailability.Connected : s.Availability });
        Reload(client, resetRechecks: true);
        _providerRefreshPending = true;
        RefreshBoundProviders(client);
        // The open session is reloaded because its usage depends on the freshly rebased filters.
        var selected = State.Detail;
        if (selected is not null)
        {
            LoadDetail(client, selected.Key, selected.AgentId);
        }
    }

    public void Refresh()
    {
        Update(s => s with { AutoRefreshPaused = false });
        Activate();
    }

    /// <summary>
    /// Returns true only when a different client replaces an earlier non-null one. A null client,
    /// the same client or the very first binding leaves the state alone, although the first binding
    /// still records the client and increments the revision.
    /// </summary>
    private bool ForgetReplacedGateway(SelvaVia.Shared.IOperatorGatewayClient? client)
    {
        if (client is null || ReferenceEquals(client, _stateClient))
        {
            return false;
        }
        var hadPreviousGateway = _stateClient is not null;
        _stateClient = client;
        _providerBindingRevision++;
        if (!hadPreviousGateway)
        {
            return false;
        }
        CancelAll();
        _rechecks = 0;
        // Anyone awaiting the daily-export offer gets false, because the block it answered
        // belonged to the old gateway.
        _exportAlternative?.TrySetResult(false);
        _exportAlternative = null;
        var connected = client.IsConnectedToGateway;
        Update(s => s with
        {
            Filters = s.Filters with { Offset = 0 },
            FocusProvider = null,
            Availability = connected ? UsageAvailability.Connected : UsageAvailability.Disconnected,
            Phase = UsageLoadPhase.Idle,
            Error = null,
            Report = null,
            Dashboard = null,
            SupportsOverview = null,
            LoadedAt = null,
            AutoRefreshing = false,
            AutoRefreshPaused = false,
            Providers = UsageRead<ProviderUsageSummary>.Idle,
            Detail = null,
            ExportCoverage = null,
            ExportBlock = null
        });
        return true;
    }

    /// <summary>
    /// Ends any in-progress reads without a reply. Phase becomes Loaded if a report is kept and
    /// Idle otherwise, even when it had been Failed.
    /// </summary>
    private static UsagePageState SettleLoading(UsagePageState s) => s with
    {
        Phase = s.Report is null ? UsageLoadPhase.Idle : UsageLoadPhase.Loaded,
        Providers = Settle(s.Providers),
        Detail = s.Detail is null ? null : s.Detail with { Row = Settle(s.Detail.Row) }
    };

    /// <summary>
    /// Only Loading reads change. For example, Loading with a previous value becomes Loaded showing
    /// that value, and Loading with no value becomes Idle.
    /// </summary>
    private static UsageRead<T> Settle<T>(UsageRead<T> read) where T : class => read.Phase
        is not UsageLoadPhase.Loading ? read : read with
        {
            Phase = read.Value is null ? UsageLoadPhase.Idle : UsageLoadPhase.Loaded
        };

    public void Dispose()
    {
        if (_disposed) return;
        // Set before the teardown steps so that Update and every posted callback become no-ops. No
        // final Changed is raised.
        _disposed = true;
        _providers.Changed -= OnProvidersChanged;
        _ownedProviders?.Dispose();
        _noticeCts.Cancel();
        _noticeCts.Dispose();
        _exportAlternative?.TrySetResult(false);
        _exportAlternative = null;
        CancelAll();
        _exportCts.Cancel();
        Changed = null;
    }

    private DateOnly Today(UsageTimeZoneMode zone) => zone == UsageTimeZoneMode.Local ? _today() : _utcToday();

    private UsageFilters Rebased(UsageFilters filters)
    {
        if (filters.Preset == UsagePreset.Custom) return filters;
        var rebased = UsageFilters.ForPreset(filters, filters.Preset, Today(filters.TimeZone));
        // Returns the original instance when the recomputed dates match, so the equality checks in
        // Query and ChangeFilters see no change and no reload starts.
        return rebased.Start == filters.Start && rebased.End == filters.End ? filters : rebased;
    }

    public void SetPreset(UsagePreset preset) => Query(s => UsageFilters.ForPreset(s, preset, Today(s.TimeZone)));

    public void SetRange(DateOnly start, DateOnly end) => Query(s => s.WithRange(start, end));

    /// <summary>
    /// Re-based because a relative preset can resolve to a different day in local time than in UTC.
    /// </summary>
    public void SetTimeZone(UsageTimeZoneMode zone) => Query(s => Rebased(s with { TimeZone = zone }));

    /// <summary>
    /// Changes that return to offset 0 restart paging from the first page, since the old offset
    /// belongs to a different result set.
    /// </summary>
    public void SetScope(UsageScope scope) => Query(s => s with { Scope = scope, Offset = 0 });

    public void SetQuery(string query) => ServerQuery(s => s with { Query = query.Trim(), Offset = 0 });

    // An active term is toggled off in place; any other term is appended to the query.
    public void ToggleQueryTerm(string term)
    {
        // For example, the query "a b" with the term "b" becomes "a", and with the term "c" it
        // becomes "a b c". Remove drops only the first copy of a repeated term.
        var terms = State.Filters.Query.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (!terms.Remove(term)) terms.Add(term);
        SetQuery(string.Join(' ', terms));
    }

    public void ClearQuery() => ServerQuery(s => s with { Query = "", Offset = 0 });

    public void SetSort(UsageSort sort) => ServerQuery(s => s with { Sort = sort, Offset = 0 });

    public void ToggleSortDirection() => ServerQuery(s => s with { SortDescending = !s.SortDescending, Offset = 0 });

    public void SetPage(int offset) => ServerQuery(s => s with { Offset = Math.Max(0, offset) });

    /// <summary>
    /// Query text, sort and paging changes are dropped while State.ServerFiltersUnavailable is set.
    /// Range, time zone and scope go through Query directly.
    /// </summary>
    private void ServerQuery(Func<UsageFilters, UsageFilters> change)
    {
        if (State.ServerFiltersUnavailable) return;
        Query(change);
    }

    public void SetMetric(UsageMetric metric)
    {
        // The metric only changes the projection, so the cached report is reprojected without
        // asking the gateway again.
        Update(s => s with { Metric = metric });
        Reproject();
    }

    public void SetExportInteraction(bool active) => Update(s => s with { ExportInteraction = active });

    public void SetExportNotice(UsageExportNotice? notice)
    {
        // Replacing the source cancels any earlier auto-dismiss timer, so only the newest notice
        // has one. A null notice just clears the notice.
        _noticeCts.Cancel();
        _noticeCts.Dispose();
        _noticeCts = new CancellationTokenSource();
        Update(s => s with { ExportNotice = notice });
        if (notice is not null) _ = DismissNoticeAsync(notice, _noticeCts.Token);
    }

    private async Task DismissNoticeAsync(UsageExportNotice notice, CancellationToken token)
    {
        try
        {
            // The dismiss delay comes from the policy and depends on whether the notice names a
            // folder.
            await _delay(TimeSpan.FromMilliseconds(
                UsageNotificationPolicy.AutoDismissMs(notice.Folder is not null)), token).ConfigureAwait(false);
            _post(() =>
            {
                // The clear is skipped if a newer notice has replaced this one, compared by
                // reference, or if the timer was cancelled after the delay finished.
                if (!token.IsCancellationRequested && ReferenceEquals(State.ExportNotice, notice))
                {
                    Update(s => s with { ExportNotice = null });
                }
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    // A gateway that cannot serve the export projection can still produce the daily file.
    public Task<bool> OfferDailyExportAsync(UsageFilters filters)
    {
        // A newer offer supersedes the older one, whose caller receives false.
        _exportAlternative?.TrySetResult(false);
        // Continuations run asynchronously so that code awaiting the offer does not execute inline
        // inside CompleteExportAlternative.
        _exportAlternative = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Update(s => s with { ExportBlock = new UsageExportBlock(
            filters, s.ExportCoverage ?? new UsageExportCoverage(0, null)) });
        return _exportAlternative.Task;
    }

    public void CompleteExportAlternative(bool daily)
    {
        // The field is detached and the block cleared before the waiter is resolved, so its
        // continuation sees no pending offer.
        var alternative = _exportAlternative;
        _exportAlternative = null;
        Update(s => s with { ExportBlock = null });
        alternative?.TrySetResult(daily);
    }

    public void InspectProvider(string provider) =>
        Update(s => s with { FocusProvider = provider, FocusProviderRequest = s.FocusProviderRequest + 1 });

    public void SelectSession(string key, string agentId)
    {
        var client = _client();
        // A swapped gateway has just wiped the state, so the click is ignored rather than loading
        // a session from the old result.
        if (ForgetReplacedGateway(client)) return;
        if (State.Availability == UsageAvailability.Unsupported) return;
        // Selecting the session that is already open closes it.
        if (State.Detail?.Key == key)
        {
            CloseDetail();
            return;
        }
        LoadDetail(client, key, agentId);
        // Reprojected because the dashboard projection takes the selected key.
        Reproject();
    }

    public void CloseDetail()
    {
        if (State.Detail is null) return;
        CancelDetail();
        Update(s => s with { Detail = null });
        Reproject();
    }

    public async Task<(string? Content, UsageExportError? Error)> ExportAsync(UsageExportFormat format, UsageFilters? snapshot = null)
    {
        var client = _client();
        // The controller state is left untouched for an offline export. The caller only receives
        // the Offline error.
        if (client is null || !client.IsConnectedToGateway) return (null, UsageExportError.Offline);
        var filters = snapshot ?? State.Filters;
        var token = _exportCts.Token;
        Update(s => s with { Exporting = true, ExportCoverage = null });
        try
        {
            SessionsUsageReport? report = null;
            int? count = null;
            // Always starts from the first row. The daily file asks for the overview projection
            // with a limit of 50, while the sessions file asks for up to 1000 rows.
            var query = filters.ToOverviewQuery() with
            {
                Offset = 0,
                OverviewProjection = format == UsageExportFormat.DailyCsv,
                Limit = format == UsageExportFormat.DailyCsv ? 50 : 1000
            };
            var result = await client.GetSessionsUsageAsync(query, 30000, token);
            // A null content with a null error means the result is stale after disposal or a
            // gateway swap, and the caller should show nothing.
            if (_disposed || !ReferenceEquals(_client(), client)) return (null, null);
            if (result.IsOk)
            {
                report = result.Value;
                count = report.Aggregates.SessionCount ?? report.Overview?.Total;
                Update(s => s with
                {
                    ExportCoverage = new UsageExportCoverage(report.Sessions.Count,
                        count is >= 0 and var known && known >= report.Sessions.Count ? count : null)
                });
                // The checks run from broadest to narrowest. Any row that is still computing, has
                // no usage or has a lower-bound total makes the sessions file Incomplete, and any
                // lower-bound day does the same for the daily file.
                if (!UsageExport.IsExportable(report)) return (null, UsageExportError.Incomplete);
                if (format == UsageExportFormat.SessionsCsv && UsageExport.IsTruncated(report)) return (null, UsageExportError.TooMany);
                if (format == UsageExportFormat.SessionsCsv &&
                        report.Sessions.Any(session => session.Computing || session.Usage is null || session.Usage.Totals.IsLowerBound))
                {
                    return (null, UsageExportError.Incomplete);
                }
                if (format == UsageExportFormat.DailyCsv &&
                    report.Aggregates.CostDaily.Any(day => day.Totals.IsLowerBound)) return (null, UsageExportError.Incomplete);
                return (UsageExport.Build(format, report), null);
            }
            return (null, UsageExportError.Failed);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return (null, null); }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException or System.Text.Json.JsonException)
        {
            return (null, UsageExportError.Failed);
        }
        finally
        {
            // Posted so that the flag is cleared on the UI context on every exit path, including
            // cancellation and early returns.
            _post(() => Update(s => s with { Exporting = false }));
        }
    }

    private void Query(Func<UsageFilters, UsageFilters> change)
    {
        var old = State.Filters;
        var next = change(old);
        // Record equality, so a change that reproduces the same filter values starts no reload.
        if (next == old) return;
        var client = _client();
        ChangeFilters(next);
        Reload(client, resetRechecks: true);
        var selected = State.Detail;
        // The detail is a single session, but its usage is query-dependent. Reload a surviving
        // row when the range, clock or scope changes.
        if (selected is not null && (next.Start != old.Start || next.End != old.End || next.TimeZone != old.TimeZone || next.Scope != old.Scope))
        {
            LoadDetail(client, selected.Key, selected.AgentId);
        }
    }

    private void ChangeFilters(UsageFilters filters)
    {
        if (filters == State.Filters) return;
        // These four fields are the only ones whose change drops the detail row. A query, sort or
        // page change keeps it.
        var detailChanged = filters.Start != State.Filters.Start || filters.End != State.Filters.End ||
            filters.TimeZone != State.Filters.TimeZone || filters.Scope != State.Filters.Scope;
        if (detailChanged) CancelDetail();
        // The report and dashboard belong to the old filters and are cleared rather than shown
        // against the new ones.
        Update(s => s with
        {
            Filters = filters,
            Report = null,
            Dashboard = null,
            LoadedAt = null,
            Phase = UsageLoadPhase.Idle,
            Error = null,
            Detail = detailChanged && s.Detail is not null
                ? s.Detail with { Row = UsageRead<SessionUsageRow>.Idle }
                : s.Detail
        });
    }

    private void Reload(SelvaVia.Shared.IOperatorGatewayClient? client, bool resetRechecks)
    {
        if (_disposed) return;
        // Reload is also reached from a recheck with a freshly read client, so a swapped gateway
        // is detected here as well.
        ForgetReplacedGateway(client);
        if (client is null || !client.IsConnectedToGateway)
        {
            CancelAll();
            Update(s => SettleLoading(s) with { Availability = UsageAvailability.Disconnected, AutoRefreshing = false });
            return;
        }
        // Only the recheck path passes false, so consecutive automatic rechecks accumulate toward
        // the cap.
        if (resetRechecks) _rechecks = 0;
        // Cancels a pending recheck timer and the in-flight overview read, so that only the
        // request started here can land.
        _recheckCts.Cancel();
        _overviewCts.Cancel();
        _overviewCts = new CancellationTokenSource();
        var token = _overviewCts.Token;
        var generation = ++_overviewGeneration;
        // The filters are captured now, so the request matches the state at the moment it was
        // issued.
        var filters = State.Filters;
        Update(s => s with { Phase = UsageLoadPhase.Loading, Error = null });
        _ = LoadOverviewAsync(client, filters, generation, token);
    }

    private async Task LoadOverviewAsync(SelvaVia.Shared.IOperatorGatewayClient client, UsageFilters filters, int generation, CancellationToken token)
    {
        UsageReadResult<SessionsUsageReport> result;
        try
        {
            result = await client.GetSessionsUsageAsync(filters.ToOverviewQuery(), 30000, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or System.Text.Json.JsonException) { result = UsageReadResult<SessionsUsageReport>.Failed(ex.Message); }
        _post(() =>
        {
            // If filters change twice quickly, generation 5 is superseded by 6, and a late reply
            // for 5 is dropped here.
            if (_disposed || generation != _overviewGeneration) return;
            ApplyOverview(result);
        });
    }

    private static UsageFilters Supported(UsageFilters filters, SessionsUsageReport report) =>
        report.Overview is null ? filters.WithoutServerFilters() : filters;

    private void ApplyOverview(UsageReadResult<SessionsUsageReport> result)
    {
        switch (result.Status)
        {
            case UsageReadStatus.Ok:
                ApplyReport(result.Value!);
                ScheduleRecheck(result.Value!);
                break;
            case UsageReadStatus.ConnectionReplaced:
                // Not operator-visible: the rebinding path owns the on-screen state (Idle, disconnected).
                Update(s => SettleLoading(s) with { Availability = UsageAvailability.Disconnected, AutoRefreshing = false });
                break;
            case UsageReadStatus.Unavailable:
                // A forbidden read marks availability Forbidden and stops auto-refresh.
                Update(s => s with { Availability = UsageAvailability.Forbidden, Phase = UsageLoadPhase.Failed, Error = result.Error, AutoRefreshing = false });
                break;
            case UsageReadStatus.Unsupported:
                // The usage family is absent or incompatible: there is no usage surface on this
                // gateway, and that is a capability fact, not a load failure.
                CancelDetail();
                Update(s => s with
                {
                    Availability = UsageAvailability.Unsupported,
                    Phase = UsageLoadPhase.Loaded,
                    Filters = s.Filters.WithoutServerFilters(),
                    Detail = null,
                    Report = null,
                    Dashboard = null,
                    LoadedAt = DateTimeOffset.Now,
                    Error = null,
                    AutoRefreshing = false
                });
                break;
            default:
                // Other failures keep the current availability and record the error.
                Update(s => s with { Phase = UsageLoadPhase.Failed, Error = result.Error, AutoRefreshing = false });
                break;
        }
    }

    private void ApplyReport(SessionsUsageReport report)
    {
        Update(s =>
        {
            var filters = Supported(s.Filters, report);
            return s with
            {
                Availability = UsageAvailability.Connected,
                Phase = UsageLoadPhase.Loaded,
                Filters = filters,
                Report = report,
                SupportsOverview = report.Overview is not null,
                Dashboard = UsageDashboardProjection.Project(report, filters, s.Metric, s.Detail?.Key),
                LoadedAt = DateTimeOffset.Now,
                Error = null
            };
        });
    }

    private void ScheduleRecheck(SessionsUsageReport report)
    {
        // Only read-time hazards justify re-asking the gateway. A truncated page is complete
        // for its own filters (more rows exist beyond the server page — paging, not a hazard).
        var incomplete = report.CacheStatus?.IsIncomplete == true ||
            report.Partial is not null || report.Sessions.Any(s => s.Computing);
        if (!incomplete)
        {
            Update(s => s with { AutoRefreshing = false, AutoRefreshPaused = false });
            return;
        }
        // After the cap of consecutive incomplete reports, auto-refresh pauses. Refresh clears the
        // pause and Activate resets the count.
        if (_rechecks >= UsageRefreshPolicy.MaxAutomaticRechecks)
        {
            Update(s => s with { AutoRefreshing = false, AutoRefreshPaused = true });
            return;
        }
        _rechecks++;
        // The previous source was cancelled by Reload before this report was requested.
        _recheckCts = new CancellationTokenSource();
        var token = _recheckCts.Token;
        Update(s => s with { AutoRefreshing = true, AutoRefreshPaused = false });
        _ = RecheckAfterDelayAsync(token);
    }

    private async Task RecheckAfterDelayAsync(CancellationToken token)
    {
        try
        {
            await _delay(UsageRefreshPolicy.RecheckInterval, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        _post(() =>
        {
            if (!_disposed && !token.IsCancellationRequested)
            {
                // Uses the current client, not the one that produced the incomplete report, so a
                // swapped gateway is handled by Reload.
                Reload(_client(), resetRechecks: false);
            }
        });
    }

    private void OnProvidersChanged()
    {
        var providers = _providers.State;
        Update(s => s with
        {
            Providers = ReferenceEquals(providers.Client, _stateClient) ? providers.Read : UsageRead<ProviderUsageSummary>.Idle,
            ProviderFreshnessRevision = s.ProviderFreshnessRevision + 1
        });
        // Retries the refresh deferred by Activate, for when the source binds to the client only
        // after Activate has run.
        if (_providerRefreshPending)
        {
            RefreshBoundProviders(_client());
        }
    }

    private void RefreshBoundProviders(SelvaVia.Shared.IOperatorGatewayClient? client)
    {
        if (_disposed || !_providerRefreshPending)
        {
            return;
        }
        var state = _providers.State;
        // Waits until the controller and the provider source are bound to the same connected
        // client. The pending flag stays set until then.
        if (!ReferenceEquals(client, _stateClient) || !ReferenceEquals(state.Client, client) ||
            client is not { IsConnectedToGateway: true })
        {
            return;
        }
        _providerRefreshPending = false;
        // The flag is consumed without sending a new request when a read is already in flight.
        if (state.Read.IsLoading)
        {
            return;
        }
        _providers.Refresh(client);
        // A read still Idle after the refresh means none started, so the flag is restored and the
        // next Changed event retries.
        if (_providers.State.Read.Phase == UsageLoadPhase.Idle)
        {
            _providerRefreshPending = true;
        }
    }

    private void LoadDetail(SelvaVia.Shared.IOperatorGatewayClient? client, string key, string agentId)
    {
        CancelDetail();
        // Reloading the same key keeps its previous row visible while the new read is loading. A
        // different key starts empty.
        var previous = State.Detail is { Key: var old } && old == key ? State.Detail.Row.Value : null;
        Update(s => s with { Detail = new UsageDetailState(key, agentId, new UsageRead<SessionUsageRow>(UsageLoadPhase.Loading, previous)) });
        if (client is null || !client.IsConnectedToGateway)
        {
            Update(s => SettleLoading(s) with { Availability = UsageAvailability.Disconnected });
            return;
        }
        // Read after CancelDetail, which has just replaced the source, so the token is a fresh
        // one.
        var token = _detailCts.Token;
        var generation = ++_detailGeneration;
        var query = State.Filters.ToDetailQuery(key, agentId);
        _ = LoadDetailAsync(client, query, key, generation, token);
    }

    private async Task LoadDetailAsync(SelvaVia.Shared.IOperatorGatewayClient client, SessionsUsageQuery query, string key, int generation, CancellationToken token)
    {
        UsageReadResult<SessionsUsageReport> result;
        try
        {
            result = await client.GetSessionsUsageAsync(query, 30000, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or System.Text.Json.JsonException) { result = UsageReadResult<SessionsUsageReport>.Failed(ex.Message); }
        _post(() =>
        {
            // The result is dropped if it is stale, or if a different session has been selected
            // since the request started.
            if (_disposed || generation != _detailGeneration || State.Detail?.Key != key) return;
            // A successful report without the key gives a Loaded row with a null value. A failure
            // records the error and status and drops any previous value.
            var row = result.IsOk ? new UsageRead<SessionUsageRow>(UsageLoadPhase.Loaded, result.Value!.Sessions.FirstOrDefault(s => s.Key == key)) : new UsageRead<SessionUsageRow>(UsageLoadPhase.Failed, null, result.Error, result.Status);
            Update(s => s with { Detail = s.Detail is null ? null : s.Detail with { Row = row } });
        });
    }

    private void Reproject()
    {
        // Without a report there is nothing to project.
        if (State.Report is null) return;
        Update(s => s with { Dashboard = UsageDashboardProjection.Project(s.Report!, s.Filters, s.Metric, s.Detail?.Key) });
    }

    private void Update(Func<UsagePageState, UsagePageState> change)
    {
        if (_disposed) return;
        var next = change(State);
        // Only a change that returns the same instance is silent. Any with expression creates a
        // new record, so Changed fires even when its values are unchanged.
        if (ReferenceEquals(next, State)) return;
        State = next;
        Changed?.Invoke();
    }

    private void CancelDetail()
    {
        _detailCts.Cancel();
        // Replaced so that the next LoadDetail gets an uncancelled token. The generation bump
        // drops results already queued on the post callback.
        _detailCts = new CancellationTokenSource();
        _detailGeneration++;
    }

    /// <summary>
    /// The export and notice tokens are left running.
    /// </summary>
    private void CancelAll()
    {
        _overviewCts.Cancel();
        _recheckCts.Cancel();
        _overviewGeneration++;
        CancelDetail();
    }
}
