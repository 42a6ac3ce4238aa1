/*
 * Shows messages queued for sending as a bordered, height-limited list, or nothing when the queue
 * is null or empty. Render keys each row by session, timeline generation and message id, and wraps
 * the list in ChatMotion's mount animation. RenderRow splits each message's text into display text
 * and attachments through ReactorChatTimeline. It then lays out a waiting icon, the user's avatar,
 * the content and a remove button that calls context.OnCancelQueuedMessage with the message id.
 * OutlineIcon turns the path-data constants into stroked icons styled from application resources.
 */
namespace EvdeVio.Chat;

using System.Linq;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Chat;
using SelvaVia.Connection;
using SelvaVia.Shared;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.Factories;
using Reactor = Microsoft.UI.Reactor;
using Microsoft.UI.Text;
using MD = Microsoft.UI.Xaml.Media;
using U = Microsoft.UI.Xaml;
using WS = Microsoft.UI.Xaml.Automation.Peers;
using WU = Microsoft.UI;

internal static class ReactorChatPendingMessages
{
    private const double IconSize = 14;
    private const double ActionSize = 32;
    private const double TextSize = 13;
    private const double TextLineHeight = 18;
    private const double IconStrokeThickness = 1.75;
    /// <summary>
    /// Path data is drawn in a 24 by 24 coordinate box, the fixed size OutlineIcon gives its Path
    /// before the Viewbox scales it to IconSize.
    /// </summary>
    private const string WaitingIconData =
        "M16 5H3 M16 12H3 M9 19H3 M16 16L13 19L16 22 " +
        "M21 5V17A2 2 0 0 1 19 19H13";
    private const string TrashIconData =
        "M3 6H21 M19 6V20C19 21 18 22 17 22H7C6 22 5 21 5 20V6 " +
        "M8 6V4C8 3 9 2 10 2H14C15 2 16 3 16 4V6 M10 11V17 M14 11V17";

    public static Element Render(ChatTimelinePresentationContext context, double width, double height)
    {
        var pending = context.QueuedMessages;
        if (pending == null || pending.Count <= 0) return Empty();

        // Including SessionId and TimelineGeneration in the key means the same message id under
        // another session or generation gets a new key instead of matching an old row.
        return ChatMotion.EnterOnMount(ChatMotion.Host(
            Border(
                    ScrollViewer(VStack(0, pending.Select((message, index) =>
                            RenderRow(context, message, index, width)
                                .WithKey($"{context.SessionId}|{context.TimelineGeneration}|queued:{message.Id}")).ToArray()))
                        .Set(scroll =>
                        {
                            // Rows wrap instead of scrolling sideways. Vertical scrolling starts
                            // past a cap of min(160, height/3), so a 300-pixel viewport caps the
                            // list at 100 and a 900-pixel one at 160.
                            scroll.HorizontalScrollBarVisibility = U.Controls.ScrollBarVisibility.Disabled;
                            scroll.VerticalScrollBarVisibility = U.Controls.ScrollBarVisibility.Auto;
                            scroll.HorizontalContentAlignment = U.HorizontalAlignment.Stretch;
                        })
                        .MaxHeight(Math.Min(160, height / 3d)))
                .Background(Theme.Ref("ChatCardBrush"))
                .BorderBrush(Theme.Ref("ChatStrokeBrush"))
                .BorderThickness(1)
                .ThemedCorner(() => ChatVisuals.ComposerRadius)
                .MaxWidth(768)
                .Margin(ChatVisuals.Gutter(width), 0, ChatVisuals.Gutter(width), 4)
                .HAlign(U.HorizontalAlignment.Stretch)
                .AutomationId("ChatPendingMessages")),
            0f, 140, true, true);
    }

    private static Element RenderRow(
        ChatTimelinePresentationContext context,
        ChatQueuedMessage message,
        int index,
        double width)
    {
        // Widths up to 560 count as constrained: 560 gives 6-pixel spacing and an 18-pixel avatar,
        // while 561 gives 8 and 20.
        var constrained = width <= 560;
        var columnSpacing = constrained ? 6d : 8d;
        var avatarSize = constrained ? 18d : 20d;
        // A message that is being sent cannot be removed, and no message can be removed when no
        // cancel callback is set. In those cases the button is disabled and its icon takes the
        // disabled style.
        var canCancel = message.SendState != ChatQueuedMessageSendState.Sending
            && context.OnCancelQueuedMessage != null;
        var parsed = ReactorChatTimeline.ParseAttachments(message.Text);
        var displayText = parsed.Text;
        var attachments = parsed.Attachments;
        var accessibleText = ReactorChatTimeline.BuildAccessibleUserText(displayText, attachments);

        // The failed state switches the status text, the button label and the button's automation
        // id prefix together.
        var failed = message.SendState == ChatQueuedMessageSendState.Failed;
        var statusText = failed
            ? ChatMarkdownPresentation.Localized("Chat_Composer_QueuedMessageFailed", "Failed")
            : ChatMarkdownPresentation.Localized("Chat_Timeline_Pending", "Pending");
        var cancelLabel = ChatMarkdownPresentation.Localized(
            failed ? "Chat_Composer_QueuedMessageRemoveFailed" : "Chat_Composer_QueuedMessageCancel",
            failed ? "Remove failed queued message" : "Cancel queued message");
        // Attachments are built first and the text is inserted at index 0, so the text sits above
        // the attachments; empty text adds no element.
        var content = attachments.Select(ReactorChatTimeline.BuildAttachment).ToList();
        if (displayText.Length > 0)
        {
            content.Insert(0, TextBlock(displayText)
                .TextWrapping(U.TextWrapping.Wrap)
                .FontSize(TextSize)
                .LineHeight(TextLineHeight)
                .FontWeight(FontWeights.Normal)
                .Foreground(Theme.Ref("ChatTextBrush"))
                .IsTextSelectionEnabled(true));
        }
        // Failed rows end with an error line, which falls back to the status text when ErrorText
        // is null or whitespace.
        if (failed)
        {
            content.Add(TextBlock(string.IsNullOrWhiteSpace(message.ErrorText) ? statusText : message.ErrorText)
                .TextWrapping(U.TextWrapping.Wrap)
                .FontSize(12)
                .Foreground(Theme.Ref("SystemFillColorCriticalBrush")));
        }

        // The columns hold the icon, the avatar, the stretching content and the remove button.
        // Only the first row has no top border, so each later row gets a 1-pixel separator. The
        // status is exposed through ItemStatus and the row is a polite live region.
        return Border(Grid(
                [Reactor.Core.GridSize.Auto, Reactor.Core.GridSize.Auto, Reactor.Core.GridSize.Star(1), Reactor.Core.GridSize.Auto],
                [Reactor.Core.GridSize.Auto],
                OutlineIcon(WaitingIconData, "ChatQueueIconStyle", $"ChatQueueWaitingIcon_{message.Id}")
                    .VAlign(U.VerticalAlignment.Center)
                    .Margin(0, 0, columnSpacing, 0)
                    .Grid(0, 0, 1, 1),
                PersonPicture()
                    .DisplayName(context.UserDisplayName)
                    .Set(picture =>
                    {
                        picture.ProfilePicture = context.UserProfilePicture;
                    })
                    .Size(avatarSize, avatarSize)
                    .IsHitTestVisible(false)
                    .AccessibilityView(WS.AccessibilityView.Raw)
                    .AutomationId($"ChatQueueAvatar_{message.Id}")
                    .VAlign(U.VerticalAlignment.Center)
                    .Margin(0, 0, columnSpacing, 0)
                    .Grid(0, 1, 1, 1),
                VStack(4, content.ToArray())
                    .VAlign(U.VerticalAlignment.Center)
                    .Grid(0, 2, 1, 1),
                Button(OutlineIcon(
                        TrashIconData,
                        canCancel ? "ChatQueueIconStyle" : "ChatQueueDisabledIconStyle",
                        $"ChatQueueRemoveIcon_{message.Id}"),
                    () => context.OnCancelQueuedMessage?.Invoke(message.Id))
                    .SubtleButton()
                    .MinWidth(ActionSize)
                    .MinHeight(ActionSize)
                    .Padding(4)
                    .IsEnabled(canCancel)
                    .ToolTip(cancelLabel)
                    .AutomationName($"{cancelLabel}: {accessibleText}")
                    .AutomationId($"{(failed ? "ChatQueuedMessageRemoveFailed" : "ChatQueuedMessageCancel")}_{message.Id}")
                    .VAlign(U.VerticalAlignment.Center)
                    .Margin(columnSpacing, 0, 0, 0)
                    .Grid(0, 3, 1, 1)))
            .Padding(TextSize, 6, 4, 6)
            .BorderBrush(Theme.Ref("ChatStrokeBrush"))
            .BorderThickness(0, index == 0 ? 0 : 1, 0, 0)
            .AutomationId($"ChatQueuedMessage_{message.Id}")
            .AutomationName(accessibleText)
            .ItemStatus(statusText)
            .LiveRegion(WS.AutomationLiveSetting.Polite);
    }

    /// <summary>
    /// The caller's style key sets the look, such as the enabled or disabled queue icon style.
    /// </summary>
    private static Element OutlineIcon(string data, string style, string automationId)
        => Viewbox(
                Path2D().StrokeThickness(IconStrokeThickness)
                    .StrokeStartLineCap(MD.PenLineCap.Round)
                    .StrokeEndLineCap(MD.PenLineCap.Round)
                    .StrokeLineJoin(MD.PenLineJoin.Round)
                    .Width(24)
                    .Height(24)
                    .Set(path =>
                    {
                        // The data string is placed inside a double-quoted XAML attribute and
                        // parsed by XamlReader, so it must be path markup with no double quotes.
                        var template = (U.Shapes.Path)U.Markup.XamlReader.Load(
                            $"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                            $"Data=\"{data}\" />");
                        // The geometry is detached from the throwaway template before it is
                        // assigned, so only one Path holds it.
                        var geometry = template.Data;
                        template.Data = null;
                        path.Data = geometry;
                        // No stretch here keeps the path at its 24 by 24 coordinates; the outer
                        // Viewbox with Uniform stretch does the scaling down to IconSize.
                        path.Stretch = MD.Stretch.None;
                        path.Style = (U.Style)U.Application.Current.Resources[style];
                        // Clearing any local Stroke lets the style's stroke take effect, because a
                        // local value would take precedence over a style setter.
                        path.ClearValue(U.Shapes.Shape.StrokeProperty);
                    }))
               .Stretch(MD.Stretch.Uniform)
               .Width(IconSize)
               .Height(IconSize)
               .AutomationId(automationId)
               .AccessibilityView(WS.AccessibilityView.Raw);
}
