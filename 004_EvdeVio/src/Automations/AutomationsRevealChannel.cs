/*
 * Lets reveal requests for an automation job arrive before the handler that serves them exists,
 * keeping at most one request waiting. RevealAsync calls the attached handler directly or parks
 * the job id with a TaskCompletionSource. Attach replays a parked request through ServeAsync.
 * Dispose settles the parked request as Unavailable and makes later requests return Unavailable
 * immediately.
 */
using System;
using System.Threading.Tasks;
using SelvaVia.Shared.Cron;

namespace EvdeVio.Automations;

/// <summary>
/// Passes reveal requests to a handler that attaches later. A request made
/// before any handler is attached stays pending until one attaches; a newer
/// request or disposal resolves the pending one as unavailable.
/// </summary>
internal sealed class AutomationsRevealChannel : IDisposable
{
    private Func<string, Task<AutomationRevealOutcome>>? _handler;
    private (string JobId, TaskCompletionSource<AutomationRevealOutcome> Result)? _pending;
    private bool _disposed;

    public Task<AutomationRevealOutcome> RevealAsync(string jobId)
    {
        if (_disposed) return Task.FromResult(AutomationRevealOutcome.Unavailable);
        if (_handler is { } handler) return handler(jobId);
        _pending?.Result.TrySetResult(AutomationRevealOutcome.Unavailable);
        // Continuations run asynchronously so code awaiting the result does not resume inline
        // inside Attach, Dispose or a newer RevealAsync call.
        TaskCompletionSource<AutomationRevealOutcome> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = (jobId, result);
        return result.Task;
    }

    public IDisposable Attach(Func<string, Task<AutomationRevealOutcome>> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (_disposed) return Registration.None;
        _handler = handler;
        if (_pending is { } pending)
        {
            _pending = null;
            _ = ServeAsync(handler, pending.JobId, pending.Result);
        }

        // The reference check means releasing an older registration after a newer Attach leaves
        // the newer handler in place.
        return new Registration(() => { if (ReferenceEquals(_handler, handler)) _handler = null; });
    }

    private static async Task ServeAsync(Func<string, Task<AutomationRevealOutcome>> handler, string jobId,
        TaskCompletionSource<AutomationRevealOutcome> result)
    {
        // A throwing handler faults the parked task instead of being lost in the discarded task
        // from Attach.
        try { result.TrySetResult(await handler(jobId)); }
        catch (Exception exception) { result.TrySetException(exception); }
    }

    public void Dispose()
    {
        _disposed = true;
        _handler = null;
        _pending?.Result.TrySetResult(AutomationRevealOutcome.Unavailable);
        _pending = null;
    }

    private sealed class Registration(Action release) : IDisposable
    {
        private Action? _release = release;
        /// <summary>
        /// Returned by Attach after disposal; releasing it does nothing.
        /// </summary>
        public static readonly IDisposable None = new Registration(() => { });
        public void Dispose() { _release?.Invoke(); _release = null; }
    }
}
