/*
 * Builds the small decorative pieces of the dashboards page: round avatar and glyph badges, a
 * pulsing live indicator, a floating tile mosaic and an entrance transition. Colours come from
 * theme resource keys. Hue-based keys are resolved through DashboardHues.Strong and Subtle, so a
 * badge's glyph colour and its background come from the same hue. Each animated piece takes a
 * reducedMotion flag; when it is set, the piece skips its keyframes or transition and returns a
 * static element. Most pieces are marked Raw in the accessibility tree, while LiveBadge carries a
 * localized automation name instead.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Animation;
using Microsoft.UI.Reactor.Core;

namespace EvdeVio.Dashboards;

internal static class DashboardsArt
{
    /// <summary>
    /// The letter is sized to 48% of the diameter and rounded, so size 40 gives font 19 (19.2
    /// rounded). A corner radius of half the size turns the square border into a circle.
    /// </summary>
    public static Element Avatar(string initial, int hue, double size) =>
        Factories.Border(Factories.TextBlock(initial)
                .FontSize(Math.Round(size * 0.48))
                .SemiBold()
                .Foreground(Theme.Ref("DashboardOnHueBrush"))
                .Center())
            .Size(size, size)
            .CornerRadius(size / 2)
            .Background(Theme.Ref(DashboardHues.Strong(hue)))
            .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);

    /// <summary>
    /// The glyph is 45% of the diameter, so the default size 40 gives an 18-point glyph inside a
    /// circle.
    /// </summary>
    public static Element GlyphBadge(string glyph, string foregroundKey, string backgroundKey, double size = 40) =>
        Factories.Border(DashboardsStates.Glyph(glyph, Math.Round(size * 0.45), foregroundKey)
                .Center())
            .Size(size, size)
            .CornerRadius(size / 2)
            .Background(Theme.Ref(backgroundKey))
            .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);

    /// <summary>
    /// Uses the strong shade of the hue for the glyph over the subtle shade of the same hue, so the
    /// pair always matches.
    /// </summary>
    public static Element HueBadge(string glyph, int hue, double size = 40) =>
        GlyphBadge(glyph, DashboardHues.Strong(hue), DashboardHues.Subtle(hue), size);

    /// <summary>
    /// Two borders sit in one 12x12 grid cell: a 12px halo behind a solid 6px centre dot. With
    /// reduced motion the halo stays at opacity 0.25; otherwise it gets base opacity 0.4 plus a
    /// looping keyframe animation.
    /// </summary>
    public static Element LiveDot(bool reducedMotion)
    {
        BorderElement dot = Factories.Border(Factories.Empty())
            .Size(12, 12)
            .CornerRadius(6)
            .Background(Theme.Ref("SystemFillColorSuccessBrush"))
            .Opacity(reducedMotion ? 0.25 : 0.4);
        if (!reducedMotion)
        {
            // The halo fades from opacity 0.5 to 0.05 at the midpoint and back again over each
            // 1800 ms loop. It decelerates into the dim point and accelerates out of it.
            dot = dot.Keyframes("live-halo", 0, kf => kf
                .Duration(1800)
                .Loop()
                .At(0f, opacity: 0.5f)
                .At(0.5f, opacity: 0.05f, easing: Easing.Decelerate)
                .At(1f, opacity: 0.5f, easing: Easing.Accelerate));
        }

        // The grid has a single fixed 12px cell, so both children overlap and the small dot is
        // centred on the halo.
        return Factories.Grid(
                columns: new[] { GridSize.Px(12) },
                rows: new[] { GridSize.Px(12) },
                dot,
                Factories.Border(Factories.Empty())
                    .Size(6, 6)
                    .CornerRadius(3)
                    .Background(Theme.Ref("SystemFillColorSuccessBrush"))
                    .Center())
            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
            .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    }

    /// <summary>
    /// A corner radius of 999 rounds any short badge into a pill. Because the dot is Raw, the
    /// automation name is what screen readers announce for the badge.
    /// </summary>
    public static Element LiveBadge(bool reducedMotion) =>
        Factories.Border(Factories.HStack(4,
                LiveDot(reducedMotion),
                Factories.TextBlock(EvdeVio.Helpers.LocalizationHelper.GetString("Dashboards_Live"))
                    .FontSize(11)
                    .SemiBold()
                    .Foreground(Theme.Ref("TextFillColorPrimaryBrush"))
                    .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center))
            .Padding(5, 2, 9, 2))
            .CornerRadius(999)
            .Background(Theme.Ref("SystemFillColorSuccessBackgroundBrush"))
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Left)
            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
            .AutomationName(EvdeVio.Helpers.LocalizationHelper.GetString("Dashboards_Live"));

    /// <summary>
    /// Lays out four tiles in a 150x96 design space, and every position, size, corner and lift is
    /// multiplied by scale. For example, at scale 2 the first tile sits at (0, 44) and measures
    /// 116x92. Its glyph font is Math.Round(46 * 0.38) = 17, computed from the unscaled size.
    /// </summary>
    public static Element Mosaic(double scale, bool reducedMotion)
    {
        Element Tile(double x, double y, double w, double h, int hue, string glyph, int period, float lift)
        {
            Element tile = Factories.Border(DashboardsStates.Glyph(
                        glyph,
                        Math.Round(Math.Min(w, h) * 0.38),
                        DashboardHues.Strong(hue))
                    .Center())
                .Size(w * scale, h * scale)
                .CornerRadius(10 * scale)
                .Background(Theme.Ref(DashboardHues.Subtle(hue)))
                .BorderBrush(Theme.Ref("CardStrokeColorDefaultBrush"))
                .BorderThickness(1);
            if (!reducedMotion)
            {
                // Each tile rises by lift * scale pixels at mid-cycle and settles back. With lift
                // 3 at scale 2 it rises 6px, peaking 2100 ms into a 4200 ms period. The periods
                // run from 3000 to 4800 ms, so the tiles move out of step.
                tile = tile.Keyframes("drift", 0, kf => kf
                    .Duration(period)
                    .Loop()
                    .At(0f, translation: new System.Numerics.Vector3(0, 0, 0))
                    .At(0.5f, translation: new System.Numerics.Vector3(0, -lift * (float)scale, 0), easing: Easing.Decelerate)
                    .At(1f, translation: new System.Numerics.Vector3(0, 0, 0), easing: Easing.Accelerate));
            }

            // Places the tile's top-left corner at its scaled coordinates on the canvas.
            return tile.Canvas(x * scale, y * scale);
        }

        return Factories.Canvas(
                Tile(0, 22, 58, 46, DashboardHues.Purple, "\uE9F9", 4200, 3),
                Tile(64, 6, 44, 36, DashboardHues.Blue, "\uE943", 3600, 4),
                Tile(64, 48, 70, 42, DashboardHues.Teal, "\uE774", 4800, 3),
                Tile(114, 0, 34, 34, DashboardHues.Pumpkin, "\uE734", 3000, 5))
            .Size(150 * scale, 96 * scale)
            .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    }

    /// <summary>
    /// Returns the same element type, so the call can sit in a fluent chain. It adds a combined
    /// fade and slide-from-bottom transition unless reduced motion is on, in which case the element
    /// comes back unchanged.
    /// </summary>
    public static T Enter<T>(this T element, bool reducedMotion)
        where T : Element =>
        reducedMotion
            ? element
            : element.Transition(Transition.Fade + Transition.Slide(Edge.Bottom));
}
