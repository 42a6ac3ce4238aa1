/*
 * Carries byte messages over a text-frame transport by splitting each one into base64 JSON
 * fragments that are numbered per message and per fragment, and rebuilds incoming messages after
 * strict checks. Receive checks each frame under a lock, adds it to a reassembly buffer and, on
 * the last fragment, queues the whole message in a bounded channel. ListenAsync can announce
 * readiness and then starts a background loop that hands queued messages to a callback and frees
 * their quota. SendAsync sends messages one at a time under a semaphore. Any protocol or send
 * failure aborts the whole channel: it cancels the lifetime token, completes the queue and cancels
 * Ready.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace SelvaVia.Shared.FileTransfer;

public sealed record FileWorkerRequest(int Version, FileWorkerAdmission Admission, FileCommandRequest Command);

public static class FileJson
{
    /// <summary>
    /// Web defaults with null members left out, unknown members rejected when reading, and nesting
    /// capped at 32 levels.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        MaxDepth = 32
    };

    public static JsonElement Element(object? value) => JsonSerializer.SerializeToElement(value, Options);
}

public sealed class FileFrameChannel : IFileInvocationChannel, IAsyncDisposable
{
    /// <summary>
    /// A full 8192-byte fragment encodes to 10924 base64 characters, which leaves room for the JSON
    /// wrapper under FrameBytes.
    /// </summary>
    public const int FragmentBytes = 8192;
    public const int FrameBytes = 16384;
    public const int SendWindowFrames = 16;
    /// <summary>
    /// At most this many messages may be started but not yet delivered; the count includes the
    /// message being reassembled.
    /// </summary>
    private const int PendingMessages = 8;
    private readonly Func<string, CancellationToken, ValueTask> _send;
    private readonly Func<IReadOnlyList<string>, CancellationToken, ValueTask>? _sendBatch;
    private readonly bool _requireReady;
    private readonly bool _announceReady;
    private readonly CancellationTokenSource _lifetime;
    private readonly CancellationToken _token;
    private readonly object _gate = new();
    private readonly object _disposeGate = new();
    private readonly SemaphoreSlim _sendGate = new(1);
    private readonly Channel<byte[]> _messages = Channel.CreateBounded<byte[]>(PendingMessages);
    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not run inline while Receive holds
    /// _gate.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly MemoryStream _incoming = new();
    /// <summary>
    /// _incomingMessage and _fragment are the next expected message number and fragment index;
    /// _pendingBytes and _pendingCount count received data the callback has not yet consumed.
    /// </summary>
    private long _incomingMessage;
    private long _outgoingMessage;
    private long _fragment;
    private int _pendingBytes;
    private int _pendingCount;
    private bool _receivedReady;
    private bool _receivedData;
    private bool _listened;
    private bool _sentReady;
    private CancellationTokenSource? _deliveryStop;
    private Task _delivery = Task.CompletedTask;
    private Task? _disposeTask;
    /// <summary>
    /// Set to 1 once by Interlocked so Abort runs only once.
    /// </summary>
    private int _aborted;

    public FileFrameChannel(Func<string, CancellationToken, ValueTask> send, CancellationToken cancellationToken = default,
        bool requireReady = false, bool announceReady = true, Func<IReadOnlyList<string>, CancellationToken, ValueTask>? sendBatch = null)
    {
        _send = send;
        _sendBatch = sendBatch;
        _requireReady = requireReady;
        _announceReady = announceReady;
        // Linked so that outside cancellation also ends the channel, and Abort can cancel it
        // without touching the caller's source.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _token = _lifetime.Token;
    }

    public CancellationToken Token => _token;

    /// <summary>Completed when the peer is ready to receive binary data.</summary>
    public Task Ready => _ready.Task;

    /// <summary>Validate one WebSocket text frame synchronously before its bytes are retained.</summary>
    public void Receive(string frame)
    {
        // The lock serializes validation with quota release in DeliverAsync and with ListenAsync.
        lock (_gate)
        {
            Token.ThrowIfCancellationRequested();
            try
            {
                // Empty frames are ignored without error.
                if (frame.Length == 0) return;
                if (Encoding.UTF8.GetByteCount(frame) > FrameBytes) throw Invalid();
                using var document = JsonDocument.Parse(frame, new JsonDocumentOptions { MaxDepth = 4 });
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) throw Invalid();
                var names = root.EnumerateObject().Select(p => p.Name).ToArray();
                // Duplicate names are rejected because TryGetProperty would silently pick one of
                // them; the version must equal 1 numerically.
                if (names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
                    !root.TryGetProperty("v", out var version) || !version.TryGetDouble(out var protocol) || protocol != 1 ||
                    !root.TryGetProperty("kind", out var kind)) throw Invalid();
                if (kind.GetString() == "ready")
                {
                    // A ready frame holds only v and kind, may come at most once, and must come
                    // before any data.
                    if (names.Length != 2 || _receivedReady || _receivedData) throw Invalid();
                    _receivedReady = true;
                    _ready.TrySetResult();
                    return;
                }
                // A data frame must carry exactly v, kind, message, index, last and data;
                // GetProperty throws for any missing name and the catch below aborts.
                if (kind.GetString() != "data" || names.Length != 6 || (_requireReady && !_receivedReady)) throw Invalid();
                var message = Counter(root, "message");
                var index = Counter(root, "index");
                // Messages and fragments must arrive strictly in sequence: after message 0
                // completes, only message 1 index 0 is accepted.
                if (message != _incomingMessage || index != _fragment) throw Invalid();
                bool last; string data;
                var element = root.GetProperty("last"); last = element.GetBoolean();
                element = root.GetProperty("data"); data = element.GetString() ?? throw Invalid();
                // Caps the encoded length before decoding; 10924 characters is the most a full
                // fragment can need.
                if (data.Length > ((FragmentBytes + 2) / 3) * 4) throw Invalid();
                var chunk = Convert.FromBase64String(data);
                // The round trip rejects base64 that is not canonical. Every non-final fragment
                // must be full, and an empty final fragment is allowed only as an empty message.
                // For example, a 20000-byte message arrives as 8192, 8192 and 3616 bytes.
                if (Convert.ToBase64String(chunk) != data || chunk.Length > FragmentBytes ||
                    (!last && chunk.Length != FragmentBytes) || (last && chunk.Length == 0 && index != 0)) throw Invalid();
                // Undelivered bytes, including the partial message, may reach 1 MiB before a
                // listener exists and 2 MiB after; a ninth pending message is refused at its first
                // fragment.
                if (_incoming.Length + chunk.Length > FileLimits.MessageBytes ||
                    _pendingBytes + chunk.Length > (_listened ? 2 << 20 : 1 << 20) || (index == 0 && _pendingCount == PendingMessages)) throw Invalid();
                _receivedData = true;
                if (index == 0) _pendingCount++;
                _pendingBytes += chunk.Length;
                _incoming.Write(chunk);
                _fragment++;
                if (last)
                {
                    // ToArray copies the buffer, so it can be reset for the next message.
                    if (!_messages.Writer.TryWrite(_incoming.ToArray())) throw Invalid();
                    _incoming.SetLength(0);
                    _fragment = 0;
                    _incomingMessage++;
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or FileCommandException)
            {
                Abort();
                throw Invalid();
            }
        }
    }

    private static long Counter(JsonElement root, string name) => SafeInteger(root.GetProperty(name));
    /// <summary>
    /// Accepts only non-negative whole numbers up to 2^53−1, the largest integer a double holds
    /// exactly; 3.0 passes and 3.5 fails.
    /// </summary>
    internal static long SafeInteger(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var counter) || !double.IsFinite(counter) ||
            counter is < 0 or > 9_007_199_254_740_991d || Math.Truncate(counter) != counter) throw Invalid();
        return (long)counter;
    }

    public async ValueTask<IAsyncDisposable> ListenAsync(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> onMessage,
        CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            Token.ThrowIfCancellationRequested();
            // Only one listener is allowed. Setting _listened also raises the pending-byte cap in
            // Receive.
            if (_listened) throw Invalid();
            _listened = true;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(Token, cancellationToken);
        try
        {
            if (_announceReady)
            {
                // The ready frame is sent under _sendGate, and the check ensures it is the first
                // outgoing frame.
                await _sendGate.WaitAsync(linked.Token).ConfigureAwait(false);
                try
                {
                    if (_sentReady || _outgoingMessage != 0) throw Invalid();
                    await _send("{\"v\":1,\"kind\":\"ready\"}", linked.Token).ConfigureAwait(false);
                    linked.Token.ThrowIfCancellationRequested();
                    _sentReady = true;
                }
                finally { _sendGate.Release(); }
            }
            lock (_gate)
            {
                // Delivery stops when either the channel or the caller's token is cancelled;
                // Task.Run gets no token so the loop always starts and _delivery can always be
                // awaited.
                _deliveryStop = CancellationTokenSource.CreateLinkedTokenSource(Token, cancellationToken);
                _delivery = Task.Run(() => DeliverAsync(onMessage, _deliveryStop.Token), CancellationToken.None);
            }
            // Disposing the registration stops delivery without aborting the channel.
            return new Registration(this);
        }
        catch
        {
            Abort();
            throw;
        }
    }

    /// <summary>
    /// Quota is freed only after the callback finishes, so a slow consumer keeps the peer limited
    /// by the caps in Receive. Cancellation through ct ends the loop quietly, and any other
    /// exception aborts the channel.
    /// </summary>
    private async Task DeliverAsync(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> callback, CancellationToken ct)
    {
        try
        {
            await foreach (var message in _messages.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();
                await callback(message, ct).ConfigureAwait(false);
                lock (_gate)
                {
                    _pendingBytes -= message.Length;
                    _pendingCount--;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { Abort(); }
    }

    public async ValueTask SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken)
    {
        // Oversized messages abort the channel as well as failing the call.
        if (message.Length > FileLimits.MessageBytes)
        {
            Abort();
            throw Invalid();
        }
        // The copy keeps later caller changes to the buffer out of frames sent after an await.
        message = message.ToArray();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(Token, cancellationToken);
        await _sendGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // When readiness is announced, data may not be sent before the ready frame.
            if ((_announceReady && !_sentReady) || _outgoingMessage > FileLimits.SafeInteger) throw Invalid();
            var index = 0;
            var offset = 0;
            List<string>? batch = _sendBatch == null ? null : new List<string>(SendWindowFrames);
            // The do-while sends an empty message as one frame with index 0 and last true, which
            // matches the receiver's rule for empty messages.
            do
            {
                var length = Math.Min(FragmentBytes, message.Length - offset);
                var frame = JsonSerializer.Serialize(new
                {
                    v = 1, kind = "data", message = _outgoingMessage, index,
                    last = offset + length == message.Length,
                    data = Convert.ToBase64String(message.Span.Slice(offset, length))
                }, FileTransportJson.Options);
                if (batch == null) await _send(frame, linked.Token).ConfigureAwait(false);
                else
                {
                    batch.Add(frame);
                    // Frames are flushed once 16 are collected and at the final fragment; 20
                    // fragments go out as batches of 16 and 4.
                    if (batch.Count == SendWindowFrames || offset + length == message.Length)
                    {
                        await _sendBatch!(batch, linked.Token).ConfigureAwait(false);
                        batch.Clear();
                    }
                }
                linked.Token.ThrowIfCancellationRequested();
                offset += length;
                index++;
            } while (offset < message.Length);
            // The counter advances only after every fragment is sent. A failure aborts instead, so
            // the peer never sees a new message after a partial one.
            _outgoingMessage++;
        }
        catch
        {
            Abort();
            throw;
        }
        finally { _sendGate.Release(); }
    }

    /// <summary>
    /// Cancels the lifetime first, then completes the queue so ReadAllAsync ends and cancels Ready;
    /// the finally completes both even if a cancellation callback throws.
    /// </summary>
    public void Abort()
    {
        if (Interlocked.Exchange(ref _aborted, 1) != 0) return;
        try { _lifetime.Cancel(); }
        finally
        {
            _messages.Writer.TryComplete();
            _ready.TrySetCanceled(Token);
        }
    }

    /// <summary>
    /// The cached task makes repeated or concurrent calls share one disposal.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_disposeGate)
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    /// <summary>
    /// Disposal aborts, waits for delivery to end, then takes _sendGate so no send is in flight
    /// when resources are freed.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        Abort();
        await StopListeningAsync().ConfigureAwait(false);
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                _incoming.Dispose();
                _deliveryStop?.Dispose();
            }
            _lifetime.Dispose();
        }
        finally { _sendGate.Release(); _sendGate.Dispose(); }
    }

    private async ValueTask StopListeningAsync()
    {
        // The task is read under the lock, together with the stop signal, so it matches the
        // delivery that ListenAsync started.
        Task delivery; lock (_gate) { _deliveryStop?.Cancel(); delivery = _delivery; }
        await delivery.ConfigureAwait(false);
    }

    private sealed class Registration(FileFrameChannel owner) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => owner.StopListeningAsync();
    }

    private static FileCommandException Invalid() => new("INVALID_FILE_FRAME", "Invalid or over-capacity file channel frame.", false);
}

public static class FileTransportJson
{
    /// <summary>
    /// Same web defaults as FileJson but without rejecting unknown members; SendAsync serializes
    /// outgoing data frames with these options.
    /// </summary>
    public const int EnvelopeBytes = 37_049_688;
    public const int ResultEnvelopeBytes = EnvelopeBytes;
    public const string EnvelopeHeader = "X-SelvaVia-File-Command";
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 32
    };
}
