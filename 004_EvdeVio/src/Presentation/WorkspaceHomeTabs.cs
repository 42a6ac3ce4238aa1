using EvdeVio.Services;

namespace EvdeVio.Presentation;

internal static class WorkspaceHomeTabs
{
    public const string HomeTag = "home";
    public const string AskSelvaViaTag = "ask-selvavia";

    public static string Tag(WorkspaceHomeTab tab)
        => tab == WorkspaceHomeTab.AskSelvaVia ? AskSelvaViaTag : HomeTag;

    /// <summary>
    /// Matching is ordinal after trimming; null or unknown tags fall back to Home.
    /// </summary>
    public static WorkspaceHomeTab Parse(string? tag)
        => string.Equals(tag?.Trim(), AskSelvaViaTag, StringComparison.Ordinal)
            ? WorkspaceHomeTab.AskSelvaVia
            : WorkspaceHomeTab.Home;

    /// <summary>
    /// Null means no tab is highlighted. AskSelvaVia is selected even without the helper, and a
    /// Home page with a null session key counts as the home session.
    /// </summary>
    public static WorkspaceHomeTab? SelectedTab(WorkspaceDestination destination, string homeSessionKey, bool helperAvailable)
    {
        if (destination.Page == WorkspacePageId.AskSelvaVia) return WorkspaceHomeTab.AskSelvaVia;
        if (!helperAvailable || destination.Page != WorkspacePageId.Home) return null;
        return destination.SessionKey is not null &&
            !string.Equals(destination.SessionKey, homeSessionKey, StringComparison.Ordinal)
                ? null
                : WorkspaceHomeTab.Home;
    }

    public static WorkspaceDestination Destination(WorkspaceHomeTab tab, string homeSessionKey)
        => tab == WorkspaceHomeTab.AskSelvaVia
            ? new WorkspaceDestination(WorkspacePageId.AskSelvaVia)
            : new WorkspaceDestination(WorkspacePageId.Home, homeSessionKey);

    /// <summary>
    /// A preferred AskSelvaVia falls back to Home when the helper is unavailable.
    /// </summary>
    public static WorkspaceDestination ResolveHome(WorkspaceHomeTab preferred, bool helperAvailable, string homeSessionKey)
        => Destination(preferred == WorkspaceHomeTab.AskSelvaVia && helperAvailable ? WorkspaceHomeTab.AskSelvaVia : WorkspaceHomeTab.Home, homeSessionKey);

    /// <summary>A revoked/missing helper is permanent while connected; disconnect keeps it for show-only reload.</summary>
    public static bool ShouldPruneHelper(bool connected, bool helperAvailable)
        => connected && !helperAvailable;
}
