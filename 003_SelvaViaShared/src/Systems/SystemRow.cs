/*
 * Immutable records for the Systems page: one row per system, with flags derived from its status,
 * node approval and environment issues, plus an options record holding local identity, current
 * time, gateway connection state, clock offset and per-node host stats.
 */
using SelvaVia.Shared.Sessions;

namespace SelvaVia.Shared.Systems;

/// <summary>
/// One row in the Systems page: every Gateway-visible node and ScreenStation
/// instance after the runtime merge.
/// </summary>
public sealed record SystemRow
{
    public required string Id { get; init; }
    public required SystemKind Kind { get; init; }
    public required SystemStatus Status { get; init; }

    public SystemEnvironment? Environment { get; init; }
    public GatewayNodeInfo? Node { get; init; }
    public MergedInstance? Instance { get; init; }
    public GatewaySystemInfo? SystemInfo { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<SessionRelation> Sessions { get; init; } = Array.Empty<SessionRelation>();

    public string Name { get; init; } = "(no name)";
    public string Platform { get; init; } = "(unknown)";
    public bool IsThisDevice { get; init; }

    public HostMeasurements? Measurements { get; init; }
    public DateTimeOffset? MeasuredAt { get; init; }

    public bool IsOnline => Status == SystemStatus.Online;

    /// <summary>
    /// Clients never need attention; other kinds do when offline or in error, when node approval is
    /// pending or rejected, or when the environment reports an "update-required" issue, and the "==
    /// true" check treats a missing environment as no issue.
    /// </summary>
    public bool NeedsAttention =>
        Kind != SystemKind.Client
        && (Status is SystemStatus.Offline or SystemStatus.Error
            || Node?.ApprovalState is GatewayNodeApprovalState.Pending or GatewayNodeApprovalState.Rejected
            || Environment?.Issues.Any(issue => issue.Code == "update-required") == true);

    /// <summary>
    /// Requires a node of kind Node; with no merged instance, or an instance lacking its own node,
    /// management is allowed, otherwise the instance's flag decides.
    /// </summary>
    public bool CanManageNode =>
        Node is not null
        && Kind == SystemKind.Node
        && (Instance is null || Instance.CanManageNode || Instance.Node is null);
}

public sealed record SystemsProjectionOptions
{
    public string? LocalNodeId { get; init; }
    public string? LocalHost { get; init; }
    /// <summary>
    /// Evaluated when the options object is created, unless set explicitly.
    /// </summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
    public bool GatewayConnected { get; init; } = true;
    public IReadOnlyDictionary<string, NodeHostStats>? HostStats { get; init; }
    public TimeSpan GatewayClockOffset { get; init; }
}
