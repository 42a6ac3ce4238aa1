namespace SelvaVia.Shared.Themes;

/// <summary>
/// The canonical-token → palette expansion table.
/// </summary>
public static class ThemePaletteExpander
{
    /// <summary>Body font used when a theme leaves <c>fontSans</c> unset.</summary>
    public const string DefaultBodyFont =
        "\"Inter\", -apple-system, BlinkMacSystemFont, \"Segoe UI\", Roboto, sans-serif";

    /// <summary>Mono font used when a theme leaves <c>fontMono</c> unset.</summary>
    public const string DefaultMonoFont =
        "\"JetBrains Mono\", ui-monospace, SFMono-Regular, \"SF Mono\", Menlo, Monaco, Consolas, monospace";

    /// <summary>
    /// Combine discovery metadata with resolved palettes into the app-facing
    /// theme record.
    /// </summary>
    public static ResolvedTheme Resolve(GatewayThemeDescriptor descriptor, GatewayThemeDefinition definition) => new(
        descriptor.Id,
        descriptor.Name,
        descriptor.Description,
        descriptor.Source,
        definition.Light is { } light ? Expand(light, ThemeColorMode.Light) : null,
        definition.Dark is { } dark ? Expand(dark, ThemeColorMode.Dark) : null)
    {
        // Branding is init-only, so it has to be set here. If it were left out, every resolved
        // theme would carry ThemeBranding.Default.
        Branding = descriptor.Branding
    };

    /// <summary>
    /// Expand one mode's canonical tokens into a full palette. Every field
    /// is pinned to a specific canonical token (or a fixed fallback).
    /// </summary>
    public static ResolvedThemePalette Expand(GatewayThemeTokens tokens, ThemeColorMode mode)
    {
        // Mode decides the fixed Ok, Warn and Info hex values and the AccentSubtle alpha: 0.1 on
        // light and 0.16 on dark.
        var isLight = mode == ThemeColorMode.Light;
        // AccentHover moves the accent toward black on a light plane and toward white on a dark
        // one.
        var accentMixTarget = isLight ? ThemeColor.Black : ThemeColor.White;
        var background = tokens.Color("background");
        var foreground = tokens.Color("foreground");
        var card = tokens.Color("card");
        var mutedForeground = tokens.Color("muted-foreground");
        var border = tokens.Color("border");
        var accent = tokens.Color("accent");
        var destructive = tokens.Color("destructive");
        // Parsed once so BodyFont and ChatFont share one stack. A null FontSans falls back to
        // DefaultBodyFont, and a null FontMono falls back to DefaultMonoFont.
        var bodyFont = ThemeFontStack.Parse(tokens.FontSans ?? DefaultBodyFont);

        // Radii is not assigned on this path. Only the probe path fills it from page values.
        return new ResolvedThemePalette
        {
            // WebUI: --bg / --sidebar / --panel / --panel-strong / --popover
            // / --bg-hover / --bg-accent.
            Canvas = background,
            Content = background.Mix(card, 0.92),
            Surface = background.Mix(card, 0.88),
            Card = card,
            Popover = tokens.Color("popover"),
            Hover = mutedForeground.Mix(background, 0.68),

            // WebUI: --text / --text-strong / --muted /
            // --border(-strong) / --accent(-hover) / --accent-foreground /
            // --primary(-foreground) / --ring /
            // --destructive-*(-from canonical destructive, not the
            // semantic --danger token the web chrome also reads).
            Text = foreground,
            TextStrong = foreground,
            Muted = mutedForeground,
            Border = border,
            BorderStrong = border.Mix(foreground, 0.72),
            Accent = accent,
            AccentHover = accent.Mix(accentMixTarget, 0.82),
            AccentForeground = tokens.Color("accent-foreground"),
            Primary = tokens.Color("primary"),
            PrimaryForeground = tokens.Color("primary-foreground"),
            Ring = tokens.Color("ring"),
            Destructive = destructive,
            Danger = destructive,
            Ok = ThemeColor.FromHex(isLight ? "#166534" : "#22c55e"),
            Warn = ThemeColor.FromHex(isLight ? "#92400e" : "#f59e0b"),
            Info = ThemeColor.FromHex(isLight ? "#1d4ed8" : "#60a5fa"),
            ComposerSurface = tokens.Color("popover"),
            InlineCode = tokens.Color("muted"),
            Elevated = card,
            Panel = background,
            AccentSubtle = accent.WithAlpha(isLight ? 0.1 : 0.16),

            // WebUI wiring: --font-family = --font-body,
            // --font-chat = --font-body.
            BodyFont = bodyFont,
            ChatFont = bodyFont,
            MonoFont = ThemeFontStack.Parse(tokens.FontMono ?? DefaultMonoFont),

            Mode = mode
        };
    }
}
