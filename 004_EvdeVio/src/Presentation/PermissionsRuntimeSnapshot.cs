using SelvaVia.Connection;

namespace EvdeVio.Presentation;

/// <summary>
/// One moment of the runtime. Source is the gateway-facing service the pages read now (null while
/// disconnected); callers compare it by reference.
/// </summary>
internal sealed record PermissionsRuntimeSnapshot(
    object? Source,
    RoleConnectionState NodeState,
    PairingStatus NodePairingStatus,
    IReadOnlyList<string> NodeCommands)
{
    public static PermissionsRuntimeSnapshot Empty { get; } =
        new(null, RoleConnectionState.Disconnected, PairingStatus.Unknown, []);
}
