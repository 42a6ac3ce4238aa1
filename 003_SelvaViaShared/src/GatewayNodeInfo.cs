/*
 * Holds one listed node as an immutable object with init-only properties, together with the
 * approval states a node may be in. Only NodeId is required and every other field may be absent.
 * The short id is derived from NodeId each time it is read.
 */
using SelvaVia.Shared.Systems;

namespace SelvaVia.Shared;

public enum GatewayNodeApprovalState
{
    Unknown,
    Approved,
    Pending,
    PendingAcrossPairedDevices,
    PairingPending,
    Pairing,
    Repairing,
    Rejected
}

/// <summary>
/// One node as listed by the Gateway's <c>node.list</c>.
/// </summary>
public sealed class GatewayNodeInfo
{
    public required string NodeId { get; init; }
    public string? DisplayName { get; init; }
    public bool HasExplicitDisplayName { get; init; }
    public string? Platform { get; init; }
    public string? DeviceFamily { get; init; }
    public bool IsOnline { get; init; }
    /// <summary>
    /// List and map properties start empty rather than null, so a node built without them can be
    /// enumerated directly.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Commands { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DisabledCommands { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PendingDeclaredCapabilities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PendingDeclaredCommands { get; init; } = Array.Empty<string>();
    public string? PathEnv { get; init; }
    public IReadOnlyDictionary<string, bool> Permissions { get; init; } = new Dictionary<string, bool>();
    public string? Version { get; init; }
    public string? CoreVersion { get; init; }
    public string? UiVersion { get; init; }
    public string? RemoteIp { get; init; }
    public string? ClientId { get; init; }
    public string? ClientMode { get; init; }
    public string? ModelIdentifier { get; init; }
    /// <summary>
    /// A missing time stays null rather than becoming a default date.
    /// </summary>
    public DateTime? ApprovedAt { get; init; }
    public DateTime? ConnectedAt { get; init; }
    public DateTime? LastSeen { get; init; }
    public string? LastSeenReason { get; init; }
    /// <summary>
    /// When left unset, this is Unknown, the enum's first member.
    /// </summary>
    public GatewayNodeApprovalState ApprovalState { get; init; }
    public NodeHostStats? HostStats { get; init; }

    public string ShortId => SystemsProjection.ShortId(NodeId);
}
