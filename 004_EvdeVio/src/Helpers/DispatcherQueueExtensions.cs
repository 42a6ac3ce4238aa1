using Microsoft.UI.Dispatching;

namespace EvdeVio.Helpers;

/// <summary>The UI thread's DispatcherQueue as the post and schedule delegates the page states take.</summary>
internal static class DispatcherQueueExtensions
{
    public static Action<Action> AsPost(this DispatcherQueue queue) => action => queue.TryEnqueue(() => action());

    /// <summary>Runs the action once after the delay; disposing the result stops a timer that has not fired.</summary>
    public static IDisposable Schedule(this DispatcherQueue queue, TimeSpan delay, Action action)
    {
        var timer = queue.CreateTimer();
        timer.Interval = delay;
        timer.IsRepeating = false;
        timer.Tick += (_, _) => action();
        timer.Start();
        return new TimerLease(timer);
    }

    private sealed class TimerLease(DispatcherQueueTimer timer) : IDisposable
    {
        public void Dispose() => timer.Stop();
    }
}
