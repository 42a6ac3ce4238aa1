/*
 * Runs this PC as a gateway node. ConnectAsync stops any previous client, stores a given token,
 * opens a node client that advertises the file capability's category and commands, and records
 * connection and pairing status. Every change of State or Pairing goes through Set, which mirrors
 * it into the connection manager and raises StateChanged. Each forwarded invocation is executed by
 * FileCapability in the background and answered with node.invoke.result; status and pairing events
 * from a client other than the current one are ignored.
 */
using System.Text.Json;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Cron;
using SelvaVia.Shared.FileTransfer;

namespace EvdeVio.Services;

/// <summary>
/// Node mode: this PC joins the gateway in the node role under its device identity and serves the
/// file commands of <see cref="FileCapability"/>. Each invocation the gateway forwards runs through
/// the capability (and so through the FileWorker) and is answered with node.invoke.result. The
/// node's connection and pairing are published into the connection snapshot.
/// </summary>
internal sealed class NodeService : IWindowsNodeConnector, IAsyncDisposable
{
    private readonly GatewayRegistry _registry;
    private readonly DeviceIdentityStore _identity;
    private readonly GatewayConnectionManager _connection;
    private readonly FileCapability _files;
    private readonly ISelvaViaLogger _logger;
    /// <summary>
    /// The live client, null when stopped; StopAsync takes it with Interlocked.Exchange.
    /// </summary>
    private SelvaViaGatewayClient? _client;

    public NodeService(GatewayRegistry registry, DeviceIdentityStore identity, GatewayConnectionManager connection,
        FileCapability files, ISelvaViaLogger logger)
    {
        _registry = registry;
        _identity = identity;
        _connection = connection;
        _files = files;
        _logger = logger;
    }

    /// <summary>The node id the gateway knows this PC by.</summary>
    public string? FullDeviceId => _identity.DeviceId;
    public IReadOnlyList<string> Capabilities => [_files.Category];
    public IReadOnlyList<string> Commands => _files.Commands;
    public RoleConnectionState State { get; private set; }
    public PairingStatus Pairing { get; private set; }

    public event EventHandler? StateChanged;

    /// <summary>Connects the node to the registry's active gateway with this device's stored token.</summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        var gateway = _registry.GetActive() ?? throw new InvalidOperationException("No gateway is active.");
        // Token order is the registry entry's token, then the identity store's token for that URL,
        // then an empty string; no bootstrap token is passed.
        return ConnectAsync(gateway.Url, gateway.Token ?? _identity.GetToken(gateway.Url) ?? "", "", cancellationToken);
    }

    public async Task ConnectAsync(string gatewayUrl, string token, string bootstrapToken, CancellationToken cancellationToken = default)
    {
        // Closes the previous connection before a new one is opened.
        await StopAsync().ConfigureAwait(false);
        // A token given here becomes this device's token for the gateway.
        if (!string.IsNullOrEmpty(token)) _identity.SetToken(gatewayUrl, token);
        Set(RoleConnectionState.Connecting, PairingStatus.Unknown);
        // The bootstrap token is used only when token is empty.
        var client = new SelvaViaGatewayClient(gatewayUrl, string.IsNullOrEmpty(token) ? bootstrapToken : token, _identity.DeviceId,
            new GatewayNodeHello(Environment.MachineName, Environment.OSVersion.Platform.ToString(), Capabilities, Commands));
        // Handlers are attached before connecting; until _client is set, the status and pairing
        // handlers ignore this client because the sender differs.
        client.NodeInvokeRequested += OnInvokeRequested;
        client.NodePairingResolved += OnPairingResolved;
        client.StatusChanged += OnStatusChanged;
        try
        {
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed connect disposes the client, reports Error and rethrows, leaving _client
            // null.
            await client.DisposeAsync().ConfigureAwait(false);
            Set(RoleConnectionState.Error, PairingStatus.Unknown);
            throw;
        }
        _client = client;
        // "paired" and "approved" both map to Paired; any other text maps to Unknown.
        Set(RoleConnectionState.Connected, client.NodePairing switch
        {
            "paired" or "approved" => PairingStatus.Paired,
            "pending" => PairingStatus.Pending,
            "rejected" => PairingStatus.Rejected,
            _ => PairingStatus.Unknown,
        });
    }

    public async Task StopAsync()
    {
        // Only one of several concurrent calls gets the client; the rest return at once.
        if (Interlocked.Exchange(ref _client, null) is not { } client) return;
        client.StatusChanged -= OnStatusChanged;
        await client.DisposeAsync().ConfigureAwait(false);
        // Pairing is reset to Unknown on stop.
        Set(RoleConnectionState.Disconnected, PairingStatus.Unknown);
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private void Set(RoleConnectionState state, PairingStatus pairing)
    {
        State = state;
        Pairing = pairing;
        _connection.PublishNode(state, pairing);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnStatusChanged(object? sender, ConnectionStatus status)
    {
        // Both Disconnected and Error mark the node Disconnected while keeping its last pairing
        // status.
        if (ReferenceEquals(sender, _client) && status is ConnectionStatus.Disconnected or ConnectionStatus.Error)
            Set(RoleConnectionState.Disconnected, Pairing);
    }

    private void OnPairingResolved(object? sender, JsonElement payload)
    {
        // Acts only on a decision about this device's node id; "approved" means Paired and any
        // other decision Rejected.
        if (!ReferenceEquals(sender, _client) || CronJsonReader.Str(payload, "nodeId") != FullDeviceId) return;
        Set(State, CronJsonReader.Str(payload, "decision") == "approved" ? PairingStatus.Paired : PairingStatus.Rejected);
    }

    private void OnInvokeRequested(object? sender, JsonElement payload)
    {
        // Answered in the background so the event handler returns at once; AnswerAsync catches its
        // own failures.
        if (sender is SelvaViaGatewayClient client) _ = AnswerAsync(client, payload);
    }

    private async Task AnswerAsync(SelvaViaGatewayClient client, JsonElement payload)
    {
        // A missing id or command falls back to an empty string.
        var id = CronJsonReader.Str(payload, "id") ?? "";
        var command = CronJsonReader.Str(payload, "command") ?? "";
        NodeInvokeResponse response;
        try
        {
            // Without "params", Args is a default JsonElement, whose ValueKind is Undefined.
            response = await _files.ExecuteAsync(new NodeInvokeRequest
            {
                Id = id,
                Command = command,
                Args = payload.TryGetProperty("params", out var args) ? args : default,
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // An exception from the capability becomes a failed response with code UNAVAILABLE and
            // the exception's message.
            response = new NodeInvokeResponse { Id = id, Ok = false, Error = ex.Message, ErrorCode = "UNAVAILABLE" };
        }
        _logger.Info($"[node] {command} ok={response.Ok}");
        try
        {
            // The error object is sent only for a failed response; on success it is null.
            await client.SendWizardRequestAsync("node.invoke.result", new Dictionary<string, object?>
            {
                ["id"] = id,
                ["nodeId"] = FullDeviceId,
                ["ok"] = response.Ok,
                ["payload"] = response.Payload,
                ["error"] = response.Ok ? null : new Dictionary<string, object?> { ["code"] = response.ErrorCode, ["message"] = response.Error },
            }, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A result that can't be delivered is only logged and is not sent again.
            _logger.Warn($"[node] {command} result not delivered ({ex.GetType().Name})");
        }
    }
}
