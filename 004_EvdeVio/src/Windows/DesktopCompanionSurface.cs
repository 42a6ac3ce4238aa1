/*
 * Renders the desktop companion window from a DesktopCompanionPresentation: a transparent button
 * pinned bottom-right that hosts the mascot, plus a dialog shown while the presentation holds an
 * input prompt. An effect subscribes to Changed and pushes Revision and MascotSize into local
 * state, so changes made outside the render tree reach this component. Each update resizes the
 * mascot, but it reapplies the severity-derived mood only when Revision has moved. Prompt answers
 * go back through the prompt's Complete callback.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using SelvaVia.SetupEngine;
using SelvaVia.SetupEngine.UI.Controls;
using EvdeVio.Helpers;
using EvdeVio.Services;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Windows;

/// <summary>
/// MascotMounted is handed to the button's OnMount, not to the inner mascot control.
/// </summary>
internal sealed record DesktopCompanionSurfaceProps(
    DesktopCompanionPresentation Presentation,
    Action<Microsoft.UI.Xaml.FrameworkElement> MascotMounted);

internal sealed class DesktopCompanionSurface : Component<DesktopCompanionSurfaceProps>
{
    public override Element Render()
    {
        var p = Props;
        var presentation = p.Presentation;
        // The host factory sets this when it creates the mascot, and effect cleanup clears it so
        // animation can be stopped on the live control.
        var mascot = UseRef<OnboardingMascot?>(null);
        // Holds the Revision at which mood was last applied; because Revision starts at 0 and only
        // grows, -1 guarantees the first update applies a mood.
        var moodRevision = UseRef<long>(-1);
        // Only the setter is used; the state holds just Revision and MascotSize, so a
        // BubbleSurface change, which alters neither, yields the same tuple.
        var (_, invalidate) = UseState((Revision: presentation.Revision,
                                      presentation.MascotSize));

        UseEffect(() =>
        {
            EventHandler changed = (_, _) =>
                invalidate((presentation.Revision, presentation.MascotSize));
            presentation.Changed += changed;
            // Pushes the current values right after subscribing, catching any change made between
            // this render and the subscription.
            invalidate((presentation.Revision, presentation.MascotSize));

            return () =>
            {
                presentation.Changed -= changed;
                // Runs when the presentation instance changes or the component unmounts, switching
                // animation off before the reference is dropped.
                if (mascot.Current is { } liveMascot)
                {
                    liveMascot.IsAnimationEnabled = false;
                }

                mascot.Current = null;
            };
        }, presentation);

        var notification = presentation.Notification;
        // Captured for the mascot update callback, which compares it with moodRevision.
        var revision = presentation.Revision;
        // The dialog is open exactly while this is non-null; its action link calls Complete(true),
        // closing the dialog calls Complete(false), and title, message and label fall back to
        // empty strings when there is no prompt.
        var prompt = presentation.InputPrompt;
        // Example: no notification gives Idle, Error gives Warning, Warning gives Curious, and any
        // other severity gives Welcoming.
        var mood = notification?.Severity switch
        {
            null => OnboardingMascotMood.Idle,
            AppNotificationSeverity.Error => OnboardingMascotMood.Warning,
            AppNotificationSeverity.Warning => OnboardingMascotMood.Curious,
            _ => OnboardingMascotMood.Welcoming
        };

        // The surface fills its parent; the mascot itself stays pinned to the
        // bottom-right so bubbles can expand above and to the left without
        // moving it from the user's placement.
        return Grid(new[] { GridSize.Star(1) },
                    new[] { GridSize.Star(1) },
                    // A first-class transparent button supplies Reactor's normal
                    // native click/menu/flyout/accessibility path over the mascot.
                    Button((Element)new XamlHostElement(
                            () => mascot.Current = new OnboardingMascot(),
                            element =>
                            {
                                var mascot = (OnboardingMascot)element;
                                // Size is applied on every update before the revision check, so a
                                // MascotSize change alone still resizes the control.
                                mascot.Width = mascot.Height = presentation.MascotSize;
                                // Example: with Revision at 5 and mood already applied at 5, a
                                // re-render caused only by a size change returns here without
                                // touching mood.
                                if (moodRevision.Current == revision)
                                {
                                    return;
                                }

                                moodRevision.Current = revision;
                                // OnboardingMascot has no direct-face API; forcing a
                                // different enum value reapplies the public bindable.
                                mascot.Mood = OnboardingMascotMood.Idle;
                                mascot.Mood = mood;
                            })
                            .AccessibilityView(AccessibilityView.Raw),
                        null)
                        .Width(presentation.MascotSize)
                        .Height(presentation.MascotSize)
                        .Padding(0)
                        .BorderThickness(0)
                        .HAlign(HorizontalAlignment.Right)
                        .VAlign(VerticalAlignment.Bottom)
                        .HorizontalContentAlignment(HorizontalAlignment.Stretch)
                        .VerticalContentAlignment(VerticalAlignment.Stretch)
                        .Background(Theme.Ref("SubtleFillColorTransparentBrush"))
                        .Resources(resources => resources
                            .Set("ButtonBackgroundPointerOver",
                                 Theme.Ref("SubtleFillColorTransparentBrush"))
                            .Set("ButtonBackgroundPressed",
                                 Theme.Ref("SubtleFillColorTransparentBrush")))
                        .AutomationId("DesktopCompanionMascot")
                        .AutomationName(LocalizationHelper.GetString(
                            "DesktopCompanion_Name"))
                        .OnMount(p.MascotMounted),
                    // ContentDialog owns modality for the entire companion
                    // window. It suppresses the main page and blocks companion
                    // controls (including the mascot).
                    ContentDialog(
                        prompt?.Title ?? "",
                        (Element)VStack(8,
                            TextBlock(prompt?.Message ?? "")
                                .TextWrapping(TextWrapping.Wrap),
                            HyperlinkButton(prompt?.ActionLabel ?? "",
                                null,
                                () => prompt?.Complete(true))
                                .IsVisible(prompt?.ActionLabel is not null)),
                        LocalizationHelper.GetString("ChatVoiceDialog_Dismiss")) with
                    {
                        IsOpen = prompt is not null,
                        OnClosed = _ => prompt?.Complete(false)
                    })
            .Background(Theme.Ref("SubtleFillColorTransparentBrush"));
    }
}
