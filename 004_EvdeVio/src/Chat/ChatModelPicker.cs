/*
 * Builds a flyout on a target button that hosts a native model picker, optionally followed by a
 * divider and a reasoning element, inside a vertical scroll viewer capped at 520 high. Picking a
 * choice calls Select and hides the button's flyout. Refs carry the button and native control
 * between callbacks, so opening can restore the committed selection.
 */
using Microsoft.UI.Reactor;
using static Microsoft.UI.Reactor.Factories;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Wrappers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

internal sealed record ChatModelPickerProps(
    Element Target,
    IReadOnlyList<ChatModelChoice> Choices,
    string CurrentModel,
    string CurrentProvider,
    bool Enabled,
    Action<ChatModelChoice> Select,
    double AvailableWidth,
    Element? Reasoning = null);

[GenerateReactorWrapper(typeof(NativeChatModelPicker), AutoDiscover = false, RegisterAssembly = false)]
internal partial record NativeChatModelPickerElement;

internal sealed class ChatModelPicker : Component<ChatModelPickerProps>
{
    public override Element Render()
    {
        var props = Props;
        var anchor = UseRef<Button>();
        var view = UseRef<NativeChatModelPicker>();
        // Stores the mounted target as a Button so a selection can close its flyout; the cast
        // throws if the target is another control.
        var target = props.Target.OnMountAdd<Element>(control => anchor.Current = (Button)control);

        const double spacing = 0;
        var content = NativeChatModelPickerElement.NativeChatModelPicker()
            .Set(picker =>
            {
                view.Current = picker;
                picker.Update(
                    Props,
                    choice =>
                    {
                        // Reads Props when the choice is made, not the props captured at render.
                        Props.Select(choice);
                        anchor.Current?.Flyout?.Hide();
                    });
            })
            .OnUnmount(control =>
            {
                // Clearing the ref before disposal makes the Opened handler skip a disposed
                // control.
                view.Current = null;
                ((NativeChatModelPicker)control).Dispose();
            });
        Element[] rows = [
            content,
            props.Reasoning is { } reasoning
                ? VStack(0,
                    Border(null).Height(1).Background(Theme.Ref("ChatStrokeBrush")).Margin(0, 1, 0, 1),
                    reasoning.Margin(4, 2, 4, 4))
                : Empty()];
        var vstack = VStack(spacing, rows);
        var scrollViewer = ScrollViewer(vstack).MaxHeight(520)
            .Set(scroll => scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled);
        var flyout = Flyout(target, scrollViewer)
            .Opened(() => view.Current?.RestoreCommittedSelection());
        return flyout.Set(ChatVisuals.StylePicker);
    }
}
