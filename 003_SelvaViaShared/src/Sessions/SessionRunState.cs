/*
 * Maps a session row's loose status text to a fixed run status, and from that to one of three
 * display states. An active run overrides whatever the text says.
 */
namespace SelvaVia.Shared.Sessions;

public enum SessionRunStatus
{
    Unknown,
    Running,
    Success,
    Error,
    Timeout,
    Failed
}

public enum SessionDisplayState
{
    Ready,
    Working,
    NeedsAttention
}

internal static class SessionRunState
{
    /// <summary>
    /// Null input short-circuits to null and falls to the discard arm, giving Unknown; " Completed
    /// " is trimmed and lowercased to "completed" and gives Success.
    /// </summary>
    public static SessionRunStatus ResolveStatus(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "running" => SessionRunStatus.Running,
        "done" or "ok" or "success" or "completed" => SessionRunStatus.Success,
        "error" => SessionRunStatus.Error,
        "timeout" => SessionRunStatus.Timeout,
        "failed" or "killed" => SessionRunStatus.Failed,
        _ => SessionRunStatus.Unknown
    };

    public static bool IsWorking(SessionInfo row) => EffectiveStatus(row) == SessionRunStatus.Running;

    public static bool IsCompleted(SessionInfo row) => EffectiveStatus(row) == SessionRunStatus.Success;

    /// <summary>
    /// Unknown and Success both show as Ready, so a row with no recognised status never reads as
    /// needing attention.
    /// </summary>
    public static SessionDisplayState GetDisplayState(SessionInfo row) => EffectiveStatus(row) switch
    {
        SessionRunStatus.Running => SessionDisplayState.Working,
        SessionRunStatus.Error or SessionRunStatus.Timeout or SessionRunStatus.Failed => SessionDisplayState.NeedsAttention,
        _ => SessionDisplayState.Ready
    };

    /// <summary>An active run reads as running whatever the row's status text says.</summary>
    private static SessionRunStatus EffectiveStatus(SessionInfo row) =>
        row.HasActiveRun == true ? SessionRunStatus.Running : ResolveStatus(row.Status);
}
