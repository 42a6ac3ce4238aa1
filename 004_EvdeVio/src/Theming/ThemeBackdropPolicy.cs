/*
 * Uses System only when Mica is on and there is no theme or high contrast is active.
 */
namespace EvdeVio.Theming;

internal static class ThemeBackdropPolicy
{
    public static ThemeBackdrop Choose(bool useMica, bool themeActive, bool highContrast) =>
        useMica && (!themeActive || highContrast) ? ThemeBackdrop.System : ThemeBackdrop.Opaque;
}
