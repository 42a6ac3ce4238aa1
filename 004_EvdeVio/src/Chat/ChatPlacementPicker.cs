/*
 * Renders a trigger element that opens a WinUI Flyout holding the native placement picker view.
 * When the trigger mounts, its control is kept as the anchor button; each render pushes the props
 * into the view along with a callback that hides the anchor's flyout. Opening the flyout restores
 * the view's selection, and unmounting disposes the view.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Wrappers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Chat;

/// <summary>
/// Target is the trigger; its mounted control is cast to Button, so it must render a Button.
/// </summary>
internal sealed record ChatPlacementPickerProps(
    Element Target,
    ChatPlacementController Controller,
    bool EnvironmentPicker,
    double AvailableWidth);

[GenerateReactorWrapper(typeof(NativeChatPlacementPicker), AutoDiscover = false, RegisterAssembly = false)]
internal partial record NativeChatPlacementPickerElement;

/// <summary>
/// Reactor component that composes the trigger with the
/// <see cref="NativeChatPlacementPicker"/> inside a WinUI Flyout.
/// </summary>
internal sealed class ChatPlacementPicker : Component<ChatPlacementPickerProps>
{
    public override Element Render()
    {
        var anchor = UseRef<Button?>(null);
        var view = UseRef<NativeChatPlacementPicker?>(null);
        return Factories.Flyout(
                Props.Target.OnMountAdd(control => anchor.Current = (Button)control),
                NativeChatPlacementPickerElement.NativeChatPlacementPicker()
                    .Set(content => { view.Current = content; content.Update(Props, () => anchor.Current?.Flyout?.Hide()); })
                    .OnUnmount(control => ((NativeChatPlacementPicker)control).Dispose()))
            .Opened(() => view.Current?.RestoreSelection())
            .Set((Flyout flyout) => flyout.Placement = FlyoutPlacementMode.TopEdgeAlignedLeft);
    }
}
