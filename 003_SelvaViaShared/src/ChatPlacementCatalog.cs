using System;
using System.Linq;

namespace SelvaVia.Shared;

/// <summary>
/// Immutable selectable Chat placement data for one connection epoch.
/// </summary>
/// <param name="ConnectionEpoch">The <see cref="AgentIdentity"/> session generation the snapshot was read under.</param>
/// <param name="AgentId">The read-only primary agent owning the envelope.</param>
/// <param name="Environments">The bounded, complete non-empty environment list; local is present.</param>
/// <param name="DefaultWorkspace">The suggested load/selection root; not a submit destination, runtime, or project claim.</param>
/// <param name="Workspaces">The bounded, complete non-empty root list; always contains <paramref name="DefaultWorkspace"/>.</param>
/// <param name="AgentName">The Gateway-advertised display name, or null.</param>
/// <param name="AgentEmoji">The Gateway-advertised display emoji, or null.</param>
/// <param name="AgentAvatarUrl">The Gateway-advertised avatar URL, or null.</param>
/// <param name="AgentAvatar">The Gateway-advertised avatar reference, or null.</param>
public sealed record ChatPlacementCatalog(
    long ConnectionEpoch,
    string AgentId,
    ChatEnvironment[] Environments,
    ChatWorkspace DefaultWorkspace,
    ChatWorkspace[] Workspaces,
    string? AgentName = null,
    string? AgentEmoji = null,
    string? AgentAvatarUrl = null,
    string? AgentAvatar = null)
{
}

/// <summary>
/// An immutable Gateway directory projection for exactly one workspace creation-scope filter.
/// </summary>
/// <param name="Path">The exact absolute Gateway path enumerated by this result.</param>
/// <param name="Parent">The immediate absolute parent of <paramref name="Path"/>, or null at a filesystem root.</param>
/// <param name="Home">The exact absolute path named by Gateway <c>workspaces.directory.home</c>.</param>
/// <param name="Folders">The deterministically ordered, bounded, complete directory projection.</param>
public sealed record ChatWorkspaceDirectory(
    string Path,
    string? Parent,
    string Home,
    ChatWorkspace[] Folders)
{
}

/// <summary>
/// The deliberate selection for one atomically resolved destination context.
/// The pair has no prepared-generation or process-lifetime identity.
/// </summary>
/// <param name="Environment">A selectable Gateway-advertised environment from <see cref="ChatPlacementCatalog.Environments"/>.</param>
/// <param name="Workspace">The accepted workspace: a catalog default, catalog suggestion, or bounded custom value from a containing control result.</param>
public sealed record ChatPlacementSelection(ChatEnvironment Environment, ChatWorkspace Workspace)
{
}

/// <summary>
/// Thrown when preparation failed after the chat location may already have changed, so the earlier
/// location cannot be assumed to still hold. Deriving from InvalidOperationException means handlers
/// catching that type also receive it.
/// </summary>
public sealed class ChatPlacementOutcomeUncertainException : InvalidOperationException
{
    /// <summary>
    /// The cause is kept as the inner exception so the original failure stays available.
    /// </summary>
    public ChatPlacementOutcomeUncertainException(Exception innerException) : base(
        "The chat location may have changed before preparation failed.",
        innerException)
    {
    }
}

/// <summary>
/// Thrown when cancellation came before any Gateway mutation was sent, so the chat location is
/// unchanged. As an OperationCanceledException it still flows through ordinary cancellation
/// handling.
/// </summary>
public sealed class ChatPlacementNotMutatedException : OperationCanceledException
{
    /// <summary>
    /// Only an OperationCanceledException is accepted as the cause, so the wrapped failure is
    /// always a cancellation.
    /// </summary>
    public ChatPlacementNotMutatedException(OperationCanceledException innerException) : base(
        "Chat location preparation was canceled before any Gateway mutation was sent.",
        innerException)
    {
    }
}
