using System.Threading;
using System.Threading.Tasks;

namespace EvdeVio.Presentation;

/// <summary>
/// Presentation-level stable wrapper around dedicated conversation creation.
/// </summary>
/// <remarks>
/// The native host persists the selected Desktop Companion session, but entering the
/// companion can select that persisted key and immediately start loading history before
/// its asynchronous bootstrap helper has returned. Without awaiting in-flight creation
/// the load could receive null, disable the composer, and show a missing history error
/// even though the subsequently delivered persisted key is valid.
///
/// Successful creation is cached by gateway. Failure is deliberately not cached, so a
/// later user action can retry. Select deliberately overwrites the cache with an existing
/// key and must remain synchronous for native persistence/reset flows.
/// </remarks>
internal sealed class DesktopCompanionChatSessions
{
    private readonly Dictionary<string, Task<string?>> _sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the cached session or asynchronously coalesces its first creation for a gateway.
    /// </summary>
    /// <remarks>
    /// A caller's cancellation detaches only that caller. It does not cancel another caller's
    /// shared creation and cannot corrupt the presentation cache.
    /// </remarks>
    public Task<string?> GetOrCreateAsync(
        string gatewayId,
        Func<Task<string?>> create,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        Task<string?> session;
        lock (_sessions)
        {
            if (!_sessions.TryGetValue(gatewayId, out session!))
            {
                // Waiting callers' continuations run asynchronously, not inline on the thread that
                // completes the shared task.
                var completion = new TaskCompletionSource<string?>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                session = completion.Task;
                _sessions.Add(gatewayId, session);
                // CreateAsync routes every exception into the completion, so the discarded task
                // never faults.
                _ = CreateAsync(gatewayId, create, completion);
            }
        }

        return session.WaitAsync(ct);
    }

    /// <summary>
    /// Synchronously changes the cached session key without touching persistence.
    /// </summary>
    public void Select(string gatewayId, string sessionKey)
    {
        lock (_sessions)
        {
            _sessions[gatewayId] = Task.FromResult<string?>(sessionKey);
        }
    }

    private async Task CreateAsync(
        string gatewayId,
        Func<Task<string?>> create,
        TaskCompletionSource<string?> completion)
    {
        try
        {
            var sessionKey = await create();
            // A null or blank key counts as a failure, so it is never cached.
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                throw new InvalidOperationException("The Gateway did not return a dedicated conversation.");
            }

            completion.TrySetResult(sessionKey);
        }
        catch (Exception ex)
        {
            // The entry is dropped before the task faults, so a caller reacting to the failure
            // finds nothing cached and starts a fresh attempt.
            lock (_sessions)
            {
                // Remove the entry only if it is still this attempt's task. Select may have
                // replaced it with a key in the meantime, and that key must survive this failure.
                if (_sessions.TryGetValue(gatewayId, out var current) &&
                    ReferenceEquals(current, completion.Task))
                {
                    _sessions.Remove(gatewayId);
                }
            }

            completion.TrySetException(ex);
        }
    }
}
