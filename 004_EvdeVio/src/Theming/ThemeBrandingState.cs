/*
 * Holds the process-wide branding and notifies Changed subscribers with a null sender, but only
 * when a different value is set.
 */
using SelvaVia.Shared.Themes;

namespace EvdeVio.Theming;

internal static class ThemeBrandingState
{
    public static event EventHandler? Changed;

    public static ThemeBranding Current { get; private set; } = ThemeBranding.Default;

    public static void Set(ThemeBranding branding)
    {
        if (branding == Current) return;
        Current = branding;
        // Each subscriber runs in its own try block, so a failure is logged and the remaining
        // subscribers still run.
        foreach (var handler in Changed?.GetInvocationList() ?? [])
        {
            try { ((EventHandler)handler)(null, EventArgs.Empty); }
            catch (Exception error) { Services.Logger.Warn($"[Themes] A branding subscriber failed: {error.GetType().Name} {error.Message}"); }
        }
    }
}
