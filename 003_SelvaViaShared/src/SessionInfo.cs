/*
 * Defines plain, mutable data rows for the session list and its nested owner, worktree,
 * change-notice and compaction-checkpoint records. Every property has a public setter and no
 * validation, so a row can be filled field by field. SessionRunState reads HasActiveRun and Status
 * from these rows to decide how a session is shown.
 */
namespace SelvaVia.Shared;

/// <summary>
/// One row of the gateway's session list. Times are UTC; CreatedAt, ArchivedAt and PinnedAt are
/// Unix milliseconds.
/// </summary>
public sealed class SessionInfo
{
    /// <summary>
    /// Defaults to an empty string, so Key is never null even when no value is assigned.
    /// </summary>
    public string Key { get; set; } = "";
    public string? SessionId { get; set; }
    public string? AgentId { get; set; }
    public bool IsMain { get; set; }
    public string? Kind { get; set; }
    public string? Classification { get; set; }
    public string? Channel { get; set; }
    public bool IsBackground { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// Free text that SessionRunState trims and lowercases, so " Done " and "OK" both count as
    /// success, and any unrecognised text reads as unknown.
    /// </summary>
    public string? Status { get; set; }
    /// <summary>
    /// Only true forces a running state in SessionRunState; false and null both fall back to
    /// Status.
    /// </summary>
    public bool? HasActiveRun { get; set; }
    public bool AbortedLastRun { get; set; }
    public string? LastRunError { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public long? CreatedAt { get; set; }
    public string? Label { get; set; }
    public string? DisplayName { get; set; }
    public string? DerivedTitle { get; set; }
    public string? Subject { get; set; }
    public bool Archived { get; set; }
    public long? ArchivedAt { get; set; }
    public string? ArchiveReason { get; set; }
    public bool Pinned { get; set; }
    public long? PinnedAt { get; set; }
    public bool Unread { get; set; }
    public string? Color { get; set; }
    public string? Icon { get; set; }
    public SessionOwnerInfo? Owner { get; set; }
    public string? Model { get; set; }
    public string? Provider { get; set; }
    public string? ThinkingLevel { get; set; }
    public string? ReasoningLevel { get; set; }
    public string? VerboseLevel { get; set; }
    public string? FastMode { get; set; }
    public ThinkingContext? ThinkingContext { get; set; }
    public ThinkingContext? ThinkingDefaults { get; set; }
    public SessionWorktreeInfo? Worktree { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long TotalTokens { get; set; }
    public long ContextTokens { get; set; }
    public string? PlacementState { get; set; }
    public string? PlacementRecoveryAction { get; set; }
    public Systems.SessionPlacementInfo? Placement { get; set; }
    public string? ExecNode { get; set; }
    public string? ParentSessionKey { get; set; }

    /// <summary>
    /// MemberwiseClone is a shallow copy, so Owner, ThinkingContext, ThinkingDefaults, Worktree and
    /// Placement stay shared with the original, and changing a nested object through the clone
    /// changes it for both.
    /// </summary>
    public SessionInfo Clone() => (SessionInfo)MemberwiseClone();
}

public sealed class SessionOwnerInfo
{
    public string? Type { get; set; }
    public string? Id { get; set; }
    public string? Label { get; set; }
}

public sealed class SessionWorktreeInfo
{
    public string? Id { get; set; }
    public string? Branch { get; set; }
    public string? RepoRoot { get; set; }
}

public sealed class SessionListChange
{
    public string? SessionKey { get; set; }
    public string? AgentId { get; set; }
    public string? Reason { get; set; }
}

public sealed class SessionCompactionCheckpoint
{
    public string Id { get; set; } = "";
    public DateTimeOffset? CreatedAt { get; set; }
}
