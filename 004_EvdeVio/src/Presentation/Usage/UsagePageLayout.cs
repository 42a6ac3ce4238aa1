using System;
using System.Collections.Generic;
using System.Linq;
using SelvaVia.Shared.Usage;
namespace EvdeVio.Presentation.Usage
{
    /// <summary>
    /// Width arithmetic for the Usage page, in one place so the two columns, the fact grid, the
    /// chart and the Details dialogs can never drift apart. <see cref="PageResponsiveLayout"/>
    /// holds the low-level snap/columns math; the public members below are what the page reads.
    /// </summary>
    internal readonly record struct UsagePageLayout(double HostWidth)
    {
        /// <summary>
        /// Minimum width of one fact cell. The 504 and 332 thresholds in DailyFactColumns are
        /// derived from it, so change them together.
        /// </summary>
        public const double StatMinWidth = 160;
        /// <summary>
        /// ActivityColumns returns only 4 or 2. Any tile count below four becomes two, including a
        /// count of one.
        /// </summary>
        public const double ActivityTileMinWidth = 200;
        public const double FactStackWidth = 400;
        public const double DialogMaxWidth = 560;
        public const double DialogWindowInset = 48;

        /// <summary>Columns for the daily card's fact grid at the given inner width.</summary>
        public static int DailyFactColumns(double innerWidth)
        {
            // The thresholds compare the snapped width, not the raw width. Small changes in width
            // therefore do not flip the column count.
            double snapped = PageResponsiveLayout.Snap(innerWidth);
            // 504 = 3 × 160 + 2 × 12 gaps, which is three StatMinWidth cells with the 12 spacing
            // used for tiles.
            if (snapped >= 504)
            {
                return 3;
            }
            // 332 = 2 × 160 + 12. Any width below it, zero included, gives a single column.
            return snapped >= 332 ? 2 : 1;
        }

        /// <summary>
        /// The tier comes from the host width, not ContentWidth. Narrow and Padding follow the
        /// window, while TwoColumns follows the content track.
        /// </summary>
        public PageWidthTier Tier => PageResponsiveLayout.TierFor(HostWidth);

        /// <summary>Whether the page is on its single-column width path.</summary>
        public bool Narrow => Tier == PageWidthTier.Narrow;

        /// <summary>The page's left/right inset.</summary>
        public double Padding => PageResponsiveLayout.HorizontalPadding(Tier);

        /// <summary>Width of the centred content track, before the page padding.</summary>
        public double ContentWidth => PageResponsiveLayout.ContentWidth(HostWidth);

        /// <summary>
        /// Full-page column width: <see cref="ContentWidth"/> plus both
        /// <see cref="Padding"/> insets.
        /// </summary>
        public double ColumnWidth => ContentWidth + Padding * 2;

        /// <summary>
        /// True when the content track is wide enough for the wide layout's two-column arrangement
        /// (mirrors <see cref="PageResponsiveLayout.UseTwoColumns"/>).
        /// </summary>
        public bool TwoColumns => PageResponsiveLayout.UseTwoColumns(ContentWidth);

        /// <summary>
        /// The daily-usage card's width: its 1.7 share of a 1.7:2.7 split of the track in the
        /// two-column layout, the whole track otherwise.
        /// </summary>
        public double DailyWidth => TwoColumns
            ? (ContentWidth - 16) * 1.7 / 2.7
            : ContentWidth;

        /// <summary>Columns for the activity tiles' fact grid at this column width.</summary>
        public static int ActivityColumns(double width) =>
            PageResponsiveLayout.TileColumns(width, ActivityTileMinWidth, int.MaxValue, PageResponsiveLayout.GapGroup) >= 4
                ? 4
                : 2;
    }

    /// <summary>One day of the daily usage chart.</summary>
    internal sealed record UsageChartDay(
        DateOnly Date,
        string Iso,
        double Value,
        long Tokens,
        double Cost,
        bool Pending,
        bool LowerBound,
        bool MissingPrice = false,
        bool TokensKnown = true,
        bool CostKnown = true);

    /// <summary>
    /// The daily usage chart: the plotted metric, its days and the value ceiling.
    /// </summary>
    internal sealed record UsageDailyChart(
        UsageMetric Metric,
        IReadOnlyList<UsageChartDay> Days,
        double Ceiling,
        bool CoversRange = true)
    {
        /// <summary>
        /// True when the range has no positive value to draw: an empty or all-zero list.
        /// </summary>
        public bool IsEmpty => Days.Count == 0 || Days.All(d => d.Value <= 0);
    }

    /// <summary>
    /// Message tallies from the Messages card, with the facts derived from them.
    /// <see cref="LowerBound"/> marks figures that are a floor rather than an exact total.
    /// </summary>
    internal sealed record UsageActivitySummary(
        UsageMessageCounts Messages,
        int ToolCalls,
        double? ErrorRate,
        double? CacheHitRate,
        long CacheRead,
        long CacheBase,
        bool LowerBound,
        bool ToolCallsKnown = true);
}
