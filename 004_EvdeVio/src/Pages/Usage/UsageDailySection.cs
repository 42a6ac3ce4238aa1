/*
 * Builds the per-day usage card: a header with a cost/tokens switch and a chart/table switch, then
 * either a bar chart or a day table, then token, cache and session totals and the activity
 * section. The metric choice is handed to Props.Controller.SetMetric, while the chart/table choice
 * lives only in this component's own state. The chart tooltips and the table cells both format
 * cost through DayCost, so the two views show the same cost text. A narrow width tier moves the
 * metric switch onto a second header row.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using SelvaVia.Shared.Usage;
using EvdeVio.Presentation;
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Pages.Usage;

internal sealed class UsageDailySection : Component<UsageDailyProps>
{
    public override Element Render()
    {
        // False by default, so the chart shows first; index 1 of the view switch turns it to true.
        var (table, setTable) = UseState(false);
        var state = Props.State;
        var chart = Props.Dashboard.Chart;
        var totals = state.Report.Totals;
        var summary = Props.Dashboard.Summary;
        var compact = PageResponsiveLayout.TierFor(Props.Width) == PageWidthTier.Narrow;
        // The average line is drawn only when every day is settled. It is null when there are no
        // days, when the chart does not cover the range, when the summary is partial, or when any
        // day is pending, a lower bound or missing a price. For example, three settled days of 2,
        // 4 and 6 give 4.
        var average = chart.Days.Count <= 0 || !chart.CoversRange || summary.Partial || chart.Days.Any(static day => day.Pending || day.LowerBound || day.MissingPrice) ? (double?)null : chart.Days.Average(static day => day.Value);
        var metric = Factories.SelectorBar(
            [Factories.SelectorBarItem(UsageUi.S("Usage_Summary_EstimatedCost"), null), Factories.SelectorBarItem(UsageUi.S("Usage_Metric_Tokens"), null)],
            state.Metric == UsageMetric.Cost ? 0 : 1,
            index => Props.Controller.SetMetric(index == 0 ? UsageMetric.Cost : UsageMetric.Tokens))
            .AutomationName(UsageUi.S("Usage_Filter_Show"))
            .AutomationId("UsageMetric")
            .HAlign(compact ? HorizontalAlignment.Left : HorizontalAlignment.Center)
            .VAlign(VerticalAlignment.Center)
            .Margin(0)
            .WithKey("metric");
        var itemPadding = ThemeResource.Thickness("SelectorBarItemPadding");
        metric = metric.Set(selector =>
        {
            foreach (var item in selector.Items)
            {
                // On narrow layouts the left padding moves to the right, so items start flush left
                // while keeping the same total width. For example, 12,0,12,0 becomes 0,0,24,0.
                item.Padding = compact ? new Thickness(0, itemPadding.Top, itemPadding.Left + itemPadding.Right, itemPadding.Bottom) : itemPadding;
            }
        });
        var view = Factories.SelectorBar(
            [Factories.SelectorBarItem(UsageUi.S("Usage_Chart"), null), Factories.SelectorBarItem(UsageUi.S("Usage_Table"), null)], table ? 1 : 0,
            index => setTable(index == 1))
            .AutomationName(UsageUi.S("Usage_ChartView"))
            .AutomationId("UsageChartView")
            .VAlign(VerticalAlignment.Center)
            .Margin(0)
            .WithKey("view");
        // Wide layouts use one row: the title, the centered metric switch and the view switch.
        // Narrow layouts put the title and view switch in row 0 and the metric switch in row 1,
        // spanning both columns. Each null child fills the slot the other layout uses.
        var controls = Factories.Grid(compact
            ? [GridSize.Star(1), GridSize.Auto]
            : [GridSize.Auto, GridSize.Star(1), GridSize.Auto],
            compact ? [GridSize.Auto, GridSize.Auto] : [GridSize.Auto],
            Factories.TextBlock(UsageUi.S("Usage_PerDay")).FontSize(16).FontWeight(FontWeights.SemiBold).VAlign(VerticalAlignment.Center).Margin(0).AutomationId("UsagePerDayTitle").Grid(row: 0, column: 0).WithKey("title"),
            !compact ? metric.Grid(row: 0, column: 1) : null,
            view.Grid(row: 0, column: compact ? 1 : 2).WithKey("view-group"),
            compact ? Factories.Grid([GridSize.Auto], [GridSize.Auto], metric.Grid(row: 0, column: 0)).Margin(0, 8, 0, 0).Grid(row: 1, column: 0, columnSpan: 2).AutomationId("UsageDailyMetricRow").WithKey("metric-row") : null);
        // Today follows the filter's time zone. In UTC mode, a local evening that is already past
        // midnight UTC counts as the next day.
        var today = DateOnly.FromDateTime(state.Filters.TimeZone == UsageTimeZoneMode.Utc ? DateTime.UtcNow : DateTime.Now);
        // Each bar carries the ISO key, the value, a short label ("Today" for the current date)
        // and an accessible text. Pending days get a pending message in place of tokens and cost.
        // The pending, lower-bound and today flags go with the bar.
        List<UsageCharts.BarColumn> bars = chart.Days.Select(day => new UsageCharts.BarColumn(day.Iso, day.Value, day.Date == today ? UsageUi.S("Usage_Preset_Today") : UsageFormat.DayLabel(day.Date, UsageUi.Culture), day.Pending ? UsageUi.F("Usage_Daily_PendingFormat", UsageFormat.FullDate(day.Date, UsageUi.Culture)) : UsageUi.F("Usage_Daily_BarFormat", UsageFormat.FullDate(day.Date, UsageUi.Culture), day.TokensKnown ? UsageUi.Tokens(day.Tokens, day.LowerBound) : UsageUi.Dash, DayCost(day)), day.Pending, day.LowerBound, day.Date == today)).ToList();
        // Bar width is 60% of each bar's share of the width left after the axis and 32 units of
        // margin, clamped to 1..36. For example, 400 units for 10 bars gives 24, and 2 bars are
        // capped at 36. Cost axis values below 1 get two decimals.
        var visual = table
            ? DailyTable(chart)
            : UsageCharts.Columns(bars, chart.Ceiling, value => state.Metric == UsageMetric.Cost ? UsageFormat.Cost(value, UsageUi.Culture, value < 1 ? 2 : 0) : UsageFormat.Tokens((long)value, UsageUi.Culture), "UsageDailyChart", UsageCharts.PlotHeight, average, Math.Min(36, Math.Max(1, (Props.Width - UsageCharts.AxisWidth - 32) / Math.Max(1, bars.Count) * .6)));
        var width = Props.Width - 32d;
        var facts = UsageSections.Columns(UsagePageLayout.DailyFactColumns(width),
            [
                UsageSections.Fact(UsageUi.S("Usage_Metric_Tokens"), UsageUi.ReportedTokens(totals, "totalTokens", totals.TotalTokens), UsageUi.F("Usage_Details_TokenSplitFormat", UsageUi.ReportedTokens(totals, "input", totals.Input), UsageUi.ReportedTokens(totals, "output", totals.Output)), "UsageSummaryTokens"),
                UsageSections.Fact(UsageUi.F("Usage_CacheWrittenFormat", UsageUi.ReportedTokens(totals, "cacheWrite", totals.CacheWrite)), UsageUi.ReportedTokens(totals, "cacheRead", totals.CacheRead), null, "UsageSummaryCache"),
                UsageSections.Fact(UsageUi.S("Usage_Overview_Sessions"), summary.SessionsKnown ? UsageUi.AtLeast(UsageUi.Count(summary.Sessions), summary.SessionsAtLeast) : UsageUi.Dash, null, "UsageSummarySessions"),
            ], 12).AutomationId("UsageDailyFacts");
        return UsageUi.Card(Factories.VStack(16,
            controls.AutomationId("UsageDailyControls"),
            visual,
            Factories.Border(null).Height(1).Background(UsageUi.CardStroke),
            facts,
            Factories.Border(null).Height(1).Background(UsageUi.CardStroke),
            UsageSections.Activity(Props.Dashboard, width)), "UsageDaily");
    }

    /// <summary>
    /// Lists days newest first. A pending day with neither tokens nor cost known reads as not
    /// loaded; other days show the active metric, or a dash when tokens are unknown. Rows are keyed
    /// by ISO date and named by full date plus value.
    /// </summary>
    private static Element DailyTable(UsageDailyChart chart)
    {
        var rows = Enumerable.Reverse(chart.Days).Select(day =>
        {
            var value = !day.Pending || day.TokensKnown || day.CostKnown
                ? chart.Metric == UsageMetric.Cost
                    ? DayCost(day)
                    : day.TokensKnown
                        ? UsageUi.Tokens(day.Tokens, day.LowerBound)
                        : UsageUi.Dash
                : UsageUi.S("Usage_Daily_NotLoaded");
            return Factories.Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto], Factories.TextBlock(UsageFormat.DayLabel(day.Date, UsageUi.Culture)).FontSize(12).TextWrapping(TextWrapping.NoWrap).Grid(column: 0), Factories.TextBlock(value).FontSize(12).TextWrapping(TextWrapping.NoWrap).AutomationId("UsageDailyRowValue_" + day.Iso).Grid(column: 1))
                .Padding(0, 5).AutomationName(UsageFormat.FullDate(day.Date, UsageUi.Culture) + ": " + value).AutomationId("UsageDailyRow_" + day.Iso).WithKey(day.Iso);
        }).ToArray();
        var header = Factories.Grid([GridSize.Star(1), GridSize.Auto],
            [GridSize.Auto],
            Factories.TextBlock(UsageUi.S("Usage_Table_Date")).FontWeight(FontWeights.SemiBold).Grid(column: 0),
            Factories.TextBlock(UsageUi.S(chart.Metric == UsageMetric.Cost ? "Usage_Summary_EstimatedCost" : "Usage_Metric_Tokens")).FontWeight(FontWeights.SemiBold).Grid(column: 1))
            .Padding(0, 5).AutomationId("UsageDailyTableHeader");
        return Factories.VStack(2, [header, .. rows]).AutomationName(UsageUi.S("Usage_ChartView")).AutomationId("UsageDailyTable");
    }

    /// <summary>
    /// Unknown cost gives a dash, and a missing price with zero cost reads as unpriced, not zero.
    /// Otherwise the lower-bound or missing-price state is passed to the cost formatter.
    /// </summary>
    private static string DayCost(UsageChartDay day) => day.CostKnown ? day.MissingPrice && day.Cost == 0 ? UsageUi.S("Usage_Overview_Unpriced") : UsageUi.AnalysisCost(day.Cost, day.LowerBound || day.MissingPrice) : UsageUi.Dash;
}
