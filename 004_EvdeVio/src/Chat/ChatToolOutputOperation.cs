/*
 * Tracks one tool-output load for a single target request and loader, and raises Changed whenever
 * the loading state or result may have changed. SetTarget and Close retire the current attempt:
 * they cancel it, clear the result and bump _version. A completing LoadAsync stores its result
 * only if the same attempt, version, target and loader are still current. Snapshot exposes state
 * only to a caller whose target, loader and profile all match. All fields are guarded by _gate,
 * and Changed is always raised outside the lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// Compared by value as a record, so two requests with equal fields count as the same target.
/// </summary>
public sealed record ChatToolOutputRequest(
    string SessionKey,
    long TimelineGeneration,
    long HistoryRevision,
    long ConnectionEpoch,
    string? EntryId,
    string? RunId,
    string? ToolCallId,
    string? SessionId,
    string? ResultMessageId,
    ChatToolDetailsProfileState Profile = default)
{
}

public sealed record ChatToolOutputResult(ChatToolOutputStatus Status, string? Output = null);

public sealed class ChatToolOutputOperation : IDisposable
{
    private readonly object _gate = new();
    private ChatToolOutputRequest? _target;
    private Func<ChatToolOutputRequest, CancellationToken, Task<ChatToolOutputResult>>? _loader;
    private CancellationTokenSource? _pending;
    private ChatToolOutputResult? _result;
    private long _version;
    private bool _disposed;

    public event Action? Changed;

    public (bool Loading, ChatToolOutputResult? Result) Snapshot(
        ChatToolOutputRequest? target,
        Func<ChatToolOutputRequest, CancellationToken, Task<ChatToolOutputResult>> loader,
        ChatToolDetailsProfileState currentProfile)
    {
        lock (_gate)
        {
            // A mismatch on any condition reports not loading and no result, even if a result for
            // another target is stored.
            return currentProfile.IsAvailable
                && target is not null
                && target.Profile == currentProfile
                && _target == target
                && Equals(_loader, loader)
                    ? (_pending is not null, _result)
                    : (false, null);
        }
    }

    public void SetTarget(ChatToolOutputRequest? target, Func<ChatToolOutputRequest, CancellationToken, Task<ChatToolOutputResult>> loader)
    {
        lock (_gate)
        {
            // Setting an equal target and loader again keeps any pending load and result and
            // raises no event.
            if (_disposed || (_target == target && Equals(_loader, loader)))
            {
                return;
            }
            RetireLocked();
            _target = target;
            _loader = loader;
        }
        Changed?.Invoke();
    }

    public async Task LoadAsync(ChatToolOutputRequest? requested, Func<ChatToolOutputRequest, CancellationToken, Task<ChatToolOutputResult>> requestedLoader)
    {
        CancellationTokenSource attempt;
        long version;
        lock (_gate)
        {
            // Only one load runs per target, and a stored result is never reloaded until the
            // target is retired.
            if (_disposed || requested is null || requested != _target || !Equals(requestedLoader, _loader) || _result is not null || _pending is not null)
            {
                return;
            }
            attempt = new CancellationTokenSource();
            _pending = attempt;
            version = _version;
        }

        Changed?.Invoke();
        ChatToolOutputResult result;
        try
        {
            // Resumes on the captured synchronization context, if any, so the Changed events after
            // the load are raised there.
            result = await requestedLoader(requested, attempt.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including from RetireLocked, becomes Stale; any other failure becomes
            // Unavailable.
            result = new ChatToolOutputResult(ChatToolOutputStatus.Stale);
        }
        catch (Exception)
        {
            result = new ChatToolOutputResult(ChatToolOutputStatus.Unavailable);
        }

        bool changed;
        lock (_gate)
        {
            // A retire or another attempt has replaced this one, so its outcome is dropped without
            // an event.
            if (_pending != attempt)
            {
                attempt.Dispose();
                return;
            }
            _pending = null;
            attempt.Dispose();
            changed = _version == version && requested == _target && Equals(requestedLoader, _loader) && _result is null;
            if (changed)
            {
                _result = result;
            }
        }
        if (changed)
        {
            Changed?.Invoke();
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            RetireLocked();
        }
        Changed?.Invoke();
    }

    private void RetireLocked()
    {
        // The version bump makes any in-flight attempt's result unusable even if its pending check
        // still matched.
        _version++;
        _result = null;
        _pending?.Cancel();
        _pending = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
        // After disposal SetTarget and LoadAsync return early, but Close still retires state and
        // raises Changed.
        Close();
    }
}
