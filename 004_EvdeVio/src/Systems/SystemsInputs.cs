using SelvaVia.Shared;
using EvdeVio.Services;

namespace EvdeVio.Systems;

/// <summary>What the page hands the controller: the connection and the app's live gateway state.</summary>
internal sealed record SystemsInputs
{
    public bool Connected { get; init; }
    public string? GatewayId { get; init; }
    public string? GatewayName { get; init; }
    public IReadOnlyList<string> Scopes { get; init; } = [];
    public IReadOnlyList<PresenceEntry> Presence { get; init; } = [];
    public IReadOnlyList<SessionInfo> Sessions { get; init; } = [];
    public IReadOnlyList<PendingApproval> PendingApprovals { get; init; } = [];
    public NodePairList? NodePairList { get; init; }
    public IReadOnlyList<string> OwnNodeIds { get; init; } = [];
    public string? LocalNodeId { get; init; }
    public string? LocalHost { get; init; }
}
