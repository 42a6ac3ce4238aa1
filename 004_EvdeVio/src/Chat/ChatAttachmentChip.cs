/*
 * Renders one composer attachment in one of two forms: a square image thumbnail with a remove
 * button on its top-right corner, or a rounded pill with an icon, the file name and a remove
 * button. Static weak tables tie a stable key and a cached thumbnail brush to each attachment
 * instance without keeping the attachment alive. Render tracks hover and focus to decide when the
 * remove button shows. It also compares focus-request tokens so that each new request moves focus
 * to the remove button once.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared;
using EvdeVio.Helpers;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Windows.Devices.Input;

namespace EvdeVio.Chat;

internal sealed class ChatAttachmentChip : Component<ChatAttachmentChipProps>
{
    /// <summary>
    /// Width taken by the pill's parts other than the name, subtracted from Props.MaxWidth to cap
    /// the name; e.g. MaxWidth 200 leaves 142, and any MaxWidth under 58 clamps to 0.
    /// </summary>
    const double ChatAttachmentChipChrome = 58;

    /// <summary>
    /// Both tables match on object identity, and an entry goes away once its attachment is
    /// collected.
    /// </summary>
    static readonly ConditionalWeakTable<ChatAttachment, string> s_keys = new();
    static readonly ConditionalWeakTable<ChatAttachment, ThumbnailSlot> s_thumbnails = new();
    /// <summary>
    /// Incremented with Interlocked, so concurrent KeyFor calls still produce distinct numbers.
    /// </summary>
    static long s_nextKey;
    /// <summary>
    /// Evaluated once and cached; on touch hardware there is no hover, so the remove button stays
    /// visible.
    /// </summary>
    static readonly Lazy<bool> TouchPresent = new(() => new TouchCapabilities().TouchPresent != 0);

    /// <summary>
    /// Repeated calls with the same instance return the same key; distinct instances get distinct
    /// keys.
    /// </summary>
    internal static string KeyFor(ChatAttachment attachment)
        => s_keys.GetValue(attachment, _ => $"chat-attachment-{Interlocked.Increment(ref s_nextKey)}");

    /// <summary>
    /// Wrapping the brush in a slot caches a null result too, so a non-image or failed decode is
    /// not retried for that instance.
    /// </summary>
    internal static ImageBrush? ThumbnailFor(ChatAttachment attachment)
        => s_thumbnails.GetValue(attachment, candidate => new ThumbnailSlot(DecodeThumbnail(candidate))).Brush;

    static ImageBrush? DecodeThumbnail(ChatAttachment attachment)
    {
        // Skips non-image MIME types and SVG, and passes a 10 MiB limit to the bounded base64
        // decoder.
        if (!attachment.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
            || attachment.MimeType.StartsWith("image/svg", StringComparison.OrdinalIgnoreCase)
            || !ChatImagePreviewCache.TryDecodeBoundedBase64(attachment.Content, 10 * 1024 * 1024, out var content))
        {
            return null;
        }
        var image = ChatAttachmentBitmapDecoder.TryDecode(content, 192u);
        if (image is null) return null;
        var brush = new ImageBrush { ImageSource = image };
        // UniformToFill crops the image to cover the whole square rather than letterboxing it.
        brush.Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill;
        return brush;
    }

    sealed record ThumbnailSlot(ImageBrush? Brush);

    public override Element Render()
    {
        var (hovered, setHovered) = UseState(false);
        var (focused, setFocused) = UseState(false);
        var removeButton = UseRef<Button?>(null);
        // Starts at the token present on first render, so a request that already existed at mount
        // is treated as handled and does not steal focus.
        var handledFocusToken = UseRef(Props.FocusRequest?.Token ?? 0L);
        // The remove button stays in layout and only fades, so the pill's width does not jump on
        // hover.
        var showRemove = hovered || focused || TouchPresent.Value;
        var thumbnail = Props.Thumbnail;
        var attachmentIcon = Factories.TextBlock("\uE8A5")
            .FontFamily(EvdeVio.Helpers.FluentIconCatalog.SymbolThemeFontFamily)
            .FontSize(14)
            .Foreground(Theme.Ref("ChatSecondaryTextBrush"))
            .VAlign(VerticalAlignment.Center)
            .AccessibilityView(AccessibilityView.Raw)
            .Set(text => text.IsTextScaleFactorEnabled = false);
        var name = Factories.TextBlock(Props.FileName)
            .FontSize(12)
            .FontWeight(FontWeights.SemiBold)
            .TextTrimming(TextTrimming.CharacterEllipsis)
            .Foreground(Theme.Ref("ChatTextBrush"))
            .VAlign(VerticalAlignment.Center);
        var removeIcon = Factories.TextBlock("\uE711")
            .FontFamily(EvdeVio.Helpers.FluentIconCatalog.SymbolThemeFontFamily)
            .FontSize(10)
            .HAlign(HorizontalAlignment.Center)
            .VAlign(VerticalAlignment.Center)
            .AccessibilityView(AccessibilityView.Raw)
            .Set(text => text.IsTextScaleFactorEnabled = false);
        // OnRemove gets the button's focus state at click time, or Unfocused if the button has not
        // been realized.
        var remove = Factories.Button(
                removeIcon,
                () => Props.OnRemove(removeButton.Current?.FocusState ?? FocusState.Unfocused))
            .Resources(resources =>
            {
                ChatVisuals.ToolbarButtonResources(resources);
                // Over an image the button gets a badge fill and stroke so it stays visible
                // against the picture.
                if (thumbnail is not null)
                {
                    resources
                        .Set("ButtonBackground", Theme.Ref("ChatAttachmentBadgeBrush"))
                        .Set("ButtonBackgroundPointerOver", Theme.Ref("ChatAttachmentBadgeHoverBrush"))
                        .Set("ButtonBackgroundPressed", Theme.Ref("ChatAttachmentBadgeHoverBrush"))
                        .Set("ButtonBorderBrush", Theme.Ref("ChatStrokeBrush"))
                        .Set("ButtonBorderBrushPointerOver", Theme.Ref("ChatStrokeBrush"))
                        .Set("ButtonBorderBrushPressed", Theme.Ref("ChatStrokeBrush"));
                }
            })
            .Width(24)
            .Height(24)
            .MinWidth(24)
            .MinHeight(24)
            .Padding(0)
            .BorderThickness(thumbnail is null ? 0 : 1)
            .CornerRadius(12)
            .Foreground(Theme.Ref(thumbnail is null ? "ChatSecondaryTextBrush" : "ChatTextBrush"))
            .ToolTip(Props.RemoveLabel)
            .AutomationName(Props.RemoveLabel)
            .Opacity(showRemove ? 1 : 0)
            .Set(button =>
            {
                // Runs on every render, so the ref always points at the current button.
                removeButton.Current = button;
                ComposerAutomationVisibility.Prepare(button);
                var request = Props.FocusRequest;
                long token = request?.Token ?? 0;
                // Trace: token 3 is handled, then a render with token 4 records 4 and focuses
                // once, and further renders with 4 return here.
                if (handledFocusToken.Current == token) return;
                handledFocusToken.Current = token;
                if (request is not null)
                    button.DispatcherQueue.TryEnqueue(() => button.Focus(request.State));
            })
            .OnUnmount(control => ComposerAutomationVisibility.Detach(control));

        if (thumbnail is not null)
        {
            // The inset margin leaves room at the top-right so the 24-pixel button overlaps the
            // thumbnail's corner.
            const double inset = 6;
            return Factories.Grid(
                    new GridSize[] { GridSize.Auto },
                    new GridSize[] { GridSize.Auto },
                    ChatVisuals.ThemedCorner(
                            Factories.Border(Factories.Empty())
                                .Size(56, 56)
                                .Margin(0, inset, inset, 0),
                            () => ChatVisuals.SurfaceRadius)
                        .BorderThickness(1)
                        .BorderBrush(Theme.Ref("ChatStrokeBrush"))
                        .Background(thumbnail)
                        .AccessibilityView(AccessibilityView.Raw),
                    remove
                        .HAlign(HorizontalAlignment.Right)
                        .VAlign(VerticalAlignment.Top))
                .Background(Theme.Ref("SubtleFillColorTransparentBrush"))
                .HAlign(HorizontalAlignment.Left)
                .ToolTip(Props.FileName)
                .AutomationId("ChatAttachmentImage")
                .OnPointerEntered((_, _) => setHovered(true))
                .OnPointerExited((_, _) => setHovered(false))
                .OnGotFocus((_, args) => setFocused((args.OriginalSource as Control)?.FocusState is not FocusState.Pointer))
                .OnLostFocus((_, _) => setFocused(false));
        }

        var chip = Factories.Border(
                Factories.Grid(
                    new GridSize[] { GridSize.Auto, GridSize.Auto, GridSize.Auto },
                    new GridSize[] { GridSize.Auto },
                    attachmentIcon.Grid(row: 0, column: 0),
                    name
                        .MaxWidth(Math.Max(0, Props.MaxWidth - ChatAttachmentChipChrome))
                        .Margin(6, 0, 0, 0)
                        .Grid(row: 0, column: 1, rowSpan: 1),
                    remove.VAlign(VerticalAlignment.Center).Margin(2, 0, 0, 0).Grid(row: 0, column: 2, rowSpan: 1)))
            .MinHeight(28)
            .MaxWidth(Props.MaxWidth)
            .Padding(8, 0, 2, 0)
            .CornerRadius(14)
            .BorderThickness(1)
            .Background(Theme.Ref("ChatAttachmentChipBrush"))
            .BorderBrush(Theme.Ref("ChatAttachmentChipStrokeBrush"))
            .HAlign(HorizontalAlignment.Left)
            .ToolTip(Props.FileName)
            .AutomationId("ChatAttachmentChip")
            .OnPointerEntered((_, _) => setHovered(true))
            .OnPointerExited((_, _) => setHovered(false))
            .OnGotFocus((_, args) => setFocused((args.OriginalSource as Control)?.FocusState is not FocusState.Pointer))
            .OnLostFocus((_, _) => setFocused(false));
        return chip;
    }
}
