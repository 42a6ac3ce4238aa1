namespace SelvaVia.Shared.Themes;

/// <summary>
/// Which conversation a background shows over.
/// </summary>
public enum ThemeBackgroundSurface
{
    /// <summary>A new, empty conversation.</summary>
    NewSession,
    /// <summary>An established conversation.</summary>
    Session,
}

/// <summary>
/// The artwork and fade math each client applies the same way. Pure rules — no client's
/// rendering machinery — so every client computes the same family and opacity.
/// </summary>
public static class ThemeBackgrounds
{
    /// <summary>
    /// The full-bleed artwork's opacity at full visibility.
    /// </summary>
    private const double FullBleedMaxOpacity = 0.7;

    /// <summary>The built-in themes that have an artwork family of their own.</summary>
    private static readonly HashSet<string> s_builtinFamilies = new(StringComparer.Ordinal)
    {
        "claw",
        "knot",
        "dash",
        "absolutely",
        "tide",
        "beacon",
        "phosphor",
        "crt",
        "manuscript",
        "rose",
        "miami",
    };

    /// <summary>
    /// The artwork family for a theme. A built-in theme gets its matching family when it has
    /// one, and every other theme the shared <c>custom</c> family. Returns null when there is
    /// no theme or a built-in theme has no family.
    /// </summary>
    public static string? ArtworkFamily(ResolvedTheme? theme) =>
        theme switch
        {
            { Source: GatewayThemeSource.Builtin } when s_builtinFamilies.Contains(theme.Id) => theme.Id,
            { Source: not GatewayThemeSource.Builtin } => "custom",
            _ => null,
        };

    /// <summary>
    /// The resolved opacity of a theme-background artwork image on the given surface.
    /// </summary>
    public static double Opacity(BackgroundPreference? preference, ThemeBackgroundSurface surface)
    {
        // Missing preference reads as full opacity — never throws.
        if (preference is null)
        {
            // A null preference means full opacity, so callers need no null check.
            return 1;
        }
        // Any surface other than NewSession is treated as Session.
        bool isNewSession = surface == ThemeBackgroundSurface.NewSession;
        // The visibility toggle (showOnNewSession / showInSessions) is the OFF — nothing
        // draws. Visibility zero drawing nothing is the same rule at the other end.
        if (preference.Source != BackgroundSourceKind.Theme
            || !(isNewSession ? preference.ShowOnNewSession : preference.ShowInSessions)
            || preference.Visibility <= 0)
        {
            // None and custom sources also land here: this opacity is only for theme artwork.
            return 0;
        }
        // Full-bleed scales linearly to 0.7: visibility 0.5 gives 0.35 and 1 gives 0.7. Faded
        // divides by the default 0.5 and caps at 1: 0.25 gives 0.5, and 0.5 or more gives 1.
        return preference.Presentation == BackgroundPresentation.FullBleed
            ? preference.Visibility * FullBleedMaxOpacity
            : Math.Min(1, preference.Visibility / BackgroundPreference.Default.Visibility);
    }

    /// <summary>
    /// Whether the background fades to transparent at the top of the conversation — the
    /// faded presentation on a new, empty conversation. Full-bleed artwork washes over
    /// everything all the way to the top, whichever surface shows it.
    /// </summary>
    public static bool Fades(BackgroundPreference? preference, ThemeBackgroundSurface surface) =>
        preference is not null
        && preference.Presentation == BackgroundPresentation.Faded
        && surface == ThemeBackgroundSurface.NewSession;
}
