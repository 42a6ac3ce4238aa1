namespace SelvaVia.Shared.Themes;

/// <summary>
/// What <c>appearance.get</c> confirms. The Windows client layers a local override on top —
/// <see cref="ThemeSelection.Source"/> <c>custom</c> — so users can always pick an offline theme.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(AppearanceSettingsJsonConverter))]
public sealed record AppearanceSettings
{
    /// <summary>
    /// Every property is init-only, so one shared instance can serve as the default. Derive changed
    /// settings with a with-expression.
    /// </summary>
    public static AppearanceSettings Default { get; } = new();

    public ThemeSelection Theme { get; init; } = new();

    // Backward-compatible JSON default for snapshots missing this optional field; new defaults are
    // explicitly opaque.
    public bool UseMica { get; init; } = true;

    /// <summary>
    /// Defaults to false, so the Followed values are only cached until preferences commit this as
    /// true.
    /// </summary>
    public bool FollowGatewayTheme { get; init; }

    /// <summary>
    /// The gateway's advertised global theme, cached for commit. It is not applied until the
    /// matching <see cref="FollowGatewayTheme"/> value is committed by preferences.
    /// </summary>
    public ThemeSelection FollowedTheme { get; init; } = new();

    /// <summary>Gateway-advertised theme accent, cached with <see cref="FollowedTheme"/>.</summary>
    public string? FollowedAccent { get; init; }

    /// <summary>The provider-neutral UI background id, e.g. "default-glass".</summary>
    public BackgroundPreference Background { get; init; } = BackgroundPreference.Default;

    /// <summary>Gateway-advertised background paired with <see cref="FollowedTheme"/>.</summary>
    public BackgroundPreference FollowedBackground { get; init; } = BackgroundPreference.Default;
}
