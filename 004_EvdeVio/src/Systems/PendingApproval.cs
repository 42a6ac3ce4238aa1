namespace EvdeVio.Systems;

internal enum PairingApprovalKind
{
    Node,
    Device,
}

/// <summary>
/// A pairing request waiting for the operator. Without a request id (this device's own placeholder)
/// there is nothing to approve.
/// </summary>
internal sealed record PendingApproval
{
    public PairingApprovalKind Kind { get; init; }
    public string? RequestId { get; init; }
    public string DeviceId { get; init; } = "";
    public string? DisplayName { get; init; }
    public string? Platform { get; init; }
    public string? Role { get; init; }

    public string Key => $"{Kind}:{RequestId ?? DeviceId}";
    public bool IsActionable => RequestId is not null;
}
