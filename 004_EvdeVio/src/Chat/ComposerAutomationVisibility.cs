/*
 * Keeps an element out of hit testing and puts it in the Raw accessibility view until it is
 * loaded, visible and has a nonzero width and height. Once that holds, it restores the Control
 * view and hit testing and tells automation clients the element is on-screen. Prepare applies this
 * ready state at once if layout is already usable. Otherwise it subscribes to Loaded and
 * SizeChanged, which recheck the layout and unsubscribe once the element is ready.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;

namespace EvdeVio.Chat;

/// <summary>
/// Keeps a control out of hit testing and the automation tree until it has real layout.
/// </summary>
internal static class ComposerAutomationVisibility
{
    public static void Prepare(FrameworkElement control)
    {
        // Removing the handlers first stops repeated Prepare calls on the same control from
        // subscribing the same handlers twice.
        Detach(control);

        if (HasUsableLayout(control))
        {
            ApplyReadyState(control);
            return;
        }

        control.IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(control, AccessibilityView.Raw);
        control.Loaded += OnLoaded;
        control.SizeChanged += OnSizeChanged;
    }

    public static void Detach(FrameworkElement control)
    {
        control.Loaded -= OnLoaded;
        control.SizeChanged -= OnSizeChanged;
    }

    private static void OnLoaded(object sender, RoutedEventArgs args)
    {
        TryEnableHitTesting(sender);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs args)
    {
        TryEnableHitTesting(sender);
    }

    private static void TryEnableHitTesting(object sender)
    {
        if (sender is not FrameworkElement control || !HasUsableLayout(control))
        {
            return;
        }

        ApplyReadyState(control);
    }

    private static void ApplyReadyState(FrameworkElement control)
    {
        AutomationProperties.SetAccessibilityView(control, AccessibilityView.Control);
        control.IsHitTestVisible = true;

        var peer = FrameworkElementAutomationPeer.FromElement(control)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(control);
        if (peer is not null)
        {
            // Reporting IsOffscreen going from true to false tells automation clients that the
            // element has just become reachable.
            peer.RaisePropertyChangedEvent(
                AutomationElementIdentifiers.IsOffscreenProperty,
                true,
                false);
        }

        // Unsubscribing here stops the handlers from rechecking layout once the element is ready.
        Detach(control);
    }

    private static bool HasUsableLayout(FrameworkElement control) =>
        control.IsLoaded
        && control.Visibility == Visibility.Visible
        && control.ActualWidth > 0
        && control.ActualHeight > 0;
}
