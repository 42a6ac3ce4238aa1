using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Themes;
using EvdeVio.Helpers;
using EvdeVio.Services;
using Windows.UI.ViewManagement;

namespace EvdeVio.Theming;

/// <summary>
/// Keeps window backdrops consistent with the chosen palette. The Mica
/// setting, whether a palette is chosen and High Contrast decide between the
/// window's own Mica or Acrylic backdrop and an opaque root. An opaque root is
/// painted with Windows' solid base background for the root's theme, and its
/// original background is restored when the policy turns back.
/// </summary>
internal static class BackdropPolicy
{
    /// <summary>
    /// Per window, not per process. A ConditionalWeakTable lets a closed
    /// window's entry vanish with the window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, State> s_states = new();
    private static SelvaVia.Shared.Themes.ResolvedTheme? s_theme;
    private static bool s_useMica = true;
    private static string? s_windowTheme;
    private static bool s_refreshResources;

    internal static bool UseMica => s_useMica;
    internal static SelvaVia.Shared.Themes.ResolvedTheme? Theme => s_theme;

    /// <summary>Fired when policy changes, for native child windows that paint outside the window root.</summary>
    internal static event EventHandler? Configured;

    /// <summary>
    /// Re-apply the whole policy to every window already registered. The user
    /// can turn Mica off or select another palette within a single launch; this
    /// covers windows already on screen when policy changed.
    /// </summary>
    public static void Configure(bool useMica, SelvaVia.Shared.Themes.ResolvedTheme? theme)
    {
        s_useMica = useMica;
        s_theme = theme;
        // Iterate a snapshot, because the table can change while windows are re-applied.
        foreach (var (window, _) in s_states.ToList())
            Apply(window);
        Configured?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Record the window theme preference and apply it to registered windows
    /// the app has not themed itself. Pending windows pick the theme up when
    /// their root exists.
    /// </summary>
    public static void ConfigureWindowTheme(string? preference, bool refreshResources)
    {
        s_windowTheme = preference;
        s_refreshResources = refreshResources;
        try
        {
            foreach (var (window, state) in s_states.ToList())
            {
                if (!state.ThemedByApp)
                    Apply(window);
            }
        }
        finally
        {
            // The resource refresh is for this pass only. A pending window applied later on
            // activation sees false.
            s_refreshResources = false;
        }
    }

    /// <summary>
    /// Register a window's backdrop and fix it up now if its root is already
    /// there - which makes this safe to call on every open and re-render: at
    /// once for an already rendered window, or once the root appears while pending.
    /// </summary>
    public static void Apply(Window? window, bool themedByApp = false)
    {
        if (window is null) return;
        try { ApplyCore(window, themedByApp); }
        catch (Exception ex)
        {
            // Backdrop polish never owes the user a crash or a banner.
            Logger.Warn($"[Themes] Backdrop update failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
        }
    }

    private static void ApplyCore(Window window, bool themedByApp)
    {
        if (!s_states.TryGetValue(window, out var state))
        {
            // Only a window left on Mica or Acrylic wants this treatment;
            // anything else is not ours to reshape.
            if (window.SystemBackdrop is not (MicaBackdrop or DesktopAcrylicBackdrop))
                return;
            s_states.Add(window, state = new State());
            // Dropping the entry on close keeps Configure and ConfigureWindowTheme off a closed
            // window.
            window.Closed += (_, _) => s_states.Remove(window);
        }

        // Once the app has themed a window, later window theme updates leave it alone.
        state.ThemedByApp |= themedByApp;

        if (window.Content is not FrameworkElement root)
        {
            // The flag keeps one Activated handler per window, however often Apply runs before
            // content exists.
            if (!state.WaitingForContent)
            {
                state.WaitingForContent = true;
                // The content may only exist on a later activation; re-check then.
                void OnActivated(object sender, WindowActivatedEventArgs args)
                {
                    // Unsubscribe first so the handler runs once. ThemedByApp is already kept in
                    // state, so the default argument loses nothing.
                    window.Activated -= OnActivated;
                    state.WaitingForContent = false;
                    Apply(window);
                }
                window.Activated += OnActivated;
            }
            return;
        }
        // An app-themed window gets only the font, never the window theme preference.
        if (!state.ThemedByApp && s_windowTheme is not null)
            ThemeHelper.ApplyTheme(window, s_windowTheme, s_refreshResources);
        else
            ThemeHelper.ApplyWindowFont(root);
        var highContrast = new AccessibilitySettings().HighContrast;
        var target = ThemeBackdropPolicy.Choose(s_useMica, s_theme is not null, highContrast);

        if (target == ThemeBackdrop.Opaque)
        {
            // Capture the original only when entering Opaque. Otherwise a repeat pass would save
            // the canvas brush as "original" and restoring would keep it.
            if (state.Applied != ThemeBackdrop.Opaque)
                state.OriginalBackground = GetBackground(root);
            SetBackground(root, CanvasBrush(root));
            // One handler per window. It repaints only while Opaque, so after a switch back it
            // leaves the restored background alone.
            if (!state.WatchingTheme)
            {
                state.WatchingTheme = true;
                root.ActualThemeChanged += (_, _) =>
                {
                    if (state.Applied == ThemeBackdrop.Opaque)
                        SetBackground(root, CanvasBrush(root));
                };
            }
        }
        else if (state.Applied == ThemeBackdrop.Opaque)
        {
            // The restored value may be null, which leaves the root transparent again.
            SetBackground(root, state.OriginalBackground);
        }

        // Policy runs on every window open and on every re-render. Say what it
        // decided - once per change - with the palette, the effective High
        // Contrast, and what the window and root are left holding, read back.
        if (state.Applied != target || !state.Logged)
        {
            state.Logged = true;
            Logger.Info($"[Themes] Backdrop {window.GetType().Name}: {target} (Mica setting {(s_useMica ? "on" : "off")}, " +
                         $"theme {s_theme?.Id ?? "Windows default"}, High Contrast {highContrast}); " +
                         $"system backdrop {window.SystemBackdrop?.GetType().Name ?? "none"}, " +
                         $"root {Describe(GetBackground(root))}");
        }
        // Set after logging so the comparison above sees the previous decision.
        state.Applied = target;
    }

    /// <summary>One line's words for a background, for the log.</summary>
    private static string Describe(Brush? brush)
        => brush is SolidColorBrush scb
            ? $"#{scb.Color.A:X2}{scb.Color.R:X2}{scb.Color.G:X2}{scb.Color.B:X2}"
            : brush?.GetType().Name ?? "transparent";

    /// <summary>
    /// Windows' own base background brush for the root's theme (Default = dark),
    /// including the High Contrast entries when present, falling back to the
    /// application-level resource.
    /// </summary>
    private static Brush? CanvasBrush(FrameworkElement root)
    {
        var resources = Application.Current.Resources;
        // High Contrast wins over the element theme. Dark and Default both read the "Default"
        // dictionary.
        string key = new AccessibilitySettings().HighContrast ? "HighContrast"
            : root.ActualTheme == ElementTheme.Light ? "Light" : "Default";
        if (resources.ThemeDictionaries.TryGetValue(key, out var entry)
            && entry is ResourceDictionary dict
            && dict.TryGetValue("SolidBackgroundFillColorBaseBrush", out var brush)
            && brush is Brush found)
            return found;
        return resources.TryGetValue("SolidBackgroundFillColorBaseBrush", out var fallback)
            ? fallback as Brush : null;
    }

    /// <summary>
    /// Only Panel, Control and Border roots have a Background. Any other root reads null and
    /// SetBackground ignores it.
    /// </summary>
    private static Brush? GetBackground(FrameworkElement root) => root switch
    {
        Panel p => p.Background,
        Control c => c.Background,
        Border b => b.Background,
        _ => null,
    };

    private static void SetBackground(FrameworkElement root, Brush? brush)
    {
        switch (root)
        {
            case Panel p: p.Background = brush; break;
            case Control c: c.Background = brush; break;
            case Border b: b.Background = brush; break;
        }
    }

    private sealed class State
    {
        public Brush? OriginalBackground;
        public ThemeBackdrop Applied;
        public bool WatchingTheme;

        public bool Logged;
        public bool WaitingForContent;
        public bool ThemedByApp;
    }
}
