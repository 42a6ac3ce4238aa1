// Stand-in for the SelvaVia gateway: one client connection (envelope and dispatch); see Program.cs.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelvaVia.GatewayStub;

internal sealed class GatewayError(string code, string message, string? detailCode = null) : Exception(message)
{
    public string Code { get; } = code;
    public string? DetailCode { get; } = detailCode;
    public JsonObject? Details { get; init; }
    public int? RetryAfterMs { get; init; }
}

internal sealed class EventHub
{
    private readonly List<GatewayConnection> _connections = [];
    private long _invokeSequence;

    /// <summary>Connected node-role connections by node id.</summary>
    public Dictionary<string, GatewayConnection> Nodes { get; } = new(StringComparer.Ordinal);

    /// <summary>node.invoke calls forwarded to a node and waiting for its node.invoke.result, by invoke id.</summary>
    public Dictionary<string, TaskCompletionSource<JsonObject>> Invocations { get; } = new(StringComparer.Ordinal);

    public string NextInvokeId() => $"invoke-{Interlocked.Increment(ref _invokeSequence)}";

    public void Add(GatewayConnection connection) { lock (_connections) _connections.Add(connection); }

    public void Remove(GatewayConnection connection) { lock (_connections) _connections.Remove(connection); }

    public async Task BroadcastAsync(IEnumerable<(string Name, JsonNode Payload)> events)
    {
        GatewayConnection[] targets;
        lock (_connections) targets = [.. _connections];
        foreach (var (name, payload) in events)
            foreach (var target in targets)
                await target.SendAsync(new JsonObject { ["type"] = "event", ["event"] = name, ["payload"] = payload.DeepClone() });
    }
}

internal sealed class GatewayConnection(WebSocket socket, GatewayState state, EventHub hub, string? token, DateTimeOffset warmUntil)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private bool _connected;
    private string? _nodeId;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                await HandleAsync(text);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            hub.Remove(this);
            if (_nodeId is { } nodeId)
            {
                lock (hub.Nodes)
                    if (hub.Nodes.TryGetValue(nodeId, out var current) && current == this) hub.Nodes.Remove(nodeId);
                var events = new List<(string, JsonNode)>();
                state.NodeDisconnected(nodeId, events);
                await hub.BroadcastAsync(events);
            }
        }
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
            catch (WebSocketException) { }
        }
    }

    public async Task SendAsync(JsonObject frame)
    {
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
        await _sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { _sendLock.Release(); }
    }

    private async Task HandleAsync(string text)
    {
        JsonObject? frame;
        try { frame = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return; }
        if (frame is null || (string?)frame["type"] != "req") return;
        var id = frame["id"]?.ToString();
        var method = (string?)frame["method"] ?? "";
        var parameters = frame["params"] as JsonObject ?? new JsonObject();
        var events = new List<(string, JsonNode)>();
        JsonObject reply;
        try
        {
            JsonNode? payload;
            if (method == "connect")
            {
                if (DateTimeOffset.UtcNow < warmUntil)
                    throw new GatewayError("UNAVAILABLE", "gateway is starting")
                    {
                        Details = new JsonObject { ["reason"] = "startup-sidecars" },
                        RetryAfterMs = 100,
                    };
                if (token is not null && (string?)parameters["token"] != token)
                    throw new GatewayError("UNAUTHORIZED", "gateway token mismatch");
                payload = state.Hello();
                if ((string?)parameters["role"] == "node")
                {
                    _nodeId = (string?)parameters["deviceId"] ?? throw new GatewayError("INVALID_REQUEST", "a node connects with its deviceId");
                    lock (hub.Nodes) hub.Nodes[_nodeId] = this;
                    payload["pairing"] = state.NodeConnected(_nodeId, parameters, events);
                }
                _connected = true;
                hub.Add(this);
            }
            else if (!_connected)
                throw new GatewayError("UNAUTHORIZED", "connect first");
            else if (method == "node.invoke")
                payload = await InvokeNodeAsync(parameters);
            else if (method == "node.invoke.result")
            {
                TaskCompletionSource<JsonObject>? waiting;
                lock (hub.Invocations)
                    if (hub.Invocations.Remove((string?)parameters["id"] ?? "", out waiting) is false)
                        throw new GatewayError("INVALID_REQUEST", "unknown invocation");
                waiting!.TrySetResult(parameters);
                payload = new JsonObject { ["ok"] = true };
            }
            else
                payload = state.Handle(method, parameters, events);
            reply = new JsonObject { ["type"] = "res", ["id"] = id, ["ok"] = true, ["payload"] = payload };
        }
        catch (GatewayError error)
        {
            var body = new JsonObject { ["code"] = error.Code, ["message"] = error.Message };
            if (error.DetailCode is not null) body["details"] = new JsonObject { ["code"] = error.DetailCode };
            if (error.Details is not null) body["details"] = error.Details;
            if (error.RetryAfterMs is { } retryAfter)
            {
                body["retryable"] = true;
                body["retryAfterMs"] = retryAfter;
            }
            reply = new JsonObject { ["type"] = "res", ["id"] = id, ["ok"] = false, ["error"] = body };
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException)
        {
            reply = new JsonObject { ["type"] = "res", ["id"] = id, ["ok"] = false, ["error"] = new JsonObject { ["code"] = "INVALID_REQUEST", ["message"] = ex.Message } };
        }
        await SendAsync(reply);
        if (events.Count > 0) await hub.BroadcastAsync(events);
        foreach (var later in state.TakeDeferred())
            _ = Task.Run(async () =>
            {
                await Task.Delay(later.DelayMs);
                await hub.BroadcastAsync(state.Produce(later));
            });
    }

    /// <summary>
    /// Forwards an operator's node.invoke to the paired, connected node as a node.invoke.request
    /// event and answers with the node's node.invoke.result.
    /// </summary>
    private async Task<JsonNode?> InvokeNodeAsync(JsonObject parameters)
    {
        var nodeId = (string?)parameters["nodeId"] ?? throw new GatewayError("INVALID_REQUEST", "nodeId is required");
        var command = (string?)parameters["command"] ?? throw new GatewayError("INVALID_REQUEST", "command is required");
        GatewayConnection? node;
        lock (hub.Nodes) hub.Nodes.TryGetValue(nodeId, out node);
        if (node is null) throw new GatewayError("UNAVAILABLE", "node not connected");
        if (!state.NodePaired(nodeId)) throw new GatewayError("NOT_PAIRED", "node is not paired");
        var id = hub.NextInvokeId();
        var result = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (hub.Invocations) hub.Invocations[id] = result;
        await node.SendAsync(new JsonObject
        {
            ["type"] = "event", ["event"] = "node.invoke.request",
            ["payload"] = new JsonObject { ["id"] = id, ["nodeId"] = nodeId, ["command"] = command, ["params"] = parameters["params"]?.DeepClone() },
        });
        JsonObject answer;
        try { answer = await result.Task.WaitAsync(TimeSpan.FromMilliseconds((int?)parameters["timeoutMs"] ?? 30_000)); }
        catch (TimeoutException)
        {
            lock (hub.Invocations) hub.Invocations.Remove(id);
            throw new GatewayError("TIMEOUT", "node did not answer");
        }
        if ((bool?)answer["ok"] != true)
            throw new GatewayError((string?)answer["error"]?["code"] ?? "UNAVAILABLE", (string?)answer["error"]?["message"] ?? "node invoke failed");
        return new JsonObject { ["ok"] = true, ["nodeId"] = nodeId, ["command"] = command, ["payload"] = answer["payload"]?.DeepClone() };
    }
}
