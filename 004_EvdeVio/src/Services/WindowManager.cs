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

    /// <summary>At start the window opens at a deep link's tag, else only when a gateway is still to be set up.</summary>
    public void Start()
    {
        if (StartTag(callbacks.RequiresSetup() ? "connection" : null) is { } tag) Navigate(tag);
    }

    /// <summary>A second start brings the window forward at its deep link's tag, else at the chat.</summary>
    public void Activate() => Navigate(StartTag("chat")!);

    /// <summary>The navigation tag a deep-link start argument names (selvavia://&lt;tag&gt;), else the fallback.</summary>
    internal string? StartTag(string? fallback) =>
        callbacks.GetStartupArgs().FirstOrDefault(callbacks.IsDeepLinkArg) is { } link
            ? link[(link.IndexOf("://", StringComparison.Ordinal) + 3)..]
            : fallback;

    public void CloseForShutdown() => _workspace?.CloseForShutdown();
}
