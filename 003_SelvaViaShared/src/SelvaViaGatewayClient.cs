/*
 * Keeps one WebSocket connection to the Gateway and runs a JSON request/reply protocol over it.
 * ConnectAsync opens the socket, starts ReceiveLoopAsync and sends the "connect" handshake;
 * ApplyHello stores what the server grants and a fresh connection epoch. SendFrameAsync registers
 * each request in the pending table under a numeric id and sends it under the send lock. It then
 * waits until Dispatch completes the matching entry from a "res" frame; "event" frames go to
 * RaiseEvent. When the socket drops or is closed, the pending requests fail with an unknown
 * outcome, the epoch is cleared, and StatusChanged may fire. The state shared with the receive
 * loop is guarded by a lock object.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Text.Json;
using SelvaVia.Shared.Dashboards;

namespace SelvaVia.Shared;

public sealed partial class SelvaViaGatewayClient : IOperatorGatewayClient, IBoardGatewayClient, IAsyncDisposable
{
    /// <summary>
    /// This is the default reply timeout for requests in milliseconds. The connect limit bounds
    /// both opening the socket and the whole handshake, including startup retries.
    /// </summary>
    public const int DefaultTimeoutMs = 15_000;
    public const int ConnectTimeoutMs = 15_000;
    private const string ConnectMethod = "connect";

    /// <summary>
    /// The epoch counter is static, so an epoch value is unique across every client in the process
    /// and a stale epoch can never match a new connection.
    /// </summary>
    private static long s_connectionEpochs;

    private readonly Uri _gatewayUri;
    private readonly string? _token;
    private readonly string? _deviceId;
    private readonly GatewayNodeHello? _node;
    /// <summary>
    /// ClientWebSocket allows only one send at a time, so concurrent requests take this lock around
    /// SendAsync.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Waiting requests are keyed by the string request id the reply echoes back.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingRequest> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// This lock guards _socket, _receiveCts and _epoch, and the status check in SendRequestAsync,
    /// against the receive loop and against closing.
    /// </summary>
    private readonly object _gate = new();
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveCts;
    private long _nextRequestId;
    /// <summary>
    /// The epoch is null whenever there is no live handshaken connection; requests bound to an
    /// epoch then fail as not sent.
    /// </summary>
    private long? _epoch;
    private long _handshakeGeneration;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;

    /// <summary>With a node hello the connection takes the node role and announces what it serves.</summary>
    public SelvaViaGatewayClient(string gatewayUrl, string? token = null, string? deviceId = null, GatewayNodeHello? node = null)
    {
        _node = node;
        _gatewayUri = new Uri(gatewayUrl, UriKind.Absolute);
        // Only WebSocket schemes are accepted. Other absolute URLs throw here, and relative ones
        // already throw in the Uri constructor.
        if (_gatewayUri.Scheme is not ("ws" or "wss"))
            throw new ArgumentException("The gateway URL must use ws:// or wss://.", nameof(gatewayUrl));
        _token = token;
        _deviceId = deviceId;
    }

    public Uri GatewayUri => _gatewayUri;
    public ConnectionStatus Status => _status;
    public bool IsConnectedToGateway => _status == ConnectionStatus.Connected;
    public bool HasHandshakeSnapshot { get; private set; }
    public long ServerHandshakeGeneration => Interlocked.Read(ref _handshakeGeneration);
    /// <summary>
    /// The epoch is exposed only while connected, so callers cannot capture an epoch from a dead
    /// connection.
    /// </summary>
    public long? SessionMutationConnectionEpoch => IsConnectedToGateway ? _epoch : null;
    public IReadOnlyList<string> GrantedOperatorScopes { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> AdvertisedServerMethods { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> AdvertisedServerCapabilities { get; private set; } = Array.Empty<string>();
    public string? AuthenticatedSigningDeviceId { get; private set; }
    public string? MainSessionKey { get; private set; }
    public ImmutableArray<PluginWidgetKind> PluginWidgetKinds { get; private set; } = ImmutableArray<PluginWidgetKind>.Empty;
    public Uri? GatewayHttpOrigin => new UriBuilder(_gatewayUri.Scheme == "wss" ? "https" : "http", _gatewayUri.Host, _gatewayUri.Port).Uri;

    /// <summary>A node-role connection's pairing as the handshake reported it ("pending", "paired").</summary>
    public string? NodePairing { get; private set; }

    public event EventHandler<ConnectionStatus>? StatusChanged;
    public event EventHandler<JsonElement>? NodeInvokeRequested;
    public event EventHandler<JsonElement>? NodePairingResolved;
    public event EventHandler<JsonElement>? CronEventReceived;
    public event EventHandler<JsonElement>? CronListUpdated;
    public event EventHandler<JsonElement>? CronStatusUpdated;
    public event EventHandler<GatewayPendingApproval>? PendingApprovalRequested;
    public event EventHandler<string>? PendingApprovalResolved;
    public event EventHandler<SessionInfo[]>? SessionsUpdated;
    public event EventHandler<SessionListChange>? SessionListChanged;
    public event EventHandler<string>? SystemsInventoryChanged;
    public event EventHandler<NodeHostStatsEvent>? NodeHostStatsReceived;
    public event EventHandler<string>? ThemeCatalogInvalidated;
    public event EventHandler<BoardChangedEvent>? BoardChanged;
    public event EventHandler<BoardCommandEvent>? BoardCommandReceived;
    public event EventHandler<BoardProgressChangedEvent>? ProgressCardChanged;
    /// <summary>A chat event's payload; a delta carries the reply so far (see GatewayChatStreamProjection).</summary>
    public event EventHandler<JsonElement>? ChatEventReceived;

    /// <summary>
    /// Opens the socket and runs the handshake. A gateway still starting its sidecars is retried
    /// after its advertised delay until the connect deadline passes.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Any earlier connection is closed silently first; its pending requests fail as having an
        // unknown outcome.
        await CloseSocketAsync(raise: false).ConfigureAwait(false);
        SetStatus(ConnectionStatus.Connecting);
        // One deadline covers socket connect, every handshake attempt and every startup wait.
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(ConnectTimeoutMs);
        var socket = new ClientWebSocket();
        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectCts.CancelAfter(ConnectTimeoutMs);
            await socket.ConnectAsync(_gatewayUri, connectCts.Token).ConfigureAwait(false);
            var receiveCts = new CancellationTokenSource();
            // The socket is published under the lock before the handshake. Status stays
            // Connecting, so SendRequestAsync still refuses ordinary requests until the hello is
            // applied.
            lock (_gate)
            {
                _socket = socket;
                _receiveCts = receiveCts;
            }
            // The receive loop must run before the handshake is sent, because the connect reply is
            // completed by Dispatch. The task is not awaited; it ends when the socket closes.
            _ = ReceiveLoopAsync(socket, receiveCts.Token);

            while (true)
            {
                var remaining = deadline - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero) throw new TimeoutException("The gateway handshake timed out.");
                // Each handshake attempt gets only the time left before the deadline as its
                // timeout.
                var frame = await SendFrameAsync(socket, ConnectMethod, HandshakeParameters(), remaining, cancellationToken).ConfigureAwait(false);
                if (GatewayStartupUnavailable.Parse(frame) is { } startup)
                {
                    // A retry delay that would end at or past the deadline is not waited out. For
                    // example, with 1 s left and a 2000 ms delay, this throws
                    // GatewayStartupUnavailableException at once.
                    if (DateTimeOffset.UtcNow.AddMilliseconds(startup.RetryAfterMs) >= deadline)
                        throw new GatewayStartupUnavailableException(startup);
                    await Task.Delay(startup.RetryAfterMs, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                // A reply that is neither a startup notice nor a success throws from ReadPayload
                // and goes to the catch below.
                ApplyHello(ReadPayload(ConnectMethod, frame));
                break;
            }
            SetStatus(ConnectionStatus.Connected);
        }
        catch
        {
            // On any failure, including cancellation, the socket is torn down without a
            // Disconnected event. Status then becomes Error and the exception is rethrown.
            await CloseSocketAsync(raise: false).ConfigureAwait(false);
            socket.Dispose();
            SetStatus(ConnectionStatus.Error);
            throw;
        }
    }

    public Task DisconnectAsync() => CloseSocketAsync(raise: true);

    public async ValueTask DisposeAsync()
    {
        await CloseSocketAsync(raise: false).ConfigureAwait(false);
        _sendLock.Dispose();
    }

    /// <summary>
    /// These wrappers use no cancellation token; only the timeout and, if given, the epoch bound
    /// them.
    /// </summary>
    public Task<JsonElement> SendWizardRequestAsync(string method, object? parameters, int timeoutMs)
        => SendRequestAsync(method, parameters, null, TimeSpan.FromMilliseconds(timeoutMs), CancellationToken.None);

    public Task<JsonElement> SendWizardRequestOnConnectionAsync(string method, object? parameters, long connectionEpoch, int timeoutMs)
        => SendRequestAsync(method, parameters, connectionEpoch, TimeSpan.FromMilliseconds(timeoutMs), CancellationToken.None);

    public Task<JsonElement> SendBoundedRequestOnConnectionAsync(string method, object? parameters, long connectionEpoch, TimeSpan timeout, CancellationToken cancellationToken)
        => SendRequestAsync(method, parameters, connectionEpoch, timeout, cancellationToken);

    /// <summary>cron.list is read page by page into one list.</summary>
    public Task<JsonElement> ReadSearchCatalogAsync(string method, object? parameters, CancellationToken cancellationToken)
        => method == "cron.list"
            ? GatewaySearchProtocol.ReadAutomationPagesAsync(
                (page, token) => SearchRequestAsync(method, page, GatewaySearchProtocol.CatalogTimeoutMilliseconds, token),
                parameters ?? new { }, cancellationToken)
            : SearchRequestAsync(method, parameters, GatewaySearchProtocol.CatalogTimeoutMilliseconds, cancellationToken);

    /// <summary>A search read the client could not send reports the client unavailable.</summary>
    private async Task<JsonElement> SearchRequestAsync(string method, object? parameters, int timeoutMs, CancellationToken cancellationToken)
    {
        try
        {
            return await SendRequestAsync(method, parameters, null, TimeSpan.FromMilliseconds(timeoutMs), cancellationToken).ConfigureAwait(false);
        }
        catch (GatewayRequestNotSentException ex)
        {
            // Only not-sent failures are translated, so search callers can tell an unavailable
            // client apart from a gateway error.
            throw new HubSearchClientUnavailableException(ex.Message, ex);
        }
    }

    /// <summary>
    /// Matches the message the client gives a METHOD_NOT_FOUND reply, so callers holding only the
    /// message can treat the method as absent.
    /// </summary>
    public static bool IsUnknownMethodError(string message)
        => message is not null
           && (message.StartsWith("unknown method", StringComparison.OrdinalIgnoreCase)
               || message.Contains("METHOD_NOT_FOUND", StringComparison.Ordinal));

    /// <summary>
    /// The socket, status and epoch are read together under the lock. A request that fails these
    /// checks throws GatewayRequestNotSentException, meaning it never left the client and can be
    /// retried.
    /// </summary>
    private async Task<JsonElement> SendRequestAsync(string method, object? parameters, long? connectionEpoch, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ClientWebSocket? socket;
        lock (_gate)
        {
            socket = _socket;
            if (_status != ConnectionStatus.Connected || socket is null)
                throw new GatewayRequestNotSentException($"Not connected to the Gateway; {method} was not sent.");
            if (connectionEpoch is { } expected && _epoch != expected)
                throw new GatewayRequestNotSentException($"The Gateway connection changed; {method} was not sent.");
        }
        // The frame is sent outside the lock; if the socket drops meanwhile, the send or the wait
        // fails on its own.
        var frame = await SendFrameAsync(socket, method, parameters, timeout, cancellationToken).ConfigureAwait(false);
        return ReadPayload(method, frame);
    }

    private async Task<JsonElement> SendFrameAsync(ClientWebSocket socket, string method, object? parameters, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Ids increase across the client's lifetime and are formatted with invariant culture, so
        // replies match the exact string.
        var id = Interlocked.Increment(ref _nextRequestId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var pending = new PendingRequest(method);
        // The pending entry is registered before sending, so a reply that arrives before SendAsync
        // returns is still matched.
        _pending[id] = pending;
        try
        {
            var bytes = EncodeRequest(id, method, parameters);
            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
                // A send that fails becomes GatewayRequestNotSentException. The message is either
                // not on the wire or cut off mid-frame.
                throw new GatewayRequestNotSentException($"The Gateway connection closed before {method} was sent.");
            }
            finally
            {
                _sendLock.Release();
            }
            try
            {
                // The wait is bounded by the timeout and the token. Cancellation surfaces as
                // OperationCanceledException; a lost connection surfaces through FailPending's
                // exception.
                return await pending.Completion.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // The timeout is rethrown with the method name and the limit in milliseconds. The
                // request may still run on the gateway.
                throw new TimeoutException($"The Gateway did not answer {method} within {timeout.TotalMilliseconds:0} ms.");
            }
        }
        finally
        {
            // The entry is removed on every path, so a late reply finds no entry and Dispatch
            // ignores it.
            _pending.TryRemove(id, out _);
        }
    }

    private static byte[] EncodeRequest(string id, string method, object? parameters)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "req");
            writer.WriteString("id", id);
            writer.WriteString("method", method);
            writer.WritePropertyName("params");
            // Null parameters are written as an empty object, so "params" is always present. Other
            // values are serialized by their runtime type, so anonymous objects and dictionaries
            // keep all their members.
            if (parameters is null) writer.WriteRawValue("{}");
            else JsonSerializer.Serialize(writer, parameters, parameters.GetType());
            writer.WriteEndObject();
        }
        return buffer.ToArray();
    }

    /// <summary>A failed reply becomes the exception GatewayRequestErrors builds from its codes.</summary>
    private static JsonElement ReadPayload(string method, JsonElement frame)
    {
        // A success with no "payload" returns a default JsonElement whose kind is Undefined;
        // callers that check ValueKind treat it as empty.
        if (frame.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return frame.TryGetProperty("payload", out var payload) ? payload : default;
        string? code = null, detail = null, message = null;
        if (frame.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            code = Text(error, "code");
            message = Text(error, "message");
            if (error.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Object)
                detail = Text(details, "code");
        }
        // A METHOD_NOT_FOUND reply gets a message that IsUnknownMethodError recognises. For
        // example, for method "worktrees.gc" with no usable message it becomes "unknown method:
        // worktrees.gc".
        if (code == "METHOD_NOT_FOUND" && (message is null || !IsUnknownMethodError(message)))
            message = $"unknown method: {method}";
        // The nested details code is checked by QuestionFailure first; only when it gives nothing
        // does GatewayRequestErrors build the exception.
        if (QuestionFailure(detail) is { } questionFailure) throw questionFailure;
        // When there is no message, a fallback is used; for example, a reply with no error object
        // for sessions.reset gives "sessions.reset failed (UNKNOWN).".
        throw GatewayRequestErrors.Create(message ?? $"{method} failed ({code ?? "UNKNOWN"}).", code, detail);
    }

    private object HandshakeParameters()
    {
        // The role and client mode are "node" when a node hello was given and "operator"
        // otherwise.
        var parameters = new Dictionary<string, object?>
        {
            ["role"] = _node is null ? "operator" : "node",
            ["client"] = new Dictionary<string, object?> { ["id"] = "selvavia-tray", ["mode"] = _node is null ? "operator" : "node" },
        };
        if (_node is not null)
        {
            parameters["displayName"] = _node.DisplayName;
            parameters["platform"] = _node.Platform;
            parameters["caps"] = _node.Caps;
            parameters["commands"] = _node.Commands;
        }
        // The token and device id are sent only when non-empty.
        if (!string.IsNullOrEmpty(_token)) parameters["token"] = _token;
        if (!string.IsNullOrEmpty(_deviceId)) parameters["deviceId"] = _deviceId;
        return parameters;
    }

    private void ApplyHello(JsonElement hello)
    {
        // Lists that are missing become empty, and text fields that are missing become null.
        GrantedOperatorScopes = Strings(hello, "scopes");
        AdvertisedServerMethods = Strings(hello, "methods");
        AdvertisedServerCapabilities = Strings(hello, "capabilities");
        AuthenticatedSigningDeviceId = Text(hello, "deviceId");
        MainSessionKey = Text(hello, "mainSessionKey");
        NodePairing = Text(hello, "pairing");
        PluginWidgetKinds = DashboardProtocol.ParsePluginWidgetKinds(hello);
        // Each successful handshake takes a new process-wide epoch, which invalidates work bound
        // to any earlier connection. The handshake generation counts handshakes on this client
        // only.
        lock (_gate) _epoch = Interlocked.Increment(ref s_connectionEpochs);
        Interlocked.Increment(ref _handshakeGeneration);
        HasHandshakeSnapshot = true;
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Frames arrive in chunks of up to 16 KiB and are joined into one message until
        // EndOfMessage.
        var chunk = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(chunk, cancellationToken).ConfigureAwait(false);
                // A close frame ends the loop like an error does; both lead to OnSocketLost.
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(chunk, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // Binary messages are read and then thrown away. GetBuffer avoids a copy, and the
                // stream is reset for the next message.
                if (result.MessageType == WebSocketMessageType.Text)
                    Dispatch(message.GetBuffer().AsMemory(0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        OnSocketLost(socket);
    }

    private void Dispatch(ReadOnlyMemory<byte> utf8)
    {
        JsonElement frame;
        try
        {
            using var document = JsonDocument.Parse(utf8);
            // The root element is cloned so the frame outlives the disposed document. Malformed
            // JSON is dropped silently.
            frame = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return;
        }
        if (frame.ValueKind != JsonValueKind.Object) return;
        switch (Text(frame, "type"))
        {
            // A reply whose id has no pending entry, for example one that already timed out, is
            // ignored.
            case "res" when Text(frame, "id") is { } id && _pending.TryGetValue(id, out var pending):
                pending.Completion.TrySetResult(frame);
                break;
            case "event" when Text(frame, "event") is { } name:
                var payload = frame.TryGetProperty("payload", out var value) ? value : default;
                // A throwing event handler is swallowed, so it cannot stop the receive loop.
                try { RaiseEvent(name, payload); }
                catch (Exception) { }
                break;
        }
    }

    private void OnSocketLost(ClientWebSocket socket)
    {
        bool wasCurrent;
        lock (_gate)
        {
            // Only the loop of the current socket clears state. A loop from a socket that was
            // already closed or replaced does nothing here.
            wasCurrent = ReferenceEquals(_socket, socket);
            if (wasCurrent)
            {
                _socket = null;
                _epoch = null;
            }
        }
        if (!wasCurrent) return;
        // Pending requests fail before the status changes, so waiters see an unknown outcome
        // rather than a timeout.
        FailPending();
        try { socket.Abort(); } catch (Exception) { }
        socket.Dispose();
        SetStatus(ConnectionStatus.Disconnected);
    }

    private async Task CloseSocketAsync(bool raise)
    {
        ClientWebSocket? socket;
        CancellationTokenSource? receive;
        lock (_gate)
        {
            // The state is taken and cleared under the lock, so the receive loop's OnSocketLost
            // later finds the socket no longer current and does nothing.
            socket = _socket;
            receive = _receiveCts;
            _socket = null;
            _receiveCts = null;
            _epoch = null;
        }
        if (socket is null) return;
        FailPending();
        try
        {
            // The close handshake gets at most one second and only on an open socket. Errors are
            // ignored because the socket is discarded anyway.
            using var closeCts = new CancellationTokenSource(1000);
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", closeCts.Token).ConfigureAwait(false);
        }
        catch (Exception) { }
        // Cancelling the receive token ends ReceiveLoopAsync before the socket and token source
        // are disposed.
        receive?.Cancel();
        socket.Dispose();
        receive?.Dispose();
        // Without raise, the status changes without a StatusChanged event; ConnectAsync and
        // DisposeAsync rely on this.
        if (raise) SetStatus(ConnectionStatus.Disconnected);
        else _status = ConnectionStatus.Disconnected;
    }

    /// <summary>
    /// Requests already on the wire when the socket drops may or may not have run on the gateway.
    /// </summary>
    private void FailPending()
    {
        // TryRemove ensures each request is failed only once, even if a reply or another
        // FailPending races with this loop.
        foreach (var (id, pending) in _pending)
        {
            if (_pending.TryRemove(id, out _))
                pending.Completion.TrySetException(new GatewayRequestOutcomeUnknownException(
                    pending.Method, GatewayRequestOutcomeUnknownReason.ConnectionLost));
        }
    }

    private void SetStatus(ConnectionStatus status)
    {
        // The event fires only on a real change, so repeated Disconnected settings stay quiet.
        if (_status == status) return;
        _status = status;
        StatusChanged?.Invoke(this, status);
    }

    private static string? Text(JsonElement element, string name) => Cron.CronJsonReader.Str(element, name);

    /// <summary>
    /// A non-object element, a missing or non-array property, or non-string items give no strings.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.String).Select(static item => item.GetString()!).ToArray()
            : Array.Empty<string>();

    private sealed class PendingRequest(string method)
    {
        public string Method { get; } = method;
        /// <summary>
        /// Continuations run asynchronously, so completing a request in Dispatch does not run the
        /// caller's code on the receive loop.
        /// </summary>
        public TaskCompletionSource<JsonElement> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
