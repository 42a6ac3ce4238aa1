/*
 * Draws a column chart of usage values. It has a fixed-width axis column, a plot area with top and
 * midpoint gridlines, a baseline, one clickable bar per column, and an optional dashed average
 * line. Columns wraps the props into a UsageColumnChart component. RenderColumns takes the
 * selected key and the select, key-down and mount callbacks from its caller and builds the layered
 * grid. Bar turns each BarColumn into a button with a flyout. Bar heights, the average line and
 * the axis labels all scale against the same ceiling value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Input;
using EvdeVio.Chat;
using static Microsoft.UI.Reactor.Factories;
using XamlButton = Microsoft.UI.Xaml.Controls.Button;

namespace EvdeVio.Pages.Usage;

static class UsageCharts
{
    /// <summary>
    /// Default height in pixels of the plot area; bars, axis and overlays are all sized to it.
    /// </summary>
    public const double PlotHeight = 180;
    /// <summary>
    /// Fixed width of the left grid column that holds the axis labels.
    /// </summary>
    public const double AxisWidth = 56;

    /// <summary>
    /// Key identifies a column for selection, element keys and automation ids; Value is measured in
    /// the same units as the chart ceiling.
    /// </summary>
    public record BarColumn(string Key, double Value, string Label, string AccessibleText,
        bool Pending, bool LowerBound, bool Today = false);

    /// <summary>
    /// Wraps the arguments into props for the UsageColumnChart component; plotHeight, average and
    /// barWidth are optional.
    /// </summary>
    public static Element Columns(
        IReadOnlyList<BarColumn> columns,
        double ceiling,
        Func<double, string> axisLabel,
        string automationId,
        double plotHeight = PlotHeight,
        double? average = null,
        double barWidth = 28) =>
        Component<UsageColumnChart, UsageColumnChartProps>(new(columns, ceiling, axisLabel, automationId, plotHeight, average, barWidth));

    /// <summary>
    /// The caller owns selection state: selected is compared to each column Key, and select,
    /// keyDown and mounted are wired into every bar along with that bar's key or index.
    /// </summary>
    internal static Element RenderColumns(
        UsageColumnChartProps props,
        string? selected,
        Action<string?> select,
        Action<int, XamlButton, KeyRoutedEventArgs> keyDown,
        Action<string, XamlButton> mounted)
    {
        var (columns, ceiling, axisLabel, automationId, plotHeight, averageValue, barWidth) = props;
        // Captions thin automatically so long windows do not get one label per column.
        var labelEvery = Math.Max(1, (int)Math.Ceiling(columns.Count / 8.0));
        // Captions are anchored to the last column.
        bool ShowLabel(int index) => (columns.Count - 1 - index) % labelEvery == 0;
        // Each column yields a bar in row 0 and, when ShowLabel allows, a caption in row 1;
        // skipped captions are null entries.
        var grid = Grid(
            Enumerable.Repeat(GridSize.Star(1), columns.Count).ToArray(),
            [GridSize.Px(plotHeight), GridSize.Auto],
            columns.SelectMany((column, index) =>
            {
                // A caption spans back over the columns whose labels were thinned and is
                // right-aligned to its own column. With 30 columns labelEvery is 4, so index 29
                // spans columns 26 to 29, then index 25 spans 22 to 25.
                var firstCaptionIndex = Math.Max(0, index - labelEvery + 1);
                return new Element[]
                {
                    Bar(column, ceiling, automationId, plotHeight, barWidth,
                        selected == column.Key,
                        () => select(column.Key),
                        (button, args) => keyDown(index, button, args),
                        button => mounted(column.Key, button))
                    .Grid(row: 0, column: index).WithKey($"bar:{column.Key}"),
                    ShowLabel(index) ? TextBlock(column.Label)
                        .FontSize(11)
                        .Foreground(UsageUi.TertiaryText)
                        .TextTrimming(TextTrimming.Clip)
                        .HAlign(labelEvery == 1 ? HorizontalAlignment.Center : HorizontalAlignment.Right)
                        .Margin(0, 6, 0, 0)
                        .AccessibilityView(AccessibilityView.Raw)
                        .Grid(row: 1, column: firstCaptionIndex, rowSpan: 1, columnSpan: index - firstCaptionIndex + 1)
                        .WithKey($"label:{column.Key}") : null,
                };
            }).ToArray());
        // Axis labels show the ceiling at the top and half the ceiling at the midpoint, since each
        // of the two equal rows aligns its text to its top.
        var axis = Grid(
            new[] { GridSize.Star(1) },
            new[] { GridSize.Star(1), GridSize.Star(1) },
            new Element[] { TextBlock(axisLabel(ceiling)).FontSize(11).Foreground(UsageUi.TertiaryText).VAlign(VerticalAlignment.Top)
                    .Grid(row: 0, column: 0, rowSpan: 1, columnSpan: 1),
                TextBlock(axisLabel(ceiling / 2)).FontSize(11).Foreground(UsageUi.TertiaryText).VAlign(VerticalAlignment.Top)
                    .Grid(row: 1, column: 0, rowSpan: 1, columnSpan: 1) })
            .Height(plotHeight).VAlign(VerticalAlignment.Top)
            .AccessibilityView(AccessibilityView.Raw);
        // Draws two 1-pixel lines, at the top and at the midpoint, matching the axis labels.
        var grid_lines = Grid(
            new[] { GridSize.Star(1) },
            new[] { GridSize.Star(1), GridSize.Star(1) },
            new Element[] { Border().Height(1).Background(UsageUi.Track).VAlign(VerticalAlignment.Top)
                    .Grid(row: 0, column: 0, rowSpan: 1, columnSpan: 1),
                Border().Height(1).Background(UsageUi.Track).VAlign(VerticalAlignment.Top)
                    .Grid(row: 1, column: 0, rowSpan: 1, columnSpan: 1) })
            .Height(plotHeight).VAlign(VerticalAlignment.Top)
            .AccessibilityView(AccessibilityView.Raw);
        Element? dailyAverageTint = null;
        // The dashed line is drawn only for a non-negative average and a positive ceiling, which
        // avoids dividing by zero.
        if (averageValue is >= 0 && ceiling > 0)
        {
            // Distance from the top of the plot. For example, plotHeight 180, average 30 and
            // ceiling 120 give 180 × (1 − 0.25) = 135. An average above the ceiling clamps to 0,
            // so the line sits at the top.
            var averageTop = Math.Clamp(plotHeight * (1 - averageValue.Value / ceiling), 0, plotHeight);
            // A dashed line built from short segments.
            var dashes = Grid(
                Enumerable.Repeat(GridSize.Star(1), 40).ToArray(),
                [GridSize.Px(1)],
                Enumerable.Range(0, 40).Select(i => (Element)Border()
                    .Height(1).Background(UsageUi.SecondaryText).Margin(0, 0, 4, 0)
                    .Grid(row: 0, column: i, rowSpan: 1, columnSpan: 1)).ToArray())
                .Margin(0, averageTop, 0, 0).VAlign(VerticalAlignment.Top);
            // This overlay is added after the bars and so sits above them; turning off hit testing
            // lets clicks and hover reach the bars underneath.
            dailyAverageTint = Grid([GridSize.Star(1)], [GridSize.Px(plotHeight)], new Element[] { dashes })
                .Height(plotHeight).VAlign(VerticalAlignment.Top)
                .Set(control => control.IsHitTestVisible = false)
                .AutomationId("UsageDailyAverage");
        }
        // The caption appears whenever an average is given, even when the dashed line is skipped
        // because the average is negative or the ceiling is zero.
        var dailyAverageMark = averageValue is double dailyAverage
            ? Border(TextBlock(UsageUi.F("Usage_DailyAverageFormat", axisLabel(dailyAverage)))
                    .FontSize(11).Foreground(UsageUi.SecondaryText)
                    .AutomationId("UsageDailyAverageLabel"))
                .Background(UsageUi.CardFill).HAlign(HorizontalAlignment.Right).Margin(0, 0, 0, 8)
                .AutomationId("UsageDailyAverageCaption")
                .Grid(row: 0, column: 1, rowSpan: 1, columnSpan: 1)
            : null;
        // Two columns (axis, plot) and two auto rows (caption, plot). Later children in column 1
        // stack on top: gridlines, the baseline at the plot's bottom edge, the bars, then the
        // average overlay.
        return Grid(
            [GridSize.Px(AxisWidth), GridSize.Star(1)],
            [GridSize.Auto, GridSize.Auto],
            dailyAverageMark, axis.Grid(row: 1, column: 0, rowSpan: 1, columnSpan: 1),
            grid_lines.Grid(row: 1, column: 1, rowSpan: 1, columnSpan: 1),
            Border().Height(1).Background(UsageUi.CardStroke).VAlign(VerticalAlignment.Top)
                .Margin(0, plotHeight, 0, 0)
                .Grid(row: 1, column: 1, rowSpan: 1, columnSpan: 1),
            grid.Grid(row: 1, column: 1, rowSpan: 1, columnSpan: 1),
            dailyAverageTint is not null ? dailyAverageTint.Grid(row: 1, column: 1, rowSpan: 1, columnSpan: 1) : null)
            .HelpText(averageValue is double helpAverage
            ? UsageUi.F("Usage_DailyAverageFormat", axisLabel(helpAverage))
            : "")
            .AutomationId(automationId);
    }

    /// <summary>
    /// Builds one bar as a full-height button. The visible mark grows from the bottom, and the
    /// whole control is wrapped in a flyout.
    /// </summary>
    private static Element Bar(BarColumn column, double ceiling, string automationId,
        double plotHeight, double barWidth, bool selected,
        Action select, Action<XamlButton, KeyRoutedEventArgs> keyDown, Action<XamlButton> mounted)
    {
        var value = Math.Max(0, column.Value);
        // Negative values are treated as 0, and values above the ceiling are capped at full
        // height. For example, value 50 with ceiling 200 and plotHeight 180 gives 45 pixels.
        var height = ceiling > 0 ? Math.Clamp(value / ceiling, 0, 1) * plotHeight : 0;
        var children = new List<Element>();
        // A zero bar draws nothing unless it is pending, in which case a 2-pixel track stub marks
        // the slot.
        if (value > 0)
            children.Add(Border()
                .Background(Theme.Ref("UsageChartBarBrush"))
                .Height(height).VAlign(VerticalAlignment.Bottom)
                .CornerRadius(4, 4, 0, 0)
                .AutomationId($"{automationId}_mark_{column.Key}"));
        else if (column.Pending)
            children.Add(Border().Background(UsageUi.Track).Height(2).VAlign(VerticalAlignment.Bottom));
        // The button keeps the full plot height so the whole column is clickable; AccessibleText
        // serves as tooltip and automation name, and selection is announced through ItemStatus.
        var button = Button(Grid([GridSize.Star(1)], [GridSize.Px(plotHeight)], children.ToArray())
                .Height(plotHeight)
                .Width(Math.Max(1, barWidth)).HAlign(HorizontalAlignment.Stretch)
                .ToolTip(column.AccessibleText), select)
            .Padding(0).MinWidth(0).MinHeight(0)
            .Height(plotHeight).HAlign(HorizontalAlignment.Center)
            .HorizontalContentAlignment(HorizontalAlignment.Stretch)
            .VerticalContentAlignment(VerticalAlignment.Stretch)
            .Resources(ChatVisuals.ToolbarButtonResources)
            .AutomationName(column.AccessibleText)
            .ItemStatus(selected ? UsageUi.S("Usage_Selected") : "")
            .OnPreviewKeyDown((sender, args) => keyDown((XamlButton)sender, args))
            .OnMountAdd(element => mounted((XamlButton)element))
            .AutomationId($"{automationId}_{column.Key}");
        // The flyout repeats AccessibleText with wrapping, limited to 280 pixels wide.
        return Flyout(button,
            VStack(8, TextBlock(column.AccessibleText).TextWrapping(TextWrapping.Wrap).MaxWidth(280)));
    }
}
