using System.Collections.Generic;

namespace SelvaVia.Shared.Sessions;

/// <summary>
/// Outcome of "drop a session": the key, whether it was deleted, and the worktree that was
/// preserved, if any.
/// </summary>
public sealed record SessionDeleteOutcome(
    string Key,
    bool Deleted,
    PreservedWorktreeInfo? PreservedWorktree);

/// <summary>
/// A session-owned worktree entry: where it lives, which branch it tracks, who owns it and when it
/// was created, last active and removed.
/// </summary>
public sealed record WorktreeRecord(
    string Id,
    string Name,
    string RepoRoot,
    string Path,
    string Branch,
    string BaseRef,
    string OwnerKind,
    string OwnerId,
    long CreatedAt,
    long LastActiveAt,
    long? RemovedAt)
{
    /// <summary>True once the worktree was removed — a tombstone whose entry is kept for history.</summary>
    public bool IsRemoved => RemovedAt is > 0;
}

/// <summary>
/// One local branch, identified by name.
/// </summary>
public sealed record WorktreeBranch(string Name);

/// <summary>
/// The branch-picker payload: local branches plus the repo's default and checked-out branch.
/// <see cref="BranchesUnavailable"/> marks a folder whose branches could not be listed, with
/// <see cref="RepositoryStatus"/> describing why.
/// </summary>
public sealed class WorktreeBranchList
{
    /// <summary>
    /// Defaults to an empty list, so a payload that never sets it yields no branches rather than
    /// null.
    /// </summary>
    public IReadOnlyList<WorktreeBranch> Branches { get; init; } = [];
    public string? DefaultBranch { get; init; }
    public string? HeadBranch { get; init; }
    public string? RepositoryStatus { get; init; }
    /// <summary>
    /// Set on its own. Nothing here derives it from an empty Branches list or from
    /// RepositoryStatus.
    /// </summary>
    public bool BranchesUnavailable { get; init; }
}

/// <summary>
/// Result of removing a worktree: whether it was removed, and the snapshot error, if one occurred.
/// </summary>
public sealed record WorktreeRemoveResult(bool Removed, string? SnapshotError);

/// <summary>
/// Outcome of a worktree cleanup job: its state and outcome, the removed worktrees, the repair
/// counts and the reasons for any reported issues.
/// </summary>
public sealed record WorktreeGcResult(
    string JobId,
    string State,
    string? Outcome,
    string? Error,
    IReadOnlyList<string> Removed,
    int OrphansDeleted,
    int SnapshotsPruned,
    IReadOnlyList<string> IssueReasons)
{
    /// <summary>
    /// The match is exact and case-sensitive: only "queued" and "running" count as pending. Any
    /// other value, including an unknown or differently cased state, reads as finished.
    /// </summary>
    public bool IsPending => State is "queued" or "running";
}
