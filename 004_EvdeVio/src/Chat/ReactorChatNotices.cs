/*
 * Builds the muted, centred annotation rows that the chat timeline shows for run failures, learned
 * skills, model fallbacks and system notices. Build picks a layout from the notice kind and the
 * presentation data. That data comes from the entry itself, or else from the timeline's metadata
 * keyed by entry id. A kind whose data is absent falls through to the timeline's generic status
 * row. Plain notices are a ruled system line over an optional markdown body. Failures and
 * collapsed system notices go through a disclosure component whose callback receives the expanded
 * flag and its setter and returns a DisclosureFrame. Widths derive from LabelMaxWidth, so ruled
 * labels track the viewport.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using SelvaVia.Chat;
using SelvaVia.Shared;
using EvdeVio.Helpers;
using static Microsoft.UI.Reactor.Factories;
namespace EvdeVio.Chat;

/// <summary>Muted status annotation presentation. Owns no content state.</summary>
internal static class ReactorChatNotices
{
    /// <summary>
    /// Also used as the font size for muted text and for the failure summary's code font, not only
    /// for icons.
    /// </summary>
    private const double GlyphSize = 12;
    private const string MutedBrush = "TextFillColorSecondaryBrush";
    /// <summary>
    /// Also reused as the left indent of a collapsed system notice's body, so the body lines up
    /// past the hairline width.
    /// </summary>
    private const double HairlineMinWidth = 24;
    private const double HairlineGap = 8;
    /// <summary>
    /// Floor for LabelMaxWidth, so labels stay readable in very narrow viewports.
    /// </summary>
    private const double MinLabelWidth = 120;
    internal static double NameMaxWidth => 176;
    /// <summary>
    /// Failure summaries taller than this scroll inside their box instead of growing the row.
    /// </summary>
    private const double ErrorDetailsMaxHeight = 160;

    /// <summary>
    /// Each guarded arm needs its payload to be present; if the guard fails, the entry drops to the
    /// generic status row. LegacySkill has no guard and renders the entry's raw text under a fixed
    /// "Learned" line.
    /// </summary>
    internal static Element Build(ReactorTimelineRow row, ChatTimelineItem entry, ChatNoticeKind kind)
    {
        // The entry's own presentation wins; the metadata lookup runs only when it is null, and
        // both sources may yield null.
        var presentation = entry.Presentation ?? row.Props.Timeline.EntryMetadata?.GetValueOrDefault(entry.Id)?.Presentation;
        var labelWidth = LabelMaxWidth(row);
        return kind switch
        {
            ChatNoticeKind.RunFailure when presentation?.RunFailure is { } failure =>
                Disclosure(row, entry, (expanded, onExpanded) => BuildRunFailure(row, entry, failure, expanded, onExpanded)),
            ChatNoticeKind.SkillLearned when presentation?.SkillChanges is { } changes =>
                Component<ReactorSkillLearnedNotice, ReactorSkillLearnedNoticeProps>(new ReactorSkillLearnedNoticeProps(
                    changes,
                    row.Props.Timeline.SkillUndo,
                    entry.Id,
                    labelWidth)),
            ChatNoticeKind.LegacySkill => Notice(
                SystemLine("\uEA80",
                           L("Chat_SkillLearned_Label", "Learned"),
                           labelWidth),
                Body(row, entry.Text)),
            ChatNoticeKind.ModelFallback when presentation?.ModelFallback is { } fallback =>
                Notice(
                    SystemLine(null, ChatNoticePresentation.FallbackLabel(fallback, L), labelWidth),
                    ChatNoticePresentation.FallbackReason(fallback, L) is { } reason
                        ? Muted(reason, MutedBrush)
                            .TextAlignment(global::Microsoft.UI.Xaml.TextAlignment.Center)
                            .HAlign(HorizontalAlignment.Center)
                            .MaxWidth(labelWidth)
                        : null),
            ChatNoticeKind.System when ChatNoticePresentation.ResolveSystem(presentation, entry.Text, L) is { } view =>
                BuildSystem(row, entry, view, labelWidth),
            _ => ReactorChatTimeline.BuildGenericStatus(entry),
        };
    }

    private static Element BuildSystem(ReactorTimelineRow row, ChatTimelineItem entry, ChatSystemNoticeView view, double labelWidth)
    {
        // Only the Compass icon gets its own glyph; every other icon value shares the second one.
        var glyph = view.Icon == ChatSystemNoticeIcon.Compass ? "\uE812" : "\uEEA1";
        // An empty string, not null, when hidden, so the later Length checks and SystemLine's
        // metric test both skip it.
        var time = view.ShowTimestamp ? ReactorChatTimeline.FooterText(row, entry) : string.Empty;
        // Collapsing only happens when there is text to hide; otherwise the notice renders flat,
        // and a blank text makes Body return null so only the line shows.
        if (!view.Collapsed || string.IsNullOrWhiteSpace(view.Text))
        {
            return Notice(
                SystemLine(glyph, view.Label, labelWidth, time),
                Body(row, view.Text)?.MaxWidth(labelWidth).HAlign(HorizontalAlignment.Center));
        }

        return Disclosure(row, entry, (expanded, onExpanded) =>
        {
            var title = new List<Element>
            {
                Glyph(glyph).WithKey("icon"),
                ChatVisuals.ActivityText(view.Label, false).WithKey("label"),
            };
            if (time.Length > 0)
            {
                title.Add(ChatVisuals.ActivityText("· " + time, false).WithKey("time"));
            }

            // The accessible name folds the time in as "label, time" when one is shown, matching
            // the visible title.
            return DisclosureFrame(
                HStack(6, title.ToArray()),
                ReactorChatTimeline.BuildSafeMarkdown(view.Text, row.Props.TryCopyText, true)
                    .Margin(HairlineMinWidth, 4, 0, 8),
                time.Length == 0 ? view.Label : view.Label + ", " + time,
                "ChatSystemNotice_" + AutomationSuffix(entry.Id),
                expanded,
                onExpanded);
        });
    }

    private static Element BuildRunFailure(ReactorTimelineRow row, ChatTimelineItem entry, ChatRunFailureNotice failure, bool expanded, Action<bool> onExpanded)
    {
        var title = ChatNoticePresentation.RunFailureTitle(failure, L);
        var titleChildren = new List<Element>
        {
            Glyph("\uEA39", "SystemFillColorCriticalBrush").WithKey("icon"),
            ChatVisuals.ActivityText(title, false).WithKey("title"),
        };
        var automationName = title;
        // A count of 3 adds "· 3 times" to the title (with the fallback format) and appends ", 3
        // times" to the accessible name; a count of 1 or less adds nothing.
        if (row.NoticeRepeatCount > 1)
        {
            var repeat = string.Format(System.Globalization.CultureInfo.CurrentCulture, L("Chat_RunFailure_RepeatCount", "{0} times"), row.NoticeRepeatCount);
            titleChildren.Add(ChatVisuals.ActivityText("· " + repeat, false).WithKey("count"));
            automationName += ", " + repeat;
        }
        var label = L("Chat_RunFailure_ErrorDetails", "Error details");
        var detailChildren = new List<Element>();
        // The lead line is optional; the full summary always follows in code font, so the lead
        // never replaces it.
        if (ChatNoticePresentation.RunFailureLead(failure.Summary) is { } lead)
        {
            detailChildren.Add(ReactorChatTimeline.Text(lead, 13, null, "TextFillColorPrimaryBrush")
                .IsTextSelectionEnabled(true)
                .WithKey("lead"));
        }
        // The star column holds the scroller and the auto column the copy button, so the button
        // keeps its size while the text wraps. Horizontal scrolling is disabled to force wrapping,
        // and the scroller is a tab stop so keyboard users can reach and scroll long errors.
        detailChildren.Add(Border(Grid(
                new[] { GridSize.Star(1), GridSize.Auto },
                new[] { GridSize.Auto },
                ScrollViewer(ChatVisuals.FollowCodeFont(
                                 TextBlock(failure.Summary)
                                     .FontFamily(ChatVisuals.CodeFontFamily)
                                     .FontSize(GlyphSize)
                                     .TextWrapping(global::Microsoft.UI.Xaml.TextWrapping.Wrap)
                                     .Foreground(Theme.Ref("TextFillColorPrimaryBrush"))
                                     .IsTextSelectionEnabled(true)
                                     .Set(text => text.FlowDirection = global::Microsoft.UI.Xaml.FlowDirection.LeftToRight)))
                    .MaxHeight(ErrorDetailsMaxHeight)
                    .IsTabStop(true)
                    .Set(scroll => scroll.HorizontalScrollBarVisibility = global::Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled)
                    .AutomationName(label)
                    .AutomationId("ChatRunFailureDetails_" + AutomationSuffix(entry.Id))
                    .VAlign(VerticalAlignment.Top)
                    .Grid(0, 0, 1, 1),
                Component<ChatCopyButton, ChatCopyButtonProps>(new ChatCopyButtonProps(
                            "RunFailure_" + AutomationSuffix(entry.Id),
                            failure.Summary,
                            L("Chat_RunFailure_CopyError", "Copy error"),
                            row.Props.TryCopyText))
                    .VAlign(VerticalAlignment.Top)
                    .Margin(8, 0, 0, 0)
                    .Grid(0, 1, 1, 1))).Padding(10, 8)
            .CornerRadius(6).Background(Theme.Ref("SubtleFillColorSecondaryBrush"))
            .BorderBrush(Theme.Ref("ControlStrokeColorDefaultBrush")).BorderThickness(1)
            .WithKey("details"));
        // Unlike the system-notice disclosure, this passes ruledLabelWidth, so the failure header
        // is capped and centred between hairlines.
        return DisclosureFrame(
                       HStack(6, titleChildren.ToArray()),
                       VStack(8, detailChildren.ToArray()).Margin(0, 4, 0, 8),
                       automationName,
                       "ChatRunFailure_" + AutomationSuffix(entry.Id),
                       expanded,
                       onExpanded,
                       ruledLabelWidth: LabelMaxWidth(row));
    }

    /// <summary>
    /// The key embeds ToolCallsCollapseVersion. When that version changes, the key changes and the
    /// disclosure is mounted as a new component, dropping any state the old instance held.
    /// </summary>
    private static Element Disclosure(ReactorTimelineRow row, ChatTimelineItem entry, Func<bool, Action<bool>, Element> build) =>
        Component<ReactorNoticeDisclosure, ReactorNoticeDisclosureProps>(new ReactorNoticeDisclosureProps(
                                                                             row.Props.Timeline,
                                                                             entry.Id,
                                                                             build))
            .WithKey($"notice:{entry.Id}:collapse:{row.Props.Timeline.ToolCallsCollapseVersion}");

    /// <summary>
    /// The header comes from the tool-call card renderer, so notices expand like tool rows. With
    /// ruledLabelWidth set, the header is capped to that width and framed by hairlines. Transparent
    /// fill and border, zero padding and the shared tool-row resources keep it visually flush with
    /// tool rows. Unmounting stops any tool-row shimmers.
    /// </summary>
    internal static Element DisclosureFrame(Element title, Element body, string automationName, string automationId, bool expanded, Action<bool> onExpanded, double? ruledLabelWidth = null)
    {
        var header = ToolCallCardRenderer.BuildDisclosureHeader(expanded, title);
        var expander = Expander(automationName, body, expanded, onExpanded);
        var headerContent = ruledLabelWidth is { } width ? Ruled(header.MaxWidth(width)) : header;
        return expander
            .HeaderContent(headerContent)
            .OnUnmount(ChatVisuals.StopToolRowShimmers)
            .MinHeight(32)
            .Padding(0)
            .Background(Theme.Ref("SubtleFillColorTransparentBrush"))
            .BorderBrush(Theme.Ref("SubtleFillColorTransparentBrush"))
            .Resources(ChatVisuals.ToolRowExpanderResources)
            .Set(ChatVisuals.FlushToolRowExpander)
            .HAlign(HorizontalAlignment.Stretch)
            .HorizontalContentAlignment(HorizontalAlignment.Stretch)
            .AutomationName(automationName)
            .AutomationId(automationId)
            .Margin(0, 4, 0, 0);
    }

    /// <summary>
    /// A null body yields the bare line. Either way the result gets the same vertical margin of 8,
    /// so notices space evenly.
    /// </summary>
    private static Element Notice(Element line, Element? body) => body is null
        ? line.Margin(0, 8)
        : VStack(6, line.WithKey("line"), body.WithKey("body")).Margin(0, 8);

    private static Element? Body(ReactorTimelineRow row, string text) =>
        string.IsNullOrWhiteSpace(text) ? null : ReactorChatTimeline.BuildSafeMarkdown(text, row.Props.TryCopyText, true);

    /// <summary>
    /// The glyph and the metric are both optional. The row wraps, so a metric can drop beneath the
    /// label when space is tight. The "·" separator is hidden from accessibility, and the
    /// accessible name reads "label, metric" instead.
    /// </summary>
    internal static Element SystemLine(string? glyph, string label, double labelWidth, string? metric = null)
    {
        var elements = new List<Element>();
        if (glyph is not null)
        {
            elements.Add(Glyph(glyph).WithKey("icon"));
        }
        elements.Add(Muted(label, MutedBrush).TextAlignment(global::Microsoft.UI.Xaml.TextAlignment.Center).WithKey("label"));
        if (!string.IsNullOrEmpty(metric))
        {
            elements.Add(Muted("·", MutedBrush).AccessibilityView(global::Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw).WithKey("separator"));
            elements.Add(Muted(metric, MutedBrush).WithKey("metric"));
        }
        var line = Ruled((FlexRow(elements.ToArray())
            with { Wrap = Microsoft.UI.Reactor.Layout.FlexWrap.Wrap, ColumnGap = 6, RowGap = 2, AlignItems = Microsoft.UI.Reactor.Layout.FlexAlign.Center })
            .MaxWidth(labelWidth));
        return line.AutomationName(string.IsNullOrEmpty(metric) ? label : label + ", " + metric);
    }

    /// <summary>
    /// Star, auto and star columns give each hairline half of the leftover width. Each hairline
    /// keeps at least HairlineMinWidth and sits HairlineGap away from the centred content.
    /// </summary>
    internal static Element Ruled(Element content) => Grid(
            new[] { GridSize.Star(1), GridSize.Auto, GridSize.Star(1) },
            new[] { GridSize.Auto },
            Hairline().Grid(0, 0, 1, 1).Margin(0, 0, HairlineGap, 0),
            content.Grid(0, 1, 1, 1).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center),
            Hairline().Grid(0, 2, 1, 1).Margin(HairlineGap, 0, 0, 0));

    private static Element Hairline() => Border(Empty())
        .Height(1).MinWidth(HairlineMinWidth).VAlign(VerticalAlignment.Center)
        .Background(Theme.Ref("DividerStrokeColorDefaultBrush"));

    /// <summary>
    /// Icon text is hidden from accessibility and ignores the system text scale, so it keeps a
    /// fixed 12-pixel size beside labels that do scale.
    /// </summary>
    internal static TextBlockElement Glyph(string glyph, string brush = "TextFillColorSecondaryBrush") =>
        TextBlock(glyph).FontFamily(FluentIconCatalog.SymbolThemeFontFamily).FontSize(GlyphSize).Foreground(Theme.Ref(brush))
            .VAlign(VerticalAlignment.Center)
            .AccessibilityView(global::Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw)
            .Set(text => text.IsTextScaleFactorEnabled = false);

    internal static TextBlockElement Muted(string text, string brush = "TextFillColorSecondaryBrush") =>
        ReactorChatTimeline.Text(text, GlyphSize, Microsoft.UI.Text.FontWeights.Normal, brush).VAlign(VerticalAlignment.Center);

    /// <summary>
    /// Subtracts 64 from the prose width. A prose width of 600 gives 536, while 150 gives 86, which
    /// is clamped up to 120.
    /// </summary>
    internal static double LabelMaxWidth(ReactorTimelineRow row) =>
        Math.Max(MinLabelWidth, ChatVisuals.ProseWidth(row.Props.ViewportWidth) - 64);

    /// <summary>
    /// Replaces every character that is not a letter or digit with an underscore, so "run-7.a"
    /// becomes "run_7_a" for use in automation ids.
    /// </summary>
    internal static string AutomationSuffix(string value) =>
        new(value.Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());

    /// <summary>
    /// Looks up a localized string, passing the English fallback along with the key.
    /// </summary>
    internal static string L(string key, string fallback) => ChatMarkdownPresentation.Localized(key, fallback);
}
