// Stand-in for the SelvaVia gateway: the config schema, skills, themes and user preferences it serves; see Program.cs.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelvaVia.GatewayStub;

internal sealed partial class GatewayState
{
    private readonly List<JsonObject> _themes = [];
    private readonly string? _currentTheme;
    private readonly JsonObject _prefs;

    /// <summary>The schema of the config it holds: one property per key, nested objects as objects.</summary>
    private static JsonObject SchemaOf(JsonNode? node) => node switch
    {
        JsonObject value => new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(value.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)SchemaOf(pair.Value)))),
        },
        JsonArray => new JsonObject { ["type"] = "array" },
        JsonValue value => new JsonObject
        {
            ["type"] = value.GetValueKind() switch
            {
                JsonValueKind.String => "string",
                JsonValueKind.Number => "number",
                _ => "boolean",
            },
        },
        _ => new JsonObject(),
    };

    private JsonObject SkillsStatus(JsonObject p) => new()
    {
        ["agentId"] = Str(p, "agentId"),
        ["skills"] = new JsonArray([.. Objects(_seed["skills"])
            .Where(skill => Str(skill, "agentId") is not { } agent || agent == Str(p, "agentId"))
            .Select(skill => skill.DeepClone())]),
    };

    private JsonObject ThemesList()
    {
        var list = _currentTheme is null ? new JsonObject() : ThemeGet(_currentTheme);
        list["themes"] = new JsonArray([.. _themes.Select(Descriptor)]);
        return list;
    }

    private JsonObject ThemeGet(string? id)
    {
        var theme = _themes.FirstOrDefault(t => Str(t, "id") == id)
            ?? throw new GatewayError("INVALID_REQUEST", $"theme {id} not found");
        return new JsonObject { ["theme"] = Descriptor(theme), ["definition"] = theme["definition"]?.DeepClone() };
    }

    private static JsonNode Descriptor(JsonObject theme)
    {
        var descriptor = theme.DeepClone().AsObject();
        descriptor.Remove("definition");
        return descriptor;
    }

    private JsonObject PrefsGet(JsonObject p) => new()
    {
        ["status"] = "ok",
        ["entries"] = new JsonObject((p["keys"] as JsonArray ?? []).Select(key => (string?)key).OfType<string>()
            .Where(_prefs.ContainsKey).Select(key => KeyValuePair.Create(key, _prefs[key]?.DeepClone()))),
    };

    /// <summary>Stores the entries and tells the clients their theme catalog changed.</summary>
    private JsonNode PrefsSet(JsonObject p, List<(string, JsonNode)> events)
    {
        foreach (var (key, value) in p["entries"] as JsonObject ?? new JsonObject())
            _prefs[key] = value?.DeepClone();
        events.Add(("themes.changed", new JsonObject { ["reason"] = "prefs" }));
        return new JsonObject { ["status"] = "ok" };
    }
}
