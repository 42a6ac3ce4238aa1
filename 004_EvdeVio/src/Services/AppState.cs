/*
 * Mirrors the connected gateway's state for the UI. Attach follows one operator client at a time,
 * and every event or reply is applied only while it still comes from that client, so a detached
 * client's late reply never overwrites newer state. Reaching Connected starts a full refresh of
 * sessions, agents, nodes, self, presence and pairing lists; an inventory change rereads nodes,
 * presence and pairing only. Each read runs through Guarded, which logs and swallows its failure,
 * and each setter skips equal values and posts PropertyChanged onto the UI dispatcher.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SelvaVia.Shared;
using EvdeVio.Presentation;

namespace EvdeVio.Services;

/// <summary>
/// What the app knows of the connected gateway, kept current from the operator client's events and
/// requests. PropertyChanged is raised on the App's UI dispatcher.
/// </summary>
internal sealed class AppState(IUiDispatcher dispatcher) : INotifyPropertyChanged
{
    /// <summary>
    /// Timeout for each gateway request, 15 seconds.
    /// </summary>
    private const int RequestTimeoutMs = 15_000;
    private IOperatorGatewayClient? _client;
    private ConnectionStatus _status;
    private SessionInfo[] _sessions = [];
    private JsonElement? _agentsList;
    private IReadOnlyList<GatewayNodeInfo>? _nodes;
    private GatewaySelfInfo? _gatewaySelf;
    private IReadOnlyList<PresenceEntry> _presence = [];
    private NodePairList? _nodePairList;
    private DevicePairList? _devicePairList;
    /// <summary>
    /// Admits one pairing read at a time; see RefreshPairingAsync.
    /// </summary>
    private readonly SemaphoreSlim _pairingReads = new(1, 1);

    public event PropertyChangedEventHandler? PropertyChanged;

    public ConnectionStatus Status { get => _status; private set => Set(ref _status, value); }
    public SessionInfo[] Sessions { get => _sessions; set => Set(ref _sessions, value); }
    public JsonElement? AgentsList { get => _agentsList; set => Set(ref _agentsList, value); }
    public IReadOnlyList<GatewayNodeInfo>? Nodes { get => _nodes; private set => Set(ref _nodes, value); }
    public GatewaySelfInfo? GatewaySelf { get => _gatewaySelf; private set => Set(ref _gatewaySelf, value); }
    public IReadOnlyList<PresenceEntry> Presence { get => _presence; private set => Set(ref _presence, value); }
    public NodePairList? NodePairList { get => _nodePairList; private set => Set(ref _nodePairList, value); }
    public DevicePairList? DevicePairList { get => _devicePairList; private set => Set(ref _devicePairList, value); }

    /// <summary>The configured agents' ids, "main" when the gateway listed none.</summary>
    public List<string> GetAgentIds()
    {
        var ids = WorkspaceProjection.AgentIds(AgentsList);
        // When the gateway lists no agents, or AgentsList is still null, callers get ["main"].
        return ids.Count > 0 ? ids : ["main"];
    }

    /// <summary>Follows a new operator client (null when none is connected).</summary>
    public void Attach(IOperatorGatewayClient? client)
    {
        // Attaching the same client again does nothing, so its handlers are never subscribed
        // twice.
        if (ReferenceEquals(client, _client)) return;
        // Detaches the old client; the ReferenceEquals checks in the handlers still cover its
        // replies already in flight.
        if (_client is not null)
        {
            _client.StatusChanged -= OnStatusChanged;
            _client.SessionsUpdated -= OnSessionsUpdated;
            _client.SystemsInventoryChanged -= OnSystemsInventoryChanged;
        }
        _client = client;
        if (client is null)
        {
            // Only Status is reset; the other properties keep their last values.
            Status = ConnectionStatus.Disconnected;
            return;
        }
        client.StatusChanged += OnStatusChanged;
        client.SessionsUpdated += OnSessionsUpdated;
        client.SystemsInventoryChanged += OnSystemsInventoryChanged;
        // Syncs Status with the new client at once and starts a refresh if it is already
        // connected, since no StatusChanged may follow.
        OnStatusChanged(client, client.IsConnectedToGateway ? ConnectionStatus.Connected : ConnectionStatus.Disconnected);
    }

    private void OnStatusChanged(object? sender, ConnectionStatus status)
    {
        // Ignores events from a client that is no longer attached.
        if (!ReferenceEquals(sender, _client)) return;
        Status = status;
        // The refresh runs fire-and-forget; every read in it is wrapped by Guarded.
        if (status == ConnectionStatus.Connected)
            _ = RefreshAsync((IOperatorGatewayClient)sender!);
    }

    private void OnSessionsUpdated(object? sender, SessionInfo[] sessions)
    {
        if (ReferenceEquals(sender, _client)) Sessions = sessions;
    }

    private void OnSystemsInventoryChanged(object? sender, string kind)
    {
        // Any inventory change, whatever its kind, rereads nodes, presence and pairing together.
        if (ReferenceEquals(sender, _client))
            _ = Task.WhenAll(
                Guarded(() => RefreshNodesAsync((IOperatorGatewayClient)sender!)),
                Guarded(() => RefreshPresenceAsync((IOperatorGatewayClient)sender!)),
                Guarded(() => RefreshPairingAsync((IOperatorGatewayClient)sender!)));
    }

    /// <summary>Reads the pending node and device pairing requests again.</summary>
    public Task RefreshPairingAsync() => _client is { } client ? Guarded(() => RefreshPairingAsync(client)) : Task.CompletedTask;

    /// <summary>Sessions, agents and nodes are each read on their own; one failing leaves the others.</summary>
    private Task RefreshAsync(IOperatorGatewayClient client) => Task.WhenAll(
        Guarded(client.RequestSessionsAsync),
        Guarded(async () =>
        {
            // Cloned so the stored element outlives the reply's JSON document.
            var agents = await client.SendWizardRequestAsync("agents.list", new Dictionary<string, object?>(), RequestTimeoutMs).ConfigureAwait(false);
            // Applied only if the same client is still attached after the await.
            if (ReferenceEquals(client, _client)) AgentsList = agents.Clone();
        }),
        Guarded(() => RefreshNodesAsync(client)),
        Guarded(async () =>
        {
            var self = await client.SendWizardRequestAsync("users.self", new Dictionary<string, object?>(), RequestTimeoutMs).ConfigureAwait(false);
            if (ReferenceEquals(client, _client)) GatewaySelf = GatewaySelfInfo.FromUsersSelf(self);
        }),
        Guarded(() => RefreshPresenceAsync(client)),
        Guarded(() => RefreshPairingAsync(client)));

    private async Task RefreshNodesAsync(IOperatorGatewayClient client)
    {
        var payload = await client.SendWizardRequestAsync("node.list", new Dictionary<string, object?>(), RequestTimeoutMs).ConfigureAwait(false);
        // A null parse becomes an empty list, so Nodes is non-null once a read has succeeded.
        if (ReferenceEquals(client, _client)) Nodes = SelvaViaGatewayClient.ParseNodeListPayload(payload) ?? [];
    }

    private async Task RefreshPresenceAsync(IOperatorGatewayClient client)
    {
        var payload = await client.SendWizardRequestAsync("presence.list", new Dictionary<string, object?>(), RequestTimeoutMs).ConfigureAwait(false);
        if (!ReferenceEquals(client, _client)) return;
        // A reply that isn't an object with a "presence" array yields an empty list; non-object
        // entries are skipped, missing text becomes null, non-string roles are dropped, and "ts"
        // is converted from Unix milliseconds to a UTC DateTime.
        Presence = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("presence", out var entries) && entries.ValueKind == JsonValueKind.Array
            ? entries.EnumerateArray().Where(entry => entry.ValueKind == JsonValueKind.Object).Select(entry => new PresenceEntry
            {
                InstanceId = PairingReply.Text(entry, "instanceId"),
                DeviceId = PairingReply.Text(entry, "deviceId"),
                Host = PairingReply.Text(entry, "host"),
                Ip = PairingReply.Text(entry, "ip"),
                Platform = PairingReply.Text(entry, "platform"),
                DeviceFamily = PairingReply.Text(entry, "deviceFamily"),
                ModelIdentifier = PairingReply.Text(entry, "modelIdentifier"),
                Version = PairingReply.Text(entry, "version"),
                Mode = PairingReply.Text(entry, "mode"),
                Reason = PairingReply.Text(entry, "reason"),
                Roles = entry.TryGetProperty("roles", out var roles) && roles.ValueKind == JsonValueKind.Array
                    ? roles.EnumerateArray().Select(role => role.GetString()).OfType<string>().ToArray() : [],
                LastInputSeconds = entry.TryGetProperty("lastInputSeconds", out var input) && input.TryGetInt32(out var seconds) ? seconds : null,
                Timestamp = entry.TryGetProperty("ts", out var ts) && ts.TryGetInt64(out var ms) ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime : null,
            }).ToList()
            : [];
    }

    /// <summary>Each pairing event starts a read; they run one at a time, so an older read never lands after a newer one.</summary>
    private async Task RefreshPairingAsync(IOperatorGatewayClient client)
    {
        // Held across both requests so overlapping refreshes can't interleave their results;
        // finally releases it even when a request throws.
        await _pairingReads.WaitAsync().ConfigureAwait(false);
        try
        {
            var nodes = await client.SendWizardRequestAsync("node.pair.list", new Dictionary<string, object?>(), RequestTimeoutMs).ConfigureAwait(false);
            var devices = await client.SendWizardRequestAsync("device.pair.list", new Dictionary<string, object?>(), RequestTimeoutMs).ConfigureAwait(false);
            // Both replies are dropped if the client changed while they were read.
            if (!ReferenceEquals(client, _client)) return;
            // Both lists are set only after both requests succeeded; if either throws, neither
            // list changes.
            NodePairList = NodePairList.Parse(nodes);
            DevicePairList = DevicePairList.Parse(devices);
        }
        finally
        {
            _pairingReads.Release();
        }
    }

    private static async Task Guarded(Func<Task> read)
    {
        try
        {
            await read().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings and never rethrown, so the Task.WhenAll calls above
            // complete without faulting.
            new AppLogger().Warn($"App state refresh failed: {ex.Message}");
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing; arrays and lists compare by reference, so any new collection
        // counts as a change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // The field is written at once on the calling thread; only the notification waits for the
        // UI thread, where the handler may already see a newer value.
        dispatcher.TryEnqueue(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
    }
}
