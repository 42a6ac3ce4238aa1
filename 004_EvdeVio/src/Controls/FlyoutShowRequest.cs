using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using EvdeVio.Presentation;

namespace EvdeVio.Controls;

/// <summary>
/// Shows a flyout exactly once, after any bounded close has settled. The
/// core state machine is dependency-free; this wrapper is the WinUI adapter.
/// </summary>
internal sealed class FlyoutShowRequest
{
    private readonly FlyoutBase _flyout;
    private readonly Action _replay;
    private readonly DeferredFlyoutShowState _state = new();

    public FlyoutShowRequest(FlyoutBase flyout, Action replay)
    {
        _flyout = flyout;
        _replay = replay;

        flyout.Opened += (_, _) => _state.Opened();
        flyout.Closing += (_, args) => _state.Closing(args.Cancel);
        // Closed is the force-settle path for a hide that never notifies
        // Closing. Queue after it so ordinary Closing-based settlement wins.
        flyout.Closed += (_, _) =>
        {
            _state.Closed();
            // If the dispatcher refuses the item, settle at once so a pending replay is not lost.
            if (!flyout.DispatcherQueue.TryEnqueue(Settle))
                Settle();
        };
    }

    public void ShowAt(FrameworkElement anchor)
    {
        // While a close is still settling, the request is stored and replayed later instead.
        if (!DeferUntilClosed())
            _flyout.ShowAt(anchor);
    }

    public bool DeferUntilClosed()
    {
        return _state.TryDefer();
    }

    public void Cancel()
    {
        _state.Cancel();
    }

    private void Settle()
    {
        // Replays only when the state reports that a deferred request is due.
        if (_state.Settle())
            _replay();
    }
}
