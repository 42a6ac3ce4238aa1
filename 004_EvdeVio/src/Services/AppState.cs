using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>
/// What the app knows of the connected gateway, kept current from the operator client's events and
/// requests. PropertyChanged is raised on the thread the client reports on.
/// </summary>
internal sealed class AppState : INotifyPropertyChanged
{
    private const int RequestTimeoutMs = 15_000;
    private IOperatorGatewayClient? _client;
    private ConnectionStatus _status;
    private SessionInfo[] _sessions = [];
    private JsonElement? _agentsList;
    private IReadOnlyList<GatewayNodeInfo>? _nodes;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ConnectionStatus Status { get => _status; private set => Set(ref _status, value); }
    public SessionInfo[] Sessions { get => _sessions; set => Set(ref _sessions, value); }
    public JsonElement? AgentsList { get => _agentsList; set => Set(ref _agentsList, value); }
    public IReadOnlyList<GatewayNodeInfo>? Nodes { get => _nodes; private set => Set(ref _nodes, value); }

    /// <summary>The configured agents' ids, "main" when the gateway listed none.</summary>
    public List<string> GetAgentIds()
    {
        var ids = new List<string>();
        if (AgentsList is { ValueKind: JsonValueKind.Object } list
            && list.TryGetProperty("agents", out var agents) && agents.ValueKind == JsonValueKind.Array)
        {
            foreach (var agent in agents.EnumerateArray())
            {
                if (agent.ValueKind == JsonValueKind.Object && agent.TryGetProperty("id", out var id)
                    && id.GetString() is { Length: > 0 } value && !ids.Contains(value))
                    ids.Add(value);
            }
        }
        return ids.Count > 0 ? ids : ["main"];
    }

    /// <summary>Follows a new operator client (null when none is connected).</summary>
    public void Attach(IOperatorGatewayClient? client)
    {
        if (ReferenceEquals(client, _client)) return;
        if (_client is not null)
        {
            _client.StatusChanged -= OnStatusChanged;
            _client.SessionsUpdated -= OnSessionsUpdated;
            _client.SystemsInventoryChanged -= OnSystemsInventoryChanged;
        }
        _client = client;
        if (client is null)
        {
            Status = ConnectionStatus.Disconnected;
            return;
        }
        client.StatusChanged += OnStatusChanged;
        client.SessionsUpdated += OnSessionsUpdated;
        client.SystemsInventoryChanged += OnSystemsInventoryChanged;
        OnStatusChanged(client, client.IsConnectedToGateway ? ConnectionStatus.Connected : ConnectionStatus.Disconnected);
    }

    private void OnStatusChanged(object? sender, ConnectionStatus status)
    {
        if (!ReferenceEquals(sender, _client)) return;
        Status = status;
        if (status == ConnectionStatus.Connected)
            _ = RefreshAsync((IOperatorGatewayClient)sender!);
    }

    private void OnSessionsUpdated(object? sender, SessionInfo[] sessions)
    {
        if (ReferenceEquals(sender, _client)) Sessions = sessions;
    }

    private void OnSystemsInventoryChanged(object? sender, string kind)
    {
        if (ReferenceEquals(sender, _client))
            _ = Guarded(() => RefreshNodesAsync((IOperatorGatewayClient)sender!));
    }

    /// <summary>Sessions, agents and nodes are each read on their own; one failing leaves the others.</summary>
    private Task RefreshAsync(IOperatorGatewayClient client) => Task.WhenAll(
        Guarded(client.RequestSessionsAsync),
        Guarded(async () =>
        {
            var agents = await client.SendWizardRequestAsync("agents.list", new Dictionary<string, object?>(), RequestTimeoutMs).ConfigureAwait(false);
            if (ReferenceEquals(client, _client)) AgentsList = agents.Clone();
        }),
        Guarded(() => RefreshNodesAsync(client)));

    private async Task RefreshNodesAsync(IOperatorGatewayClient client)
    {
        var payload = await client.SendWizardRequestAsync("node.list", new Dictionary<string, object?>(), RequestTimeoutMs).ConfigureAwait(false);
        if (ReferenceEquals(client, _client)) Nodes = SelvaViaGatewayClient.ParseNodeListPayload(payload) ?? [];
    }

    private static async Task Guarded(Func<Task> read)
    {
        try
        {
            await read().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            new AppLogger().Warn($"App state refresh failed: {ex.Message}");
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
