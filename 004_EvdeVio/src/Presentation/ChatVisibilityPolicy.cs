namespace EvdeVio.Presentation;

internal static class ChatVisibilityPolicy
{
    /// <summary>
    /// Single source of truth for whether chat is treated as open. Shutdown
    /// wins over the workspace visibility.
    /// </summary>
    public static bool IsChatVisible(bool isShuttingDown, bool workspaceChatVisible)
    {
        return !isShuttingDown && workspaceChatVisible;
    }

    /// <summary>
    /// The window-level conjuncts are deliberate: a hidden, minimized, or
    /// closed window leaves the workspace pane unchanged, so the page alone
    /// is a stale signal.
    /// </summary>
    public static bool IsWorkspaceChatVisible(
        bool isClosed,
        bool isVisible,
        bool isMinimized,
        WorkspacePageId page)
    {
        // Any page other than Home counts as chat hidden, even in a shown, restored window.
        return !isClosed
            && isVisible
            && !isMinimized
            && page == WorkspacePageId.Home;
    }
}
