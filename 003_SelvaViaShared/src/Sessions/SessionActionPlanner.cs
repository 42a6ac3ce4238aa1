namespace SelvaVia.Shared.Sessions;

public enum SessionMainState
{
    No,
    Yes
}

/// <summary>
/// Decides which destructive session actions may run and the confirmation each needs. The main
/// session is never deleted.
/// </summary>
internal static class SessionActionPlanner
{
    /// <summary>
    /// The gateway's main-session key decides when it is known; otherwise a tracked row flagged
    /// main, or a key of the form <c>agent:&lt;id&gt;:main</c>, marks the session as main.
    /// </summary>
    public static SessionMainState ResolveMainState(
        string key, bool isMain, string? mainSessionKey, IReadOnlyList<SessionInfo> trackedSessions)
    {
        if (isMain) return SessionMainState.Yes;
        if (!string.IsNullOrWhiteSpace(mainSessionKey))
            return string.Equals(key, mainSessionKey, StringComparison.Ordinal) ? SessionMainState.Yes : SessionMainState.No;
        if (trackedSessions.Any(row => row.IsMain && string.Equals(row.Key, key, StringComparison.Ordinal)))
            return SessionMainState.Yes;
        return key.Split(':') is ["agent", { Length: > 0 }, "main"] ? SessionMainState.Yes : SessionMainState.No;
    }

    public static bool IsAllowed(SessionActionKind kind, SessionMainState mainState, out string? reason)
    {
        reason = kind == SessionActionKind.Delete && mainState != SessionMainState.No
            ? "The main session can't be deleted."
            : null;
        return reason is null;
    }

    public static SessionActionPrompt BuildPrompt(SessionActionKind kind, string key, string title)
    {
        var name = string.IsNullOrWhiteSpace(title) ? key : title.Trim();
        return new SessionActionPrompt(
            kind,
            name,
            $"Delete “{name}”?",
            "The session and its transcript will no longer be available.",
            "Delete",
            IsDestructive: true);
    }
}
