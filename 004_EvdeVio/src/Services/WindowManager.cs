using EvdeVio.Windows;

namespace EvdeVio.Services;

/// <summary>Creates the workspace window on first use and hands it each navigation.</summary>
internal sealed class WindowManager(WindowManagerCallbacks callbacks)
{
    private WorkspaceWindow? _workspace;

    /// <summary>Shows what a navigation tag names in the workspace window.</summary>
    public void Navigate(string tag)
    {
        if (_workspace is null)
        {
            _workspace = new WorkspaceWindow(callbacks);
            callbacks.ApplyTheme(_workspace);
        }
        _workspace.Navigate(tag);
    }

    /// <summary>At start the window opens only when a gateway is still to be set up.</summary>
    public void Start()
    {
        if (callbacks.RequiresSetup()) Navigate("connection");
    }

    public void CloseForShutdown() => _workspace?.CloseForShutdown();
}
