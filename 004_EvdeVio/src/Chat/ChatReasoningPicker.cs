/*
 * Renders a button that shows the effective reasoning effort with a gauge and opens a toggle menu
 * for choosing another level. It also merges streamed reasoning blocks into the chat timeline. The
 * picker keeps a ref to its mounted button and a liveness flag, so that menu clicks and the menu's
 * Opening handler stop acting after unmount. Reconcile marks streamed items as persisted once a
 * matching saved entry exists. Project filters reasoning rows by the visibility flags and inserts
 * unsaved stream items as synthetic "thinking:" rows.
 */
namespace EvdeVio.Chat;

using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using F = Microsoft.UI.Reactor.Factories;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Chat;
using SelvaVia.Shared;

internal sealed record ChatReasoningPickerProps(
    IReadOnlyList<ThinkingLevelOption> Levels,
    string? CurrentLevel,
    string CurrentLabel,
    bool Enabled,
    Action<string> Select,
    string? DefaultLevel = null)
{
    /// <summary>
    /// A null or empty CurrentLevel falls back to DefaultLevel. For example, CurrentLevel "" with
    /// DefaultLevel "medium" gives "medium".
    /// </summary>
    public string? EffectiveLevel => string.IsNullOrEmpty(CurrentLevel) ? DefaultLevel : CurrentLevel;
}

internal sealed class ChatReasoningPicker : Component<ChatReasoningPickerProps>
{
    public override Element Render()
    {
        var p = Props;
        var anchor = UseRef<Button?>(null);
        var active = UseRef(true);
        // The cleanup clears the liveness flag so late clicks are ignored, detaches the Opening
        // handler, hides any open flyout and drops the button reference.
        UseEffect(() =>
        {
            active.Current = true;
            return () =>
            {
                active.Current = false;
                if (anchor.Current?.Flyout is MenuFlyout menu) menu.Opening -= RestoreSelection;
                anchor.Current?.Flyout?.Hide();
                anchor.Current = null;
            };

        });
        var title = ChatMarkdownPresentation.Localized("Chat_Composer_Effort_Title", "Effort");
        // This is -1 when the effective level is null or not among Levels. The gauge also gets the
        // level count and whether the level is "off".
        var effectiveIndex = p.Levels.ToList().FindIndex(level => level.Id == p.EffectiveLevel);
        // The button is enabled only when Enabled is true and at least one level exists.
        // OnMountAdd stores the real Button so the effect cleanup can reach its flyout.
        var picker = F.Button(F.Grid([GridSize.Auto, GridSize.Star(1), GridSize.Auto, GridSize.Auto], [GridSize.Auto],
            F.Component<ChatEffortGauge, ChatEffortGaugeProps>(new(effectiveIndex, p.Levels.Count, p.EffectiveLevel == "off")),
            F.TextBlock(title).Set(ChatVisuals.StyleFlyoutBody).Margin(left: 12).Grid(column: 1),
            F.TextBlock(p.CurrentLabel).Set(ChatVisuals.StylePickerValue).Margin(8, 0).Grid(column: 2),
            F.TextBlock("\uE76C").FontSize(12).FontFamily(EvdeVio.Helpers.FluentIconCatalog.SymbolThemeFontFamily).AccessibilityHidden().Grid(column: 3))).SubtleButton()
            .MinHeight(0).Padding(10, 3, 10, 4).CornerRadius(4).HAlign(HorizontalAlignment.Stretch).HorizontalContentAlignment(HorizontalAlignment.Stretch)
            .AutomationId("ChatReasoningPicker").AutomationName($"{title}: {p.CurrentLabel}")
            .IsEnabled(p.Enabled && p.Levels.Count > 0).OnMountAdd(control => anchor.Current = (Button)control);
        // Each item starts checked when its id equals the effective level. The click handler reads
        // the current Props rather than p, and calls Select only while the component is still
        // active and enabled and the level is still offered.
        return F.MenuFlyout(picker, p.Levels.Select(level => F.ToggleMenuItem(level.Label, level.Id == p.EffectiveLevel,
            _ => { if (active.Current && Props.Enabled && Props.Levels.Any(option => option.Id == level.Id)) Props.Select(level.Id); })).ToArray())
                .Set(menu =>
                {
                    ChatVisuals.StylePicker(menu); menu.Placement = FlyoutPlacementMode.Right;
                    // Removing the handler before adding it keeps repeated Set calls from
                    // attaching it more than once.
                    menu.Opening -= RestoreSelection; menu.Opening += RestoreSelection;
                    // This relies on menu.Items lining up index for index with p.Levels, because
                    // the items were built from Levels in the same order. The automation id
                    // carries the level id that RestoreSelection reads.
                    for (var index = 0; index < menu.Items.Count; index++)
                    {
                        menu.Items[index].IsEnabled = Props.Enabled;
                        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(menu.Items[index], p.Levels[index].Id);
                    }
                });
    }
    /// <summary>
    /// A toggle item flips its own IsChecked when clicked. On each opening, this recomputes every
    /// item's checked state from its automation id and the current EffectiveLevel.
    /// </summary>
    private void RestoreSelection(object? sender, object e)
    {
        foreach (var item in ((MenuFlyout)sender!).Items.OfType<ToggleMenuFlyoutItem>())
            item.IsChecked = Microsoft.UI.Xaml.Automation.AutomationProperties.GetAutomationId(item) == Props.EffectiveLevel;
    }
}

internal static class ChatReasoningPresentation
{
    private const string PreviewPrefix = "thinking:";

    /// <summary>
    /// Each unpersisted receipt that matches a timeline entry is rewritten with Persisted set to
    /// true. When no item changes, items stays the original list, so the reference comparison
    /// returns the input timeline untouched.
    /// </summary>
    internal static ChatTimelineState Reconcile(ChatTimelineState timeline, IReadOnlyDictionary<string, ChatEntryMetadata>? metadata)
    {
        var stream = timeline.ReasoningStream;
        if (stream is null) return timeline;
        var items = stream.Items;
        for (var index = 0; index < items.Count; index++)
        {
            var receipt = items[index].Receipt;
            if (receipt is not { Persisted: false } || !timeline.Entries.Any(entry => Matches(entry, metadata, receipt))) continue;
            items = items.SetItem(index, items[index] with { Receipt = receipt with { Persisted = true } });
        }
        return items == stream.Items ? timeline : timeline with { ReasoningStream = stream with { Items = items } };
    }

    // Prefer the entry's own presentation; otherwise use the saved metadata.
    private static ChatMessagePresentation? Facts(ChatTimelineItem entry, IReadOnlyDictionary<string, ChatEntryMetadata>? metadata)
        => entry.Presentation ?? (metadata?.GetValueOrDefault(entry.Id) is { } saved ? saved.Presentation : null);

    /// <summary>
    /// An entry matches only when its facts exist, it is not imported, it is an assistant message
    /// (by role or by kind), and its RunId and MessageId both equal the receipt's.
    /// </summary>
    private static bool Matches(ChatTimelineItem entry, IReadOnlyDictionary<string, ChatEntryMetadata>? metadata, ChatReasoningReceipt receipt)
    {
        var facts = Facts(entry, metadata);
        return facts is { IsImported: false } &&
            (facts.SourceRole == "assistant" || entry.Kind is ChatTimelineItemKind.Assistant or ChatTimelineItemKind.Reasoning) &&
            facts.RunId == receipt.RunId && facts.MessageId == receipt.MessageId;
    }

    /// <summary>
    /// Preview rows, recognised by the prefix, are active when their BlockId is the stream's active
    /// item. Other rows are active when they are streaming and their id is activeReasoningId.
    /// </summary>
    internal static bool IsActive(ChatTimelineItem entry, ChatReasoningStream? stream, string? activeReasoningId)
        => entry.Id.StartsWith(PreviewPrefix, StringComparison.Ordinal)
            ? stream?.ActiveItemId is { } itemId && entry.Presentation?.BlockId == itemId
            : entry.IsStreaming && entry.Id == activeReasoningId;

    internal static IReadOnlyList<ChatTimelineItem> Project(
        IReadOnlyList<ChatTimelineItem> entries,
        ChatReasoningStream? stream,
        bool showReasoning,
        bool showPreview,
        IReadOnlyDictionary<string, ChatEntryMetadata>? metadata = null)
    {
        // Non-reasoning rows are always kept. Reasoning rows need non-blank text, and then
        // showPreview decides for streaming rows and showReasoning decides for finished ones.
        var rows = entries.Where(entry => entry.Kind != ChatTimelineItemKind.Reasoning ||
            ((entry.IsStreaming ? showPreview : showReasoning) && !string.IsNullOrWhiteSpace(entry.Text))).ToList();
        if (!showPreview || stream is null) return rows;
        // This maps each original entry id to its index. ToDictionary throws if two entries share
        // an id.
        var positions = entries.Select((entry, index) => (entry.Id, index)).ToDictionary(pair => pair.Id, pair => pair.index, StringComparer.Ordinal);
        // This tracks the last preview placed after each anchor, so consecutive blocks keep their
        // order. For example, blocks after entry "a": the first becomes P1 with a→P1, and the next
        // looks up P1 and goes after it.
        var lastPreviewByAnchor = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < stream.Items.Count; index++)
        {
            var item = stream.Items[index];
            if (string.IsNullOrWhiteSpace(item.Text)) continue;
            var receipt = item.Receipt;
            var saved = receipt is null ? null : entries.FirstOrDefault(entry => Matches(entry, metadata, receipt));
            var settledLocally = item.Receipt?.Persisted == true;
            // When reasoning is shown, a saved or locally settled block is already represented by
            // its saved row.
            if (showReasoning && (saved is not null || settledLocally)) continue;
            // With a saved match, the block goes before the first row at or after the saved
            // entry's original position. Inserted preview rows have no position and are passed
            // over.
            var insertion = saved is null ? -1 : rows.FindIndex(row => positions.TryGetValue(row.Id, out var position) && position >= positions[saved.Id]);
            // Without a saved match, a block that is not the last one stays after
            // the row it followed, when that row belongs to this run.
            if (insertion < 0 && saved is null && index < stream.Items.Count - 1 && item.AfterEntryId is { } beforeId)
            {
                var anchorId = lastPreviewByAnchor.GetValueOrDefault(beforeId, beforeId);
                var anchorIndex = rows.FindIndex(row =>
                    row.Id == anchorId && (Facts(row, metadata)?.RunId == stream.RunId || row.ToolRunId == stream.RunId));
                if (anchorIndex >= 0) insertion = anchorIndex + 1;
            }
            // Serialising run id and item id as a JSON array keeps the pair distinct from other
            // pairs.
            var id = PreviewPrefix + System.Text.Json.JsonSerializer.Serialize(new[] { stream.RunId, item.ItemId });
            // With no insertion point found, the block is appended at the end.
            rows.Insert(insertion >= 0 ? insertion : rows.Count, new ChatTimelineItem(id, ChatTimelineItemKind.Reasoning, item.Text,
                IsStreaming: true, Presentation: new ChatMessagePresentation(
                    null, stream.RunId, null, item.ItemId, false, null, null, null, null,
                    null, null, null, null, null, null, false, null, false, false, null, null, null,
                    null, null, false, null, false, null, null, null)));
            if (item.AfterEntryId is { } afterId) lastPreviewByAnchor[afterId] = id;
        }
        return rows;
    }
}
