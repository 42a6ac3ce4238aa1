using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvdeVio.Helpers;

namespace EvdeVio.Chat;

/// <summary>
/// How chat markdown looks: the block builders handed to the markdown renderer, the spacing of a
/// message's blocks, and the text colours of prose and user messages.
/// </summary>
internal static class ChatMarkdownPresentation
{
    private const double BlockSpacing = 10;

    /// <summary>The resource string, or the fallback when the resource file lacks the key.</summary>
    internal static string Localized(string key, string fallback)
    {
        var value = LocalizationHelper.GetString(key);
        return !string.IsNullOrEmpty(value) && value != key ? value : fallback;
    }

    internal static Element Heading(int level, string text) =>
        Factories.TextBlock(text)
            .FontSize(level switch { 1 => 20, 2 => 17, 3 => 15, _ => 14 })
            .FontWeight(FontWeights.SemiBold)
            .TextWrapping(TextWrapping.Wrap)
            .IsTextSelectionEnabled(true)
            .Margin(0, level <= 2 ? 6 : 2, 0, 0);

    internal static Element Paragraph(string text) =>
        Factories.TextBlock(text).FontSize(14).LineHeight(22).TextWrapping(TextWrapping.Wrap).IsTextSelectionEnabled(true);

    /// <summary>A code block: the language over the code, which scrolls sideways, and a copy button.</summary>
    internal static Element CodeBlock(string code, string? language, Func<string, bool> tryCopy)
    {
        var text = Factories.TextBlock(code).FontSize(13).IsTextSelectionEnabled(true)
            .Set(ChatVisuals.ApplyCodeFont).FollowCodeFont()
            .Set(block => block.FlowDirection = FlowDirection.LeftToRight);
        var scroll = Factories.ScrollViewer(text) with
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Enabled,
        };
        return ChatVisuals.ThemedCorner(Factories.Border(Factories.Grid(
                    new[] { GridSize.Star(1), GridSize.Auto },
                    new[] { GridSize.Auto, GridSize.Auto },
                    Factories.TextBlock(language ?? string.Empty).FontSize(11).Foreground(Theme.Ref("ChatSecondaryTextBrush"))
                        .IsVisible(!string.IsNullOrEmpty(language)).Grid(0, 0),
                    scroll.Margin(0, 4, 0, 0).Grid(1, 0, 1, 2),
                    Factories.Component<ChatCopyButton, ChatCopyButtonProps>(new ChatCopyButtonProps(
                            "Code", code, Localized("Chat_CopyCode", "Copy code"), tryCopy, UseInstanceAutomationId: true))
                        .VAlign(VerticalAlignment.Top).Grid(0, 1)))
                .Padding(12, 8)
                .Background(Theme.Ref("SubtleFillColorSecondaryBrush"))
                .BorderBrush(Theme.Ref("ChatStrokeBrush"))
                .BorderThickness(1), 8);
    }

    /// <summary>Spaces the rendered blocks of one message; a user message is set tighter.</summary>
    internal static Element MessageBlocks(Element markdown, bool user) =>
        markdown is StackElement stack ? stack with { Spacing = user ? BlockSpacing / 2 : BlockSpacing } : markdown;

    /// <summary>
    /// Prose takes the chat text colour, a user message the user text colour; inline code takes the
    /// theme's inline code colour for the control's light or dark theme once mounted.
    /// </summary>
    internal static Element WithInlineStyling(Element blocks, bool user) =>
        blocks.Foreground(Theme.Ref(user ? "ChatUserTextBrush" : "ChatProseTextBrush"))
            .OnMountAdd(control =>
            {
                if (ChatVisuals.InlineCodeColors is { } colors)
                    control.Resources["ChatInlineCodeBrush"] = new SolidColorBrush(
                        control.ActualTheme == ElementTheme.Light ? colors.Light : colors.Dark);
            });
}
