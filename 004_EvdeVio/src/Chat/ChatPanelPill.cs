/*
 * Renders a rounded, left-aligned chat pill button with an icon, a label and a muted count, which
 * calls open when clicked.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;

namespace EvdeVio.Chat;

internal static class ChatPanelPill
{
    /// <summary>
    /// The stack's key changes with highContrast, so it is rebuilt when the mode flips.
    /// accessibleName serves as both the tooltip and the automation name.
    /// </summary>
    internal static ButtonElement Render(Element icon, string label, string count, string countAutomationId,
        string accessibleName, string automationId, bool highContrast, Action open) =>
        Factories.Button(
                Factories.HStack(6,
                        icon.VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(label).FontSize(13).VAlign(VerticalAlignment.Center),
                        Muted(Factories.TextBlock(count).FontSize(13), highContrast)
                            .VAlign(VerticalAlignment.Center)
                            .AutomationId(countAutomationId))
                    .WithKey(highContrast ? "pill-hc" : "pill"),
                open)
            .MinHeight(28)
            .Padding(10, 2)
            .CornerRadius(14)
            .Background(Theme.Ref("ChatCardBrush"))
            .BorderBrush(Theme.Ref("ChatStrokeBrush"))
            .BorderThickness(1)
            .Margin(0, 4, 0, 0)
            .HAlign(HorizontalAlignment.Left)
            .ToolTip(accessibleName)
            .AutomationName(accessibleName)
            .AutomationId(automationId);

    /// <summary>
    /// In high contrast the count keeps the default foreground instead of the secondary brush.
    /// </summary>
    internal static TextBlockElement Muted(TextBlockElement text, bool highContrast) =>
        highContrast ? text : text.Foreground(Theme.Ref("ChatSecondaryTextBrush"));
}
