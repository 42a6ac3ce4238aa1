/*
 * Renders a floating bubble that shows either a notification (title, scrollable message, reply and
 * notifications links) or a hosted chat element, driven by a DesktopCompanionPresentation object.
 * The component subscribes to the presentation's Changed event and pushes its Revision and
 * BubbleSurface into state, so each change triggers a re-render. Every other value is read
 * directly from the presentation during render. Link, fill and stroke colors come from the surface
 * when it supplies them and fall back to theme resources otherwise. The message text raises a
 * live-region automation event once per revision so screen readers announce new notifications, and
 * the mounted root is passed to BubbleMounted.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Themes;
using EvdeVio.Helpers;
using EvdeVio.Services;
using EvdeVio.Theming;
using System;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.GridExtensions;
using static Microsoft.UI.Reactor.StackExtensions;

namespace EvdeVio.Windows;

/// <summary>
/// Props for the desktop-companion notification and interaction surface.
/// </summary>
internal sealed record DesktopCompanionBubbleProps(
    DesktopCompanionPresentation Presentation,
    Action Dismiss,
    Action OpenNotifications,
    Action Reply,
    FrameworkElement ChatContent,
    Action<FrameworkElement> BubbleMounted);

/// <summary>
/// Desktop-companion notification surface.
/// </summary>
internal sealed class DesktopCompanionBubble : Component<DesktopCompanionBubbleProps>
{
    public override Element Render()
    {
        var props = Props;
        var presentation = props.Presentation;
        // The stored tuple is not read anywhere in this render; only the setter is kept, so that
        // storing a new revision or surface changes state and forces a re-render.
        var invalidate = UseState<(long Revision, PopoverSurface Surface)>(
            (presentation.Revision, presentation.BubbleSurface)).Item2;
        void OnPresentationChanged(object? sender, EventArgs e) =>
            invalidate((presentation.Revision, presentation.BubbleSurface));
        // The effect is keyed on the presentation instance. The invalidate right after subscribing
        // catches any change raised between the first render and the subscription. The cleanup
        // unsubscribes, so a replaced presentation stops driving this component.
        UseEffect(() =>
        {
            presentation.Changed += OnPresentationChanged;
            invalidate((presentation.Revision, presentation.BubbleSurface));
            return () => presentation.Changed -= OnPresentationChanged;
        }, presentation);

        var notification = presentation.Notification;
        var chatOpen = presentation.IsChatOpen;
        var surface = presentation.BubbleSurface;
        // The reply link is shown only when the notification's action route carries a chat session
        // key. With no notification, a null route is passed in.
        var hasChatSession = AppNotificationActionRoutes.TryGetChatSessionKey(
            notification?.ActionRoute,
            out _);
        var revision = presentation.Revision;
        // Holds the last revision whose message was announced. It persists across renders and
        // starts at 0, so the first notification with a non-zero revision is announced.
        var announced = UseRef(0L);
        var dismissLabel = LocalizationHelper.GetString("DesktopCompanion_Dismiss");
        // When the surface supplies an action color, the links get an explicit brush; otherwise
        // the brush stays null and the default hyperlink styling applies.
        var actionBrush = surface.ActionForeground is { } actionColor
            ? new SolidColorBrush(ToColor(actionColor))
            : null;

        // Coloring the label needs a TextBlock as content. That TextBlock is set to the Raw
        // accessibility view and the button gets the label as its AutomationName, so screen
        // readers read the label once rather than twice.
        HyperlinkButtonElement ActionLink(string label, Action onClick)
        {
            if (actionBrush is null)
                return HyperlinkButton(label, null, onClick);
            return HyperlinkButton(
                    TextBlock(label)
                        .Foreground(actionBrush)
                        .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw),
                    null,
                    onClick)
                .AutomationName(label);
        }

        // There are four auto rows: header, message, action links and chat host. Rows 1 and 2 are
        // shown only while chat is closed, and row 3 only while it is open. In the header row,
        // only the title is tied to the chat state; the dismiss button stays visible in both
        // modes.
        var body = Border(
                Grid(
                    columns: new[] { GridSize.Star() },
                    rows: new[] { GridSize.Auto, GridSize.Auto, GridSize.Auto, GridSize.Auto },
                    children: new Element[]
                    {
                        Grid(
                                columns: new[] { GridSize.Star(), GridSize.Auto },
                                rows: new[] { GridSize.Auto },
                                children: new Element[]
                                {
                                    TextBlock(notification?.Title ?? "")
                                        .SemiBold().TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap).MaxLines(2)
                                        .VAlign(VerticalAlignment.Center)
                                        .Margin(8, 4, 0, 0)
                                        .AutomationId("DesktopCompanionTitle")
                                        .IsVisible(!chatOpen),
                                    Button(TextBlock("\uE711")
                                                .FontFamily(EvdeVio.Helpers.FluentIconCatalog.SymbolThemeFontFamily)
                                                .FontSize(12)
                                                .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw),
                                            props.Dismiss)
                                        .SubtleButton()
                                        .Padding(chatOpen ? 6 : 4)
                                        .MinWidth(28).MinHeight(28)
                                        .Margin(0, chatOpen ? 0 : 4, 0, 0)
                                        .AutomationId("DesktopCompanionDismiss")
                                        .AutomationName(dismissLabel)
                                        .ToolTip(dismissLabel)
                                        .Grid(0, 1, 1, 1),
                                })
                            .Set(grid => grid.ColumnSpacing = 8),
                        ScrollViewer(
                                Set(TextBlock(notification?.Message ?? "")
                                    .TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap).IsTextSelectionEnabled(true)
                                    .LiveRegion(AutomationLiveSetting.Polite)
                                    .AutomationId("DesktopCompanionMessage"),
                                    text =>
                                    {
                                        // For example, if revision 5 was already announced, a
                                        // re-render at revision 5 returns here, so the same
                                        // message is not announced again.
                                        if (notification is null || announced.Current == presentation.Revision)
                                            return;
                                        // The revision is recorded before enqueuing, so further
                                        // setter calls during the same revision do not queue
                                        // duplicate announcements.
                                        var announcedRevision = announced.Current = revision;
                                        // The event is deferred to the dispatcher so it fires
                                        // after the new text is in place. Inside, the revision
                                        // check drops a stale announcement if a newer notification
                                        // replaced this one, and IsLoaded skips elements already
                                        // removed.
                                        if (!text.DispatcherQueue.TryEnqueue(() =>
                                        {
                                            if (text.IsLoaded && announcedRevision == presentation.Revision)
                                                FrameworkElementAutomationPeer.CreatePeerForElement(text)?
                                                    .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
                                        }))
                                        {
                                            // When the enqueue fails, announced already equals
                                            // this revision, so the announcement is not retried
                                            // for this notification.
                                            Logger.Warn("Desktop lobster could not announce its notification.");
                                        }
                                    }))
                            .MaxHeight(118)
                            .Margin(8, 0, 8, 0)
                            .Set(scroll =>
                            {
                                // Disabling horizontal scrolling keeps the message's width bounded
                                // so it wraps; a vertical bar appears only once the text exceeds
                                // the 118-pixel height.
                                scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                                scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                            })
                            .Grid(1, 0, 1, 1)
                            .IsVisible(!chatOpen),
                        HStack(8,
                                ActionLink(LocalizationHelper.GetString("DesktopCompanion_QuickReply"), props.Reply)
                                    .Padding(0)
                                    .AutomationId("DesktopCompanionReply")
                                    .IsVisible(hasChatSession),
                                ActionLink(LocalizationHelper.GetString("DesktopCompanion_Notifications"), props.OpenNotifications)
                                    .Padding(0)
                                    .HAlign(HorizontalAlignment.Left)
                                    .AutomationId("DesktopCompanionNotifications"))
                            .Margin(8, 0, 0, 8)
                            .Grid(2, 0, 1, 1)
                            .IsVisible(!chatOpen),
                        new XamlHostElement(() => props.ChatContent, null)
                            .MaxHeight(360)
                            .Grid(3, 0, 1, 1)
                            .IsVisible(chatOpen),
                    })
                .Set(grid => grid.RowSpacing = chatOpen ? 0 : 8))
            .BorderThickness(1)
            .CornerRadius(12)
            .Padding(4);
        // Explicit surface colors take priority. Without a Fill, the background comes from the
        // theme resource named by FillResource; without a Stroke, the border uses the flyout
        // stroke brush.
        var background = surface.Fill is { } fill ? new SolidColorBrush(ToColor(fill)) : null;
        var border = surface.Stroke is { } stroke ? new SolidColorBrush(ToColor(stroke)) : null;
        body = background is null ? body.Background(Theme.Ref(surface.FillResource)) : body.Background(background);
        body = border is null ? body.BorderBrush(Theme.Ref("SurfaceStrokeColorFlyoutBrush"))
            : body.BorderBrush(border);

        // The whole bubble collapses when chat is closed and there is no notification, so an empty
        // frame is never shown.
        return VStack(children: new Element[] { body })
            .AutomationId("DesktopCompanionBubble")
            .IsVisible(chatOpen || notification is not null)
            .OnMount(props.BubbleMounted);
    }

    /// <summary>
    /// Copies all four channels, alpha included, so translucent surface colors keep their
    /// transparency.
    /// </summary>
    private static global::Windows.UI.Color ToColor(ThemeColor color) =>
        global::Windows.UI.Color.FromArgb(color.A, color.R, color.G, color.B);
}
