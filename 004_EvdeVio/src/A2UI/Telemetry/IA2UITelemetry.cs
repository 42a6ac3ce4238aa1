/*
 * Reports events of rendered surfaces, each keyed by surface id: pushes with message counts,
 * actions, unknown components and blocked media.
 */
namespace EvdeVio.A2UI.Telemetry;

public interface IA2UITelemetry
{
    void Push(string surfaceId, string kind, int messageCount);
    void Action(string surfaceId, string actionName, string sourceComponentId);
    void UnknownComponent(string surfaceId, string componentName, string? componentId);
    void MediaBlocked(string surfaceId, string url, string reason);
}
