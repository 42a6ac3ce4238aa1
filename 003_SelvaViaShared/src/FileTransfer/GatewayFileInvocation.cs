/*
 * Runs one file-transfer invocation. Incoming payloads reach a FileFrameChannel in strict sequence
 * order, and outgoing chunks go through the progress callback with their own increasing numbers. A
 * background loop sends an empty chunk every five seconds until disposal cancels it.
 */
namespace SelvaVia.Shared.FileTransfer;

internal sealed class GatewayFileInvocation : IAsyncDisposable
{
    private readonly CancellationTokenSource _lifetime;
    private readonly Func<long, string, CancellationToken, ValueTask<Task>> _progress;
    private readonly SemaphoreSlim _progressGate = new(1, 1);
    private readonly object _inputGate = new();
    private long _progressSequence;
    private long _inputSequence;
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
    private readonly Task _heartbeats;

    public GatewayFileInvocation(long generation, Func<long, string, CancellationToken, ValueTask<Task>> progress, CancellationToken cancellationToken)
    {
        Generation = generation;
        _progress = progress;
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Channel = new FileFrameChannel(
            (chunk, token) => SendProgressAsync(chunk, token),
            _lifetime.Token,
            false,
            true,
            (chunks, token) => SendProgressBatchAsync(chunks, token));
        _heartbeats = RunHeartbeatsAsync();
    }

    private async Task RunHeartbeatsAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(HeartbeatInterval);
            // Any failure or cancellation, including the one DisposeAsync triggers, ends the loop
            // and aborts the channel.
            while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
                await SendProgressAsync("", _lifetime.Token).ConfigureAwait(false);
        }
        catch
        {
            Channel.Abort();
        }
    }

    public long Generation { get; }

    public FileFrameChannel Channel { get; }

    public void Receive(long seq, string payload)
    {
        lock (_inputGate)
        {
            // Repeats are dropped, while a gap or a number above FileLimits.SafeInteger aborts the
            // channel. For example, after 0 and 1, seq 1 is ignored and seq 3 aborts.
            if (seq < _inputSequence) return;
            if (seq != _inputSequence || seq > FileLimits.SafeInteger)
            {
                Channel.Abort();
                return;
            }
            _inputSequence++;
            Channel.Receive(payload);
        }
    }

    private ValueTask SendProgressAsync(string chunk, CancellationToken cancellationToken) =>
        SendProgressBatchAsync([chunk], cancellationToken);

    private async ValueTask SendProgressBatchAsync(IReadOnlyList<string> chunks, CancellationToken cancellationToken)
    {
        // The gate stays held until every receipt Task of the batch completes, so batches and
        // their sequence numbers never interleave.
        await _progressGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var receipts = new List<Task>(chunks.Count);
        try
        {
            foreach (var chunk in chunks)
                receipts.Add(await _progress(_progressSequence++, chunk, cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            try { await Task.WhenAll(receipts).ConfigureAwait(false); }
            finally { _progressGate.Release(); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the heartbeat loop, and the token source is disposed last because
        // that loop uses its token until awaited.
        _lifetime.Cancel();
        await Channel.DisposeAsync().ConfigureAwait(false);
        await _heartbeats.ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
