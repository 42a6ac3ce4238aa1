namespace SelvaVia.Shared.Themes;

/// <summary>
/// One pickable theme: optional Light / Dark palettes plus presentation
/// metadata.
/// </summary>
public sealed record ResolvedTheme(
    string Id,
    string Name,
    string Description,
    GatewayThemeSource Source,
    ResolvedThemePalette? Light,
    ResolvedThemePalette? Dark)
{
    /// <summary>Editorial identity for discovery; the default renders none.</summary>
    public ThemeBranding Branding { get; init; } = ThemeBranding.Default;

    /// <summary>
    /// The mode plane this theme offers: the supported subset of
    /// <c>[Light, Dark]</c>. Never empty for a constructed theme.
    /// </summary>
    public IReadOnlyList<ThemeColorMode> Modes => new[]
    {
        Light is null ? Array.Empty<ThemeColorMode>() : new[] { ThemeColorMode.Light },
        Dark is null ? Array.Empty<ThemeColorMode>() : new[] { ThemeColorMode.Dark }
    }.SelectMany(modes => modes).ToArray();

    /// <summary>
    /// The only supported mode when the theme offers exactly one;
    /// <c>null</c> when both planes are present. This is the whole
    /// light/dark pinning contract.
    /// </summary>
    public ThemeColorMode? PinnedMode =>
        (Light, Dark) switch
        {
            (not null, not null) => null,
            (not null, null) => ThemeColorMode.Light,
            _ => ThemeColorMode.Dark
        };

    /// <summary>
    /// The palette for <paramref name="mode"/>, preferring the requested
    /// one and falling back to whichever is supported for a pinned theme.
    /// Throws for a theme with no palettes, which is unconstructible
    /// through every producer.
    /// </summary>
    public ResolvedThemePalette PaletteFor(ThemeColorMode mode) =>
        (mode != ThemeColorMode.Light ? Dark : Light)
        ?? Light
        ?? Dark
        ?? throw new InvalidOperationException($"Theme {Id} has no palette.");
}
