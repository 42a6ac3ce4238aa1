namespace EvdeVio.A2UI.Telemetry;

/// <summary>
/// Default no-op telemetry implementation — all methods do nothing.
/// Use <see cref="Instance"/> for the singleton.
/// </summary>
public sealed class NullA2UITelemetry : IA2UITelemetry
{
    /// <summary>
    /// A single shared instance is used. The private constructor stops others from being created.
    /// </summary>
    public static readonly NullA2UITelemetry Instance = new();

    private NullA2UITelemetry() { }

    /// <summary>
    /// Every argument is dropped, including the surface id.
    /// </summary>
    public void Push(string surfaceId, string kind, int messageCount) { }
    public void Action(string surfaceId, string actionName, string sourceComponentId) { }
    public void UnknownComponent(string surfaceId, string componentName, string? componentId) { }
    public void MediaBlocked(string surfaceId, string url, string reason) { }
}
