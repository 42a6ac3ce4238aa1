namespace SelvaVia.Shared;

/// <summary>
/// One immutable, connection-epoch-scoped suggested root for later chat work.
/// </summary>
/// <param name="Id">A stable list-local identifier for this root.</param>
/// <param name="Label">The display label for this root.</param>
/// <param name="Path">An optional local path candidate for later use; neither outbound Agents v2 request includes path authority.</param>
/// <param name="ProjectId">An optional exact Gateway <c>agentRuntime.project.id</c> filter for later work creation; neither outbound Agents v2 request filters lists client-side.</param>
/// <param name="GitUrl">An optional exact Gateway <c>agentRuntime.project.gitUrl</c> filter for later work creation; neither outbound Agents v2 request filters lists client-side.</param>
public sealed record ChatWorkspace(
    string Id,
    string Label,
    string? Path = null,
    string? ProjectId = null,
    string? GitUrl = null);
