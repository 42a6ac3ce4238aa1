namespace EvdeVio.Presentation;

/// <summary>
/// Pure width policy for responsive pages. It never reads window or component
/// state, so results depend only on the widths passed in.
///
/// Tiers are half-open and applied to a snapped width: below 720, 720-999,
/// and >=1000.
/// </summary>
public static class PageResponsiveLayout
{
    public const double WideMin = 1000;
    public const double MediumMin = 720;
    public const double MinWidth = 480;
    public const double ContentMaxWidth = 1200;
    public const double PaddingWide = 32;
    public const double PaddingNarrow = 20;
    public const double PaddingTop = 4;
    public const double PaddingBottom = 32;
    public const double GapInner = 8;
    public const double GapGroup = 12;
    public const double GapStack = 16;

    public const double TwoColumnMinColumnWidth = 320;
    public const int SnapDecimals = 2;

    /// <summary>
    /// Example: 999.996 snaps to 1000 and therefore counts as Wide.
    /// </summary>
    public static double Snap(double width) =>
        Math.Round(width, SnapDecimals, MidpointRounding.AwayFromZero);

    public static PageWidthTier TierFor(double width)
    {
        width = Snap(width);
        return width >= WideMin ? PageWidthTier.Wide
            : width >= MediumMin ? PageWidthTier.Medium
            : PageWidthTier.Narrow;
    }

    // Below the medium boundary horizontal padding deflates.
    public static double HorizontalPadding(PageWidthTier tier) =>
        tier != PageWidthTier.Narrow ? PaddingWide : PaddingNarrow;

    /// <summary>Width available to page content after padding, capped at the content maximum.</summary>
    public static double ContentWidth(double width)
    {
        width = Snap(width);
        // Example: 800 is Medium, giving 800 - 64 = 736; 600 is Narrow, giving 600 - 40 = 560. The
        // result is never negative.
        var available = Math.Max(0, width - 2 * HorizontalPadding(TierFor(width)));
        return Math.Min(available, ContentMaxWidth);
    }

    /// <summary>
    /// Side-by-side secondary columns require a content width of at least the
    /// wide boundary less its padding, and a snapped 16 px inter-column gap
    /// leaving both columns at least 320 px. Equality picks two columns.
    /// </summary>
    public static bool UseTwoColumns(double contentWidth)
    {
        contentWidth = Snap(contentWidth);
        // The minimum is 1000 - 64 = 936. At 936, (936 - 16) / 2 = 460, which is at least 320, so
        // the first condition decides.
        return contentWidth >= WideMin - 2 * PaddingWide &&
            Snap((contentWidth - GapStack) / 2) >= TwoColumnMinColumnWidth;
    }

    public static int TileColumns(
        double contentWidth, double minTileWidth, int maxColumns = int.MaxValue, double gap = GapGroup)
    {
        if (minTileWidth <= 0) throw new ArgumentOutOfRangeException(nameof(minTileWidth));
        contentWidth = Snap(contentWidth);
        // Example: 700 wide with 200 px tiles and a 12 px gap gives floor(712 / 212) = 3. The
        // result is at least one column even when narrower than a tile.
        return Math.Clamp(
            (int)Math.Floor((contentWidth + gap) / (minTileWidth + gap)), 1, Math.Max(1, maxColumns));
    }

    /// <summary>A one-column tile owns the eliminated inter-column gap.</summary>
    public static double TileWidth(double contentWidth, int columns, double gap = GapGroup) =>
        columns <= 1 ? contentWidth : (contentWidth - (columns - 1) * gap) / columns;
}
