namespace SelvaVia.Shared.Themes;

/// <summary>
/// The readability floor every theme must clear before it is installed.
/// </summary>
public static class ThemeLegibility
{
    /// <summary>WCAG AA contrast floor for large text.</summary>
    public const double MinimumContrast = 3.0;

    /// <summary>
    /// Whether every text/muted token is readable against every surface it
    /// can plausibly sit on, and whether the primary button clears the same
    /// floor. Translucency is flattened against the base it layers over.
    /// </summary>
    public static bool IsReadable(ResolvedTheme theme) =>
        new[] { theme.Light, theme.Dark }.Where(palette => palette is not null).All(palette => IsReadable(palette!));

    /// <summary>Per-plane check; see <see cref="IsReadable(ResolvedTheme)"/>.</summary>
    private static bool IsReadable(ResolvedThemePalette palette)
    {
        var opaqueCanvas = palette.WindowCanvas;
        var opaqueShell = palette.Shell.Over(opaqueCanvas);
        var opaqueCard = palette.Card.Over(opaqueCanvas);
        // The aside is a card laid over the shell rather than the canvas, so translucency in both
        // is flattened and this surface needs its own check.
        var opaqueAside = palette.Card.Over(opaqueShell);
        var opaqueComposer = palette.ComposerFill.Over(opaqueShell);
        var opaquePrimary = palette.Primary.Over(opaqueCanvas);
        // Muted is held to the floor only on the four base surfaces; the composer is checked for
        // Text alone and the primary button for PrimaryForeground alone.
        return new[] { opaqueCanvas, opaqueShell, opaqueCard, opaqueAside }.All(surface =>
                   ReadableText(palette.Text, surface) && ReadableText(palette.Muted, surface))
               && ReadableText(palette.Text, opaqueComposer)
               && ReadableText(palette.PrimaryForeground, opaquePrimary);
    }

    /// <summary>
    /// WCAG contrast ratio of two colors, computed from their relative
    /// luminances.
    /// </summary>
    public static double Contrast(ThemeColor first, ThemeColor second)
    {
        var (darker, lighter) = first.RelativeLuminance < second.RelativeLuminance
            ? (first.RelativeLuminance, second.RelativeLuminance)
            : (second.RelativeLuminance, first.RelativeLuminance);
        // White against black gives (1.0 + 0.05) / (0.0 + 0.05) = 21, and equal colours give 1.
        // The 0.05 offset keeps the division finite when the darker luminance is 0.
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>Contrast floor for an opaque text color over an opaque surface.</summary>
    internal static bool ReadableText(ThemeColor text, ThemeColor surface) =>
        Contrast(text.Over(surface), surface) >= MinimumContrast;
}
