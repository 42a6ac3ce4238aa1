using SelvaVia.Connection.LocalAi;

namespace EvdeVio.Presentation;

/// <summary>
/// Marshals switch-progress snapshots from the worker thread to the dispatcher
/// without piling up one UI update per progress event while the dispatcher
/// is busy.
///
/// A snapshot that changed the phase is always scheduled. Other updates within a
/// short interval are folded into a pending delivery, which carries the
/// latest value.
/// </summary>
internal sealed class CoalescingSwitchProgress : IProgress<LocalAiModelSwitchProgress>
{
    /// <summary>Minimum gap between UI deliveries of progress snapshots.</summary>
    internal const long MinimumInterval = 100;

    private readonly System.Threading.Lock _gate = new();
    private readonly Func<long> _now;
    private bool _queued;
    private LocalAiModelSwitchProgress? _latest;
    private LocalAiModelSwitchPhase? _deliveredPhase;
    private long _lastDeliveredAt = long.MinValue;

    private IUiDispatcher _dispatcher;
    private Action<LocalAiModelSwitchProgress> _deliver;

    public CoalescingSwitchProgress(
        IUiDispatcher? dispatcher,
        Action<LocalAiModelSwitchProgress> deliver,
        Func<long>? getTimestampMs = null)
    {
        _dispatcher = dispatcher!;
        _deliver = deliver;
        // The default clock is in milliseconds, so MinimumInterval means 100 ms.
        _now = getTimestampMs ?? (() => Environment.TickCount64);
    }

    public void Report(LocalAiModelSwitchProgress value)
    {
        ArgumentNullException.ThrowIfNull(value);
        long wait;
        lock (_gate)
        {
            _latest = value;
            if (_queued)
                // A delivery is already pending and will carry this snapshot.
                return;
            wait = value.Phase != _deliveredPhase ? 0
                : MinimumInterval - unchecked(_now() - _lastDeliveredAt);
            // Set under the lock before enqueueing, so concurrent reports only replace _latest
            // instead of scheduling again.
            _queued = true;
        }
        if (wait > 0)
            // Inside the interval with an unchanged phase: delivered when the interval ends.
            _ = Task.Delay(TimeSpan.FromMilliseconds(wait)).ContinueWith(_ => Enqueue(), TaskScheduler.Default);
        else
            Enqueue();
    }

    private void Enqueue()
    {
        // Called outside the lock so the gate is not held across the dispatcher call.
        if (!_dispatcher.TryEnqueue(Flush))
        {
            // The dispatcher is gone (shutdown); a later snapshot may retry.
            lock (_gate)
                _queued = false;
        }
    }

    private void Flush()
    {
        LocalAiModelSwitchProgress value;
        lock (_gate)
        {
            _queued = false;
            // Non-null here: _queued is only set after _latest was assigned.
            value = _latest!;
            _deliveredPhase = value.Phase;
            // The interval counts from delivery: delivered at 1000, a same-phase report at 1050 is
            // delivered at 1100, one at 1100 is scheduled at once.
            _lastDeliveredAt = _now();
        }
        _deliver(value);
    }
}
