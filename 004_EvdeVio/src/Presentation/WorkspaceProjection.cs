using System.Text.Json;

namespace EvdeVio.Presentation;

/// <summary>The workspace's agent choice read from the gateway's agents.list answer.</summary>
internal static class WorkspaceProjection
{
    public static bool HasAgentRoster(JsonElement? data) =>
        data is { ValueKind: JsonValueKind.Object } value
        && value.TryGetProperty("agents", out var agents) && agents.ValueKind == JsonValueKind.Array;

    /// <summary>The current agent while the roster lists it, else the roster's default, else its first agent.</summary>
    public static string? SelectedAgentId(JsonElement? data, IReadOnlyList<WorkspaceAgent> agents, string? current)
    {
        var ids = AgentIds(data);
        if (current is not null && ids.Contains(current)) return current;
        var defaultId = data is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty("defaultId", out var id)
            && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
        return defaultId is not null && ids.Contains(defaultId) ? defaultId : ids.FirstOrDefault();
    }

    public static bool IsAgentSelectionReady(JsonElement? data, IReadOnlyList<WorkspaceAgent> agents, string? agentId) =>
        agentId is not null && AgentIds(data).Contains(agentId);

    /// <summary>The roster's agent ids in order: string, non-empty and each once.</summary>
    public static List<string> AgentIds(JsonElement? data)
    {
        if (!HasAgentRoster(data)) return [];
        return [.. data!.Value.GetProperty("agents").EnumerateArray()
            .Where(agent => agent.ValueKind == JsonValueKind.Object && agent.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
            .Select(agent => agent.GetProperty("id").GetString()!)
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal)];
    }
}
