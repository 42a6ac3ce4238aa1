namespace EvdeVio.Presentation;

/// <summary>
/// Immutable page destination used by the workspace rail and Settings companion.
/// </summary>
internal sealed record WorkspaceDestination(
    WorkspacePageId Page,
    string? SessionKey = null,
    string? CompanionTag = null,
    bool Embedded = false)
{
    /// <summary>
    /// A dashboards companion tag always yields an embedded destination, even when embedded is
    /// false, so a pruned fallback onto a dashboards tag also becomes inline.
    /// </summary>
    public static WorkspaceDestination Settings(string? companionTag, bool embedded = false)
        => new(WorkspacePageId.Settings, CompanionTag: companionTag, Embedded: embedded || DashboardsRoute.IsDashboardsTag(companionTag));

    /// <summary>
    /// Resolves the fallback selected when <paramref name="current"/>'s Settings
    /// companion row has stopped being visible. An inline (Embedded) Settings
    /// destination stays embedded.
    /// </summary>
    public static WorkspaceDestination PrunedFallback(WorkspaceDestination current, string? fallbackTag)
        => Settings(fallbackTag, embedded: current.Page == WorkspacePageId.Settings && current.Embedded);

    /// <summary>
    /// The destination that should receive post-close keyboard focus: the saved
    /// <paramref name="saved"/> target, unless Settings was left through a sidebar
    /// activation, in which case nothing is returned.
    /// </summary>
    public static T? SettingsExitFocus<T>(T? saved, SettingsExitCause cause) where T : class
        => cause == SettingsExitCause.SidebarActivation ? null : saved;
}

internal static class SettingsEscapePolicy
{
    /// <summary>
    /// Escape leaves only a non-embedded Settings page, and only on a fresh, unhandled press with
    /// no overlay open and focus outside an editor. A null destination returns false, and inline
    /// Settings never exits here.
    /// </summary>
    public static bool ExitsSettings(WorkspaceDestination? current, bool handled, bool isRepeat, bool overlayOpen, bool focusInEditor)
        => current != null
            && current.Page == WorkspacePageId.Settings
            && !current.Embedded
            && !handled
            && !isRepeat
            && !overlayOpen
            && !focusInEditor;
}
