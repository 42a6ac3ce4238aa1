using SelvaVia.Shared.Themes;

namespace EvdeVio.Theming;

/// <summary>Maps a theme's CSS font stack to a XAML FontFamily source: its named families, then the Windows fonts of the role.</summary>
internal static class ThemeFontMapper
{
    internal enum Role
    {
        Ui,
        Code,
    }

    // CSS generic and browser-only family names that name no Windows font.
    private static readonly HashSet<string> s_generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "serif", "sans-serif", "monospace", "cursive", "fantasy", "system-ui", "ui-sans-serif", "ui-serif",
        "ui-monospace", "ui-rounded", "math", "emoji", "fangsong", "-apple-system", "BlinkMacSystemFont",
    };

    public static string ToXamlSource(ThemeFontStack? stack, Role role)
    {
        var fallback = role == Role.Code ? "Cascadia Mono, Consolas" : "Segoe UI Variable Text, Segoe UI";
        var families = stack?.Families.Where(family => !s_generic.Contains(family)).ToArray() ?? [];
        return families.Length == 0 ? fallback : $"{string.Join(", ", families)}, {fallback}";
    }
}
