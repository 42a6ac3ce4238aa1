/*
 * Builds the sessions part of the usage page. Render passes the dashboard's session list to a
 * UsageSessionsList component. Row, Details and ChatButton build the element trees for one session
 * row, its expanded detail and its open-chat button. Row and Details both find the session in a
 * report by key and use the same cost rule: a dash when no totalCost value is reported, the
 * unpriced text when the total is zero but cost entries are missing, and otherwise an analysis
 * cost that is flagged as a lower bound when so marked or when entries are missing.
 * UsagePageLayout flags and a width threshold decide whether parts sit side by side or stack.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared.Usage;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Pages.Usage;

/// <summary>The sessions table and the expanded usage detail of a session.</summary>
internal static class UsageSessionsSection
{
    public const int PreviewRows = 10;
    public const double CardGap = 4;
    private const double TextRowHeight = 20;
    /// <summary>
    /// Fixed width of the right-hand cost and tokens column in wide rows.
    /// </summary>
    private const double CostColumnWidth = 128;

    /// <summary>
    /// The list component gets the page state, the dashboard's sessions, the props and the layout
    /// in a single props object.
    /// </summary>
    public static Element Render(UsagePageState state, UsageDashboard dashboard, UsagePageProps props, UsagePageLayout layout) =>
        Factories.Component<UsageSessionsList, UsageSessionsListProps>(new UsageSessionsListProps(state, dashboard.Sessions, props, layout));

    /// <summary>
    /// The resource key is built from the enum member's name, so a member X reads the string
    /// "Usage_Sort_X".
    /// </summary>
    public static string SortLabel(UsageSort sort) => UsageUi.S("Usage_Sort_" + sort);

    /// <summary>
    /// The suffix is appended to every automation ID set here. This lets a caller give each
    /// rendered copy of the detail its own IDs.
    /// </summary>
    internal static Element Details(UsagePageState state, UsageDetailState detail, UsagePageLayout layout, string suffix = "")
    {
        // The loaded row value comes first. Without it, the session is looked up in the report by
        // key. If neither exists, the title below falls back to the raw key and most values show a
        // dash.
        var session = detail.Row.Value ?? state.Report?.Sessions.FirstOrDefault(row => row.Key == detail.Key);
        var usage = session?.Usage;
        var totals = usage?.Totals;
        var messages = usage?.MessageCounts;
        var title = session?.Label ?? detail.Key;
        // Example: TotalCost 0 with 3 missing cost entries gives the unpriced text. TotalCost 1.5
        // with 2 missing entries gives a cost flagged as a lower bound.
        var costValue = totals is null || !totals.HasValue("totalCost")
            ? UsageUi.Dash
            : totals.TotalCost == 0 && totals.MissingCostEntries > 0
                ? UsageUi.S("Usage_Overview_Unpriced")
                : UsageUi.AnalysisCost(totals.TotalCost, totals.IsLowerBound || totals.MissingCostEntries > 0);
        var share = UsageSessionDetailProjection.CostShare(state.Report, session);
        // A share is shown only when CostShare returns a value. The range words from the current
        // filters are added to it.
        var shareText = share is { } value
            ? UsageUi.F("Usage_Detail_ShareFormat", UsageFormat.Percent(value, UsageUi.Culture), UsageHeader.RangeWords(state.Filters))
            : null;

        // The expander's content padding is taken off the layout width to get the space the detail
        // can really use.
        var content = ThemeResource.Thickness("ExpanderContentPadding");
        var width = layout.ContentWidth - content.Left - content.Right;
        // Example: a content width of 800 with 16 of padding on each side gives 768. In two
        // columns, each section gets (768 - 16) / 2 = 376.
        var sectionWidth = layout.TwoColumns ? (width - 16) / 2 : width;
        // The tools line prefers tool-usage data (total calls and unique tools). If there is none,
        // it falls back to the message tool-call count, and then to a dash.
        var detailItems = new List<Element>
        {
            DetailValue(UsageUi.S("Usage_Facet_model"), session?.EffectiveModel ?? UsageUi.Dash, "UsageDetailModel" + suffix, sectionWidth),
            DetailValue(UsageUi.S("Usage_Detail_InputOutput"), totals is null ? UsageUi.Dash : UsageUi.ReportedTokens(totals, "input", totals.Input) + " · " + UsageUi.ReportedTokens(totals, "output", totals.Output), "UsageDetailTokens" + suffix, sectionWidth),
            DetailValue(UsageUi.S("Usage_Detail_CacheSplit"), totals is null ? UsageUi.Dash : UsageUi.ReportedTokens(totals, "cacheRead", totals.CacheRead) + " · " + UsageUi.ReportedTokens(totals, "cacheWrite", totals.CacheWrite), "UsageDetailCache" + suffix, sectionWidth),
            DetailValue(UsageUi.S("Usage_Overview_Messages"), messages is null || !messages.HasData ? UsageUi.Dash : UsageUi.Count(messages.Total), "UsageDetailMessages" + suffix, sectionWidth),
            DetailValue(UsageUi.S("Usage_Details_Duration"), usage?.DurationMs is { } duration ? UsageFormat.Duration(duration) : UsageUi.Dash, "UsageDetailDuration" + suffix, sectionWidth),
            DetailValue(UsageUi.S("Usage_Overview_ToolCalls"),
                usage?.ToolUsage is { HasData: true } toolUsage
                    ? UsageUi.F("Usage_Detail_ToolsFormat", UsageUi.Count(toolUsage.TotalCalls), UsageUi.Count(toolUsage.UniqueTools))
                    : messages is null || !messages.HasData ? UsageUi.Dash : UsageUi.Count(messages.ToolCalls), "UsageDetailTools" + suffix, sectionWidth),
            DetailValue(UsageUi.S("Usage_Overview_Errors"), messages is null || !messages.HasData ? UsageUi.Dash : UsageUi.Count(messages.Errors), "UsageDetailErrors" + suffix, sectionWidth)
        };
        // Pairs the cost block and the token facts, side by side or stacked depending on
        // TwoColumns. Null children are notes whose conditions are not met.
        var details = UsageUi.Pair(
            layout.TwoColumns,
            Factories.VStack(8,
                Factories.TextBlock(UsageUi.S("Usage_Summary_EstimatedCost")).FontWeight(FontWeights.SemiBold),
                Factories.TextBlock(costValue).FontSize(28).FontWeight(FontWeights.SemiBold)
                    .TextWrapping(TextWrapping.Wrap).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(costValue).AutomationId("UsageDetailCostValue" + suffix),
                shareText is null ? null : UsageUi.Note(shareText).AutomationId("UsageDetailCostShare" + suffix),
                UsageInsights.IsAutomation(detail.Key) ? UsageUi.Note(UsageUi.S("Usage_FromAutomation")) : null,
                totals is { MissingCostEntries: > 0 } ? UsageUi.Note(UsageUi.FN("Usage_Details_MissingCostFormat", totals.MissingCostEntries)) : null),
            Factories.VStack(8,
                Factories.TextBlock(UsageUi.S("Usage_Metric_Tokens")).FontWeight(FontWeights.SemiBold),
                Factories.VStack(8, [.. detailItems])),
            "UsageDetailLayout" + suffix);

        // A failed row load shows an error banner above the content. The loading note replaces the
        // details only while loading and when no session could be resolved, so a session found in
        // the report is still shown during a reload.
        return Factories.VStack(
            12,
            detail.Row.Phase == UsageLoadPhase.Failed
                ? UsageUi.Banner(
                    UsageUi.S("Usage_Details_LoadFailedTitle"),
                    UsageUi.F("Usage_Details_LoadFailedFormat", UsageUi.S("Usage_Details_Summary"), UsageUi.ReadError(detail.Row)),
                    InfoBarSeverity.Error,
                    automationId: "UsageDetailRowError")
                : null,
            detail.Row.IsLoading && session is null
                ? UsageUi.Note(UsageUi.S("Usage_Loading"))
                : details)
            .AutomationName(UsageUi.F("Usage_Details_AccessibleFormat", title))
            .AutomationId("UsageSessionDetails" + suffix);
    }

    /// <summary>
    /// Below FactStackWidth, the label and value stack in one column, and the value gets a 4-pixel
    /// top margin on the second row. Otherwise, the label sits in a 140-pixel column beside the
    /// value.
    /// </summary>
    private static Element DetailValue(string label, string value, string id, double width) => Factories.Grid(
        width < UsagePageLayout.FactStackWidth ? [GridSize.Star(1)] : [GridSize.Px(140), GridSize.Star(1)],
        width < UsagePageLayout.FactStackWidth ? [GridSize.Auto, GridSize.Auto] : [GridSize.Auto],
        Factories.TextBlock(label).FontSize(12).Foreground(UsageUi.SecondaryText).Grid(row: 0, column: 0),
        Factories.TextBlock(value).FontSize(12).TextWrapping(TextWrapping.WrapWholeWords)
            .MaxLines(2).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(value)
            .Margin(0, width < UsagePageLayout.FactStackWidth ? 4 : 0, 0, 0).AutomationId(id + "Value")
            .Grid(row: width < UsagePageLayout.FactStackWidth ? 1 : 0, column: width < UsagePageLayout.FactStackWidth ? 0 : 1));

    /// <summary>
    /// Builds one table row: avatar, title and subtitle, cost and tokens, and the chat button. The
    /// cost text comes from the row's own Cost and LowerBound, while the priced or unpriced state
    /// is read from the session in the controller's report.
    /// </summary>
    internal static Element Row(UsageSessionRowView row, UsagePageProps props, UsagePageLayout layout)
    {
        var session = props.Controller.State.Report?.Sessions.FirstOrDefault(r => r.Key == row.Key);
        var unpriced = session?.Usage?.Totals is { } priceTotals && priceTotals.TotalCost == 0 && priceTotals.MissingCostEntries > 0;
        // A row that is still computing shows the computing text before any cost check.
        var cost = row.Computing
            ? UsageUi.S("Usage_Sessions_Computing")
            : session?.Usage is null || !session.Usage.Totals.HasValue("totalCost")
                ? UsageUi.Dash
                : unpriced
                    ? UsageUi.S("Usage_Overview_Unpriced")
                    : UsageUi.AnalysisCost(row.Cost, row.LowerBound || session.Usage.Totals.MissingCostEntries > 0);
        var tokens = session?.Usage is null ? UsageUi.Dash : UsageUi.ReportedTokens(session.Usage.Totals, "totalTokens", row.Tokens);
        // Empty parts are dropped before joining. Example: an agent "a", no model, no last
        // activity and 2 errors give "a · " followed by the error-count text.
        var subtitle = string.Join(" · ", new[] { row.AgentId, row.Model, row.LastActivity is { } last ? UsageUi.FriendlyDate(last) : null, row.Errors > 0 ? UsageUi.FN("Usage_Overview_ErrorsCountFormat", row.Errors) : null }.Where(value => !string.IsNullOrEmpty(value)));

        // The cost and tokens summary is used inside the text column only on narrow layouts, where
        // the separate metrics column is left out.
        var summary = Factories.HStack(
            8,
            Factories.TextBlock(cost).TextWrapping(TextWrapping.Wrap).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(cost).AutomationId("UsageRowCost_" + row.Key),
            Factories.TextBlock(tokens).FontSize(12).Foreground(UsageUi.SecondaryText)
                .TextWrapping(TextWrapping.Wrap).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(tokens).AutomationId("UsageRowMeta_" + row.Key)).AutomationId("UsageRowMeta_" + row.Key);
        // The automation pill appears beside the title only on the Wide tier. The title grid's
        // minimum height keeps the first line at one text row even when the pill is absent.
        var copy = Factories.VStack(
                0,
                Factories.Grid(
                    [GridSize.Star(1), GridSize.Auto],
                    [GridSize.Auto],
                    Factories.TextBlock(row.Title).TextWrapping(TextWrapping.Wrap).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(row.Title).VAlign(VerticalAlignment.Center).AutomationId("UsageRowTitle_" + row.Key).Grid(row: 0, column: 0),
                    layout.Tier == PageWidthTier.Wide && UsageInsights.IsAutomation(row.Key)
                        ? UsageUi.Pill(UsageUi.S("Usage_Automation"), "UsageAutomation_" + row.Key).VAlign(VerticalAlignment.Center).Margin(8, -2, 0, -2).Grid(row: 0, column: 1)
                        : null)
                    .MinHeight(TextRowHeight),
                Factories.TextBlock(subtitle).FontSize(12).Foreground(UsageUi.SecondaryText)
                    .TextWrapping(TextWrapping.Wrap).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(subtitle).AutomationId("UsageRowSubtitle_" + row.Key),
                layout.Narrow ? summary.HAlign(HorizontalAlignment.Left) : null)
            .AutomationId("UsageRowCopy_" + row.Key);

        var metrics = Factories.VStack(
                0,
                Factories.TextBlock(cost).HAlign(HorizontalAlignment.Right).TextWrapping(TextWrapping.Wrap).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(cost),
                Factories.TextBlock(tokens).FontSize(12).Foreground(UsageUi.SecondaryText)
                    .HAlign(HorizontalAlignment.Right).TextWrapping(TextWrapping.Wrap).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(tokens))
            .Width(CostColumnWidth)
            .VAlign(VerticalAlignment.Center)
            .AutomationId("UsageRowMeta_" + row.Key);
        // The columns are the avatar, the text, the metrics and the chat button. On narrow
        // layouts, the metrics are omitted and the chat button moves into the third column. The
        // avatar falls back to the title when there is no agent ID.
        return Factories.Grid(
            [GridSize.Auto, GridSize.Star(1), GridSize.Auto, GridSize.Auto],
            [GridSize.Auto],
            UsageUi.Avatar(row.AgentId ?? row.Title, row.AgentId).VAlign(VerticalAlignment.Center).Grid(row: 0, column: 0),
            copy.VAlign(VerticalAlignment.Center).Margin(12, 0, 12, 0).Grid(row: 0, column: 1),
            layout.Narrow ? null : metrics.Margin(0, 0, 12, 0).Grid(row: 0, column: 2),
            ChatButton(row.Key, row.Title, props, layout.Narrow).Grid(row: 0, column: layout.Narrow ? 2 : 3))
            .Padding(15)
            .HAlign(HorizontalAlignment.Stretch)
            .AutomationId("UsageSession_" + row.Key);
    }

    /// <summary>
    /// Compact mode shows only the icon and moves the label into a tooltip. The accessible name
    /// always includes the session title.
    /// </summary>
    internal static Element ChatButton(string key, string title, UsagePageProps props, bool compact)
    {
        // The glyph comes from the symbol theme font.
        var icon = Factories.TextBlock("\uE8BD").FontFamily(FluentIconCatalog.SymbolThemeFontFamily).FontSize(14).VAlign(VerticalAlignment.Center);
        Element content = compact ? icon : Factories.HStack(8, icon, Factories.TextBlock(UsageUi.S("Usage_OpenChat")).TextWrapping(TextWrapping.NoWrap).VAlign(VerticalAlignment.Center));
        // The button is enabled only while the controller reports a Connected availability.
        // Clicking it opens the conversation for this session's key.
        var button = Factories.Button(content, () => props.OpenConversation(key))
            .IsEnabled(props.Controller.State.Availability == UsageAvailability.Connected)
            .AutomationName(UsageUi.F("Usage_OpenChatForFormat", title))
            .AutomationId("UsageChat_" + key)
            .VAlign(VerticalAlignment.Center);
        return compact ? button.ToolTip(UsageUi.S("Usage_OpenChat")) : button;
    }
}
