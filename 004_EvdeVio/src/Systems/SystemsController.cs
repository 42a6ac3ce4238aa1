/*
 * Keeps an immutable view state for a systems screen and raises Changed on every publish. The
 * state combines live inputs pushed in through UpdateInputs with an inventory snapshot loaded from
 * a gateway. UpdateInputs runs the connection lifecycle: connecting resets clock calibration and
 * starts a refresh, disconnecting or switching gateways cancels the inventory load, and any live
 * change renews the per-connection token and bumps ConnectionEpoch. RefreshAsync loads the whole
 * inventory one load at a time under a timeout, and RefreshMeasurementsAsync re-reads only the
 * selected row; TickAsync chooses between them. Pushed node host stats are merged into the rows
 * and also feed an estimate of the gateway clock offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;

namespace EvdeVio.Systems;

internal sealed class SystemsController : IDisposable
{
    public static readonly TimeSpan InventoryTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Uses SELVAVIA_SYSTEMS_POLL_SECONDS only when it parses as an integer of at least 5,
    /// otherwise 15 seconds; for example "3" gives 15 and "30" gives 30.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(
        int.TryParse(Environment.GetEnvironmentVariable("SELVAVIA_SYSTEMS_POLL_SECONDS"), out var polledSeconds) && polledSeconds >= 5 ? polledSeconds : 15);
    /// <summary>
    /// Debounce before an event-requested refresh; negative or unparsable values fall back to 1500
    /// ms, while 0 is accepted.
    /// </summary>
    public static readonly TimeSpan EventRefreshDelay = TimeSpan.FromMilliseconds(
        int.TryParse(Environment.GetEnvironmentVariable("SELVAVIA_SYSTEMS_EVENT_REFRESH_MS"), out var delayMs) && delayMs >= 0 ? delayMs : 1500);
    // An offset above the stored one is adopted only once it has persisted
    // for ClockOffsetConfirmAfter; changes within the tolerance are ignored.
    private static readonly TimeSpan ClockOffsetTolerance = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ClockOffsetConfirmAfter = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Cancelled on Dispose; the connection and inventory token sources are linked to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Evaluated on each refresh or measurement; a null gateway makes that call return without
    /// doing anything.
    /// </summary>
    private readonly Func<ISystemsGateway?> _gateway;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Latest pushed stats per node id, compared by UpdatedAt with the inventory's own stats;
    /// cleared on every new connection.
    /// </summary>
    private readonly Dictionary<string, NodeHostStats> _pushedHostStats = new(StringComparer.Ordinal);
    private SystemsInputs _inputs = new();
    private TimeSpan _gatewayClockOffset = TimeSpan.Zero;
    private bool _clockCalibrated;
    /// <summary>
    /// A higher clock offset still waiting for confirmation, with the time it was first seen.
    /// </summary>
    private (TimeSpan OriginMinusGateway, DateTimeOffset ReceivedAt)? _pendingClockOffset;
    /// <summary>
    /// Ensures at most one delayed event refresh is outstanding.
    /// </summary>
    private bool _eventRefreshScheduled;
    private string? _lastGatewayId;
    /// <summary>
    /// Per-connection source replaced by RenewConnection; measurement reads use its token, so a
    /// reconnect cancels them.
    /// </summary>
    private CancellationTokenSource _connection;
    private SystemsInventorySnapshot? _snapshot;
    /// <summary>
    /// Source of the current inventory load; RefreshAsync compares it by reference to tell whether
    /// a finishing load is still current.
    /// </summary>
    private CancellationTokenSource? _inventoryCts;
    private bool _inventoryPending;
    private bool _refreshQueued;
    private bool _measurementsPending;
    private bool _disposed;
    /// <summary>
    /// Lets TickAsync detect whether anything was published during a tick.
    /// </summary>
    private long _publishCount;

    public SystemsViewState State { get; private set; } = new();
    public event EventHandler? Changed;

    public SystemsController(Func<ISystemsGateway?> gateway, Func<DateTimeOffset>? clock = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
        _connection = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
    }

    public void UpdateInputs(SystemsInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // A change needs both the incoming and the remembered id to be non-null and different; a
        // null id keeps the remembered one, so A, then null, then B counts as a switch from A to
        // B.
        var identityChanged = inputs.GatewayId is not null
            && _lastGatewayId is not null
            && !string.Equals(inputs.GatewayId, _lastGatewayId, StringComparison.Ordinal);
        if (inputs.GatewayId is not null)
        {
            _lastGatewayId = inputs.GatewayId;
        }
        // True on a closed-to-open edge, or on a gateway switch while already connected.
        var connectedNow = inputs.Connected && (!_inputs.Connected || identityChanged);
        var disconnectedNow = !inputs.Connected && _inputs.Connected;
        var liveChanged = inputs.Connected != _inputs.Connected || identityChanged;
        if (!inputs.Connected && !identityChanged)
        {
            // Presence and sessions are live-only inputs. Keep the last
            // controller-owned values while closed; otherwise a single closed
            // event erases the rows rendered from that same inventory snapshot.
            inputs = inputs with { Presence = _inputs.Presence, Sessions = _inputs.Sessions };
        }
        _inputs = inputs;
        // Stops the running load and drops any trailing refresh, since its result would belong to
        // the old connection.
        if (disconnectedNow || identityChanged)
        {
            CancelInventory();
            _refreshQueued = false;
        }

        // A switch to another gateway drops the previous gateway's inventory,
        // selection, error and pagination affordance.
        var next = State;
        if (identityChanged)
        {
            _snapshot = null;
            next = next with
            {
                HasLoaded = false,
                SelectedId = null,
                SelectionRequest = 0,
                InventoryError = null,
                PartialErrors = new SystemsPartialErrors(null, null),
                HasWebSystemsPage = false,
                LastRefreshedAt = null
            };
        }
        if (connectedNow)
        {
            _pushedHostStats.Clear();
            _gatewayClockOffset = TimeSpan.Zero;
            _clockCalibrated = false;
            _pendingClockOffset = null;
            next = next with { GatewayClockOffset = TimeSpan.Zero };
        }
        // Renewing cancels in-flight measurements, and the epoch bump lets late results see they
        // are stale.
        if (liveChanged)
        {
            RenewConnection();
            next = next with { ConnectionEpoch = next.ConnectionEpoch + 1 };
        }

        // An empty scope list grants both permissions through HasScope's legacy default; own-node
        // ids are matched case-insensitively.
        next = next with
        {
            Connected = inputs.Connected,
            CanRead = HasScope(inputs.Scopes, "operator.read", true),
            CanManageNodes = HasScope(inputs.Scopes, "operator.pairing", true),
            PendingApprovals = inputs.PendingApprovals,
            OwnNodePending = inputs.Connected && (inputs.NodePairList?.Pending.Any(request =>
                !string.IsNullOrWhiteSpace(request.NodeId) && inputs.OwnNodeIds.Contains(request.NodeId, StringComparer.OrdinalIgnoreCase)) ?? false),
            LocalNodeId = inputs.LocalNodeId,
            GatewayName = inputs.GatewayName,
            Loading = inputs.Connected && next.Loading,
            Rows = Project()
        };
        // Publishing first matters because RefreshAsync reads State.CanRead and would otherwise
        // see the previous scopes.
        Publish(next);
        if (connectedNow)
        {
            _ = RefreshAsync();
        }
    }

    public void UpdateNodes(IReadOnlyList<GatewayNodeInfo> nodes)
    {
        // Ignored before the first inventory or while disconnected; otherwise replaces the nodes
        // and clears any node read error.
        if (_snapshot is null || !_inputs.Connected) return;
        _snapshot = _snapshot with { Nodes = nodes, Errors = _snapshot.Errors with { Nodes = null } };
        PublishRows();
    }

    public void ApplyHostStats(NodeHostStatsEvent update)
    {
        if (_snapshot is null || !_inputs.Connected) return;
        var node = _snapshot.Nodes.FirstOrDefault(node => string.Equals(node.NodeId, update.NodeId, StringComparison.Ordinal));
        // The baseline is whichever is newer, the pushed stats or the inventory's stats for the
        // node; on a tie the pushed stats win.
        var base_ = _pushedHostStats.TryGetValue(update.NodeId, out var pushed) && pushed.UpdatedAt >= (node?.HostStats?.UpdatedAt ?? DateTimeOffset.MinValue)
            ? pushed
            : node?.HostStats;
        // Drops updates for nodes missing from the snapshot and updates not strictly newer than
        // the baseline; a sample stamped exactly at the baseline time is dropped.
        if (node is null || (base_ is not null && update.Stats.UpdatedAt <= base_.UpdatedAt)) return;
        _pushedHostStats[update.NodeId] = update.Stats;

        // The measured offset is local time minus the sample's timestamp, so it includes both
        // clock skew and delivery delay.
        var calibrated = CalibrateClock(_clock() - update.Stats.UpdatedAt);
        if (calibrated is { } offset)
        {
            _gatewayClockOffset = offset;
            Publish(State with { GatewayClockOffset = offset });
        }
        PublishRows();
    }

    /// <summary>Returns a new gateway clock offset when the measured one should
    /// replace the stored offset: the first sample or a new lower extreme is
    /// adopted at once, a higher one only after it has persisted for
    /// ClockOffsetConfirmAfter.</summary>
    private TimeSpan? CalibrateClock(TimeSpan measured)
    {
        TimeSpan? accepted = null;
        // Example with stored offset 10s: a measurement of 4s is below 10s minus 5s and is taken
        // at once, while 12s lands in the tolerance branch.
        if (!_clockCalibrated || measured < _gatewayClockOffset - ClockOffsetTolerance)
        {
            accepted = measured;
        }
        else if (measured > _gatewayClockOffset + ClockOffsetTolerance)
        {
            // Example with stored offset 0: a measurement of 8s becomes pending; a later 9s
            // (within 5s of 8s) at least 20s after that is accepted, while 14s replaces the
            // pending value and restarts the window.
            var now = _clock();
            if (_pendingClockOffset is { } pending && (measured - pending.OriginMinusGateway).Duration() <= ClockOffsetTolerance)
            {
                // A single glitch does not persist; a genuine shift remains
                // about the same over the confirmation window and takes over.
                if (now - pending.ReceivedAt >= ClockOffsetConfirmAfter)
                {
                    accepted = measured;
                }
            }
            else
            {
                _pendingClockOffset = (measured, now);
            }
        }
        else
        {
            // A measurement back inside the tolerance cancels any pending higher offset.
            _pendingClockOffset = null;
        }
        if (accepted is not { } value)
        {
            return null;
        }
        // Marks calibration even when null is returned below, so a first sample of 3s leaves the
        // offset at zero and later samples go through the tolerance rules.
        _clockCalibrated = true;
        _pendingClockOffset = null;
        // Offsets within ±5s snap to zero; values that change the stored one by 5s or less are not
        // reported.
        value = value.Duration() > ClockOffsetTolerance ? value : TimeSpan.Zero;
        return (value - _gatewayClockOffset).Duration() > ClockOffsetTolerance ? value : null;
    }

    public void RequestRefresh()
    {
        // Ignored when disposed, disconnected, or when a delayed refresh is already waiting.
        if (_disposed || _eventRefreshScheduled || !_inputs.Connected) return;
        _eventRefreshScheduled = true;
        _ = RunRequestedRefreshAsync();
    }

    private async Task RunRequestedRefreshAsync()
    {
        // The flag is cleared before the refresh runs, so events arriving during that refresh
        // schedule another delayed one; cancellation by Dispose skips the refresh.
        try { await _delay(EventRefreshDelay, _lifetime.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { return; }
        finally { _eventRefreshScheduled = false; }
        await RefreshAsync().ConfigureAwait(true);
    }

    public void Select(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        var wasSelected = id == State.SelectedId;
        // SelectionRequest is bumped even when the same id is selected again.
        Publish(State with { SelectedId = id, SelectionRequest = State.SelectionRequest + 1 });
        // Selecting an already-selected row needs no fresh measurement.
        if (wasSelected) return;
        _ = RefreshMeasurementsAsync();
    }

    public void ToggleSelection(string id)
    {
        // A second click on the selected row returns to the list.
        if (State.SelectedId == id)
        {
            Publish(State with { SelectedId = null });
            return;
        }
        Select(id);
    }

    public async Task TickAsync()
    {
        if (_disposed) return;
        var published = _publishCount;
        // Reload the inventory when it is missing or queued; otherwise
        // re-measure the selected row.
        if (_inputs.Connected)
        {
            // With a snapshot and nothing queued, only the selected row is re-measured.
            if (_snapshot is null || _refreshQueued)
            {
                await RefreshAsync().ConfigureAwait(true);
            }
            else
            {
                await RefreshMeasurementsAsync().ConfigureAwait(true);
            }
        }
        // When nothing was published this tick, still advance the presented
        // time so the open view ages between inventory polls.
        if (!_disposed && _publishCount == published)
        {
            Publish(State with { PresentedAt = _clock() });
        }
    }

    public async Task RefreshAsync()
    {
        // Checks the published CanRead, so scopes must already have been applied through
        // UpdateInputs.
        if (_disposed || !_inputs.Connected || _gateway() is not { } gateway || !State.CanRead) return;
        // Single-flight. A request arriving mid-flight triggers exactly one
        // trailing re-read once the current inventory settles.
        if (_inventoryPending)
        {
            _refreshQueued = true;
            return;
        }
        _refreshQueued = false;
        _inventoryPending = true;
        CancelInventory();
        // The timeout source lives until the method returns; the linked source also ends on
        // Dispose.
        using var timeout = new CancellationTokenSource(InventoryTimeout);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, timeout.Token);
        _inventoryCts = cts;
        Publish(State with { Loading = true, InventoryError = null, InventoryTimedOut = false });
        try
        {
            var snapshot = await gateway.LoadInventoryAsync(cts.Token).ConfigureAwait(true);
            // A load that was cancelled or replaced meanwhile is discarded without touching state.
            if (!cts.IsCancellationRequested && ReferenceEquals(_inventoryCts, cts)) ApplyInventory(snapshot);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && ReferenceEquals(_inventoryCts, cts) && !_lifetime.IsCancellationRequested)
        {
            Publish(State with { Loading = false, InventoryError = "timeout", InventoryTimedOut = true });
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Superseded by a reconnect or disposal.
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_inventoryCts, cts)) Publish(State with { Loading = false, InventoryError = ex.Message, InventoryTimedOut = false });
        }
        finally
        {
            // The pending flag is always cleared; Loading is cleared only by the current load, and
            // the source is disposed in every case.
            _inventoryPending = false;
            if (ReferenceEquals(_inventoryCts, cts))
            {
                _inventoryCts = null;
                if (State.Loading) Publish(State with { Loading = false });
            }
            cts.Dispose();
        }
        // Calls queued while this load ran collapse into exactly one follow-up load.
        if (_refreshQueued && _inputs.Connected && !_disposed)
        {
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    private void ApplyInventory(SystemsInventorySnapshot snapshot)
    {
        // A failed step does not invalidate the earlier evidence: keep the
        // previous nodes or system info beside the error instead of blanking it.
        var previous = _snapshot;
        // Example: if the new load failed on nodes but read system info, the previous nodes are
        // kept beside the node error and the new system info is used.
        if (previous is not null)
        {
            if (snapshot.Errors.Nodes is not null)
            {
                snapshot = snapshot with { Nodes = previous.Nodes };
            }
            if (snapshot.Errors.SystemInfo is not null)
            {
                snapshot = snapshot with
                {
                    SystemInfo = previous.SystemInfo,
                    SystemInfoSampledAt = previous.SystemInfoSampledAt
                };
            }
        }
        // Project reads `_snapshot`, so store it before projecting.
        _snapshot = snapshot;
        var rows = Project();
        var firstLoad = !State.HasLoaded;
        // A default row is chosen only on the first load with no selection; later loads keep
        // whatever SelectedId holds.
        var selectedId = firstLoad && State.SelectedId is null
            ? SystemsProjection.DefaultSelection(rows)
            : State.SelectedId;
        Publish(State with
        {
            Rows = rows,
            Loading = false,
            HasLoaded = true,
            InventoryError = null,
            InventoryTimedOut = false,
            PartialErrors = snapshot.Errors,
            HasWebSystemsPage = snapshot.Environments is not null,
            LastRefreshedAt = _clock(),
            SelectedId = selectedId
        });
    }

    /// <summary>
    /// Skipped while a measurement or an inventory load is running, before the first inventory,
    /// without a gateway or selection, or while disconnected.
    /// </summary>
    public async Task RefreshMeasurementsAsync()
    {
        // Only the selected gateway row or node row is measured, one read at a time.
        if (_measurementsPending || _inventoryPending || _snapshot is null ||
            _gateway() is not { } gateway || State.Selected is not { } selected || !_inputs.Connected)
        {
            return;
        }
        // The gateway row is recognised by the id "gateway"; any other row must be a node to be
        // measured.
        var isGateway = selected.Id == "gateway";
        if (!isGateway && selected.Kind != SystemKind.Node)
        {
            return;
        }
        _measurementsPending = true;
        // Token and epoch are captured before awaiting; results apply only if no connect,
        // disconnect or gateway switch happened meanwhile.
        var token = _connection.Token;
        var epoch = State.ConnectionEpoch;
        try
        {
            if (isGateway)
            {
                var systemInfo = await gateway.ReadSystemInfoAsync(token).ConfigureAwait(true);
                if (_snapshot is not null && epoch == State.ConnectionEpoch)
                {
                    _snapshot = _snapshot with
                    {
                        SystemInfo = systemInfo?.Info ?? _snapshot.SystemInfo,
                        SystemInfoSampledAt = systemInfo?.SampledAt ?? _snapshot.SystemInfoSampledAt,
                        Errors = _snapshot.Errors with { SystemInfo = null }
                    };
                }
            }
            else
            {
                var nodes = await gateway.ReadNodesAsync(token).ConfigureAwait(true);
                if (_snapshot is not null && epoch == State.ConnectionEpoch)
                {
                    _snapshot = _snapshot with { Nodes = nodes, Errors = _snapshot.Errors with { Nodes = null } };
                }
            }
            PublishRows();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { /* superseded by reconnect or disposal */ }
        catch (Exception ex)
        {
            if (_snapshot is not null && epoch == State.ConnectionEpoch)
            {
                // Keep the last known values, but make the failed read visible.
                _snapshot = _snapshot with
                {
                    Errors = isGateway
                        ? _snapshot.Errors with { SystemInfo = ex.Message }
                        : _snapshot.Errors with { Nodes = ex.Message }
                };
                PublishRows();
            }
        }
        finally
        {
            // A stale read leaves the flag alone, because RenewConnection already reopened it and
            // a newer read may now own it.
            if (epoch == State.ConnectionEpoch) _measurementsPending = false;
        }
    }

    /// <summary>
    /// Cancels the inventory load first, then the lifetime, which also cancels the linked
    /// connection source; after this, Publish does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CancelInventory();
        _lifetime.Cancel();
        _connection.Dispose();
        _lifetime.Dispose();
        Changed = null;
    }

    /// <summary>
    /// Re-projects rows from the current snapshot and mirrors its partial errors, using empty
    /// errors when there is no snapshot.
    /// </summary>
    private void PublishRows()
    {
        Publish(State with
        {
            Rows = Project(),
            PartialErrors = _snapshot?.Errors ?? new SystemsPartialErrors(null, null)
        });
    }

    /// <summary>
    /// Archived sessions are dropped; each title is the first non-blank of display name, label and
    /// derived title, falling back to the key, and UpdatedAt is read as UTC.
    /// </summary>
    private IReadOnlyList<SystemRow> Project()
    {
        if (_snapshot is null) return Array.Empty<SystemRow>();
        var sessions = _inputs.Sessions
            .Where(session => !session.Archived)
            .Select(session => new SystemsSessionRef(
                session.Key,
                FirstNonEmpty(session.DisplayName, session.Label, session.DerivedTitle) ?? session.Key,
                session.Placement,
                session.ExecNode) { AgentId = session.AgentId, UpdatedAt = session.UpdatedAt is { } u ? new DateTimeOffset(DateTime.SpecifyKind(u, DateTimeKind.Utc)) : null })
            .ToArray();
        // Live presence from the inputs overrides the snapshot's presence for the projection.
        return SystemsProjection.Project(_snapshot with { Presence = _inputs.Presence }, sessions, new SystemsProjectionOptions
        {
            LocalNodeId = _inputs.LocalNodeId,
            LocalHost = _inputs.LocalHost,
            NowUtc = _clock().UtcDateTime,
            GatewayConnected = _inputs.Connected,
            HostStats = _pushedHostStats,
            GatewayClockOffset = _gatewayClockOffset
        });
    }

    /// <summary>
    /// Changed is raised synchronously on the calling thread after State is replaced.
    /// </summary>
    private void Publish(SystemsViewState next)
    {
        if (_disposed) return;
        _publishCount++;
        State = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Installs a fresh connection source, then cancels and disposes the old one so reads holding
    /// its token stop.
    /// </summary>
    private void RenewConnection()
    {
        var obsolete = _connection;
        _connection = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Reopen the measurement gate so the new connection can measure at once.
        _measurementsPending = false;
        try { obsolete.Cancel(); }
        catch (ObjectDisposedException) { /* Already disposed by an earlier teardown. */ }
        obsolete.Dispose();
    }
    private void CancelInventory()
    {
        // Taking and clearing the field at once means the owning RefreshAsync no longer sees
        // itself as current when it finishes.
        var inFlight = System.Threading.Interlocked.Exchange(ref _inventoryCts, null);
        try { inFlight?.Cancel(); }
        catch (ObjectDisposedException) { /* Owner's finally already disposed it; nothing left to cancel. */ }
    }
    /// <summary>
    /// An empty scope list returns legacyDefault; otherwise OperatorScopeHelper decides.
    /// </summary>
    internal static bool HasScope(IReadOnlyList<string> scopes, string scope, bool legacyDefault)
        => scopes.Count == 0 ? legacyDefault : OperatorScopeHelper.Satisfies(scopes, scope);
    /// <summary>
    /// Returns null when every value is null or whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
}
