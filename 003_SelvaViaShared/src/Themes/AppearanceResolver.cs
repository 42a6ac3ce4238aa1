using System.Runtime.InteropServices;

namespace SelvaVia.Shared.Themes;

/// <summary>
/// How the tray app's own theme relates to the gateway's.
/// </summary>
public static class AppearanceResolver
{
    /// <summary>
    /// What to paint with, or <c>null</c> when the selection cannot be reproduced
    /// here (a plugin theme there is no cached definition for, or a malformed one),
    /// which reads as "use the default palette".
    /// </summary>
    /// <param name="builtins">The locally compiled built-in themes. Defaults to
    /// <see cref="BuiltinGatewayThemes.Table"/>.</param>
    /// <remarks>While following the gateway, its accent is applied on top of the
    /// resolved theme.</remarks>
    public static ResolvedTheme? ResolveTheme(AppearanceSettings appearance, IBuiltinThemeSource? builtins = null)
    {
        if (appearance is null) return null;
        // When the active selection cannot be painted, the result is null and no accent is
        // applied.
        if (Resolve(ActiveSelection(appearance, builtins), builtins) is not { } theme) return null;

        // The accent lands on every resolved theme while following, not only on the
        // followed selection.
        if (!appearance.FollowGatewayTheme) return theme;
        // An accent that yields no colour, including a missing one, leaves the theme as resolved.
        if (new GatewayAppearancePreferences(appearance.FollowedAccent, null).AccentColor is not { } accent)
            return theme;

        return ThemeAccent.Apply(theme, accent);
    }

    /// <summary>Background preference for the active appearance source.</summary>
    public static BackgroundPreference ActiveBackground(AppearanceSettings appearance)
        => appearance.FollowGatewayTheme ? appearance.FollowedBackground ?? BackgroundPreference.Default
            : appearance.Background ?? BackgroundPreference.Default;

    /// <summary>
    /// Keeps the full followed appearance mirror synchronized. Accent and background
    /// are gateway appearance attributes even though they are rendered independently.
    /// </summary>
    public static AppearanceSettings FollowPreferences(
        AppearanceSettings appearance,
        GatewayAppearancePreferences preferences)
    {
        // While not following, the followed accent and background are left as they are and may go
        // stale.
        if (!appearance.FollowGatewayTheme || preferences is null) return appearance;
        var followedAccent = GatewayAppearancePreferences.NormalizeHex(preferences.Accent);
        // An unchanged result is the same instance, so callers can tell nothing changed.
        return followedAccent == appearance.FollowedAccent &&
               preferences.Background == appearance.FollowedBackground
            ? appearance : appearance with
            {
                FollowedAccent = followedAccent,
                FollowedBackground = preferences.Background,
            };
    }

    /// <summary>The selection in effect: the gateway's while following and known,
    /// otherwise the user's own — which is also nothing, for the default theme.</summary>
    public static ThemeSelection? ActiveSelection(AppearanceSettings appearance, IBuiltinThemeSource? builtins = null)
    {
        // The followed theme counts only while Resolve can paint it; otherwise the
        // user's own selection stays in effect.
        if (appearance.FollowGatewayTheme && Resolve(appearance.FollowedTheme, builtins) is not null)
            return appearance.FollowedTheme;
        return appearance.Theme;
    }

    /// <summary>
    /// Folds in a theme arriving from the gateway — its descriptor, plus its
    /// definition when there is one.
    ///
    /// Follows only once the theme can be rendered here. A descriptor that names a
    /// plugin theme without its definition, or a definition that does not resolve to
    /// a readable theme, leaves the settings unchanged.
    /// </summary>
    public static AppearanceSettings Follow(
        AppearanceSettings appearance,
        GatewayThemeDescriptor gatewayTheme,
        GatewayThemeDefinition? definition,
        string gatewayId,
        IBuiltinThemeSource? builtins = null)
    {
        // While not following, gateway themes are ignored entirely.
        if (!appearance.FollowGatewayTheme || gatewayTheme is null) return appearance;

        ThemeSelection followed;
        if (gatewayTheme.Source == GatewayThemeSource.Builtin)
        {
            // The descriptor already names a theme this device knows — reading the
            // name is authoritative and needs no definition. An unknown name (a newer
            // gateway) is not followed.
            if (!(builtins ?? BuiltinGatewayThemes.Table).TryGet(gatewayTheme.Id, out var builtin)) return appearance;
            followed = new ThemeSelection { Id = builtin.Id, Name = builtin.Name };
        }
        else
        {
            // A plugin or user theme needs its definition and must render here.
            if (definition is null) return appearance;
            followed = Select(gatewayTheme, definition, gatewayId);
            // FollowedTheme is only replaced by a plugin or user selection that resolves here. A
            // definition that fails to parse, or is illegible, keeps the previous followed theme.
            if (Resolve(followed, builtins) is null) return appearance;
        }

        return followed == appearance.FollowedTheme
            ? appearance : appearance with { FollowedTheme = followed };
    }

    /// <summary>
    /// The theme a stored selection refers to, or <c>null</c> when it cannot be
    /// rendered here.
    /// </summary>
    public static ResolvedTheme? Resolve(ThemeSelection? selection, IBuiltinThemeSource? builtins = null)
    {
        // A source text outside the three known values makes the selection unrenderable.
        if (selection is null || ParseSource(selection.Source) is not { } source) return null;

        if (source == GatewayThemeSource.Builtin)
            return (builtins ?? BuiltinGatewayThemes.Table).TryGet(selection.Id, out var builtin) ? builtin : null;

        if (selection.Definition is not { } stored) return null;
        // Both the id format and the stored definition must check out. Otherwise the selection
        // falls back to the default palette.
        if (!GatewayThemeProtocol.IsThemeId(selection.Id) ||
            !GatewayThemeProtocol.TryParseDefinition(stored, out var definition, out _)) return null;

        // Only the modes the definition supplies are listed; two is the most there can be.
        var modes = new List<ThemeColorMode>(2);
        if (definition.Light is not null) modes.Add(ThemeColorMode.Light);
        if (definition.Dark is not null) modes.Add(ThemeColorMode.Dark);

        // The stored name wins over the definition's own name.
        var descriptor = new GatewayThemeDescriptor(
            selection.Id,
            selection.Name ?? definition.Name,
            definition.Description,
            source,
            ImmutableCollectionsMarshal.AsImmutableArray(modes.ToArray()),
            null)
        {
            Branding = ThemeBranding.Resolve(selection.Mascot, selection.BrandIcon, selection.WorkingIndicator),
        };
        var resolved = ThemePaletteExpander.Resolve(descriptor, definition);
        // A palette that fails the legibility check is treated as unrenderable rather than
        // painted.
        return ThemeLegibility.IsReadable(resolved) ? resolved : null;
    }

    /// <summary>
    /// This must stay the inverse of ParseSource. Any value besides Plugin and User is written as
    /// "builtin".
    /// </summary>
    public static string SourceText(GatewayThemeSource source) => source switch
    {
        GatewayThemeSource.Plugin => "plugin",
        GatewayThemeSource.User => "user",
        _ => "builtin",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Builtin" does not parse.
    /// </summary>
    private static GatewayThemeSource? ParseSource(string source) => source switch
    {
        "builtin" => GatewayThemeSource.Builtin,
        "plugin" => GatewayThemeSource.Plugin,
        "user" => GatewayThemeSource.User,
        _ => null,
    };

    /// <summary>
    /// The selection a surface stores for the theme behind a descriptor.
    ///
    /// A non-built-in theme keeps its origin gateway, branding and definition, since
    /// the id alone does not identify which gateway's theme it is.
    /// </summary>
    public static ThemeSelection Select(
        GatewayThemeDescriptor descriptor, GatewayThemeDefinition? definition, string gatewayId) =>
        descriptor.Source == GatewayThemeSource.Builtin
            ? new ThemeSelection { Id = descriptor.Id, Name = descriptor.Name }
            : new ThemeSelection
            {
                Id = descriptor.Id,
                Name = descriptor.Name,
                // The descriptor's wire text, not Enum.ToString: stored selections are
                // parsed against the same text.
                Source = SourceText(descriptor.Source),
                OriginGatewayId = gatewayId,
                Mascot = descriptor.Branding.MascotText,
                BrandIcon = descriptor.Branding.BrandIcon,
                WorkingIndicator = descriptor.Branding.WorkingIndicatorText,
                Definition = GatewayThemeProtocol.ToJson(definition ?? throw new ArgumentNullException(nameof(definition))),
            };
}
