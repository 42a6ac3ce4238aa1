/*
 * Tracks a one-shot voice activation request, which is honoured once both the page is active and
 * the composer is ready.
 */
namespace EvdeVio.Chat;

internal sealed class PendingVoiceActivation
{
    private bool _requested;

    public void Request(bool nativeSurface)
    {
        // A false argument clears any pending request.
        _requested = nativeSurface;
    }

    public void Cancel()
    {
        _requested = false;
    }

    public bool TryConsume(bool pageActive, bool composerReady)
    {
        if (!_requested || !pageActive || !composerReady)
        {
            return false;
        }

        _requested = false;
        return true;
    }
}
