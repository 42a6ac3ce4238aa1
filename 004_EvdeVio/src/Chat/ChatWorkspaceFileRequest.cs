namespace EvdeVio.Chat;

/// <summary>A file of a session's workspace to preview: its session, the path to request and the name shown.</summary>
internal sealed record ChatWorkspaceFileRequest(string SessionKey, string Path, string Name);

/// <summary>Content is set only when Status is Loaded.</summary>
internal sealed record ChatWorkspaceFileResult(ChatWorkspaceFileStatus Status, string? Content);
