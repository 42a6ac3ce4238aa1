/*
 * Renders an icon button that copies Props.Text and then shows a copied state: a different glyph,
 * a success brush, and a localized label for the tooltip and accessible name. A counter in state
 * drives the cycle. Each successful copy increments it, which reruns the effect. The effect's
 * cleanup stops the previous one-shot timer, so repeated clicks extend the copied state rather
 * than cutting it short.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using EvdeVio.Helpers;

namespace EvdeVio.Chat;

/// <summary>
/// A small copy button: copies the text, shows a check mark until ResetAfter (two seconds by
/// default) has passed, and says so to screen readers.
/// </summary>
internal sealed class ChatCopyButton : Component<ChatCopyButtonProps>
{
    private static readonly TimeSpan DefaultReset = TimeSpan.FromSeconds(2);

    public override Element Render()
    {
        // A counter rather than a flag, because setting true twice would not change the effect's
        // dependency. Example with the default reset: copies at 0 s and 1 s clear the check mark
        // at 3 s.
        var (copied, setCopied) = UseState(0);
        UseEffect(() =>
        {
            if (copied == 0) return null;
            var timer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
            timer.Interval = Props.ResetAfter ?? DefaultReset;
            timer.IsRepeating = false;
            timer.Tick += (_, _) => setCopied(0);
            timer.Start();
            return timer.Stop;
        }, copied);

        var label = copied != 0 ? ChatMarkdownPresentation.Localized("Chat_Copied", "Copied") : Props.Label;
        // The instance hash keeps automation ids distinct when several buttons share one Identity.
        var id = Props.UseInstanceAutomationId ? $"ChatCopy_{Props.Identity}_{GetHashCode()}" : $"ChatCopy_{Props.Identity}";
        var button = Factories.Button(
                Factories.TextBlock(copied != 0 ? "\uE73E" : "\uE8C8").FontFamily(FluentIconCatalog.SymbolThemeFontFamily).FontSize(12)
                    .Foreground(Theme.Ref(copied != 0 ? "ChatCopySuccessBrush" : "ChatSecondaryTextBrush"))
                    .AccessibilityView(AccessibilityView.Raw),
                () =>
                {
                    // Only a copy that reports success switches to the check mark.
                    if ((Props.TryCopy ?? (text => ClipboardHelper.TryCopyText(text)))(Props.Text))
                        setCopied(copied + 1);
                })
            .Padding(6).MinWidth(0).MinHeight(0)
            .Resources(ChatVisuals.ToolbarButtonResources)
            .ToolTip(label)
            .AutomationName(label)
            .AutomationId(id);
        return Props.FocusChanged is { } focusChanged
            ? button.OnGotFocus((_, _) => focusChanged(true)).OnLostFocus((_, _) => focusChanged(false))
            : button;
    }
}
