/*
 * Draws a desktop acrylic backdrop behind a popover and keeps its settings in step with the
 * system's default configuration, while a chosen Theme can force light or dark. Connecting a
 * target creates one controller when acrylic is supported, and disconnecting disposes it and drops
 * the default. UpdateConfiguration copies input, contrast and theme state from the default into
 * the single configuration object handed to the controller. A Theme set before connection is
 * applied once a default exists.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SystemBackdrops = Microsoft.UI.Composition.SystemBackdrops;

namespace EvdeVio.Theming;

/// <summary>Popover acrylic that can resolve the OS frame itself while embedded in Reactor's event loop.</summary>
internal sealed class PopoverAcrylicBackdrop : SystemBackdrop
{
    private readonly SystemBackdropConfiguration _configuration = new() { IsInputActive = true };
    private DesktopAcrylicController? _controller;
    private SystemBackdropConfiguration? _default;
    private ElementTheme _theme;

    public ElementTheme Theme
    {
        get => _theme;
        set { _theme = value; UpdateConfiguration(); }
    }

    protected override void OnTargetConnected(ICompositionSupportsSystemBackdrop connectedTarget, XamlRoot xamlRoot)
    {
        base.OnTargetConnected(connectedTarget, xamlRoot);
        // Only the first target gets a controller, so later targets that connect while one exists
        // get no acrylic, and neither does a system without acrylic support.
        if (_controller is not null || !DesktopAcrylicController.IsSupported()) return;
        _default = GetDefaultSystemBackdropConfiguration(connectedTarget, xamlRoot);
        _controller = new DesktopAcrylicController();
        // Runs before the configuration is handed over, so the controller first receives values
        // already copied from the default.
        UpdateConfiguration();
        _controller.AddSystemBackdropTarget(connectedTarget);
        _controller.SetSystemBackdropConfiguration(_configuration);
    }

    protected override void OnTargetDisconnected(ICompositionSupportsSystemBackdrop disconnectedTarget)
    {
        base.OnTargetDisconnected(disconnectedTarget);
        if (_controller is null) return;
        _controller.RemoveSystemBackdropTarget(disconnectedTarget);
        _controller.Dispose();
        _controller = null;
        _default = null;
    }

    protected override void OnDefaultSystemBackdropConfigurationChanged(
        ICompositionSupportsSystemBackdrop target,
        XamlRoot xamlRoot)
    {
        // XAML may deliver a null target during late disconnection; the inherited method is only
        // called with a real target.
        if (target is not null) base.OnDefaultSystemBackdropConfigurationChanged(target, xamlRoot);
        UpdateConfiguration();
    }

    private void UpdateConfiguration()
    {
        // Before a target connects there is nothing to copy, so the stored Theme waits until
        // connection.
        if (_default is null) return;
        _configuration.IsInputActive = _default.IsInputActive;
        _configuration.IsHighContrast = _default.IsHighContrast;
        _configuration.HighContrastBackgroundColor = _default.HighContrastBackgroundColor;
        // Default, or any other value, keeps the system's own theme.
        _configuration.Theme = _theme switch
        {
            ElementTheme.Light => SystemBackdropTheme.Light,
            ElementTheme.Dark => SystemBackdropTheme.Dark,
            _ => _default.Theme,
        };
    }
}
