/*
 * Title-bar actions show only while settings footer and chat pane are hidden.
 */
namespace EvdeVio.Presentation;

internal static class WorkspaceFooterPlacement
{
    public static bool ShowTitleBarActions(bool settingsFooterVisible, bool chatPaneOpen)
        => !settingsFooterVisible && !chatPaneOpen;
}
