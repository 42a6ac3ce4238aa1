namespace EvdeVio.Presentation;

/// <summary>Layout of the hub's pages under the shell's toolbar.</summary>
internal static class WorkspaceSettingsLayout
{
    /// <summary>Height of the toolbar that holds the pane toggle and search.</summary>
    public const double ToolbarHeight = 48;

    /// <summary>
    /// The toolbar overlays the page while the pane is closed, and always on a companion surface;
    /// an open pane holds it above the pane instead.
    /// </summary>
    public static double PageTopInset(bool isCompanionSurface, bool isPaneOpen) =>
        isCompanionSurface || !isPaneOpen ? ToolbarHeight : 0;
}
