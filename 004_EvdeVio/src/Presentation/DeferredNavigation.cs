/*
 * Holds at most one deferred navigation action plus a render flag until no modal is open. Callers
 * defer when the destination changed or work is already pending, arm one scheduled run with
 * TryArm, and call Run. Run disarms, asks for a retry while a modal is open, and otherwise renders
 * before invoking the intent.
 */
namespace EvdeVio.Presentation;

internal sealed class DeferredNavigation
{
    private Action? _intent;
    private bool _renderPending;
    private bool _armed;

    public bool HasIntent => _intent is not null;
    public bool HasPending => _intent is not null || _renderPending;

    public bool ShouldDefer(bool destinationChanged) =>
        destinationChanged || HasPending;

    /// <summary>
    /// A newer intent replaces any earlier one.
    /// </summary>
    public void Defer(Action intent) => _intent = intent;

    public void DeferRender() => _renderPending = true;

    public bool TryArm()
    {
        if (_armed)
        {
            return false;
        }
        _armed = true;
        return true;
    }

    public void Clear()
    {
        _intent = null;
        _renderPending = false;
    }

    /// <summary>Returns false only when a pending change still needs another settled-modal try.</summary>
    public bool Run(Func<bool> isModalOpen, Action render)
    {
        _armed = false;
        if (!HasPending)
        {
            return true;
        }
        if (isModalOpen())
        {
            return false;
        }
        var intent = _intent;
        _intent = null;
        if (_renderPending)
        {
            _renderPending = false;
            render();
        }
        intent?.Invoke();
        return true;
    }
}
