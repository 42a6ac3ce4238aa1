/*
 * Builds the chat timeline's tool-call elements from a presentation context and timeline items. An
 * activity group formats its summary from localized count templates, turns each top-level grouped
 * tool into a ToolResultCard component and appends work entries after them. BuildStandaloneCore
 * draws one tool row, reading and writing expansion state under a key made from session id,
 * timeline generation and entry id. Inline rows and side-panel details share the Details sequence,
 * which yields input, output and the full-output action in that order. A body that is closing
 * stays mounted and shrinks over a fixed duration before it is dropped.
 */
using System.Globalization;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Chat;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Chat;

/// <summary>
/// Draws tool calls: an activity group's collapsible summary, one tool's inline card with its
/// input, output and nested calls, and the side panel's details of one call.
/// </summary>
internal static class ToolCallCardRenderer
{
    /// <summary>
    /// Length of the shrink played when an open body collapses; activity groups and single tool
    /// rows both use it.
    /// </summary>
    private const int CloseMilliseconds = 240;

    /// <summary>The row's title beside a chevron pointing down when open, right when closed.</summary>
    internal static Element BuildDisclosureHeader(bool expanded, Element title) =>
        HStack(6,
            ReactorChatNotices.Glyph(expanded ? "\uE70D" : "\uE76C").WithKey("chevron"),
            title.WithKey("title"));

    /// <summary>What one tool row says: its title, else its command, else its verb and target, else the subagent it launched.</summary>
    internal static string? RowText(ChatToolRowView view) =>
        view.Title
        ?? view.Command
        ?? (view.Verb is { } verb
            ? string.Join(' ', new[] { ChatMarkdownPresentation.Localized($"Chat_ToolVerb_{verb}", verb.ToString()), view.Target }.Where(part => !string.IsNullOrEmpty(part)))
            : null)
        ?? view.Subagent?.Label;

    /// <summary>
    /// Builds one activity group: a title from the live headline or the formatted counts, and a
    /// body of nested tool cards followed by work entries. revealDetails gates the body's reveal
    /// animation, and the whole card enters on mount only when animateEntrance is set and reduced
    /// motion is off.
    /// </summary>
    internal static Element BuildActivityCore(
        ChatTimelinePresentationContext timeline,
        ChatToolActivityRow activity,
        bool expanded,
        Action<bool> onExpanded,
        Func<ChatTimelineItem, Element>? buildWorkEntry,
        bool animateEntrance,
        bool reducedMotion,
        bool highlighted,
        Action<bool> setHovered,
        Action<bool> setFocused,
        bool revealDetails,
        bool closing,
        ChatToolActivityHeadline? headline,
        bool showDisclosureIcon)
    {
        // A live headline names the tool at work; otherwise the group reads as its counts.
        var summary = ChatToolActivityFormatter.Format(activity.Summary, Templates());
        // A null headline or an empty headline title falls back to the count summary, which is
        // also passed to the frame as its accessible text.
        var title = headline is { Title.Length: > 0 } ? headline.Title : summary;
        // Only the headline's running flag styles the title as active; with no headline it is
        // false.
        var titleElement = ChatVisuals.ActivityText(title, headline?.Running == true);
        // Grouping by nesting first means only top-level nodes become cards here, each receiving
        // its own children. When buildWorkEntry is null every work entry yields null and is
        // filtered out, so the group shows tools only. The 'tool:' and 'work:' key prefixes keep a
        // tool and a work entry with the same id distinct.
        var children = ChatToolActivityPresentation.GroupNested(activity.Tools)
            .Select(node => Factories.Component<ToolResultCard, ToolResultCardProps>(
                    new ToolResultCardProps(timeline, node.Tool, false, node.Children))
                .WithKey("tool:" + node.Tool.Id))
            .Concat((activity.Work ?? []).Select(entry => buildWorkEntry?.Invoke(entry).WithKey("work:" + entry.Id)))
            .Where(element => element is not null)
            .ToArray();
        // Keeping the body while closing lets ShrinkWhen play its collapse; once closing ends and
        // expanded is false, the body becomes Empty.
        Element body = expanded || closing
            ? ChatMotion.Host(VStack(2, children!)).ShrinkWhen(closing, CloseMilliseconds).EnterOnMount(enabled: revealDetails)
            : Empty();
        // The frame is treated as expanded during closing as well, so its header matches the body
        // that is still visible; the automation id comes from the activity key.
        var card = ReactorChatNotices.DisclosureFrame(
            showDisclosureIcon ? BuildDisclosureHeader(expanded, titleElement) : titleElement,
            body,
            summary,
            "ChatToolActivity_" + ReactorChatNotices.AutomationSuffix(activity.Key),
            expanded || closing,
            onExpanded);
        // Pointer and focus changes report back through the setters; the background highlight
        // itself follows the caller's highlighted flag.
        return Hover(card, highlighted, setHovered, setFocused)
            .EnterOnMount(enabled: animateEntrance && !reducedMotion);
    }

    /// <summary>
    /// Builds one tool row: a status glyph, a title and an optional diff badge, with the details
    /// and any nested calls underneath while it is open or closing. Nested rows indent their body
    /// by 16 instead of 24.
    /// </summary>
    internal static Element BuildStandaloneCore(
        ChatTimelinePresentationContext timeline,
        ChatTimelineItem entry,
        bool isNested,
        ChatToolOutputResult? output,
        Element fullOutputAction,
        Action closeOperation,
        bool highlighted,
        Action<bool> setHovered,
        Action<bool> setFocused,
        Action<string, bool> onToggle,
        IReadOnlyList<ChatToolCallNode>? children,
        bool revealDetails,
        IReadOnlySet<string> closingKeys,
        string? toggledKey)
    {
        var key = ChatToolActivityPresentation.ToolRowKey(timeline.SessionId, timeline.TimelineGeneration, entry.Id);
        // A null expansion state reads as collapsed.
        var expanded = timeline.ToolExpansionState?.IsExpanded(key, timeline.ToolCallsCollapseVersion) ?? false;
        // A row whose key is in closingKeys keeps its body for the shrink animation even though it
        // is no longer expanded.
        var closing = closingKeys.Contains(key);
        var outcome = ChatToolActivityPresentation.Outcome(entry);
        // Falls back to the tool's display name when the row view has no title, command, verb or
        // subagent label.
        var title = RowText(ChatToolRowPresentation.Resolve(entry, timeline.ChildThreads)) ?? ChatToolRowPresentation.DisplayName(entry.ToolName);
        var header = new List<Element>
        {
            StatusGlyph(outcome).WithKey("status"),
            ChatVisuals.ActivityText(title, outcome == "running").WithKey("title"),
        };
        // The badge appears only when diff stats resolve for the entry; for example, 12 added and
        // 3 removed lines show as +12 −3.
        if (ChatToolDiffStats.Resolve(entry) is { } diff)
            header.Add(ReactorChatNotices.Muted($"+{diff.Added} −{diff.Removed}").WithKey("diff"));

        Element body = Empty();
        if (expanded || closing)
        {
            // Children are built with the nested flag set, so their bodies use the smaller indent;
            // a null children list gives no nested cards.
            var nested = (children ?? [])
                .Select(node => Factories.Component<ToolResultCard, ToolResultCardProps>(
                        new ToolResultCardProps(timeline, node.Tool, true, node.Children))
                    .WithKey("tool:" + node.Tool.Id));
            // Details use the preview form here, so long output is trimmed. The reveal animation
            // plays only for the row that was just toggled, not for rows that are already open
            // when the list renders again.
            body = ChatMotion.Host(VStack(6, [.. Details(entry, output, fullOutputAction, preview: true), .. nested]))
                .ShrinkWhen(closing, CloseMilliseconds)
                .EnterOnMount(enabled: revealDetails && toggledKey == key);
        }
        var card = ReactorChatNotices.DisclosureFrame(
            BuildDisclosureHeader(expanded, HStack(6, header.ToArray())),
            body.Margin(isNested ? 16 : 24, 4, 0, 8),
            title,
            "ChatToolCall_" + ReactorChatNotices.AutomationSuffix(entry.Id),
            expanded || closing,
            value =>
            {
                // The explicit choice is recorded before the close callback and the toggle
                // notification run, so both see the new state.
                timeline.ToolExpansionState?.SetExplicit(key, value, timeline.ToolCallsCollapseVersion);
                // Only collapsing runs closeOperation; expanding does not.
                if (!value)
                    closeOperation();
                onToggle(key, value);
            });
        return Hover(card, highlighted, setHovered, setFocused);
    }

    /// <summary>One call in the side panel: its name, whole input and output, and the full-output action.</summary>
    internal static Element BuildPanelDetailsCore(ChatTimelineItem entry, ChatToolOutputResult? output, Element fullOutputAction) =>
        VStack(8, [
            ReactorChatTimeline.Text(ChatToolRowPresentation.DisplayName(entry.ToolName), 14, Microsoft.UI.Text.FontWeights.SemiBold, "TextFillColorPrimaryBrush").WithKey("name"),
            .. Details(entry, output, fullOutputAction, preview: false)])
            .Margin(16);

    /// <summary>
    /// Wraps one item as a panel ToolResultCard with the nested flag off and no children, passing
    /// active through as IsActive.
    /// </summary>
    internal static Element BuildPanelDetails(ChatTimelinePresentationContext timeline, ChatTimelineItem item, bool active) =>
        Factories.Component<ToolResultCard, ToolResultCardProps>(
            new ToolResultCardProps(timeline, item, false, IsPanel: true, IsActive: active));

    /// <summary>
    /// Yields input code, then output code, then the full-output action, which is always last and
    /// always present. Input prefers the input-details preview over the serialized tool arguments,
    /// and blank input is skipped.
    /// </summary>
    private static IEnumerable<Element> Details(ChatTimelineItem entry, ChatToolOutputResult? output, Element fullOutputAction, bool preview)
    {
        var input = entry.ToolInputDetails?.Preview ?? entry.ToolArgs?.ToJsonString();
        if (!string.IsNullOrWhiteSpace(input))
            yield return Code(input, entry).WithKey("input");
        // A loaded full output replaces the transcript's preview.
        var text = output?.Output ?? entry.ToolOutput;
        // Only null or empty output is skipped, so output made only of whitespace still shows.
        if (!string.IsNullOrEmpty(text))
        {
            var shown = text;
            // In preview mode PreviewOutput cuts the text, and a localized count of the hidden
            // lines is appended; for example, 3 hidden lines add a last line reading "… 3 more
            // lines". Panel details show the whole text.
            if (preview)
            {
                var (visible, hidden) = ChatToolRowPresentation.PreviewOutput(text);
                shown = hidden > 0
                    ? visible + "\n" + string.Format(CultureInfo.CurrentCulture, ChatMarkdownPresentation.Localized("Chat_ToolOutput_MoreLines", "… {0} more lines"), hidden)
                    : visible;
            }
            // Output is passed with no entry, so only the input gets syntax colouring.
            yield return Code(shown, null).WithKey("output");
        }
        yield return fullOutputAction;
    }

    /// <summary>Code text in the code font; a tool's input is coloured by its syntax.</summary>
    private static Element Code(string text, ChatTimelineItem? entry) =>
        ChatVisuals.ThemedCorner(Border(null)
            .Set(border =>
            {
                // Reuses the border's existing rich text block when one is present, so later
                // renders update the same block; the code font and syntax colouring are applied
                // again on every pass.
                var block = border.Child as RichTextBlock ?? new RichTextBlock { IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
                border.Child = block;
                ChatVisuals.ApplyCodeFont(block);
                ChatToolInputSyntax.Apply(block, text, entry);
            })
            .Padding(10, 6)
            .Background(Theme.Ref("SubtleFillColorSecondaryBrush")), 6);

    /// <summary>
    /// Maps outcome strings to status icons: a spinner for running, critical and caution colours
    /// for failed and blocked, and a default glyph for any other value.
    /// </summary>
    private static Element StatusGlyph(string outcome) => outcome switch
    {
        "running" => ChatVisuals.SubagentSpinner(12),
        "failed" => ReactorChatNotices.Glyph("\uEA39", "SystemFillColorCriticalBrush"),
        "blocked" => ReactorChatNotices.Glyph("\uE72E", "SystemFillColorCautionBrush"),
        _ => ReactorChatNotices.Glyph("\uE73E"),
    };

    /// <summary>
    /// Wraps a card in a rounded border whose background shows the caller's highlight. Pointer
    /// enter and exit, and focus got and lost, each report through their own setter.
    /// </summary>
    private static Element Hover(Element card, bool highlighted, Action<bool> setHovered, Action<bool> setFocused) =>
        Border(card)
            .Background(Theme.Ref(highlighted ? "SubtleFillColorSecondaryBrush" : "SubtleFillColorTransparentBrush"))
            .CornerRadius(6)
            .OnPointerEntered((_, _) => setHovered(true))
            .OnPointerExited((_, _) => setHovered(false))
            .OnGotFocus((_, _) => setFocused(true))
            .OnLostFocus((_, _) => setFocused(false));

    /// <summary>
    /// Builds a new template set on every call from localized strings with English fallbacks, in
    /// one-and-many pairs per kind, with {0} as the count placeholder.
    /// </summary>
    private static ChatToolActivityFormatTemplates Templates() => new(
        L("Chat_ToolActivity_CommandOne", "Ran {0} command"),
        L("Chat_ToolActivity_CommandMany", "Ran {0} commands"),
        L("Chat_ToolActivity_ReadOne", "Read {0} file"),
        L("Chat_ToolActivity_ReadMany", "Read {0} files"),
        L("Chat_ToolActivity_EditOne", "Edited {0} file"),
        L("Chat_ToolActivity_EditMany", "Edited {0} files"),
        L("Chat_ToolActivity_WriteOne", "Wrote {0} file"),
        L("Chat_ToolActivity_WriteMany", "Wrote {0} files"),
        L("Chat_ToolActivity_SearchOne", "Ran {0} search"),
        L("Chat_ToolActivity_SearchMany", "Ran {0} searches"),
        L("Chat_ToolActivity_FetchOne", "Fetched {0} page"),
        L("Chat_ToolActivity_FetchMany", "Fetched {0} pages"),
        L("Chat_ToolActivity_GenericOne", "Used {0} tool"),
        L("Chat_ToolActivity_GenericMany", "Used {0} tools"),
        L("Chat_ToolActivity_Running", "Running"),
        L("Chat_ToolActivity_ToolFallback", "Tool"));

    /// <summary>
    /// Localized string for the key, or the fallback.
    /// </summary>
    private static string L(string key, string fallback) => ChatMarkdownPresentation.Localized(key, fallback);
}
