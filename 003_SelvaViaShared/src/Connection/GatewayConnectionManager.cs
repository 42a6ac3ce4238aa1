using SelvaVia.Shared;

namespace SelvaVia.Connection;

public enum RoleConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Error,
}

public enum PairingStatus
{
    Unknown,
    Pending,
    Paired,
    Rejected,
}

/// <summary>
/// What the connection looks like at one moment. A new instance is published on every change, so
/// callers may compare snapshots by reference.
/// </summary>
public sealed record GatewayConnectionSnapshot
{
    public static GatewayConnectionSnapshot Disconnected { get; } = new();

    public string? GatewayId { get; init; }
    public string? GatewayUrl { get; init; }
    public string? GatewayName { get; init; }
    public RoleConnectionState OperatorState { get; init; }
    public RoleConnectionState NodeState { get; init; }
    public PairingStatus NodePairingStatus { get; init; }
    public string? NodeDeviceId { get; init; }
    public string? Error { get; init; }
    public string? ErrorCode { get; init; }
}

public sealed class OperatorClientChangedEventArgs(IOperatorGatewayClient? oldClient, IOperatorGatewayClient? newClient) : EventArgs
{
    public IOperatorGatewayClient? OldClient { get; } = oldClient;
    public IOperatorGatewayClient? NewClient { get; } = newClient;
}

public interface IGatewayConnectionManager
{
    GatewayConnectionSnapshot CurrentSnapshot { get; }
    IOperatorGatewayClient? OperatorClient { get; }

    event EventHandler<OperatorClientChangedEventArgs>? OperatorClientChanged;
    event EventHandler<GatewayConnectionSnapshot>? SnapshotChanged;

    Task ConnectAsync(GatewayRecord gateway, CancellationToken cancellationToken = default);
    Task ReconnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync();
}

/// <summary>
/// Owns the operator connection to one saved gateway. A connection that drops is retried with a
/// growing delay until it comes back or DisconnectAsync is called; each new connection is a new
/// client, announced through OperatorClientChanged.
/// </summary>
public sealed class GatewayConnectionManager : IGatewayConnectionManager, IAsyncDisposable
{
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromSeconds(5);

    private readonly GatewayRegistry? _registry;
    private readonly DeviceIdentityStore? _identity;
    private readonly SemaphoreSlim _switch = new(1, 1);
    private GatewayRecord? _gateway;
    private SelvaViaGatewayClient? _client;
    private CancellationTokenSource? _retry;
    private RoleConnectionState _nodeState;
    private PairingStatus _nodePairing;

    public GatewayConnectionManager(GatewayRegistry? registry = null, DeviceIdentityStore? identity = null)
    {
        _registry = registry;
        _identity = identity;
    }

    public GatewayConnectionSnapshot CurrentSnapshot { get; private set; } = GatewayConnectionSnapshot.Disconnected;
    public IOperatorGatewayClient? OperatorClient => _client;

    public event EventHandler<OperatorClientChangedEventArgs>? OperatorClientChanged;
    public event EventHandler<GatewayConnectionSnapshot>? SnapshotChanged;

    /// <summary>Connects to the registry's active gateway.</summary>
    public Task ConnectActiveAsync(CancellationToken cancellationToken = default)
        => ConnectAsync(_registry?.GetActive() ?? throw new InvalidOperationException("No gateway is active."), cancellationToken);

    public async Task ConnectAsync(GatewayRecord gateway, CancellationToken cancellationToken = default)
    {
        await _switch.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            StopRetry();
            _gateway = gateway;
            await ReplaceClientAsync(null).ConfigureAwait(false);
            Publish(RoleConnectionState.Connecting);
            var client = await OpenAsync(gateway, cancellationToken).ConfigureAwait(false);
            await ReplaceClientAsync(client).ConfigureAwait(false);
        }
        finally
        {
            _switch.Release();
        }
    }

    public Task ReconnectAsync(CancellationToken cancellationToken = default)
        => ConnectAsync(_gateway ?? throw new InvalidOperationException("No gateway was connected."), cancellationToken);

    public async Task DisconnectAsync()
    {
        await _switch.WaitAsync().ConfigureAwait(false);
        try
        {
            StopRetry();
            _gateway = null;
            await ReplaceClientAsync(null).ConfigureAwait(false);
            Publish(RoleConnectionState.Disconnected);
        }
        finally
        {
            _switch.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _switch.Dispose();
    }

    private async Task<SelvaViaGatewayClient> OpenAsync(GatewayRecord gateway, CancellationToken cancellationToken)
    {
        var token = gateway.Token ?? _identity?.GetToken(gateway.Url);
        var client = new SelvaViaGatewayClient(gateway.Url, token, _identity?.DeviceId);
        try
        {
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch (Exception ex)
        {
            await client.DisposeAsync().ConfigureAwait(false);
            Publish(RoleConnectionState.Error, ex);
            throw;
        }
    }

    private async Task ReplaceClientAsync(SelvaViaGatewayClient? next)
    {
        var previous = _client;
        if (ReferenceEquals(previous, next)) return;
        if (previous is not null)
        {
            previous.StatusChanged -= OnClientStatusChanged;
            await previous.DisposeAsync().ConfigureAwait(false);
        }
        _client = next;
        if (next is not null)
        {
            next.StatusChanged += OnClientStatusChanged;
            Publish(RoleConnectionState.Connected);
        }
        OperatorClientChanged?.Invoke(this, new OperatorClientChangedEventArgs(previous, next));
    }

    private void OnClientStatusChanged(object? sender, ConnectionStatus status)
    {
        if (status != ConnectionStatus.Disconnected || sender is not SelvaViaGatewayClient lost || !ReferenceEquals(lost, _client)
            || _gateway is not { } gateway) return;
        Publish(RoleConnectionState.Connecting);
        var retry = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref _retry, retry);
        previous?.Cancel();
        _ = RetryAsync(gateway, lost, retry.Token);
    }

    private async Task RetryAsync(GatewayRecord gateway, SelvaViaGatewayClient lost, CancellationToken cancellationToken)
    {
        var delay = FirstRetryDelay;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaximumRetryDelay.Ticks));
            SelvaViaGatewayClient client;
            try
            {
                client = await OpenAsync(gateway, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                continue;
            }
            await _switch.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                if (cancellationToken.IsCancellationRequested || !ReferenceEquals(_client, lost))
                {
                    await client.DisposeAsync().ConfigureAwait(false);
                    return;
                }
                await ReplaceClientAsync(client).ConfigureAwait(false);
                return;
            }
            finally
            {
                _switch.Release();
            }
        }
    }

    /// <summary>Records the node role's connection; the snapshot carries it beside the operator's.</summary>
    public void PublishNode(RoleConnectionState state, PairingStatus pairing)
    {
        _nodeState = state;
        _nodePairing = pairing;
        CurrentSnapshot = CurrentSnapshot with { NodeState = state, NodePairingStatus = pairing, NodeDeviceId = _identity?.DeviceId };
        SnapshotChanged?.Invoke(this, CurrentSnapshot);
    }

    private void StopRetry() => Interlocked.Exchange(ref _retry, null)?.Cancel();

    private void Publish(RoleConnectionState state, Exception? error = null)
    {
        var gateway = _gateway;
        CurrentSnapshot = new GatewayConnectionSnapshot
        {
            GatewayId = gateway?.Id,
            GatewayUrl = gateway?.Url,
            GatewayName = gateway?.FriendlyName,
            OperatorState = state,
            NodeState = _nodeState,
            NodePairingStatus = _nodePairing,
            NodeDeviceId = _identity?.DeviceId,
            Error = error?.Message,
            ErrorCode = error is null ? null : GatewayRequestErrors.Code(error),
        };
        SnapshotChanged?.Invoke(this, CurrentSnapshot);
    }
}
