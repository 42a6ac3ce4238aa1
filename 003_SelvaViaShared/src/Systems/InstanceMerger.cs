/*
 * Combines the gateway node list and presence beacons into one list of instances. Merge indexes
 * nodes by id, keeps the newest beacon for each identity key, and turns each beacon into an
 * instance linked to its node. It then adds an instance for every node that no beacon with the
 * node role claimed. All beacon ages are measured against one clock reading taken from the
 * options.
 */
namespace SelvaVia.Shared.Systems;

/// <summary>
/// One machine or app instance after folding the node listing and the presence registry together.
/// </summary>
public sealed record MergedInstance
{
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public string? Platform { get; init; }
    public string? DeviceFamily { get; init; }
    public string? ModelIdentifier { get; init; }
    public string? Version { get; init; }
    public string? Ip { get; init; }
    public PresenceStatus Status { get; init; }
    public bool IsThisInstance { get; init; }
    public bool IsGateway { get; init; }
    public bool CanManageNode { get; init; }
    public GatewayNodeInfo? Node { get; init; }
    public PresenceEntry? Presence { get; init; }
    public DateTime? Timestamp { get; init; }
    public string? Reason { get; init; }
    public int? LastInputSeconds { get; init; }
    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();
    public string? Mode { get; init; }
    public string? IdentityCaption { get; init; }
}

public sealed class InstanceMergeOptions
{
    public string? LocalNodeId { get; init; }
    public string? LocalHost { get; init; }
    /// <summary>
    /// Injectable clock; Merge calls it once and ages every beacon against that single reading.
    /// </summary>
    public Func<DateTime> NowUtc { get; init; } = static () => DateTime.UtcNow;
}

/// <summary>
/// Folds <c>node.list</c> nodes and presence beacons into one instance per beacon, plus one
/// instance per node that no managing beacon reports.
/// </summary>
public static class InstanceMerger
{
    /// <summary>A beacon older than this no longer proves a live connection.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);

    /// <summary>User input within this many seconds counts as observed activity.</summary>
    public const int ActiveInputSeconds = 120;

    public static IReadOnlyList<MergedInstance> Merge(
        IReadOnlyList<GatewayNodeInfo> nodes,
        IReadOnlyList<PresenceEntry> presence,
        InstanceMergeOptions options)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(presence);
        ArgumentNullException.ThrowIfNull(options);
        DateTime now = options.NowUtc();

        Dictionary<string, GatewayNodeInfo> nodesById = new(StringComparer.Ordinal);
        foreach (GatewayNodeInfo node in nodes)
        {
            // TryAdd keeps the first node for a repeated id and drops later duplicates; ids are
            // compared ordinally, so case matters.
            nodesById.TryAdd(node.NodeId, node);
        }

        List<PresenceEntry> beacons = new();
        Dictionary<string, int> beaconIndex = new(StringComparer.Ordinal);
        foreach (PresenceEntry entry in presence)
        {
            // A beacon with no instance id, device id or host has no key and is dropped entirely.
            if (BeaconKey(entry) is not { } key)
            {
                continue;
            }
            // Keeps one beacon per key at the position where it first appeared, and replaces it
            // only with a strictly newer one. A missing timestamp counts as DateTime.MinValue, so
            // any timestamped beacon replaces an untimed one; on a tie the earlier beacon stays.
            if (!beaconIndex.TryGetValue(key, out int index))
            {
                beaconIndex[key] = beacons.Count;
                beacons.Add(entry);
            }
            else if ((entry.Timestamp ?? DateTime.MinValue) > (beacons[index].Timestamp ?? DateTime.MinValue))
            {
                beacons[index] = entry;
            }
        }

        List<MergedInstance> instances = new(beacons.Count + nodesById.Count);
        HashSet<string> managed = new(StringComparer.Ordinal);
        foreach (PresenceEntry entry in beacons)
        {
            GatewayNodeInfo? node = LinkedNode(entry, nodesById, options);
            MergedInstance instance = FromPresence(entry, node, now, options);
            // CanManageNode is only true when a node was linked, so node is non-null here; a
            // linked beacon without the node role leaves its node unclaimed.
            if (instance.CanManageNode)
            {
                managed.Add(node!.NodeId);
            }
            instances.Add(instance);
        }

        // Node-only instances come after all beacon instances, so a node linked to a beacon that
        // lacks the node role appears twice, once from each source.
        foreach (GatewayNodeInfo node in nodesById.Values)
        {
            if (!managed.Contains(node.NodeId))
            {
                instances.Add(FromNode(node, options));
            }
        }
        return instances;
    }

    /// <summary>
    /// Identity precedence is instance id, then device id, then host; only the host is lowercased,
    /// so "Box" and "box" share a key while ids stay case-sensitive.
    /// </summary>
    private static string? BeaconKey(PresenceEntry entry)
        => NonEmpty(entry.InstanceId) ?? NonEmpty(entry.DeviceId) ?? NonEmpty(entry.Host)?.ToLowerInvariant();

    /// <summary>
    /// A beacon names its node by device id. An identityless beacon from this machine belongs to
    /// the local node.
    /// </summary>
    private static GatewayNodeInfo? LinkedNode(PresenceEntry entry, Dictionary<string, GatewayNodeInfo> nodesById, InstanceMergeOptions options)
    {
        // A device id settles the link: if it matches no node, the beacon gets none and the
        // local-host fallback is not tried.
        if (NonEmpty(entry.DeviceId) is { } deviceId)
        {
            return nodesById.GetValueOrDefault(deviceId);
        }
        // An identityless beacon from this host takes the first node whose id matches LocalNodeId.
        return IsLocalHost(entry.Host, options)
            ? nodesById.Values.FirstOrDefault(node => IsLocalNode(node, options))
            : null;
    }

    private static MergedInstance FromPresence(PresenceEntry entry, GatewayNodeInfo? node, DateTime now, InstanceMergeOptions options)
    {
        bool isGateway = string.Equals(entry.Mode, "gateway", StringComparison.OrdinalIgnoreCase) || HasRole(entry, "gateway");
        string key = BeaconKey(entry)!;
        return new MergedInstance
        {
            Key = key,
            DisplayName = (node?.HasExplicitDisplayName == true ? NonEmpty(node.DisplayName) : null)
                ?? NonEmpty(entry.Host) ?? NonEmpty(node?.DisplayName) ?? key,
            Platform = NonEmpty(entry.Platform) ?? node?.Platform,
            DeviceFamily = NonEmpty(entry.DeviceFamily) ?? node?.DeviceFamily,
            ModelIdentifier = NonEmpty(entry.ModelIdentifier) ?? node?.ModelIdentifier,
            Version = NonEmpty(entry.Version) ?? node?.Version,
            Ip = NonEmpty(entry.Ip) ?? node?.RemoteIp,
            Status = BeaconStatus(entry, now),
            IsThisInstance = IsLocalNode(node, options) || IsLocalHost(entry.Host, options),
            IsGateway = isGateway,
            CanManageNode = node != null && HasRole(entry, "node"),
            Node = node,
            Presence = entry,
            Timestamp = entry.Timestamp,
            Reason = entry.Reason,
            LastInputSeconds = entry.LastInputSeconds,
            Roles = entry.Roles,
            Mode = entry.Mode,
            IdentityCaption = string.Join(" · ", new[] { NonEmpty(entry.Host), NonEmpty(entry.Ip) }.OfType<string>()) is { Length: > 0 } caption
                ? caption : null,
        };
    }

    /// <summary>
    /// A node known only from the node list is always manageable; its status comes from IsOnline
    /// alone, and its timestamp falls back from LastSeen to ConnectedAt.
    /// </summary>
    private static MergedInstance FromNode(GatewayNodeInfo node, InstanceMergeOptions options) => new()
    {
        Key = node.NodeId,
        DisplayName = NonEmpty(node.DisplayName) ?? node.NodeId,
        Platform = node.Platform,
        DeviceFamily = node.DeviceFamily,
        ModelIdentifier = node.ModelIdentifier,
        Version = node.Version,
        Ip = node.RemoteIp,
        Status = node.IsOnline ? PresenceStatus.Connected : PresenceStatus.Disconnected,
        IsThisInstance = IsLocalNode(node, options),
        CanManageNode = true,
        Node = node,
        Timestamp = node.LastSeen ?? node.ConnectedAt,
    };

    /// <summary>
    /// A disconnect beacon reads as disconnected; otherwise age decides, and fresh input within
    /// <see cref="ActiveInputSeconds"/> counts as observed activity.
    /// </summary>
    private static PresenceStatus BeaconStatus(PresenceEntry entry, DateTime now)
    {
        // A missing timestamp returns Unknown before the reason is checked, so even a disconnect
        // beacon without a time reads as Unknown.
        if (entry.Timestamp is not { } timestamp)
        {
            return PresenceStatus.Unknown;
        }
        if (string.Equals(entry.Reason?.Trim(), "disconnect", StringComparison.OrdinalIgnoreCase))
        {
            return PresenceStatus.Disconnected;
        }
        // The test is strictly greater: a beacon stamped 11:54 and read at 12:00 is six minutes
        // old and Stale, while one exactly five minutes old is not.
        if (now - timestamp > StaleAfter)
        {
            return PresenceStatus.Stale;
        }
        // LastInputSeconds from 0 to 120 inclusive gives ObservedActivity; null, negative, or 121
        // gives Connected.
        return entry.LastInputSeconds is >= 0 and <= ActiveInputSeconds ? PresenceStatus.ObservedActivity : PresenceStatus.Connected;
    }

    /// <summary>
    /// Role names are trimmed and compared case-insensitively, and null entries in Roles never
    /// match.
    /// </summary>
    private static bool HasRole(PresenceEntry entry, string role)
        => entry.Roles.Any(value => string.Equals(value?.Trim(), role, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Compares case-insensitively, unlike the ordinal device-id lookup, and is false whenever
    /// LocalNodeId is unset.
    /// </summary>
    private static bool IsLocalNode(GatewayNodeInfo? node, InstanceMergeOptions options)
        => node != null && options.LocalNodeId != null && string.Equals(node.NodeId, options.LocalNodeId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both host names are trimmed and compared case-insensitively; a blank value on either side is
    /// never local.
    /// </summary>
    private static bool IsLocalHost(string? host, InstanceMergeOptions options)
        => NonEmpty(host) is { } value && NonEmpty(options.LocalHost) is { } local && string.Equals(value.Trim(), local.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whitespace-only counts as missing, but a non-blank value is returned untrimmed.
    /// </summary>
    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
