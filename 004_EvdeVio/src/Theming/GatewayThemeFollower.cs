/*
 * Copies the Gateway's current theme and appearance preferences into the user's appearance
 * settings whenever the catalog or the optional Gateway built-in set reports a change, but only
 * while FollowGatewayTheme is on. Settings are read and written through delegates supplied by the
 * owner, and followedChanged runs only after an actual write. Dispose removes both subscriptions.
 */
using SelvaVia.Shared.Themes;
using EvdeVio.Services;

namespace EvdeVio.Theming;

/// <summary>
/// Keeps Tray appearance following the connected Gateway. Resolves each catalog change and
/// writes the followed settings while the user has opted into
/// <see cref="AppearanceSettings.FollowGatewayTheme"/>.
/// </summary>
internal sealed class GatewayThemeFollower : IDisposable
{
    private readonly IGatewayThemeCatalog _catalog;
    private readonly Func<AppearanceSettings> _read;
    private readonly Action<AppearanceSettings> _write;
    private readonly Action _followedChanged;
    private readonly IGatewayBuiltinThemes? _builtins;

    public GatewayThemeFollower(
        IGatewayThemeCatalog catalog,
        Func<AppearanceSettings> read,
        Action<AppearanceSettings> write,
        Action followedChanged,
        IGatewayBuiltinThemes? builtins = null)
    {
        _catalog = catalog;
        _read = read;
        _write = write;
        _followedChanged = followedChanged;
        _builtins = builtins;
        _catalog.Changed += OnCatalogChanged;
        if (_builtins is not null)
            _builtins.Changed += OnCatalogChanged;
    }

    /// <summary>Applies the current catalog when following the Gateway theme is on.</summary>
    public bool Sync()
    {
        var settings = _read();
        // Missing settings or following turned off leave the settings untouched.
        if (settings is null || !settings.FollowGatewayTheme)
            return false;
        var current = _catalog.GatewayCurrent;
        var resolved = AppearanceResolver.Follow(
            settings,
            current?.Descriptor,
            current?.Definition,
            current?.GatewayId,
            _builtins);
        // The resolver kept the earlier followed theme rather than adopting this one; syncing
        // still goes on to apply preferences.
        if (current is not null && resolved.FollowedTheme?.Id != current.Id)
            Logger.Info($"[Themes] The Gateway theme {current.Id} can't be rendered here; keeping the last followed theme.");
        resolved = AppearanceResolver.FollowPreferences(resolved, _catalog.GatewayPreferences);
        // Settings equal to the stored ones are neither written nor reported.
        if (resolved == settings)
            return false;
        _write(resolved);
        Logger.Info($"[Themes] Following the Gateway theme {resolved.FollowedTheme?.Id} with {(resolved.FollowedAccent is null ? "its own accent" : "the dashboard accent")}.");
        return true;
    }

    private void OnCatalogChanged(object? sender, EventArgs e)
    {
        bool changed;
        // Failures while reading, resolving or writing are logged and swallowed so the event raise
        // that called this is not broken; followedChanged runs only after a successful write.
        try
        {
            changed = Sync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warn("[Themes] Recording the followed Gateway theme failed: " + ex.GetType().Name + " " + ex.Message);
            return;
        }
        if (changed)
            _followedChanged();
    }

    public void Dispose()
    {
        _catalog.Changed -= OnCatalogChanged;
        if (_builtins is not null)
            _builtins.Changed -= OnCatalogChanged;
    }
}
