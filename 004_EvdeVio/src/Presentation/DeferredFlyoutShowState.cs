/*
 * Tracks a flyout's open and close cycle so that a show request made while it closes can be held
 * back. TryDefer records a request only during a close that was not cancelled after opening, and
 * Settle ends the closing phase and reports whether a deferred show is waiting.
 */
namespace EvdeVio.Presentation;

internal sealed class DeferredFlyoutShowState
{
    private bool _shown;
    private bool _closing;
    private bool _pending;

    public void Opened()
    {
        _shown = true;
        _closing = false;
    }

    public void Closing(bool cancelled)
    {
        if (_shown && !cancelled)
        {
            _closing = true;
        }
    }

    public void Closed() => _shown = false;

    public bool TryDefer()
    {
        if (!_closing)
        {
            return false;
        }
        _pending = true;
        return true;
    }

    public void Cancel() => _pending = false;

    public bool Settle()
    {
        _closing = false;
        if (!_pending)
        {
            return false;
        }
        _pending = false;
        return true;
    }
}
