/*
 * Loads a chat placement catalog for an agent, browses workspace directories and prepares a
 * session's placement. Browsing and preparing take the connection epoch the caller read, and
 * preparing accepts an optional beforeMutation callback that receives the cancellation token.
 */
namespace SelvaVia.Shared;

public interface IChatPlacementGateway
{
    long? ConnectionEpoch { get; }

    Task<ChatPlacementCatalog> LoadAsync(string agentId, CancellationToken cancellationToken);

    Task<ChatWorkspaceDirectory> BrowseAsync(string? path, long connectionEpoch, CancellationToken cancellationToken);

    Task PrepareAsync(string sessionKey, string agentId, ChatPlacementSelection selection, long connectionEpoch, CancellationToken cancellationToken, Func<CancellationToken, Task>? beforeMutation = null);
}
