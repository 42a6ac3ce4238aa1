namespace EvdeVio.Presentation;

/// <summary>
/// Read-only agent summary.
/// </summary>
internal sealed record WorkspaceAgent(
    string Id,
    string Name,
    string LatestSessionKey,
    string? Emoji = null,
    string? AvatarUrl = null);
