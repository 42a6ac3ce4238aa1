/*
 * Tracks one pending render by id and calls the expired callback if the scheduled timeout passes
 * before TryComplete receives that id. Each Start or Cancel increments the generation, so a timer
 * left over from an earlier render finds a different generation and does nothing.
 */
using System;
using SelvaVia.Shared.Dashboards;

namespace EvdeVio.Dashboards;

/// <summary>
/// Monotonic render lifetime shared by concrete widget types. A stale timer or
/// native message cannot restore a widget after a retry has become current.
/// </summary>
internal sealed class BoardWidgetRenderDeadline : IDisposable
{
    private readonly Func<TimeSpan, Action, IDisposable> _schedule;
    private readonly Action _expired;
    private IDisposable? _timer;
    private string? _renderId;
    private int _generation;

    public BoardWidgetRenderDeadline(Func<TimeSpan, Action, IDisposable> schedule, Action expired)
    {
        _schedule = schedule;
        _expired = expired;
    }

    public void Start(string renderId)
    {
        ArgumentException.ThrowIfNullOrEmpty(renderId);
        Cancel();
        _renderId = renderId;
        // This is captured so that the timer callback can detect any Start or Cancel that ran
        // after it was scheduled.
        var generation = _generation;
        _timer = _schedule(BoardWidgetDocumentLoader.DefaultTimeout, () =>
        {
            if (generation != _generation || _renderId != renderId)
                return;
            Cancel();
            _expired();
        });
    }

    public bool TryComplete(string renderId)
    {
        // An id that differs from the current one, or arrives when no render is pending, returns
        // false and leaves the current timer running.
        if (_renderId is null || !string.Equals(_renderId, renderId, StringComparison.Ordinal))
            return false;
        Cancel();
        return true;
    }

    public void Cancel()
    {
        _generation++;
        _renderId = null;
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Cancel();
}
