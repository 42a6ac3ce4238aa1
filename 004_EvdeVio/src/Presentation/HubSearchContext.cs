using SelvaVia.Shared;

namespace EvdeVio.Presentation;

/// <summary>What a search runs against, captured when the query is set: the client and its access, the agent, and the items the app holds itself.</summary>
internal sealed record HubSearchContext(
    IOperatorGatewayClient? Client,
    string AgentId,
    string Access,
    bool Connected,
    int ProfileRevision,
    IReadOnlyList<SessionInfo> Sessions,
    IReadOnlyList<HubSearchItem> LocalItems);
