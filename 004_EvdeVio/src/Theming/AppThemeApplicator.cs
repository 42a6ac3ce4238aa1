using System.Runtime.InteropServices;
using Windows.UI;
using Windows.UI.ViewManagement;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Themes;
using EvdeVio.Chat;
using EvdeVio.Services;

namespace EvdeVio.Theming;

/// <summary>
/// Applies a <see cref="ResolvedTheme"/> to the running application by changing resource values at
/// runtime, and restores the Windows defaults by restoring them.
///
/// Shared brushes found in the application's theme dictionaries and in the Fluent theme dictionary
/// are recoloured in place and remembered, so removing the theme puts them back. A Fluent brush that
/// cannot be written is replaced in the dictionary of the app's own mode; anything else the theme
/// names gets a root override, which is removed again on restore. Brushes and gradient stops that
/// held a Windows accent shade are remembered by shade, so restoring them follows the current accent.
/// </summary>
internal sealed class AppThemeApplicator
{
    // The ThemeDictionaries keys of the application resources and the palette mode applied to each.
    private static readonly (string Key, ThemeColorMode Mode)[] s_themeDictionaries =
    [
        ("Default", ThemeColorMode.Dark),
        ("Light", ThemeColorMode.Light),
    ];

    // The system accent shades and the resource keys of the theme colours that replace them.
    private static readonly (UIColorType Type, string Shade)[] s_accentShades =
    [
        (UIColorType.Accent, "SystemAccentColor"),
        (UIColorType.AccentDark1, "SystemAccentColorDark1"),
        (UIColorType.AccentDark2, "SystemAccentColorDark2"),
        (UIColorType.AccentDark3, "SystemAccentColorDark3"),
        (UIColorType.AccentLight1, "SystemAccentColorLight1"),
        (UIColorType.AccentLight2, "SystemAccentColorLight2"),
        (UIColorType.AccentLight3, "SystemAccentColorLight3"),
    ];

    private static readonly UISettings s_uiSettings = new();

    /// <summary>
    /// Whether a brush may be recoloured. Every brush counts as writable by default; a brush that
    /// still refuses the write is caught when its colour is set.
    /// </summary>
    internal static Func<SolidColorBrush, bool> IsWritable { get; set; } = _ => true;

    /// <summary>Reads a Windows accent shade from the system settings.</summary>
    internal static Func<UIColorType, Color> WindowsAccent { get; set; } =
        type => s_uiSettings.GetColorValue(type);

    /// <summary>
    /// These four record what was last applied and let Apply tell an unchanged request from a real
    /// change.
    /// </summary>
    private bool _appliedInHighContrast;
    private (string Body, string Chat, string Mono) _fonts;
    private ThemeRadii? _radii;
    private bool _controlGeometryDecided;
    private int _readOnlyBrushes;

    private readonly List<(ResourceDictionary Owner, string Key, object? Value, bool WasPresent)>
        _overrides = [];

    // Brushes already recoloured, remembered so a theme switch recolours from the Windows value
    // rather than compounding and so removal restores them.
    private readonly Dictionary<SolidColorBrush, Color> _recolored =
        new(ReferenceEqualityComparer.Instance);

    // Opacities changed alongside a recolouring, so restoring a brush restores what it was.
    private readonly Dictionary<SolidColorBrush, double> _opacities =
        new(ReferenceEqualityComparer.Instance);

    // Brushes observed to hold an accent shade, so restoring them follows the current accent.
    private readonly Dictionary<SolidColorBrush, UIColorType> _accentBound =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Never cleared, so after a theme is removed, FollowWindowsAccent still moves these stops with
    /// the Windows accent.
    /// </summary>
    private readonly Dictionary<GradientStop, UIColorType> _accentBoundStops =
        new(ReferenceEqualityComparer.Instance);

    // Recoloured gradient stops, so restoring resets them.
    private readonly HashSet<GradientStop> _themedStops =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Null means the Windows defaults are in effect.
    /// </summary>
    public ResolvedTheme? Current { get; private set; }

    public AppThemeApplicator()
    {
    }

    /// <summary>
    /// Sets the theme's corner radii once per session on the Fluent theme dictionary of the app's
    /// own mode (or on the application resources when there is none). Later calls do nothing.
    /// </summary>
    public void DecideControlGeometry(ResolvedTheme? theme, ThemeColorMode mode)
    {
        // Decided once per session.
        if (_controlGeometryDecided)
        {
            return;
        }

        // Marked before the checks, so a null theme or high contrast also uses up the one decision
        // for the session.
        _controlGeometryDecided = true;

        if (theme == null || ChatThemeChanges.IsHighContrast())
        {
            Logger.Info("[Themes] Controls keep Fluent's corner radii this session.");
            return;
        }

        Microsoft.UI.Xaml.Application app = Microsoft.UI.Xaml.Application.Current!;
        List<ResourceDictionary> containers = [.. FluentThemeDictionary(app.Resources, AppModeThemeKey()) is { } owning
            ? [owning]
            : new[] { app.Resources }];

        foreach ((string Key, double Value) in ThemeResourceProjection.CornerRadii(
                     theme.PaletteFor(mode).Radii))
        {
            foreach (ResourceDictionary container in containers)
            {
                try
                {
                    // These writes are not recorded in _overrides, so Restore never undoes them.
                    container[Key] = new CornerRadius(Value);
                }
                catch (Exception e)
                {
                    Logger.Warn($"[Themes] Setting {Key} failed: {e.GetType().Name} 0x{e.HResult:X8} {e.Message}");
                }
            }
        }

        Logger.Info(
            "[Themes] Controls take theme "
            + $"{theme.Id}'s corner radii this session in windows of the app's "
            + $"{Microsoft.UI.Xaml.Application.Current.RequestedTheme} mode; windows of the other mode keep Fluent's.");
    }

    /// <summary>
    /// Returns true when a theme was applied or the defaults restored, false when nothing changed.
    /// fontMode also picks the palette whose radii are used.
    /// </summary>
    public bool Apply(ResolvedTheme? theme, ThemeColorMode fontMode = ThemeColorMode.Light)
    {
        bool highContrast = ChatThemeChanges.IsHighContrast();
        (string Body, string Chat, string Mono) fonts = theme == null ? default : FontsFor(theme, fontMode);
        ThemeRadii? radii = theme == null || highContrast ? null : theme.PaletteFor(fontMode).Radii;
        // Unchanged when the theme is the same and, with a theme, high contrast, fonts and radii
        // match what was last applied; with no theme and none current, nothing else is compared.
        if (Equals(theme, Current)
            && (theme == null || (highContrast == _appliedInHighContrast
                && fonts == _fonts && radii == _radii)))
        {
            // Nothing changed; without a theme the accent-bound brushes still follow the Windows accent.
            if (theme == null)
            {
                // The accent-bound records survive Restore, so with no theme those brushes and
                // stops keep tracking accent changes.
                FollowWindowsAccent();
            }

            return false;
        }

        // Everything is put back first, so each theme is applied from the Windows values rather
        // than on top of the last theme.
        Restore();
        Current = theme;
        _appliedInHighContrast = highContrast;
        _fonts = fonts;
        _radii = radii;
        // A scale of 1.0 applies whenever no radii were chosen, that is with no theme or in high
        // contrast.
        ChatVisuals.SetCornerScale(radii?.Scale ?? 1.0);

        if (theme == null)
        {
            ChatVisuals.SetThemeFonts(null, null);
            ChatVisuals.SetThemeInlineCode(null);
            ThemeBrandingState.Set(ThemeBranding.Default);
            Logger.Info("[Themes] Restored the Windows default look.");
            return true;
        }

        Microsoft.UI.Xaml.ResourceDictionary resources = Microsoft.UI.Xaml.Application.Current.Resources;
        int shared = 0, rootOverrides = 0, fluentReplacements = 0, accentFollowers = 0, failures = 0;
        _readOnlyBrushes = 0;

        // In high contrast no palette is applied, only the non-colour settings.
        (string Key, ThemeColorMode Mode)[] modes = highContrast
            ? []
            : s_themeDictionaries;

        // Failures are logged for the first few, then only counted.
        void Measured(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Every failure is counted; only the first five are logged. Seven failures log
                // five warnings and report 7.
                if (failures++ < 5)
                {
                    Logger.Warn($"[Themes] {what} failed: {e.GetType().Name} 0x{e.HResult:X8} {e.Message}");
                }
            }
        }

        for (int i = 0; i < modes.Length; i++)
        {
            (string themeKey, ThemeColorMode paletteMode) = modes[i];
            ElementTheme ownTheme = paletteMode == ThemeColorMode.Dark ? ElementTheme.Dark : ElementTheme.Light;
            ThemeProjection projection = ThemeResourceProjection.Project(theme.PaletteFor(paletteMode));
            List<(ResourceDictionary Dictionary, HashSet<string> OwnKeys)> dictionaries =
                ThemeDictionaries(resources, themeKey)
                    .Select(d => (d, OwnKeys(d)))
                    .ToList();

            resources.ThemeDictionaries.TryGetValue(themeKey, out object? rootValue);
            ResourceDictionary? root = rootValue as ResourceDictionary;
            ResourceDictionary? fluent = FluentThemeDictionary(resources, themeKey);

            foreach (KeyValuePair<string, ThemeColor> pair in projection.Brushes)
            {
                string key = pair.Key;
                // Each brush runs under Measured, so one failing key does not stop the rest.
                Measured(themeKey + "/" + key, ApplyBrush);

                void ApplyBrush()
                {
                    Color color = ToColor(pair.Value);
                    bool recoloured = false;
                    bool followsAccent = ThemeResourceProjection.AccentBoundAppKeys.Contains(key);
                    bool frameworkFollowsAccent = ThemeResourceProjection.AccentBoundFrameworkKeys.Contains(key);

                    // The app's own themed brushes are recoloured in place.
                    foreach ((ResourceDictionary d, HashSet<string> ownKeys) in dictionaries)
                    {
                        // Only entries the dictionary defines itself are recoloured, not values
                        // reached through its merged children.
                        if (ownKeys.Contains(key) && d.TryGetValue(key, out object? dv))
                        {
                            if (dv is SolidColorBrush own && Recolor(own, color, ownTheme, followsAccent))
                            {
                                recoloured = true;
                                if (projection.Opacities.TryGetValue(key, out double opacity))
                                {
                                    SetOpacity(own, opacity);
                                }
                            }
                        }
                    }

                    // The Fluent entry is taken when this mode has a Fluent dictionary with the
                    // key; otherwise the brush is looked up by theme reference, but only when no
                    // app brush was recoloured.
                    SolidColorBrush? fluentBrush = fluent != null && fluent.TryGetValue(key, out object? fluentValue)
                        ? fluentValue as SolidColorBrush
                        : recoloured ? null : ResolveThemeBrush(key, ownTheme);

                    if (fluentBrush != null)
                    {
                        if (Recolor(fluentBrush, color, ownTheme, frameworkFollowsAccent))
                        {
                            recoloured = true;
                        }
                        else if (fluent != null && themeKey == AppModeThemeKey())
                        {
                            // A read-only framework brush is replaced only in the app's own mode.
                            Microsoft.UI.Xaml.Media.SolidColorBrush? replacement = Replace(fluent, key, fluentBrush);
                            if (replacement != null)
                            {
                                // The replacement is not recorded as an override, so it stays in
                                // the Fluent dictionary after restore; Restore returns only its
                                // colour and opacity to the copied values.
                                Recolor(replacement, color, ownTheme, frameworkFollowsAccent);
                                if (projection.Opacities.TryGetValue(key, out double opacity))
                                {
                                    SetOpacity(replacement, opacity);
                                }
                                recoloured = true;
                                fluentReplacements++;
                            }
                        }
                    }

                    if (recoloured)
                    {
                        shared++;
                    }
                    else if (root != null)
                    {
                        // A root override is made only when no shared brush took the colour and
                        // the app defines a theme dictionary for this mode.
                        Override(root, key, new SolidColorBrush(color));
                        rootOverrides++;
                    }
                }
            }

            if (root != null)
            {
                foreach (KeyValuePair<string, ThemeColor> pair in projection.Colors)
                {
                    string key = pair.Key;
                    // Theme colours are always set as root overrides, never recoloured in place.
                    Measured(themeKey + "/" + key, () => Override(root, key, ToColor(pair.Value)));
                }
            }

            // Built per mode from the live Windows accent, so matching uses the accent as it is at
            // this Apply.
            Dictionary<Color, Color> ramp = AccentRamp(projection);

            // Accent-bound app resources that the theme does not name take the theme's accent ramp.
            foreach (ResourceDictionary dictionary in AppThemeDictionaries(resources, themeKey))
            {
                foreach (string key in OwnKeys(dictionary))
                {
                    // Keys the theme names directly were handled above; only unnamed accent-bound
                    // keys take the ramp.
                    if (projection.Brushes.ContainsKey(key) || !ThemeResourceProjection.AccentBoundAppKeys.Contains(key))
                    {
                        continue;
                    }

                    Measured(themeKey + "/" + key, MeasureDict);

                    void MeasureDict()
                    {
                        if (dictionary.TryGetValue(key, out object? value))
                        {
                            accentFollowers += FollowThemeAccent(value, ramp, ownTheme);
                        }
                    }
                }
            }
        }

        Measured("ContentControlThemeFontFamily", () =>
            Override(resources, "ContentControlThemeFontFamily", new FontFamily(fonts.Body)));
        ChatVisuals.SetThemeFonts(fonts.Chat, fonts.Mono);
        ChatVisuals.SetThemeInlineCode(
            (ToColor(theme.PaletteFor(ThemeColorMode.Dark).InlineCode),
             ToColor(theme.PaletteFor(ThemeColorMode.Light).InlineCode)));

        ThemeBrandingState.Set(theme.Branding);
        Logger.Info($"[Themes] Applied theme {theme.Id}: {shared} shared brushes recolored, "
            + $"{rootOverrides} root overrides, {fluentReplacements} read-only framework brushes replaced, "
            + $"{accentFollowers} accent visuals, {_readOnlyBrushes} read-only brushes, "
            + $"{failures} failures.");
        return true;
    }

    private static (string Body, string Chat, string Mono) FontsFor(ResolvedTheme theme, ThemeColorMode mode)
    {
        ThemeProjection projection = ThemeResourceProjection.Project(theme.PaletteFor(mode));
        return (projection.BodyFontSource, projection.ChatFontSource, projection.MonoFontSource);
    }

    private void Restore()
    {
        foreach ((SolidColorBrush brush, Color original) in _recolored)
        {
            try
            {
                // An accent-bound brush is put back to the current accent rather than its remembered
                // colour, which may belong to the accent the theme replaced.
                brush.Color = _accentBound.TryGetValue(brush, out UIColorType type) ? WindowsAccent(type) : original;
            }
            catch (Exception e)
            {
                Logger.Warn($"[Themes] Restoring a brush failed: {e.GetType().Name} 0x{e.HResult:X8} {e.Message}");
            }
        }

        _recolored.Clear();

        foreach ((SolidColorBrush brush, double opacity) in _opacities)
        {
            try
            {
                brush.Opacity = opacity;
            }
            catch (Exception e)
            {
                Logger.Warn($"[Themes] Restoring a brush opacity failed: {e.GetType().Name} 0x{e.HResult:X8} {e.Message}");
            }
        }

        _opacities.Clear();

        foreach (GradientStop stop in _themedStops)
        {
            try
            {
                // Back to the Windows accent rather than the remembered colour.
                stop.Color = WindowsAccent(_accentBoundStops[stop]);
            }
            catch (Exception e)
            {
                Logger.Warn($"[Themes] Restoring a gradient stop failed: {e.GetType().Name} 0x{e.HResult:X8} {e.Message}");
            }
        }

        _themedStops.Clear();

        // Undone newest first, so when one key was overridden more than once the earliest record,
        // which holds the value from before the theme, is written last.
        for (int i = _overrides.Count - 1; i >= 0; i--)
        {
            (ResourceDictionary Owner, string Key, object? Value, bool WasPresent) =
                _overrides[i];
            try
            {
                if (WasPresent)
                {
                    Owner[Key] = Value!;
                }
                else
                {
                    Owner.Remove(Key);
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"[Themes] Restoring {Key} failed: {e.GetType().Name} 0x{e.HResult:X8} {e.Message}");
            }
        }

        _overrides.Clear();
    }

    /// <summary>
    /// Points the colour stack back at the Windows accent: accent-bound brushes take the current
    /// accent, and their gradient stops with them.
    /// </summary>
    private void FollowWindowsAccent()
    {
        foreach ((SolidColorBrush brush, UIColorType type) in _accentBound)
        {
            brush.Color = WindowsAccent(type);
        }

        foreach ((GradientStop stop, UIColorType type) in _accentBoundStops)
        {
            stop.Color = WindowsAccent(type);
        }
    }

    /// <summary>
    /// Maps each accent shade of the system ramp to the theme's colour for it, so a resource holding
    /// one of them is recognised wherever it lives.
    /// </summary>
    private Dictionary<Color, Color> AccentRamp(ThemeProjection projection)
    {
        Dictionary<Color, Color> ramp = [];
        foreach ((UIColorType type, string shade) in s_accentShades)
        {
            // TryAdd keeps the first shade in table order when two Windows shades share a colour;
            // for example, if Accent and AccentLight1 are both X, X maps to the theme's
            // SystemAccentColor. The projection must hold every SystemAccent* key, or the indexer
            // throws, outside Measured.
            ramp.TryAdd(WindowsAccent(type), ToColor(projection.Colors[shade]));
        }

        return ramp;
    }

    /// <summary>Recolours what an accent-bound resource holds when it is one of the accent shades.</summary>
    private int FollowThemeAccent(object resource, Dictionary<Color, Color> ramp, ElementTheme? ownTheme)
    {
        // Brushes already recoloured are not resolved again, so their remembered original stays
        // the one from before the theme.
        if (ownTheme is { } theme && resource is Brush brush
            && (brush is not SolidColorBrush s || !_recolored.ContainsKey(s)))
        {
            // Resolve the brush under its own theme first so its original colour is the one remembered.
            ResolveUnder(brush, theme);
        }

        switch (resource)
        {
            // Theme is passed as null because the brush was already resolved above; true marks it
            // as accent-bound if its original colour is an accent shade.
            case SolidColorBrush { Color: var color } solidBrush when ramp.TryGetValue(color, out Color themed)
                    && Recolor(solidBrush, themed, null, true):
                return 1;
            case GradientBrush gradient:
                int changed = 0;
                foreach (GradientStop stop in gradient.GradientStops)
                {
                    // The stop must match both the ramp and a current accent shade; the shade is
                    // what restore later reads the Windows colour from.
                    if (ramp.TryGetValue(stop.Color, out Color themed) && AccentTypeOf(stop.Color) is { } type)
                    {
                        stop.Color = themed;
                        // Every themed stop gets an entry here together with its entry in
                        // _themedStops, so the lookup in Restore always finds one.
                        _accentBoundStops.TryAdd(stop, type);
                        _themedStops.Add(stop);
                        changed++;
                    }
                }

                return changed;
        }

        return 0;
    }

    /// <summary>
    /// Recolours a shared brush in place and remembers it, so switching themes recolours from the
    /// Windows value and removing the theme puts it back. Read-only brushes are skipped.
    /// </summary>
    private bool Recolor(SolidColorBrush brush, Color color, ElementTheme? ownTheme, bool followsAccent)
    {
        // Only resolved before its first recolouring; after that the brush holds the theme colour
        // and re-resolving would be pointless.
        if (ownTheme is { } theme && !_recolored.ContainsKey(brush))
        {
            // Remember the resource's own colour, resolved under its theme.
            ResolveUnder(brush, theme);
        }

        if (!IsWritable(brush))
        {
            _readOnlyBrushes++;
            return false;
        }

        // Read after ResolveUnder, so the colour remembered is the one the brush has under its own
        // theme.
        Color original = brush.Color;
        try
        {
            brush.Color = color;
        }
        catch (UnauthorizedAccessException)
        {
            // A read-only brush instance that does not surface as one above.
            _readOnlyBrushes++;
            return false;
        }

        // TryAdd keeps the first recorded colour, so a brush recoloured again within one Apply
        // (for example under both modes) still restores to its value from before the theme. Accent
        // binding is judged from that first original colour.
        if (_recolored.TryAdd(brush, original) && followsAccent && AccentTypeOf(original) is { } accent)
        {
            _accentBound.TryAdd(brush, accent);
        }

        return true;
    }

    /// <summary>
    /// Changes a brush's opacity alongside the colour change that prompted it, so restoring the brush
    /// restores what it was.
    /// </summary>
    private void SetOpacity(SolidColorBrush brush, double opacity)
    {
        // TryAdd keeps the first opacity, so a second change in the same Apply still restores the
        // original.
        _opacities.TryAdd(brush, brush.Opacity);
        brush.Opacity = opacity;
    }

    /// <summary>
    /// Realises a brush's value under the given theme by hosting it in a throwaway element whose
    /// requested theme is switched to it.
    /// </summary>
    private static void ResolveUnder(Brush brush, ElementTheme theme)
    {
        try
        {
            var probe = new Border { Background = brush };
            // Switching to the opposite theme first makes the next assignment a real change, so
            // the brush is re-resolved under the target theme even if the probe already had it.
            probe.RequestedTheme = theme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
            probe.RequestedTheme = theme;
            // Clearing Background detaches the shared brush from the throwaway probe.
            probe.Background = null;
        }
        catch (Exception e)
        {
            Logger.Warn($"[Themes] Resolving a brush under its theme failed: {e.GetType().Name} 0x{e.HResult:X8} {e.Message}");
        }
    }

    // Looks a themed brush up the way a ThemeResource reference would, under the given theme.
    private static SolidColorBrush? ResolveThemeBrush(string key, ElementTheme theme)
    {
        try
        {
            // The key is spliced into markup; a key that does not parse makes Load throw, which is
            // reported as no brush.
            var probe = (Border)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Background='{ThemeResource " + key + "}'/>");
            // Same two-step switch as in ResolveUnder, so the ThemeResource reference is resolved
            // under the requested theme.
            probe.RequestedTheme = theme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
            probe.RequestedTheme = theme;
            var resolved = probe.Background as SolidColorBrush;
            // The resolved brush is captured before the value is cleared, so clearing only
            // detaches it from the probe.
            probe.ClearValue(Border.BackgroundProperty);
            return resolved;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the live accent on each call and returns the first shade in table order whose colour
    /// matches.
    /// </summary>
    private UIColorType? AccentTypeOf(Color color)
    {
        foreach ((UIColorType type, _) in s_accentShades)
        {
            if (WindowsAccent(type) == color)
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces <paramref name="key"/> in the framework-owned dictionary with a writable copy of the
    /// read-only original, so the theme can recolour it.
    /// </summary>
    private SolidColorBrush? Replace(ResourceDictionary fluent, string key, SolidColorBrush original)
    {
        try
        {
            // The copy keeps colour and opacity, so until recoloured it looks the same as the
            // read-only original.
            SolidColorBrush replacement = new(original.Color) { Opacity = original.Opacity };
            fluent[key] = replacement;
            return replacement;
        }
        catch (Exception e)
        {
            Logger.Warn($"[Themes] Replacing the read-only {key} failed: {e.GetType().Name} 0x{e.HResult:X8} {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The theme dictionary key for this application's own requested mode.
    /// </summary>
    private static string AppModeThemeKey()
    {
        // Matches s_themeDictionaries, where "Default" carries the dark palette.
        return Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark
            ? "Default"
            : "Light";
    }

    private void Override(ResourceDictionary owner, string key, object value)
    {
        bool wasPresent = OwnKeys(owner).Contains(key);
        // A prior value is kept only when the dictionary defines the key itself; otherwise restore
        // removes the key, so lookup falls through to merged dictionaries again.
        _overrides.Add((owner, key, wasPresent ? owner[key] : null, wasPresent));
        owner[key] = value;
    }

    /// <summary>The entries a dictionary defines itself, without those it merges in.</summary>
    private static HashSet<string> OwnKeys(ResourceDictionary dictionary)
    {
        try
        {
            // Non-string keys are dropped; an unreadable key set yields an empty set, so nothing
            // in that dictionary counts as its own.
            return new HashSet<string>(dictionary.Keys.OfType<string>(), StringComparer.Ordinal);
        }
        catch (Exception e)
        {
            Logger.Warn($"[Themes] Reading resource keys failed: {e.GetType().Name} 0x{e.HResult:X8} {e.Message}");
            return [];
        }
    }

    /// <summary>
    /// An application dictionary's themed entries and those of its merged children, minus the
    /// system library (walking which would enumerate the whole default Fluent set).
    /// </summary>
    private static IEnumerable<ResourceDictionary> ThemeDictionaries(ResourceDictionary dictionary,
        string themeKey)
    {
        // The system library is skipped here; its theme dictionary is found separately by
        // FluentThemeDictionary.
        if (dictionary is XamlControlsResources)
        {
            yield break;
        }

        // Themed entries of this dictionary first, then those of each merged child.
        if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out object? theme)
            && theme is ResourceDictionary themed)
        {
            yield return themed;
            // Only the direct merged children of the themed dictionary are included, not their own
            // merged dictionaries.
            foreach (ResourceDictionary merged in themed.MergedDictionaries)
            {
                yield return merged;
            }
        }

        foreach (ResourceDictionary merged in dictionary.MergedDictionaries)
        {
            foreach (ResourceDictionary themedMerged in ThemeDictionaries(merged, themeKey))
            {
                yield return themedMerged;
            }
        }
    }

    /// <summary>The theme dictionary of the first system library found among the merged dictionaries.</summary>
    private static ResourceDictionary? FluentThemeDictionary(ResourceDictionary dictionary, string themeKey)
    {
        foreach (ResourceDictionary merged in dictionary.MergedDictionaries)
        {
            if (merged is XamlControlsResources)
            {
                // The search ends at the first system library found, even when that library has no
                // entry for the theme key.
                return merged.ThemeDictionaries.TryGetValue(themeKey, out object? value) ? value as ResourceDictionary : null;
            }

            if (FluentThemeDictionary(merged, themeKey) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the dictionaries' own themed entries, outside the system library.
    /// </summary>
    private static IEnumerable<ResourceDictionary> AppThemeDictionaries(ResourceDictionary dictionary,
        string themeKey)
    {
        if (dictionary is XamlControlsResources)
        {
            yield break;
        }

        if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out object? value) && value is ResourceDictionary themed)
        {
            yield return themed;
        }

        foreach (ResourceDictionary merged in dictionary.MergedDictionaries)
        {
            foreach (ResourceDictionary themedMerged in AppThemeDictionaries(merged, themeKey))
            {
                yield return themedMerged;
            }
        }
    }

    /// <summary>
    /// ThemeColor channels map one to one onto Color's alpha, red, green and blue.
    /// </summary>
    private static Color ToColor(ThemeColor color) => Color.FromArgb(color.A, color.R, color.G, color.B);
}
