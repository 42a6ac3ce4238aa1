using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Markdown;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using SelvaVia.Chat;
using Markdown = Microsoft.UI.Reactor.Advanced.Factories;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Chat;

/// <summary>An image a user message carries inline as a data URL, by its name.</summary>
internal sealed record ChatTimelineAttachment(string Name, string MimeType, string Content);

internal sealed record ChatParsedUserText(string Text, IReadOnlyList<ChatTimelineAttachment> Attachments);

/// <summary>
/// The timeline's shared pieces: row keys scoped to the session and generation, safe markdown,
/// the reasoning disclosure, status lines, entry footers and a user message's attachments.
/// </summary>
internal static partial class ReactorChatTimeline
{
    private const int MaxAttachmentPreviewBytes = 8 * 1024 * 1024;

    internal static string RowKey(ChatTimelinePresentationContext timeline, ChatTimelineItem entry) =>
        SyntheticRowKey(timeline, entry.Id, entry.Kind);

    internal static string SyntheticRowKey(ChatTimelinePresentationContext timeline, string id, ChatTimelineItemKind kind) =>
        $"{timeline.SessionId}|{timeline.TimelineGeneration}|{kind}:{id}";

    internal static TextBlockElement Text(string text, double size, global::Windows.UI.Text.FontWeight? weight, string brush) =>
        TextBlock(text)
            .FontSize(size)
            .FontWeight(weight ?? FontWeights.Normal)
            .TextWrapping(TextWrapping.Wrap)
            .Foreground(Theme.Ref(brush));

    /// <summary>
    /// Model or tool text as read-only markdown: sanitized before parsing, links shown as their
    /// label, images and raw HTML as inert text.
    /// </summary>
    internal static Element BuildSafeMarkdown(string text, Func<string, bool>? tryCopy, bool includeTranscriptWarning)
    {
        MarkdownOptions options = new()
        {
            Heading = ChatMarkdownPresentation.Heading,
            Paragraph = ChatMarkdownPresentation.Paragraph,
            CodeBlock = (code, language) => ChatMarkdownPresentation.CodeBlock(code, language, tryCopy!),
            CodeFontFamily = ChatVisuals.CodeFontFamily,
            ParserFlags = MarkdownParserFlags.NoHtml | MarkdownParserFlags.NoHtmlBlocks | MarkdownParserFlags.NoImages,
            LinkBuilder = link => HStack(link.Label),
            Image = (alt, _) => Inert(string.IsNullOrWhiteSpace(alt) ? "[Image]" : $"[Image: {alt}]"),
            HtmlBlock = raw => Inert(ChatMarkdownSanitizer.FlattenRawHtmlBlockToInertText(raw)),
        };
        return ChatMarkdownPresentation.WithInlineStyling(
            ChatMarkdownPresentation.MessageBlocks(Markdown.Markdown(ChatMarkdownSanitizer.Sanitize(text, includeTranscriptWarning), options), false), false);
    }

    private static Element Inert(string value) =>
        TextBlock(value).FontSize(14).TextWrapping(TextWrapping.Wrap).IsTextSelectionEnabled(true);

    /// <summary>
    /// The model's reasoning under a "Thinking" header that pulses while active. While closing the
    /// details stay shown and shrink away.
    /// </summary>
    internal static Element BuildReasoning(ChatTimelineItem entry, bool active, bool expanded, Action<bool> onExpanded, bool revealDetails, bool closing)
    {
        var label = active
            ? ChatMarkdownPresentation.Localized("Chat_Reasoning_Active", "Thinking")
            : ChatMarkdownPresentation.Localized("Chat_Reasoning_Done", "Thought");
        Element body = ChatMotion.Host(BuildSafeMarkdown(entry.Text, null, false)
                .Foreground(Theme.Ref("TextFillColorSecondaryBrush")))
            .ShrinkWhen(closing, 240)
            .EnterOnMount(enabled: revealDetails);
        return ReactorChatNotices.DisclosureFrame(
            HStack(6, ReactorChatNotices.Glyph("\uE8BD").WithKey("icon"), ChatVisuals.ActivityText(label, active).WithKey("label")),
            body.Margin(24, 4, 0, 8),
            label,
            "ChatReasoning_" + ReactorChatNotices.AutomationSuffix(entry.Id),
            expanded || closing,
            onExpanded);
    }

    /// <summary>A status entry no notice shape claims: its text as a muted centered line.</summary>
    internal static Element BuildGenericStatus(ChatTimelineItem entry) =>
        Text(entry.Text, 12, FontWeights.Normal, "TextFillColorSecondaryBrush")
            .TextAlignment(TextAlignment.Center)
            .HAlign(HorizontalAlignment.Center)
            .Margin(0, 8);

    /// <summary>The entry's time in the short local form, or empty when the timeline has none for it.</summary>
    internal static string FooterText(ReactorTimelineRow row, ChatTimelineItem entry) =>
        row.Props.Timeline.EntryMetadata?.GetValueOrDefault(entry.Id)?.Timestamp is { } timestamp
            ? timestamp.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)
            : string.Empty;

    /// <summary>
    /// Splits the inline data-URL images ("![name](data:image/png;base64,…)") out of a user
    /// message; the rest of the text, trimmed, is what is shown.
    /// </summary>
    internal static ChatParsedUserText ParseAttachments(string text)
    {
        var attachments = new List<ChatTimelineAttachment>();
        var rest = InlineDataImage().Replace(text ?? string.Empty, match =>
        {
            attachments.Add(new ChatTimelineAttachment(
                match.Groups["name"].Value.Trim() is { Length: > 0 } name ? name : ChatMarkdownPresentation.Localized("Chat_Attachment_Image", "Image"),
                match.Groups["mime"].Value,
                match.Groups["url"].Value));
            return string.Empty;
        });
        return new ChatParsedUserText(rest.Trim(), attachments);
    }

    internal static string BuildAccessibleUserText(string displayText, IReadOnlyList<ChatTimelineAttachment> attachments)
    {
        if (attachments.Count == 0)
            return displayText;
        var names = string.Join(", ", attachments.Select(attachment => attachment.Name));
        var label = string.Format(CultureInfo.CurrentCulture,
            ChatMarkdownPresentation.Localized("Chat_Attachment_Accessible", "Attachments: {0}"), names);
        return displayText.Length == 0 ? label : displayText + ". " + label;
    }

    /// <summary>An attachment's thumbnail when its content decodes as an image, with its name.</summary>
    internal static Element BuildAttachment(ChatTimelineAttachment attachment) =>
        HStack(6,
                Image(string.Empty)
                    .Set(image =>
                    {
                        image.Source = ChatImagePreviewCache.TryDecodeBoundedBase64(attachment.Content, MaxAttachmentPreviewBytes, out var bytes)
                            ? ChatAttachmentBitmapDecoder.TryDecode(bytes, 96)
                            : null;
                    })
                    .Size(48, 48),
                Text(attachment.Name, 12, null, "TextFillColorSecondaryBrush").VAlign(VerticalAlignment.Center))
            .AutomationName(attachment.Name);

    [GeneratedRegex(@"!\[(?<name>[^\]]*)\]\((?<url>data:(?<mime>[^;,)]+)[^)]*)\)")]
    private static partial Regex InlineDataImage();
}
