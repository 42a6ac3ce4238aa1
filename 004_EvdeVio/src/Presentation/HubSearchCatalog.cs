/*
 * Converts gateway JSON replies into HubSearchItem lists, with one parser per catalog method.
 * Config walks the schema's nested properties recursively. ParseCatalog gets each reply's list
 * through Entries, which drops entries lacking the key field and throws JsonException when the
 * list is missing. Text accepts only non-empty string properties, so absent, empty or non-string
 * values count as missing and fall back to ids or empty text.
 */
using System.Text.Json;

namespace EvdeVio.Presentation;

/// <summary>Turns the gateway's catalogs (config.schema, agents.list, models.list, cron.list, skills.status) into search items.</summary>
internal static class HubSearchCatalog
{
    /// <summary>
    /// Caps the config items. Once the cap is reached, every further property is skipped and the
    /// result is marked partial.
    /// </summary>
    private const int ConfigEntryLimit = 5000;

    internal static string SessionPath(string sessionKey) => "chat?session=" + Uri.EscapeDataString(sessionKey);

    /// <summary>
    /// One item per schema property, nested ones by their dotted path. A property that is not an
    /// object, or a schema past the entry limit, makes the list partial.
    /// </summary>
    internal static IReadOnlyList<HubSearchItem> Config(JsonElement payload, out bool partial)
    {
        // Accepts either a reply that wraps the schema under "schema" or the bare schema itself.
        var schema = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("schema", out var inner) ? inner : payload;
        if (schema.ValueKind != JsonValueKind.Object) throw new JsonException("config.schema carries no schema.");
        var items = new List<HubSearchItem>();
        var cut = false;
        void Walk(JsonElement node, string prefix)
        {
            if (!node.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object) return;
            foreach (var property in properties.EnumerateObject())
            {
                // A non-object property is skipped but still marks the list partial. The loop goes
                // on, so its siblings are still listed.
                if (property.Value.ValueKind != JsonValueKind.Object || items.Count >= ConfigEntryLimit)
                {
                    cut = true;
                    continue;
                }
                // For properties gateway containing port, this yields "gateway" and then
                // "gateway.port", with the parent listed before the child.
                var path = prefix.Length == 0 ? property.Name : $"{prefix}.{property.Name}";
                items.Add(new HubSearchItem($"setting:{path}", HubSearchGroup.Settings,
                    Text(property.Value, "title") ?? property.Name, path, "\uE90F",
                    new HubSearchTarget(HubSearchTargetKind.Page, "config", path),
                    Text(property.Value, "description") ?? "", "config"));
                Walk(property.Value, path);
            }
        }
        Walk(schema, "");
        partial = cut;
        return items;
    }

    /// <summary>
    /// An unknown method throws InvalidOperationException, unlike the JsonException thrown for a
    /// malformed reply.
    /// </summary>
    internal static IReadOnlyList<HubSearchItem> ParseCatalog(string method, JsonElement payload, string agentId) => method switch
    {
        "agents.list" => Entries(payload, "agents", "id").Select(agent =>
        {
            // The null-forgiving read holds because Entries kept only entries whose key is a
            // non-empty string.
            var id = Text(agent, "id")!;
            // The name falls back to identity.name, then to the id.
            var name = Text(agent, "name") ?? (agent.TryGetProperty("identity", out var identity) ? Text(identity, "name") : null) ?? id;
            return new HubSearchItem($"agent:{id}", HubSearchGroup.Agents, name, id, "\uE99A",
                new HubSearchTarget(HubSearchTargetKind.Page, $"agent:{id}", null), "", "agents");
        }).ToArray(),
        "models.list" => Entries(payload, "models", "id").Select(model =>
        {
            var id = Text(model, "id")!;
            // A missing provider gives an id such as "model:/id".
            return new HubSearchItem($"model:{Text(model, "provider")}/{id}", HubSearchGroup.Models, Text(model, "name") ?? id,
                Text(model, "provider") ?? "", "\uE8F1", new HubSearchTarget(HubSearchTargetKind.Page, "model", id), id);
        }).ToArray(),
        "cron.list" => Entries(payload, "jobs", "id").Select(job =>
        {
            var id = Text(job, "id")!;
            return new HubSearchItem($"automation:{id}", HubSearchGroup.Automations, Text(job, "name") ?? id,
                Text(job, "description") ?? "", "\uE787", new HubSearchTarget(HubSearchTargetKind.Page, "cron", id), "", "cron");
        }).ToArray(),
        "skills.status" => Entries(payload, "skills", "name").Select(skill =>
        {
            var name = Text(skill, "name")!;
            // The id includes the agent, so one skill under two agents gives two distinct items,
            // each leading to its own agent's page.
            return new HubSearchItem($"skill:{agentId}:{name}", HubSearchGroup.Skills, name,
                Text(skill, "description") ?? "", "\uE945", new HubSearchTarget(HubSearchTargetKind.Page, $"agent:{agentId}", null), "", "skills");
        }).ToArray(),
        _ => throw new InvalidOperationException($"{method} is not a search catalog."),
    };

    /// <summary>The named list's entries that carry the key; a payload without the list is malformed.</summary>
    private static IEnumerable<JsonElement> Entries(JsonElement payload, string list, string key) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(list, out var entries) && entries.ValueKind == JsonValueKind.Array
            ? entries.EnumerateArray().Where(entry => entry.ValueKind == JsonValueKind.Object && Text(entry, key) is not null).ToArray()
            : throw new JsonException($"The reply has no {list} list.");

    /// <summary>
    /// Returns null instead of throwing for a non-object element, so the identity fallback
    /// tolerates a non-object identity.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : null;
}
