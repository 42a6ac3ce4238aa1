namespace EvdeVio.Chat;

using Microsoft.UI.Reactor.Wrappers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

/// <summary>
/// Non-interactive container for localized chat-list row swaps.
/// </summary>
internal sealed class ChatMotionHost : ContentControl
{
    public ChatMotionHost()
    {
        // Stretch explicitly instead of inheriting Control's Center default so
        // a screen-width transcript row keeps its container-width layout.
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // Neither a tab stop nor an automation node, so focus and screen readers reach only the
        // hosted row.
        IsTabStop = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
    }
}

[GenerateReactorWrapper(typeof(ChatMotionHost), AutoDiscover = false, RegisterAssembly = false)]
[WrapContent("Content")]
internal sealed partial record ChatMotionHostElement;
