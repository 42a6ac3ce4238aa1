/*
 * Combines an explicit mute request with a count of outstanding leases into one muted flag, and
 * pushes that flag to every registered capture callback whenever it changes. Playback is muted
 * while the request is set or any lease is held. Registration and acquisition each return a
 * disposable that undoes them once, and all state is guarded by one lock. After disposal, setting
 * the request and releasing old leases do nothing, while registering or acquiring throws.
 */
namespace EvdeVio.Services;

/// <summary>Tracks requested and leased reasons to keep playback muted and applies the combined state to registered captures.</summary>
internal sealed class PlaybackMuteState : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// A HashSet holds each callback once, so registering an equal delegate twice adds one entry,
    /// and releasing either registration removes it.
    /// </summary>
    private readonly HashSet<Action<bool>> _captures = [];
    private bool _requested;
    private int _leases;
    private bool _disposed;

    public bool IsMuted
    {
        get { lock (_gate) return !_disposed && (_requested || _leases > 0); }
        set
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                _requested = value;
                Apply();
            }
        }
    }

    public IDisposable RegisterCapture(Action<bool> setMuted)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The new capture gets the current state before it joins the set, so it starts in step
            // without waiting for the next change.
            setMuted(_requested || _leases > 0);
            _captures.Add(setMuted);
            return new Release(() =>
            {
                lock (_gate)
                {
                    _captures.Remove(setMuted);
                }
            });
        }
    }

    public IDisposable Acquire()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _leases++;
            Apply();
            return new Release(() =>
            {
                lock (_gate)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    _leases--;
                    Apply();
                }
            });
        }
    }

    private void Apply()
    {
        // For example, with the request false and two leases held, captures get true; they get
        // false only after both leases are released.
        var muted = _requested || _leases > 0;
        // Callbacks run while _gate is held, so they see changes in the same order the lock grants
        // them.
        foreach (var apply in _captures) apply(muted);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose clears state without invoking any callback, so each capture keeps the last
            // value it was given.
            _disposed = true;
            _requested = false;
            _leases = 0;
            _captures.Clear();
        }
    }

    private sealed class Release(Action release) : IDisposable
    {
        /// <summary>
        /// Swapping the action for null makes a second Dispose a no-op, so a lease is never
        /// decremented twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }
}
