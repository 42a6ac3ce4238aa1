/*
 * Decides how a popover surface is filled. When no theme is active or high contrast is on, it uses
 * framework brush resources, with acrylic where supported and Mica is on. Otherwise it never uses
 * acrylic. It computes an opaque fill and stroke from the palette. If either accent text brush
 * from the projection falls below 3:1 contrast on that fill, it substitutes the palette text color
 * for action text.
 */
using SelvaVia.Shared.Themes;

namespace EvdeVio.Theming;

internal sealed record PopoverSurface(
    bool Acrylic,
    ThemeColor? Fill,
    string FillResource,
    ThemeColor? Stroke,
    ThemeColor? ActionForeground = null);

internal static class PopoverSurfacePolicy
{
    internal const string AcrylicFillResource = "LayerOnAcrylicFillColorDefaultBrush";
    internal const string OpaqueFillResource = "SolidBackgroundFillColorQuarternaryBrush";
    internal const string StrokeResource = "SurfaceStrokeColorFlyoutBrush";

    public static PopoverSurface Choose(bool useMica, ResolvedTheme? theme, bool highContrast, bool acrylicSupported, ThemeColorMode mode)
    {
        var acrylic = acrylicSupported && ThemeBackdropPolicy.Choose(useMica, theme is not null, highContrast) != ThemeBackdrop.Opaque;
        if (theme is null || highContrast)
            return new(acrylic, null, acrylic ? AcrylicFillResource : OpaqueFillResource, null);
        var palette = theme.PaletteFor(mode);
        // The canvas is flattened onto black so the fill is fully opaque. If text or muted text
        // would fall below 3:1 on the popover color, the card color is used instead.
        var flattenedCanvas = palette.Canvas.Over(ThemeColor.Black);
        var opaquePopover = palette.Popover.Over(flattenedCanvas);
        var fill = TextIsReadableOn(palette, opaquePopover) ? opaquePopover : palette.Card.Over(flattenedCanvas);
        var brushes = ThemeResourceProjection.Project(palette).Brushes;
        var accentTextsAreReadable = new[] { "AccentTextFillColorPrimaryBrush", "AccentTextFillColorTertiaryBrush" }
            .All(key => ThemeLegibility.Contrast(brushes[key].Over(fill), fill) >= 3.0);
        return new(
            Acrylic: false,
            Fill: fill,
            FillResource: OpaqueFillResource,
            Stroke: palette.Border,
            ActionForeground: accentTextsAreReadable ? null : palette.Text);
    }

    private static bool TextIsReadableOn(ResolvedThemePalette palette, ThemeColor surface) => new[] { palette.Text, palette.Muted }
        .All(text => ThemeLegibility.Contrast(text.Over(surface), surface) >= 3.0);
}
