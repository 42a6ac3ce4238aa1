namespace EvdeVio.Presentation;

/// <summary>Where a search result leads: a dashboard path, a session key or a hub page tag, and what the page reveals.</summary>
internal sealed record HubSearchTarget(HubSearchTargetKind Kind, string? Value, string? Focus);
