/*
 * Tracks provider usage for the current gateway connection. SetConnection binds a client and its
 * socket epoch, Refresh starts a read, and the read's result is posted back through the supplied
 * delegate. The result is applied only if the connection, generation and token are still current.
 * After a settled load, a timer waits for the earliest future window reset and raises Changed
 * then, so consumers such as UsageProviderAttention, which ignore windows already reset,
 * re-evaluate. CancelPending bumps a generation counter and replaces both cancellation sources,
 * which invalidates any in-flight read or timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelvaVia.Shared;
using SelvaVia.Shared.Usage;

namespace EvdeVio.Presentation.Usage;

internal sealed record UsageProviderReadState(
    long Epoch,
    IOperatorGatewayClient Client,
    UsageRead<ProviderUsageSummary> Read);

internal static class UsageProviderAttention
{
    /// <summary>
    /// Windows at or above this used percentage need attention; exactly 75 counts.
    /// </summary>
    private const double AttentionPercent = 75d;

    /// <summary>
    /// Returns the fullest qualifying window that has no reset time or resets after now. Returns
    /// null when the provider reports an error or no window qualifies.
    /// </summary>
    public static ProviderUsageWindow HighestWindow(ProviderUsageSnapshot provider, DateTimeOffset now)
    {
        if (!string.IsNullOrEmpty(provider.Error))
        {
            return null;
        }

        return provider.Windows
            .Where(window => window.UsedPercent >= AttentionPercent &&
                (!window.ResetAt.HasValue || window.ResetAt > now))
            .OrderByDescending(window => window.UsedPercent)
            .FirstOrDefault();
    }

    /// <summary>
    /// Keeps only providers with a qualifying window and orders them by that window, fullest first.
    /// For example, windows of 80 and 90 on one provider and 76 on another rank the first (by 90)
    /// ahead of the second.
    /// </summary>
    public static IReadOnlyList<ProviderUsageSnapshot> Select(ProviderUsageSummary providers, DateTimeOffset now)
    {
        return providers.Providers
            .Select(provider => (Provider: provider, Window: HighestWindow(provider, now)))
            .Where(item => item.Window is not null)
            .OrderByDescending(item => item.Window.UsedPercent)
            .Select(item => item.Provider)
            .ToList();
    }
}

internal sealed class UsageProviderReadSource : IUsageProviderReadSource, IDisposable
{
    private const int ReadTimeoutMs = 30000;

    /// <summary>
    /// Task.Delay rejects delays above int.MaxValue milliseconds (about 24.8 days), so longer waits
    /// are split into chunks of this size.
    /// </summary>
    private static readonly TimeSpan MaximumTimerDelay = TimeSpan.FromMilliseconds(int.MaxValue);

    private readonly Action<Action> _post;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Socket epoch captured in SetConnection, or null when no connected client is bound; a read
    /// stays valid only while the client still reports this epoch.
    /// </summary>
    private long? _socketEpoch;
    /// <summary>
    /// Incremented by CancelPending; reads and timers capture it, so work from an older generation
    /// is dropped when applied.
    /// </summary>
    private int _generation;
    private bool _disposed;
    private CancellationTokenSource _readCts = new();
    private CancellationTokenSource _expiryCts = new();
    private UsageProviderReadState _state = new(0L, null, UsageRead<ProviderUsageSummary>.Idle);

    public UsageProviderReadSource(
        Action<Action> post,
        Func<DateTimeOffset> now = null,
        Func<TimeSpan, CancellationToken, Task> delay = null)
    {
        _post = post;
        _now = now ?? (() => DateTimeOffset.Now);
        _delay = delay ?? Task.Delay;
    }

    public UsageProviderReadState State
    {
        get
        {
            // Stale state is masked without being changed: a disconnected or re-epoched client
            // yields a copy with no client and an Idle read.
            if (IsCurrent(_state.Client, _socketEpoch))
            {
                return _state;
            }

            return _state with { Client = null, Read = UsageRead<ProviderUsageSummary>.Idle };
        }
    }

    public event Action Changed;

    public void SetConnection(IOperatorGatewayClient client, long epoch)
    {
        if (_disposed)
        {
            return;
        }

        // A missing or disconnected client is treated as no client, so _state.Client stays null
        // until a live connection is supplied.
        long? socketEpoch = client is null || !client.IsConnectedToGateway
            ? null
            : client.SessionMutationConnectionEpoch;
        if (!socketEpoch.HasValue)
        {
            client = null;
        }

        // Repeating the same client, epoch and socket epoch keeps any pending read and raises no
        // Changed event.
        if (ReferenceEquals(client, _state.Client) && epoch == _state.Epoch && socketEpoch == _socketEpoch)
        {
            return;
        }

        CancelPending();
        _socketEpoch = socketEpoch;
        _state = new UsageProviderReadState(epoch, client, UsageRead<ProviderUsageSummary>.Idle);
        Changed?.Invoke();
    }

    public void Refresh(IOperatorGatewayClient client)
    {
        // Calls for any client other than the bound one are ignored.
        if (_disposed || !ReferenceEquals(client, _state.Client))
        {
            return;
        }

        if (!IsCurrent(client, _socketEpoch))
        {
            CancelPending();
            _state = _state with { Read = UsageRead<ProviderUsageSummary>.Idle };
            Changed?.Invoke();
            return;
        }

        // Any earlier read or expiry timer is cancelled first; the Loading phase keeps the
        // previous Value so it can still be shown meanwhile.
        CancelPending();
        var generation = _generation;
        var epoch = _socketEpoch;
        _state = _state with { Read = _state.Read with { Phase = UsageLoadPhase.Loading } };
        Changed?.Invoke();
        _ = ReadAsync(client, epoch, generation, _readCts.Token);
    }

    private async Task ReadAsync(IOperatorGatewayClient client, long? epoch, int generation, CancellationToken token)
    {
        UsageReadResult<ProviderUsageSummary> result;
        try
        {
            result = await client.GetProviderUsageAsync(ReadTimeoutMs, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }

        // The result is applied through the supplied post delegate rather than on the
        // continuation's thread.
        _post(() => ApplyRead(client, epoch, generation, token, result));
    }

    private void ApplyRead(
        IOperatorGatewayClient client,
        long? epoch,
        int generation,
        CancellationToken token,
        UsageReadResult<ProviderUsageSummary> result)
    {
        // Discards results superseded by a newer Refresh, a connection change or Dispose.
        if (_disposed || generation != _generation || token.IsCancellationRequested)
        {
            return;
        }

        if (!IsCurrent(client, epoch))
        {
            CancelPending();
            _state = _state with { Read = UsageRead<ProviderUsageSummary>.Idle };
            Changed?.Invoke();
            return;
        }

        // A failure records the error and status but keeps the last good Value.
        var read = result.IsOk
            ? new UsageRead<ProviderUsageSummary>(UsageLoadPhase.Loaded, result.Value, null, null)
            : new UsageRead<ProviderUsageSummary>(UsageLoadPhase.Failed, _state.Read.Value, result.Error, result.Status);
        var now = _now();
        // Only a loaded summary that is not still refreshing arms the expiry timer.
        var settled = read.Phase == UsageLoadPhase.Loaded && read.Value is { Refreshing: false }
            ? read.Value
            : null;
        _state = _state with { Read = read };
        // Earliest reset strictly after now across all windows. Windows without a reset time drop
        // out, and Min yields null for an empty set, so then no timer starts.
        var nextReset = settled?.Providers
            .SelectMany(provider => provider.Windows)
            .Where(window => window.ResetAt > now)
            .Min(window => window.ResetAt);
        Changed?.Invoke();
        if (nextReset.HasValue)
        {
            _ = ExpireAsync(client, epoch, generation, nextReset.Value, _expiryCts.Token);
        }
    }

    private async Task ExpireAsync(
        IOperatorGatewayClient client,
        long? epoch,
        int generation,
        DateTimeOffset expiry,
        CancellationToken token)
    {
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Loops because one delay may be capped: a reset 30 days away first waits the
                // 24.8-day cap, then the remaining days.
                var remaining = expiry - _now();
                if (remaining <= TimeSpan.Zero)
                {
                    break;
                }

                await _delay(remaining > MaximumTimerDelay ? MaximumTimerDelay : remaining, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }

        _post(() => ApplyExpiry(client, epoch, generation, token));
    }

    private void ApplyExpiry(IOperatorGatewayClient client, long? epoch, int generation, CancellationToken token)
    {
        // Expiry re-raises Changed so consumers recompute against the current time, then chains a
        // timer to the next later reset on the same token.
        if (_disposed || token.IsCancellationRequested || generation != _generation)
        {
            return;
        }

        if (!IsCurrent(client, epoch))
        {
            _state = _state with { Read = UsageRead<ProviderUsageSummary>.Idle };
        }

        Changed?.Invoke();
        var nextReset = _state.Read.Value?.Providers
            .SelectMany(provider => provider.Windows)
            .Where(window => window.ResetAt > _now())
            .Min(window => window.ResetAt);
        if (nextReset.HasValue)
        {
            _ = ExpireAsync(client, epoch, generation, nextReset.Value, token);
        }
    }

    /// <summary>
    /// True only while the source is not disposed and the given client is the bound one, still
    /// connected and still reporting the captured socket epoch.
    /// </summary>
    private bool IsCurrent(IOperatorGatewayClient client, long? epoch)
    {
        return !_disposed &&
            client is not null &&
            client.IsConnectedToGateway &&
            ReferenceEquals(client, _state.Client) &&
            epoch.HasValue &&
            client.SessionMutationConnectionEpoch == epoch;
    }

    /// <summary>
    /// Cancels and replaces both sources, so new work gets fresh tokens while old work observes
    /// cancellation.
    /// </summary>
    private void CancelPending()
    {
        _generation++;
        _readCts.Cancel();
        _readCts.Dispose();
        _readCts = new CancellationTokenSource();
        _expiryCts.Cancel();
        _expiryCts.Dispose();
        _expiryCts = new CancellationTokenSource();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // CancelPending leaves fresh sources, which are disposed here; clearing Changed drops all
        // subscribers.
        CancelPending();
        _disposed = true;
        _readCts.Dispose();
        _expiryCts.Dispose();
        _state = _state with { Read = UsageRead<ProviderUsageSummary>.Idle };
        Changed = null;
    }
}
