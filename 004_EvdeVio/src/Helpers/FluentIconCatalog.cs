/*
 * Builds FontIcon elements for glyph strings in the app's symbol font. The font is resolved on
 * first use and then cached.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace EvdeVio.Helpers;

internal static class FluentIconCatalog
{
    /// <summary>
    /// Caches whichever font was resolved first, including the fallback, so a resource added later
    /// is never picked up.
    /// </summary>
    private static FontFamily? s_symbolThemeFontFamily;

    /// <summary>The app's symbol font: the framework's SymbolThemeFontFamily resource, else Segoe Fluent Icons.</summary>
    public static FontFamily SymbolThemeFontFamily => s_symbolThemeFontFamily ??=
        Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue("SymbolThemeFontFamily", out var value) == true && value is FontFamily family
            ? family
            : new FontFamily("Segoe Fluent Icons");

    public static FontIcon Build(string glyph, int size) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontFamily = SymbolThemeFontFamily,
    };
}
