using System.Text.Json.Serialization;

namespace SelvaVia.Shared.Systems;

/// <summary>
/// systems.info value object describing the gateway host.
/// </summary>
public sealed record GatewaySystemInfo
{
    /// <summary>
    /// Text fields default to "" rather than null, so unset values need no null check.
    /// </summary>
    public string MachineName { get; init; } = "";
    public string Hostname { get; init; } = "";
    public string Platform { get; init; } = "";
    /// <summary>OS version string.</summary>
    public string Release { get; init; } = "";
    public string Arch { get; init; } = "";
    public string OsLabel { get; init; } = "";
    /// <summary>
    /// LanAddress and Port stay null when unset, with no empty default.
    /// </summary>
    public string? LanAddress { get; init; }
    public int? Port { get; init; }
    public string NodeVersion { get; init; } = "";
    public long UptimeMs { get; init; }
    public string? CpuModel { get; init; }
    /// <summary>
    /// Required, so an initializer that omits it does not compile.
    /// </summary>
    public required HostMeasurements Measurements { get; init; }
}

/// <summary>
/// Session placement: state, environment and the runner device assigned to a session.
/// </summary>
public sealed record SessionPlacementInfo(
    SessionPlacementState State,
    string EnvironmentId,
    string RunnerDeviceId);

/// <summary>
/// Session row as exposed by the systems service.
/// </summary>
public sealed record SystemsSessionRef(
    string Key,
    string Title,
    SessionPlacementInfo Placement,
    string ExecNode)
{
    /// <summary>
    /// Set only by initializer, yet still counted in record equality.
    /// </summary>
    public string? AgentId { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
}
