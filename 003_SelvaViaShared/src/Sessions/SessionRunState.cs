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
    public static SessionRunStatus ResolveStatus(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "running" => SessionRunStatus.Running,
        "done" or "ok" or "success" or "completed" => SessionRunStatus.Success,
        "error" => SessionRunStatus.Error,
        "timeout" => SessionRunStatus.Timeout,
        "failed" or "killed" => SessionRunStatus.Failed,
        _ => SessionRunStatus.Unknown
    };

    public static bool IsWorking(SessionInfo row) =>
        row.HasActiveRun == true || ResolveStatus(row.Status) == SessionRunStatus.Running;

    public static bool IsCompleted(SessionInfo row) =>
        !IsWorking(row) && ResolveStatus(row.Status) == SessionRunStatus.Success;

    public static SessionDisplayState GetDisplayState(SessionInfo row) =>
        IsWorking(row) ? SessionDisplayState.Working
        : ResolveStatus(row.Status) is SessionRunStatus.Error or SessionRunStatus.Timeout or SessionRunStatus.Failed
            ? SessionDisplayState.NeedsAttention
            : SessionDisplayState.Ready;
}
