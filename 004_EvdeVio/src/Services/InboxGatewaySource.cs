/*
 * Keeps a UI-thread list of inbox items built from one attached gateway client: pending approvals
 * of three kinds, the cron job inventory with scheduler state, and model auth status. Client
 * events and async request results reach the state only through Post, which queues them on the
 * dispatcher and drops them if the client changed in the meantime. Every load carries an epoch,
 * and cron loads also carry a refresh counter, so stale responses are dropped. Recompute retires
 * expired approvals, rebuilds the items, applies dismissals, re-arms the one-shot timer and raises
 * Changed only when the list differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvdeVio.Presentation;

namespace EvdeVio.Services;
using SelvaVia.Shared;

internal sealed partial class InboxGatewaySource : IDisposable
{
    /// <summary>
    /// Read again on every request by RequestTimeoutMs, so a changed value applies to the next
    /// request without recreating this object.
    /// </summary>
    private const string RequestTimeoutVariable = "SELVAVIA_INBOX_GATEWAY_REQUEST_TIMEOUT_MS";
    private const int DefaultRequestTimeoutMs = 15_000;
    private static readonly TimeSpan IdleRefreshInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ModelAuthRefreshInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ModelAuthRetryDelay = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Added to the nearest approval deadline so the timer fires just after it, when Recompute's
    /// ExpiresAt &lt;= now test is already true and retires the approval.
    /// </summary>
    private static readonly TimeSpan ExpiryGrace = TimeSpan.FromMilliseconds(500);
    private const string ModelAuthStatusMethod = "models.authStatus";
    private const string CronListMethod = "cron.list";
    private const string ApprovalsScope = "operator.approvals";
    private const string AdminScope = "operator.admin";
    /// <summary>
    /// Caps distinct approval ids in _approvalObservations; once reached, unseen ids are dropped
    /// until ClearConnectionState empties the map.
    /// </summary>
    private const int ApprovalObservationLimit = 4096;
    private static readonly GatewayApprovalKind[] ApprovalKinds =
    {
        GatewayApprovalKind.Exec,
        GatewayApprovalKind.Plugin,
        GatewayApprovalKind.SystemAgent
    };

    private readonly IUiDispatcher _dispatcher;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Timer? _timer;
    /// <summary>
    /// Approvals currently shown, keyed by id, with the deadline Track stored when the id was first
    /// observed.
    /// </summary>
    private readonly Dictionary<string, (GatewayPendingApproval Value, DateTimeOffset ExpiresAt)> _approvals =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Remembers every approval id seen on this connection, including resolved or expired ones, so
    /// that Track can refuse to show a retired id again when a later list or event repeats it.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset FirstSeenAt, bool Retired)> _approvalObservations =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Survives reconnects; only AttachClient clears it, and Recompute prunes entries.
    /// </summary>
    private readonly HashSet<string> _dismissedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Always replaced whole, never mutated, so readers of Items get a complete snapshot.
    /// </summary>
    private volatile IReadOnlyList<InboxGatewayItem> _items = Array.Empty<InboxGatewayItem>();
    private IOperatorGatewayClient? _client;
    /// <summary>
    /// Bumped on each AttachClient; Post compares it to drop work queued for an earlier client.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Bumped by Load and ClearConnectionState; async results stamped with an older epoch are
    /// discarded.
    /// </summary>
    private int _epoch;
    private JsonElement? _cronList;
    /// <summary>
    /// Per-request counters: only the most recently started cron.list or cron.status response is
    /// applied.
    /// </summary>
    private int _cronRefresh;
    private int _cronStatusRefresh;
    private bool _approvalLimitReported;
    private bool? _schedulerEnabled;
    private JsonElement? _modelAuthStatus;
    private DateTimeOffset _modelAuthRefreshAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Epoch of the model auth request in flight, or null. It blocks duplicate requests for that
    /// epoch and stops ScheduleTick from timing a refresh while one is pending.
    /// </summary>
    private int? _modelAuthFlightEpoch;
    private bool _disposed;

    public InboxGatewaySource(
        IUiDispatcher dispatcher,
        Func<DateTimeOffset>? clock = null,
        bool useTimer = true)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        if (useTimer)
        {
            // Created stopped and armed one-shot by ScheduleTick; the callback runs on a pool
            // thread, so it only queues Tick on the dispatcher.
            _timer = new Timer(_ => _dispatcher.TryEnqueue(Tick), null, Timeout.Infinite, Timeout.Infinite);
        }
    }

    public event EventHandler? Changed;

    public IReadOnlyList<InboxGatewayItem> Items => _items;

    public void AttachClient(IOperatorGatewayClient? client)
    {
        // Re-attaching the same client is a no-op, so dismissals and loaded state are kept.
        if (ReferenceEquals(client, _client) || _disposed)
        {
            return;
        }

        if (_client is { } previous)
        {
            Unsubscribe(previous);
        }

        // Incremented before the swap so queued actions from the old client fail Post's generation
        // check.
        _generation++;
        _client = client;
        ClearConnectionState();
        _dismissedIds.Clear();

        if (client is not null)
        {
            Subscribe(client);
            // A client not yet connected is loaded later, when StatusChanged reports Connected.
            if (client.IsConnectedToGateway && client.HasHandshakeSnapshot)
            {
                Load(client);
            }
        }

        // Runs even for a null client so the cleared state empties the list and raises Changed if
        // items were shown.
        Recompute();
    }

    public void Dismiss(string id)
    {
        // Only gateway item ids that are currently listed can be dismissed; SMS message items are
        // never dismissable.
        if (!InboxGatewayItems.IsGatewayItemId(id) ||
            _items.FirstOrDefault(item => item.Id == id) is not { } match ||
            match.Kind == InboxGatewayItemKind.SmsMessage)
        {
            return;
        }

        _dismissedIds.Add(id);
        Recompute();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _timer?.Dispose();
        if (_client is { } client)
        {
            Unsubscribe(client);
        }
        _client = null;
    }

    internal void Tick()
    {
        if (_disposed)
        {
            return;
        }
        // The refresh time is set by LoadModelAuthAsync; that method also ignores the call if a
        // request for this epoch is still in flight.
        if (_client is { IsConnectedToGateway: true } client &&
            _clock() >= _modelAuthRefreshAt)
        {
            _ = LoadModelAuthAsync(client, _epoch);
        }
        Recompute();
    }

    private void Subscribe(IOperatorGatewayClient client)
    {
        client.StatusChanged += OnStatusChanged;
        client.PendingApprovalRequested += OnApprovalRequested;
        client.PendingApprovalResolved += OnApprovalResolved;
        client.CronEventReceived += OnCronEventReceived;
        client.CronListUpdated += OnCronListUpdated;
        client.CronStatusUpdated += OnCronStatusUpdated;
    }

    private void Unsubscribe(IOperatorGatewayClient client)
    {
        client.StatusChanged -= OnStatusChanged;
        client.PendingApprovalRequested -= OnApprovalRequested;
        client.PendingApprovalResolved -= OnApprovalResolved;
        client.CronEventReceived -= OnCronEventReceived;
        client.CronListUpdated -= OnCronListUpdated;
        client.CronStatusUpdated -= OnCronStatusUpdated;
    }

    /// <summary>
    /// Captures the generation when the event arrives. The queued action runs only if nothing is
    /// disposed, no other client was attached since, and the sender is still the current client.
    /// </summary>
    private void Post(object? sender, Action<IOperatorGatewayClient> action)
    {
        var generation = _generation;
        _dispatcher.TryEnqueue(() =>
        {
            if (!_disposed && generation == _generation && _client is { } client && ReferenceEquals(sender, client))
            {
                action(client);
            }
        });
    }

    private void OnStatusChanged(object? sender, ConnectionStatus status) =>
        Post(sender, client =>
        {
            // Other statuses leave the state untouched.
            if (status == ConnectionStatus.Connected)
            {
                Load(client);
            }
            else if (status is ConnectionStatus.Disconnected or ConnectionStatus.Connecting)
            {
                // Bumps the epoch, so loads still in flight for the old connection are discarded
                // when they finish.
                ClearConnectionState();
                Recompute();
            }
        });

    private void OnApprovalRequested(object? sender, GatewayPendingApproval approval) =>
        Post(sender, _ =>
        {
            Track(approval);
            Recompute();
        });

    private void OnApprovalResolved(object? sender, string id) =>
        Post(sender, _ =>
        {
            RetireApproval(id);
            Recompute();
        });

    /// <summary>
    /// The payload is ignored; the full inventory is re-read instead.
    /// </summary>
    private void OnCronListUpdated(object? sender, JsonElement payload) =>
        Post(sender, client => LoadCronAsync(client, _epoch));

    private void OnCronEventReceived(object? sender, JsonElement payload) =>
        Post(sender, client =>
        {
            if (!client.IsConnectedToGateway || !client.HasHandshakeSnapshot)
            {
                return;
            }
            _ = LoadCronAsync(client, _epoch);
            _ = LoadCronStatusAsync(client, _epoch);
        });

    private void OnCronStatusUpdated(object? sender, JsonElement payload) =>
        Post(sender, client => LoadCronStatusAsync(client, _epoch));

    private async Task LoadCronStatusAsync(IOperatorGatewayClient client, int epoch)
    {
        if (!Supports(client, "cron.status"))
        {
            return;
        }
        // Incremented before the await, so a response is applied only if no newer cron.status
        // request has started since.
        var refresh = ++_cronStatusRefresh;
        bool? enabled;
        try
        {
            var status = await client.SendWizardRequestAsync("cron.status", new { }, RequestTimeoutMs())
                .ConfigureAwait(false);
            // Anything other than an object with a boolean "enabled" yields null, which then
            // overwrites any earlier value.
            enabled = status.ValueKind == JsonValueKind.Object &&
                      status.TryGetProperty("enabled", out var value) &&
                      value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : (bool?)null;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Inbox] cron.status failed: {ex.GetType().Name}");
            return;
        }

        // After ConfigureAwait(false) this may run off the UI thread; Post moves the update back
        // and drops it if the client was replaced.
        Post(client, _ =>
        {
            if (epoch != _epoch || refresh != _cronStatusRefresh)
            {
                return;
            }
            _schedulerEnabled = enabled;
            Recompute();
        });
    }

    private void Load(IOperatorGatewayClient client)
    {
        // A fresh epoch makes results from any earlier load stale.
        var epoch = ++_epoch;
        if (Supports(client, CronListMethod))
        {
            _ = LoadCronAsync(client, epoch);
            _ = LoadCronStatusAsync(client, epoch);
        }
        // Approvals are loaded for each kind separately; each request checks its own method
        // support.
        if (HasScope(client, ApprovalsScope))
        {
            foreach (var kind in ApprovalKinds)
            {
                _ = HydrateApprovalsAsync(client, epoch, kind);
            }
        }
        _ = LoadModelAuthAsync(client, epoch);
    }

    private async Task LoadCronAsync(IOperatorGatewayClient client, int epoch)
    {
        if (!Supports(client, CronListMethod))
        {
            return;
        }
        var refresh = ++_cronRefresh;
        JsonElement inventory;
        try
        {
            inventory = await client.ReadSearchCatalogAsync(
                CronListMethod,
                new { includeDisabled = true },
                CancellationToken.None).ConfigureAwait(false);
            // Accepts only a complete inventory: an object with a "jobs" array, "hasMore" absent
            // or false, and "total" absent or an int equal to the array length. For example, total
            // 3 with 2 jobs throws, is logged below, and the previous _cronList stays.
            if (inventory.ValueKind != JsonValueKind.Object ||
                !inventory.TryGetProperty("jobs", out var jobs) ||
                jobs.ValueKind != JsonValueKind.Array ||
                inventory.TryGetProperty("hasMore", out var hasMore) &&
                    hasMore.ValueKind != JsonValueKind.False ||
                inventory.TryGetProperty("total", out var total) &&
                    (total.ValueKind != JsonValueKind.Number ||
                     !total.TryGetInt32(out var totalJobs) ||
                     totalJobs != jobs.GetArrayLength()))
            {
                throw new System.IO.InvalidDataException("Incomplete automation inventory.");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Inbox] cron.list failed: {ex.GetType().Name}");
            return;
        }
        Post(client, _ =>
        {
            if (epoch != _epoch || refresh != _cronRefresh)
            {
                return;
            }
            _cronList = inventory;
            Recompute();
        });
    }

    private async Task HydrateApprovalsAsync(IOperatorGatewayClient client, int epoch, GatewayApprovalKind kind)
    {
        var method = GatewayPendingApprovalParser.ListMethod(kind);
        if (!Supports(client, method))
        {
            return;
        }
        // Snapshot taken before the request; approvals that arrive while it runs are not in this
        // set, so the listing cannot retire them.
        var known = _approvals.Values.Where(entry => entry.Value.Kind == kind).Select(entry => entry.Value.Id)
            .ToHashSet(StringComparer.Ordinal);
        IReadOnlyList<GatewayPendingApproval> listed;
        try
        {
            var response = await client.SendWizardRequestAsync(method, new { }, RequestTimeoutMs())
                .ConfigureAwait(false);
            listed = GatewayPendingApprovalParser.ParseList(kind, response);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Inbox] {method} failed: {ex.GetType().Name}");
            return;
        }

        Post(client, _ =>
        {
            // Only the epoch is checked, because each kind's request touches only the ids of that
            // kind.
            if (epoch != _epoch)
            {
                return;
            }
            var listedIds = listed.Select(approval => approval.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var id in known.Where(id => !listedIds.Contains(id)))
            {
                RetireApproval(id);
            }
            foreach (var approval in listed)
            {
                Track(approval);
            }
            Recompute();
        });
    }

    private async Task LoadModelAuthAsync(IOperatorGatewayClient client, int epoch)
    {
        // Skips if this epoch already has a request in flight, the epoch is stale, or the method
        // is not offered.
        if (_modelAuthFlightEpoch == epoch || epoch != _epoch || !Supports(client, ModelAuthStatusMethod))
        {
            return;
        }
        _modelAuthFlightEpoch = epoch;
        // Refresh times are measured from when the request was sent, not from when the response
        // arrived.
        var requestedAt = _clock();
        JsonElement? status = null;
        try
        {
            var response = await client.SendWizardRequestAsync(
                    ModelAuthStatusMethod,
                    new { },
                    RequestTimeoutMs())
                .ConfigureAwait(false);
            // Cloned so the element stays usable after the response document is gone.
            status = response.Clone();
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Inbox] {ModelAuthStatusMethod} failed: {ex.GetType().Name}");
        }
        Post(client, _ =>
        {
            // Clears the in-flight marker only if no later epoch has replaced it.
            if (_modelAuthFlightEpoch == epoch)
            {
                _modelAuthFlightEpoch = null;
            }
            if (epoch != _epoch)
            {
                return;
            }
            if (status is null)
            {
                // On failure the previous status is kept and a retry is due a minute after the
                // request. With no status yet, ScheduleTick uses the 30 s idle interval, so the
                // retry happens at the second idle tick, about 60 s later.
                _modelAuthRefreshAt = requestedAt + ModelAuthRetryDelay;
                ScheduleTick(_clock());
                return;
            }
            var scheduledRefresh = requestedAt + ModelAuthRefreshInterval;
            var authExpiryRefresh = InboxGatewayItems.NextModelAuthRefreshAt(status, requestedAt);
            // Takes the earlier of the five-minute refresh and the expiry-derived time: a request
            // at 12:00 with a profile refresh at 12:02 gives 12:02, and with none it gives 12:05.
            _modelAuthRefreshAt = authExpiryRefresh is { } expiringProfile &&
                                  expiringProfile < scheduledRefresh
                ? expiringProfile
                : scheduledRefresh;
            _modelAuthStatus = status;
            Recompute();
        });
    }

    private void Track(GatewayPendingApproval approval)
    {
        if (!_approvalObservations.TryGetValue(approval.Id, out var observation))
        {
            // At the cap a new id is hidden, and the warning is logged once per connection.
            if (_approvalObservations.Count >= ApprovalObservationLimit)
            {
                if (!_approvalLimitReported)
                {
                    _approvalLimitReported = true;
                    Logger.Warn("[Inbox] Approval observation limit reached; new identities are hidden until reconnect.");
                }
                return;
            }

            // Stores the approval's local deadline as computed at first sight; later updates never
            // extend it.
            observation = (InboxGatewayItems.LocalDeadline(approval, _clock()), false);
            _approvalObservations.Add(approval.Id, observation);
        }
        if (observation.Retired)
        {
            return;
        }
        // An approval whose deadline has already passed is retired instead of shown.
        if (observation.FirstSeenAt <= _clock())
        {
            RetireApproval(approval.Id);
            return;
        }
        // Takes the latest approval data but keeps the deadline from the first observation.
        _approvals[approval.Id] = (approval, observation.FirstSeenAt);
    }

    private void RetireApproval(string id)
    {
        _approvals.Remove(id);
        // An id never seen before is still recorded as retired, if the cap allows, so a late
        // request event for it is ignored.
        if (_approvalObservations.TryGetValue(id, out var observation))
        {
            _approvalObservations[id] = (observation.FirstSeenAt, true);
        }
        else if (_approvalObservations.Count < ApprovalObservationLimit)
        {
            _approvalObservations.Add(id, (_clock(), true));
        }
    }

    private void ClearConnectionState()
    {
        // Invalidates every in-flight load for the old connection.
        _epoch++;
        _approvals.Clear();
        // Retired ids are forgotten, so after a reconnect the server's lists decide again what is
        // pending.
        _approvalObservations.Clear();
        _approvalLimitReported = false;
        _cronList = null;
        _schedulerEnabled = null;
        _modelAuthStatus = null;
        _modelAuthRefreshAt = DateTimeOffset.MinValue;
    }

    private void Recompute()
    {
        var now = _clock();
        var nowMs = now.ToUnixTimeMilliseconds();
        // Copied to a list first because RetireApproval removes from _approvals, which would break
        // the enumeration.
        foreach (var id in _approvals.Where(pair => pair.Value.ExpiresAt <= now).Select(pair => pair.Key).ToList())
        {
            RetireApproval(id);
        }

        var computed = _approvals.Values.Select(entry =>
                InboxGatewayItems.FromApproval(entry.Value, entry.ExpiresAt))
            .Concat(InboxGatewayItems.BuildCron(_cronList, _schedulerEnabled, nowMs))
            .Concat(InboxGatewayItems.BuildModelAuth(_modelAuthStatus, nowMs))
            .ToList();
        var presentIds = computed.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // Forgets dismissals for items that are no longer produced.
        _dismissedIds.RemoveWhere(id => !presentIds.Contains(id) && IsLoaded(id));
        var next = computed.Where(item => !_dismissedIds.Contains(item.Id)).ToList();

        // Re-armed before the equality check so the timer keeps running even when nothing changed.
        ScheduleTick(now);
        if (next.SequenceEqual(_items))
        {
            return;
        }
        _items = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ScheduleTick(DateTimeOffset now)
    {
        if (_timer is null || _disposed)
        {
            return;
        }
        var due = IdleRefreshInterval;
        // The model auth refresh shortens the wait only when a status exists and no request is in
        // flight; a time already past gives zero.
        if (_modelAuthStatus is not null &&
            _modelAuthFlightEpoch is null &&
            _modelAuthRefreshAt - now < due)
        {
            due = _modelAuthRefreshAt < now ? TimeSpan.Zero : _modelAuthRefreshAt - now;
        }
        if (_approvals.Count > 0)
        {
            // For example, an approval expiring in 10 s gives a wait of 10.5 s instead of the 30 s
            // idle interval.
            var nextExpiry = _approvals.Values.Min(entry => entry.ExpiresAt) - now + ExpiryGrace;
            if (nextExpiry < due)
            {
                due = nextExpiry < TimeSpan.Zero ? TimeSpan.Zero : nextExpiry;
            }
        }
        try
        {
            // One-shot: each Tick's Recompute arms the timer again.
            _timer.Change(due, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static bool Supports(IOperatorGatewayClient client, string method)
    {
        var advertised = client.AdvertisedServerMethods;
        // An empty advertisement is taken to mean every method is offered.
        return advertised.Count == 0 ||
               advertised.Contains(method, StringComparer.Ordinal);
    }

    private static bool HasScope(IOperatorGatewayClient client, string scope)
    {
        var granted = client.GrantedOperatorScopes;
        // An empty scope list allows everything, and the admin scope implies every scope.
        return granted.Count == 0 ||
               granted.Contains(scope, StringComparer.Ordinal) ||
               granted.Contains(AdminScope, StringComparer.Ordinal);
    }

    private static int RequestTimeoutMs()
    {
        var raw = Environment.GetEnvironmentVariable(RequestTimeoutVariable);
        if (raw is null)
        {
            return DefaultRequestTimeoutMs;
        }
        // Values such as "0", "-5" or "abc" log a warning and fall back to 15000 ms.
        if (int.TryParse(raw, out var milliseconds) && milliseconds > 0)
        {
            return milliseconds;
        }
        Logger.Warn($"{RequestTimeoutVariable} must be a positive integer; using the default Inbox request timeout.");
        return DefaultRequestTimeoutMs;
    }
}
