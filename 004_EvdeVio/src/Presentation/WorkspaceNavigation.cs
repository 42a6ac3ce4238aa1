namespace EvdeVio.Presentation;

/// <summary>
/// Routes a navigation tag: workspace destinations (chat, home, Ask SelvaVia, notifications), the
/// Settings destination ("settings"), or a hub page shown beside them (every other tag).
/// </summary>
internal static class WorkspaceNavigation
{
    public static void Dispatch(
        string tag,
        Action<WorkspaceDestination> workspace,
        Action<string> companion,
        Action<string> settings)
    {
        var trimmed = tag.Trim();
        switch (trimmed)
        {
            case "chat":
            case WorkspaceHomeTabs.HomeTag:
                workspace(new WorkspaceDestination(WorkspacePageId.Home));
                break;
            case WorkspaceHomeTabs.AskSelvaViaTag:
                workspace(new WorkspaceDestination(WorkspacePageId.AskSelvaVia));
                break;
            case "notifications":
                workspace(new WorkspaceDestination(WorkspacePageId.Notifications));
                break;
            case "settings":
                settings(trimmed);
                break;
            default:
                companion(trimmed);
                break;
        }
    }

    /// <summary>
    /// A hub tag as the shell navigates to it: trimmed, and a bare "agent:" addressed to the given
    /// agent.
    /// </summary>
    public static string NormalizeSettingsTag(string tag, string agentId)
    {
        var trimmed = tag.Trim();
        return trimmed == "agent:" ? "agent:" + agentId : trimmed;
    }
}
