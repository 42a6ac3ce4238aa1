/*
 * Places board widgets on a 12-column grid and turns measured content height into row counts.
 * Layout normalizes items through Canonical, then stacks them when all are full width, or else
 * calls PlaceFirstFit per item against a shared list of per-row column bitmasks, so later items
 * fill gaps beside earlier ones. RowCount gives the resulting canvas height.
 */
using System.Collections.Immutable;

namespace SelvaVia.Shared.Dashboards;

/// <summary>12-column canvas with order-sorted first-fit placement.</summary>
/// <remarks>Width-12 fast path is row stacking. Shorter items backfill reserved rows.</remarks>
public readonly record struct BoardGridItem(
    string Name,
    int W,
    int H,
    int Order);

public static class BoardGridLayout
{
    public const int Columns = 12;
    public const int MaxItemRows = 20;
    public const double RowHeight = 56d;
    public const double Gap = 12d;
    public const int AutoMinRows = 2;
    public const double FrameInset = 12d;
    public const double BorderWidth = 1d;
    public const double ChromeHeaderHeight = 40d;

    public static ImmutableArray<BoardGridRect> Layout(
        IEnumerable<BoardGridItem> items,
        int maxItemRows = MaxItemRows)
    {
        var ordered = Canonical(items, maxItemRows);
        // With every item full width, first-fit would put each one under the previous one, so a
        // running row offset gives the same result. Empty input also takes this path and returns
        // an empty array.
        if (ordered.All(item => item.W == Columns))
        {
            var y = 0;
            var fullWidth = ImmutableArray.CreateBuilder<BoardGridRect>(ordered.Count);
            foreach (var item in ordered)
            {
                fullWidth.Add(new(item.Name, 0, y, item.W, item.H));
                y += item.H;
            }

            return fullWidth.MoveToImmutable();
        }

        // One column bitmask per row, with bit x set when column x is taken; rows past the end
        // count as free.
        var occupied = new List<int>();
        var builder = ImmutableArray.CreateBuilder<BoardGridRect>(ordered.Count);
        foreach (var item in ordered)
        {
            builder.Add(PlaceFirstFit(occupied, item));
        }

        return builder.MoveToImmutable();
    }

    public static int RowCount(IEnumerable<BoardGridRect> rects)
        => rects.Select(static rect => rect.Y + rect.H).DefaultIfEmpty(0).Max();

    public static int EffectiveRows(
        BoardWidget widget,
        double? contentHeightPx,
        int maxAutoRows = MaxItemRows)
    {
        if (widget.ContentKind != BoardWidgetContentKind.Ui ||
            widget.HeightMode == BoardWidgetHeightMode.Fixed ||
            !contentHeightPx.HasValue ||
            contentHeightPx.Value is not > 0 or double.NaN or double.PositiveInfinity or double.NegativeInfinity)
        {
            // Non-UI widgets, fixed heights and missing, non-positive or non-finite measurements
            // keep the configured SizeH.
            return widget.SizeH;
        }

        var contentHeight = contentHeightPx.Value;
        var chrome = ChromeHeaderHeight + BorderWidth * 2
            + (widget.Presentation == BoardWidgetPresentation.Frameless ? FrameInset * 2 : 0)
            + FrameInset;
        // Example: a widget that is not frameless has chrome 40 + 2 + 12 = 54 px, so 200 px of
        // content gives ceil(254 / 68) = 4 rows, which is then clamped between AutoMinRows and
        // maxAutoRows.
        var occupyingRows = (int)Math.Ceiling((contentHeight + chrome) / (RowHeight + Gap));
        return Math.Min(maxAutoRows, Math.Max(AutoMinRows, occupyingRows));
    }

    private static List<BoardGridItem> Canonical(
        IEnumerable<BoardGridItem> items,
        int maxItemRows)
    {
        return items
            .Select(item => item with
            {
                W = Math.Clamp(item.W, 1, Columns),
                H = Math.Clamp(item.H, 1, Math.Max(1, maxItemRows))
            })
            .OrderBy(item => item.Order)
            .ThenBy(item => item.Name, StringComparer.Ordinal)
            .ToList();
    }

    private static BoardGridRect PlaceFirstFit(List<int> occupied, BoardGridItem item)
    {
        // The loop has no bound. It still ends because rows past the end of occupied are empty,
        // and any clamped width fits at x = 0 there.
        for (var y = 0; ; y++)
        {
            for (var x = 0; x <= Columns - item.W; x++)
            {
                if (!Fits(occupied, x, y, item.W, item.H))
                {
                    continue;
                }

                // Example: W = 4 at x = 3 shifts 0b1111 to 0b1111000, which covers columns 3 to 6.
                var mask = ((1 << item.W) - 1) << x;
                for (var row = y; row < y + item.H; row++)
                {
                    while (occupied.Count <= row)
                    {
                        occupied.Add(0);
                    }

                    occupied[row] |= mask;
                }

                return new(item.Name, x, y, item.W, item.H);
            }
        }
    }

    private static bool Fits(List<int> occupied, int x, int y, int w, int h)
    {
        var mask = ((1 << w) - 1) << x;
        for (var row = y; row < y + h; row++)
        {
            if (row < occupied.Count && (occupied[row] & mask) != 0)
            {
                return false;
            }
        }

        return true;
    }
}
