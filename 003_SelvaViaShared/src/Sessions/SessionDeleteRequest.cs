namespace SelvaVia.Shared.Sessions;

/// <summary>
/// Native-client session delete request: the session key plus optional
/// agent id, expected session id pin, and archived-only flag.
/// </summary>
public sealed record SessionDeleteRequest(string Key)
{
    /// <summary>
    /// Key is the only required value. The optional fields default to null or false.
    /// </summary>
    public string? AgentId { get; init; }

    public string? ExpectedSessionId { get; init; }

    public bool ArchivedOnly { get; init; }
}

/// <summary>Preserved worktree metadata: id, branch, path, and reason.</summary>
public sealed record PreservedWorktreeInfo(
    string Id,
    string Branch,
    string Path,
    string Reason);
