namespace SelvaVia.Shared.Themes;

/// <summary>
/// A theme's branding: whether the mascot shows, the glyph at the brand icon's location,
/// and the working indicator.
/// </summary>
public sealed record ThemeBranding(
    bool Mascot,
    string BrandIcon,
    ThemeWorkingIndicator WorkingIndicator)
{
    /// <summary>The claw icon.</summary>
    public const string ClawIcon = "claw";

    /// <summary>The mark icon.</summary>
    public const string MarkIcon = "mark";

    /// <summary>The claw branding.</summary>
    public static ThemeBranding Default { get; } =
        new(Mascot: true, BrandIcon: ClawIcon, WorkingIndicator: ThemeWorkingIndicator.Claw);

    /// <summary>True when THIS theme's brand icon is <see cref="ClawIcon"/>.</summary>
    public bool ShowsClaw => BrandIcon == ClawIcon;

    /// <summary>The mascot as the gateway wire text.</summary>
    public string MascotText => Mascot ? ClawIcon : "none";

    /// <summary>The working indicator as the gateway wire text.</summary>
    public string WorkingIndicatorText => WorkingIndicator switch
    {
        ThemeWorkingIndicator.Dots => "dots",
        ThemeWorkingIndicator.Brand => "brand",
        ThemeWorkingIndicator.None => "none",
        _ => ClawIcon,
    };

    /// <summary>
    /// Resolves the gateway wire values. The brand icon is kept when it is an artwork id;
    /// otherwise it falls back to the claw, or the mark when the mascots are opted off.
    /// </summary>
    public static ThemeBranding Resolve(string mascot, string? brandIcon, string workingIndicator)
    {
        // Only the exact text "none" turns the mascot off. Empty or unknown text leaves it on.
        var rendered = mascot != "none";
        // A null brand icon, or one IsArtworkId rejects, falls back to the claw while the mascot
        // renders, otherwise to the mark.
        var brand = brandIcon is not null && GatewayThemeProtocol.IsArtworkId(brandIcon)
            ? brandIcon
            : rendered ? ClawIcon : MarkIcon;

        // Case-sensitive. Unknown text follows the mascot: claw when it renders, dots when it does
        // not.
        var indicator = workingIndicator switch
        {
            ClawIcon => ThemeWorkingIndicator.Claw,
            "dots" => ThemeWorkingIndicator.Dots,
            "brand" => ThemeWorkingIndicator.Brand,
            "none" => ThemeWorkingIndicator.None,
            _ => rendered ? ThemeWorkingIndicator.Claw : ThemeWorkingIndicator.Dots,
        };

        // MascotText maps back to only "claw" or "none", so any other mascot text does not
        // round-trip.
        return new ThemeBranding(rendered, brand, indicator);
    }
}
