namespace SelvaVia.Shared;

/// <summary>
/// One beacon on the Gateway's presence registry: an app, node host or the Gateway itself.
/// </summary>
public sealed class PresenceEntry
{
    public string? InstanceId { get; init; }
    public string? DeviceId { get; init; }
    public string? Host { get; init; }
    public string? Ip { get; init; }
    public string? Platform { get; init; }
    public string? DeviceFamily { get; init; }
    public string? ModelIdentifier { get; init; }
    public string? Version { get; init; }
    public string? Mode { get; init; }
    public string? Reason { get; init; }
    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();
    public int? LastInputSeconds { get; init; }
    public DateTime? Timestamp { get; init; }
}
