/*
 * Turns loosely typed Gateway JSON payloads into the shared systems model: environment lists, host
 * system info and measurements, node host stats and session placement. Every parser reads fields
 * through small lenient readers that return null for a missing, wrongly typed, blank or
 * out-of-range field. A bad field therefore becomes null, a default or a dropped entry, while a
 * missing environments array throws. The two records at the end carry a combined inventory result
 * and the per-section error messages gathered alongside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SelvaVia.Shared.Systems;

public static class SystemsParser
{
    public static IReadOnlyList<SystemEnvironment> ParseEnvironments(JsonElement payload)
    {
        // A payload without an "environments" array throws here, so the whole list fails rather
        // than coming back empty.
        var items = RequiredArray(payload, "environments");
        var environments = new List<SystemEnvironment>(items.GetArrayLength());
        foreach (var item in items.EnumerateArray())
        {
            var environment = ParseEnvironment(item);
            // Entries without a usable id or type come back null and are skipped, so the result
            // can be shorter than the array.
            if (environment != null) environments.Add(environment);
        }

        return environments;
    }

    public static SystemEnvironment? ParseEnvironment(JsonElement item)
    {
        // Id and type are the only required fields; blank strings count as missing because the
        // String reader treats whitespace as null.
        if (item.ValueKind != JsonValueKind.Object ||
            String(item, "id") is not { } id ||
            String(item, "type") is not { } type)
        {
            return null;
        }

        // Optional fields fall back to null, or to empty lists for capabilities and commands. A
        // malformed field never rejects the whole environment.
        return new SystemEnvironment
        {
            Id = id,
            Type = type,
            Label = String(item, "label"),
            Status = ParseStatus(String(item, "status")),
            Platform = String(item, "platform"),
            LastConnectedAt = Time(item, "lastConnectedAtMs"),
            LastDisconnectedAt = Time(item, "lastDisconnectedAtMs"),
            LastSeenAt = Time(item, "lastSeenAtMs"),
            LastSeenReason = String(item, "lastSeenReason"),
            Capabilities = Strings(item, "capabilities"),
            InvocableCommands = Strings(item, "invocableCommands"),
            Desktop = Bool(item, "desktop"),
            DesktopAvailability = Object(item, "desktopAvailability") is { } desktop
                ? String(desktop, "state") switch
                {
                    "locked" => DesktopLockState.Locked,
                    "unlocked" => DesktopLockState.Unlocked,
                    _ => DesktopLockState.Unknown
                }
                : null,
            Issues = Array(item, "issues") is { } issues
                ? issues.EnumerateArray()
                    .Where(issue => issue.ValueKind == JsonValueKind.Object && String(issue, "code") is not null)
                    .Select(issue => new RuntimeTargetIssue(String(issue, "code")!, String(issue, "message")))
                    .ToArray()
                : System.Array.Empty<RuntimeTargetIssue>(),
            Worker = Object(item, "worker") is { } worker && String(worker, "providerId") is { } provider
                ? new WorkerMetadata(
                    provider,
                    String(worker, "profileId"),
                    String(worker, "state") ?? "unknown",
                    String(worker, "tunnelStatus"),
                    String(worker, "error"),
                    Bool(worker, "desktop"))
                : null
        };
    }

    /// <summary>
    /// Maps Gateway status words onto SystemStatus. For example "available" gives Online, and null
    /// or any other word gives Unknown.
    /// </summary>
    public static SystemStatus ParseStatus(string? status) => status switch
    {
        "available" => SystemStatus.Online,
        "unavailable" => SystemStatus.Offline,
        "starting" => SystemStatus.Starting,
        "stopping" => SystemStatus.Stopping,
        "error" => SystemStatus.Error,
        _ => SystemStatus.Unknown
    };

    public static GatewaySystemInfo? ParseSystemInfo(JsonElement payload)
    {
        // Measurements are read from the same top-level object as the other fields, so invalid CPU
        // or memory figures make the whole system info null.
        if (payload.ValueKind != JsonValueKind.Object || ParseMeasurements(payload) is not { } measurements)
        {
            return null;
        }

        // Required-looking text fields default to empty strings and uptime to 0, while LAN
        // address, port and CPU model stay nullable.
        return new()
        {
            MachineName = String(payload, "machineName") ?? "",
            Hostname = String(payload, "hostname") ?? "",
            Platform = String(payload, "platform") ?? "",
            Release = String(payload, "release") ?? "",
            Arch = String(payload, "arch") ?? "",
            OsLabel = String(payload, "osLabel") ?? "",
            LanAddress = String(payload, "lanAddress"),
            Port = Int(payload, "port"),
            NodeVersion = String(payload, "nodeVersion") ?? "",
            UptimeMs = Long(payload, "uptimeMs") ?? 0,
            CpuModel = String(payload, "cpuModel"),
            Measurements = measurements
        };
    }

    public static NodeHostStats? ParseNodeHostStats(JsonElement value)
    {
        // Stats without a readable updatedAtMs timestamp are rejected even when the measurements
        // themselves are valid.
        if (value.ValueKind != JsonValueKind.Object ||
            Time(value, "updatedAtMs") is not { } sampledAt ||
            ParseMeasurements(value) is not { } stats)
        {
            return null;
        }

        return new(stats, sampledAt);
    }

    public static HostMeasurements? ParseMeasurements(JsonElement value)
    {
        // CPU count and total memory must be positive, and free memory must lie between 0 and the
        // total. For example, a free value of 9 against a total of 8 returns null.
        if (value.ValueKind != JsonValueKind.Object ||
            Int(value, "cpuCount") is not { } cpuCount || cpuCount <= 0 ||
            Long(value, "memoryTotalBytes") is not { } memoryTotal || memoryTotal <= 0 ||
            Long(value, "memoryFreeBytes") is not { } memoryFree || memoryFree < 0 || memoryFree > memoryTotal)
        {
            return null;
        }

        double? load1 = null;
        // Only a three-element loadAverage is accepted, and only its first value is kept. For
        // example [0.5, 0.4, 0.3] gives Load1 0.5, while a two-element array leaves Load1 null.
        if (Array(value, "loadAverage") is { } loadValues && loadValues.GetArrayLength() == 3 &&
            loadValues[0] is { ValueKind: JsonValueKind.Number } first &&
            first.TryGetDouble(out var loadValue) && double.IsFinite(loadValue) && loadValue >= 0)
        {
            load1 = loadValue;
        }

        IReadOnlyList<DiskStats>? disks = null;
        // A missing disks array leaves Disks null, whereas an array whose entries are all invalid
        // gives an empty list.
        if (Array(value, "disks") is { } diskValues)
        {
            disks = diskValues.EnumerateArray()
                .Where(disk => disk.ValueKind == JsonValueKind.Object)
                .Select(disk =>
                {
                    // Each disk needs a path, a positive total and an available value within it.
                    // For example total 100 with available 120 is dropped, and total 100 with
                    // available 40 is kept.
                    if (String(disk, "path") is not { } path || Long(disk, "totalBytes") is not { } total ||
                        Long(disk, "availableBytes") is not { } available || total <= 0 || available < 0 || available > total)
                    {
                        return null;
                    }

                    return new DiskStats(path, total, available);
                })
                .OfType<DiskStats>()
                .ToArray();
        }

        var diskTotal = Long(value, "diskTotalBytes");
        var diskAvailable = Long(value, "diskAvailableBytes");
        // The aggregate disk pair is kept only when both values are valid together; otherwise both
        // are reported as null rather than one alone.
        var hasDisk = diskTotal is > 0 && diskAvailable is >= 0 && diskAvailable <= diskTotal;
        return new()
        {
            CpuCount = cpuCount,
            Load1 = load1,
            MemoryTotalBytes = memoryTotal,
            MemoryFreeBytes = memoryFree,
            DiskTotalBytes = hasDisk ? diskTotal : null,
            DiskAvailableBytes = hasDisk ? diskAvailable : null,
            Disks = disks
        };
    }

    public static SessionPlacementInfo? ParseSessionPlacement(JsonElement row)
    {
        // A row that is not an object, or has no placement object, yields null.
        if (Object(row, "placement") is not { } placement)
        {
            return null;
        }

        // Unrecognised or missing placement states map to Unknown instead of failing.
        var state = String(placement, "state") switch
        {
            "local" => SessionPlacementState.Local,
            "requested" => SessionPlacementState.Requested,
            "provisioning" => SessionPlacementState.Provisioning,
            "syncing" => SessionPlacementState.Syncing,
            "starting" => SessionPlacementState.Starting,
            "active" => SessionPlacementState.Active,
            "draining" => SessionPlacementState.Draining,
            "reconciling" => SessionPlacementState.Reconciling,
            "reclaimed" => SessionPlacementState.Reclaimed,
            "failed" => SessionPlacementState.Failed,
            _ => SessionPlacementState.Unknown
        };

        return new(
            state,
            String(placement, "environmentId"),
            Object(placement, "runner") is { } runner ? String(runner, "deviceId") : null);
    }

    private static JsonElement RequiredArray(JsonElement value, string name) =>
        Array(value, name) is { } array ? array : throw new InvalidOperationException($"The Gateway returned an invalid {name} list.");

    internal static JsonElement? Array(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(name, out var property) &&
        property.ValueKind == JsonValueKind.Array
            ? property
            : null;

    internal static JsonElement? Object(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(name, out var property) &&
        property.ValueKind == JsonValueKind.Object
            ? property
            : null;

    /// <summary>
    /// Whitespace-only strings count as absent, so callers never receive blank text from this
    /// reader.
    /// </summary>
    internal static string? String(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(name, out var property) &&
        property.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(property.GetString())
            ? property.GetString()
            : null;

    private static bool? Bool(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object &&
        value.TryGetProperty(name, out var property) &&
        property.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? property.GetBoolean()
            : null;

    private static long? Long(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // Integers are kept only when non-negative, so -3 gives null.
        if (property.TryGetInt64(out var integer))
        {
            return integer >= 0 ? integer : null;
        }

        // Non-integral or very large numbers are truncated toward zero, so 12.7 gives 12. Negative
        // and non-finite values give null.
        return property.TryGetDouble(out var decimalValue) &&
            double.IsFinite(decimalValue) &&
            decimalValue >= 0 &&
            decimalValue <= long.MaxValue
                ? (long)decimalValue
                : null;
    }

    private static int? Int(JsonElement value, string name) =>
        Long(value, name) is { } integer && integer <= int.MaxValue ? (int)integer : null;

    private static DateTimeOffset? Time(JsonElement value, string name) =>
        Long(value, name) is { } milliseconds && milliseconds >= 0 && milliseconds <= 253402300799999
            ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
            : null;

    private static IReadOnlyList<string> Strings(JsonElement value, string name) =>
        Array(value, name) is { } array
            ? array.EnumerateArray()
                .Where(entry => entry.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(entry.GetString()))
                .Select(entry => entry.GetString()!)
                .ToArray()
            : System.Array.Empty<string>();
}

/// <summary>
/// Each property holds one section's error message, and null means that section loaded without
/// error.
/// </summary>
public sealed record SystemsPartialErrors(string? Nodes = null, string? SystemInfo = null)
{
    public bool Any => Nodes is not null || SystemInfo is not null;
    /// <summary>
    /// Yields the non-null messages in fixed order, node errors first and then system info errors.
    /// </summary>
    public IEnumerable<string> Messages => new[] { Nodes, SystemInfo }.Where(message => message is not null)!;
}

/// <summary>
/// Defaults to empty lists, no system info and no errors, so a partially filled snapshot is still
/// complete to read.
/// </summary>
public sealed record SystemsInventorySnapshot
{
    public IReadOnlyList<SystemEnvironment> Environments { get; init; } = Array.Empty<SystemEnvironment>();
    public IReadOnlyList<GatewayNodeInfo> Nodes { get; init; } = Array.Empty<GatewayNodeInfo>();
    public IReadOnlyList<PresenceEntry> Presence { get; init; } = Array.Empty<PresenceEntry>();
    public GatewaySystemInfo? SystemInfo { get; init; }
    /// <summary>
    /// Kept separately from SystemInfo, so the sample time can be set or left empty without
    /// changing the info record.
    /// </summary>
    public DateTimeOffset? SystemInfoSampledAt { get; init; }
    public SystemsPartialErrors Errors { get; init; } = new();
}
