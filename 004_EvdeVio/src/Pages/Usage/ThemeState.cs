namespace EvdeVio.Pages.Usage;

/// <summary>Usage palette slots that follow the theme rather than a row's key.</summary>
internal static class ThemeState
{
    /// <summary>UsagePalette1, the slot bound to the theme's accent colour.</summary>
    public const int AttentionAccent = 0;
}
