/*
 * Brokers leased, sequence-numbered file channels that are driven through MCP control calls. An
 * open call creates a lease for a fetch or create command. The tool call then attaches to it by
 * matching the command and request key. Input frames arrive through "input", and buffered output
 * is drained through "poll" with cumulative acknowledgements. Registry access is serialized on one
 * lock and bound to an epoch, so Reset invalidates every caller still holding the old epoch. Each
 * lease has its own lock, a timeout-driven cancellation source and a bounded output queue that
 * holds back the writer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.Shared.Mcp;

internal sealed class McpFileChannels
{
    internal const string MetadataKey = "selvavia/file-channel";
    internal const string MethodPrefix = "selvavia/files/";
    internal const int MaxLeases = 4;
    private readonly object _gate = new();
    private readonly Dictionary<string, Lease> _leases = new(StringComparer.Ordinal);
    private long _epoch;
    public long Epoch { get { lock (_gate) return _epoch; } }
    /// <summary>
    /// The epoch is bumped under the lock before leases are cancelled, so any later Control or
    /// Attach carrying the previous value fails ValidateEpoch.
    /// </summary>
    public long Reset() { lock (_gate) { _epoch++; foreach (var lease in _leases.Values) lease.Cancel(); _leases.Clear(); return _epoch; } }

    public object? Control(string method, JsonElement args, long epoch)
    {
        lock (_gate)
        {
            ValidateEpoch(epoch);
            // Expired leases are purged before the cap check, so timed-out leases free their
            // slots. ToArray snapshots the entries so the dictionary can be modified during the
            // loop.
            foreach (var pair in _leases.Where(p => p.Value.Expired).ToArray()) { pair.Value.Cancel(); _leases.Remove(pair.Key); }
            if (args.ValueKind != JsonValueKind.Object || args.GetProperty("v").GetInt32() != 1) throw Invalid();
            if (method == "selvavia/files/open")
            {
                var command = args.GetProperty("command").GetString();
                if (command is not ("file.fetch" or "file.create") || _leases.Count >= MaxLeases) throw Invalid();
                var id = args.GetProperty("requestId");
                if (id.ValueKind is not JsonValueKind.String and not JsonValueKind.Number) throw Invalid();
                var timeout = args.GetProperty("timeoutMs").GetInt32();
                // The timeout becomes the lease's cancellation delay. A lease therefore expires
                // that long after opening, however active it is.
                if (timeout < 1 || timeout > 600_000) throw Invalid();
                // 32 random bytes give a 64-character lowercase hex key, which later calls must
                // present.
                var lease = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                _leases.Add(lease, new(command!, McpToolBridge.GetRequestKey(id), timeout));
                return new { v = 1, lease };
            }
            var key = args.GetProperty("lease").GetString() ?? "";
            if (!_leases.TryGetValue(key, out var entry)) throw Invalid();
            switch (method)
            {
                case "selvavia/files/input":
                    entry.Input(args.GetProperty("seq").GetInt64(), args.GetProperty("payloadJSON").GetString()!);
                    return new { accepted = true };
                case "selvavia/files/poll":
                    return entry.Poll(args.GetProperty("ack").GetInt64());
                case "selvavia/files/close":
                    entry.Cancel(); _leases.Remove(key);
                    return new { closed = true };
                default:
                    throw Invalid();
            }
        }
    }
    public Lease Attach(JsonElement metadata, string command, string requestKey, long epoch)
    {
        lock (_gate)
        {
            ValidateEpoch(epoch);
            // Attach succeeds only once per lease, and only for the same command and request key
            // recorded at open.
            if (metadata.GetProperty("v").GetInt32() != 1 || !_leases.TryGetValue(metadata.GetProperty("lease").GetString() ?? "", out var lease)
                || lease.Command != command || lease.RequestKey != requestKey || lease.Expired || lease.Attached) throw Invalid();
            lease.Attached = true;
            return lease;
        }
    }
    private void ValidateEpoch(long epoch) { if (epoch != _epoch) throw Invalid(); }
    /// <summary>
    /// Every rejection carries the same code and message, whichever check failed.
    /// </summary>
    internal static FileCommandException Invalid() => new("FILE_CHANNEL_INVALID", "Invalid, expired, busy, or already attached file channel.", false);

    internal sealed class Lease
    {
        /// <summary>
        /// At most 16 unacknowledged frames are held, and further writes wait in WriteAsync.
        /// </summary>
        private const int OutputFrames = 16;
        private readonly CancellationTokenSource _lifetime;
        private readonly object _gate = new();
        private readonly Queue<OutputFrame> _output = new();
        private long _nextOutput, _ack, _input;
        private byte[]? _lastInputHash;
        private TaskCompletionSource _space = Signal();
        public Lease(string command, string requestKey, int timeout)
        {
            Command = command; RequestKey = requestKey; _lifetime = new(timeout);
            Channel = new(WriteAsync, _lifetime.Token);
        }
        public string Command { get; }
        public string RequestKey { get; }
        public bool Attached { get; set; }
        public bool Expired => _lifetime.IsCancellationRequested;
        public FileFrameChannel Channel { get; }
        public CancellationToken Token => _lifetime.Token;
        public bool Completed { get; private set; }
        private async ValueTask WriteAsync(string payload, CancellationToken ct)
        {
            while (true)
            {
                Task wait;
                lock (_gate)
                {
                    ct.ThrowIfCancellationRequested();
                    if (_output.Count < OutputFrames) { _output.Enqueue(new(_nextOutput++, payload)); return; }
                    // When the queue is full, the current signal is captured and awaited outside
                    // the lock until Poll completes it. The loop then retries the enqueue.
                    wait = _space.Task;
                }
                await wait.WaitAsync(ct).ConfigureAwait(false);
            }
        }
        public void Input(long seq, string payload)
        {
            lock (_gate)
            {
                if (Expired || Completed || seq < 0 || seq > JsonProtocol.MaxSafeInteger || Encoding.UTF8.GetByteCount(payload) > FileFrameChannel.FrameBytes) throw McpFileChannels.Invalid();
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
                // A resend of the previous frame with identical bytes is ignored. For example,
                // with _input at 3, seq 2 with the same payload returns quietly, but seq 2 with a
                // different payload cancels the lease.
                if (seq == _input - 1 && _lastInputHash != null && CryptographicOperations.FixedTimeEquals(hash, _lastInputHash)) return;
                if (seq != _input) { Cancel(); throw McpFileChannels.Invalid(); }
                Channel.Receive(payload); _lastInputHash = hash; _input++;
            }
        }
        public object Poll(long ack)
        {
            lock (_gate)
            {
                // Acks are cumulative. They may not move backwards or exceed the next output
                // number. With frames 0 to 4 queued, ack 3 drops 0, 1 and 2 and returns 3 and 4.
                if (ack < _ack || ack > _nextOutput) throw McpFileChannels.Invalid();
                _ack = ack;
                while (_output.TryPeek(out var front) && front.Seq < ack) _output.Dequeue();
                // A fresh signal is installed before the old one completes, so woken writers that
                // find the queue still full wait on the new one. Asynchronous continuations keep
                // them from running inline under this lock.
                var old = _space;
                _space = Signal();
                old.TrySetResult();
                return new { v = 1, frames = _output.ToArray(), completed = Completed };
            }
        }
        public void Complete() { lock (_gate) Completed = true; }
        /// <summary>
        /// Aborting the channel alongside the token stops both pending writes and further frame
        /// handling.
        /// </summary>
        public void Cancel() { _lifetime.Cancel(); Channel.Abort(); }
        private static TaskCompletionSource Signal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
        public sealed record OutputFrame(
            [property: System.Text.Json.Serialization.JsonPropertyName("seq")] long Seq,
            [property: System.Text.Json.Serialization.JsonPropertyName("payloadJSON")] string PayloadJSON);
    }
}
