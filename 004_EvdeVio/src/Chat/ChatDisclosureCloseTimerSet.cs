namespace EvdeVio.Chat;

/// <summary>
/// Pending close-animation callbacks of one disclosure, by key. A callback runs once on the
/// context that scheduled it; scheduling a key again, or cancelling it, drops the earlier one.
/// </summary>
internal sealed class ChatDisclosureCloseTimerSet
{
    private readonly Dictionary<string, Timer> _timers = new(StringComparer.Ordinal);

    internal void Schedule(string key, TimeSpan delay, Action callback)
    {
        Cancel(key);
        var context = SynchronizationContext.Current;
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            void Run()
            {
                lock (_timers)
                {
                    if (!_timers.TryGetValue(key, out var current) || current != timer) return;
                    _timers.Remove(key);
                }
                timer!.Dispose();
                callback();
            }
            if (context is null) Run();
            else context.Post(_ => Run(), null);
        });
        lock (_timers) _timers[key] = timer;
        timer.Change(delay, Timeout.InfiniteTimeSpan);
    }

    internal void Cancel(string key)
    {
        Timer? timer;
        lock (_timers)
        {
            if (!_timers.Remove(key, out timer)) return;
        }
        timer.Dispose();
    }

    internal void CancelAll()
    {
        Timer[] timers;
        lock (_timers)
        {
            timers = _timers.Values.ToArray();
            _timers.Clear();
        }
        foreach (var timer in timers) timer.Dispose();
    }
}
