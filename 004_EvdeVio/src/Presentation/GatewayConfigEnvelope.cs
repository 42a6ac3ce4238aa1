using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvdeVio.Presentation;

/// <summary>
/// Reads the Gateway's <c>config.get</c> envelope and builds the
/// <c>config.patch</c> requests for default-model changes. The envelope
/// carries the config under <c>config</c> (a <c>parsed</c> flat copy on
/// scope-limited replies) and the reply hash under <c>baseHash</c>,
/// <c>hash</c>, or derived from the <c>raw</c> text.
/// Kept free of other dependencies so the envelope contract is unit-testable.
/// </summary>
internal static class GatewayConfigEnvelope
{
    /// <summary>
    /// Splits a <c>config.get</c> envelope into its config object and
    /// base hash. Accepts a flat config object as well, in which case it is
    /// returned as-is.
    /// </summary>
    public static bool TryRead(
        JsonElement envelope,
        out JsonElement config,
        out string? baseHash)
    {
        // A "parsed" copy wins over "config" when both exist. Falling back to the envelope itself
        // is what lets a flat config through.
        config = envelope.ValueKind != JsonValueKind.Object
            ? envelope
            : envelope.TryGetProperty("parsed", out var parsed)
                ? parsed
                : envelope.TryGetProperty("config", out var configProp)
                    ? configProp
                    : envelope;
        baseHash = null;
        if (envelope.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Hash precedence is baseHash, then hash, then a hash derived from raw. Only the first
        // present string is used.
        if (envelope.TryGetProperty("baseHash", out var hash) &&
            hash.ValueKind == JsonValueKind.String)
        {
            baseHash = hash.GetString();
        }
        else if (envelope.TryGetProperty("hash", out var rawHash) &&
                 rawHash.ValueKind == JsonValueKind.String)
        {
            baseHash = rawHash.GetString();
        }
        else if (envelope.TryGetProperty("raw", out var raw) &&
                 raw.ValueKind == JsonValueKind.String)
        {
            var text = raw.GetString();
            if (text != null)
            {
                // SHA-256 over the UTF-8 bytes of the exact raw text, as 64 lowercase hex
                // characters. Any whitespace change in raw gives a different hash.
                baseHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
            }
        }
        // Success depends only on the config being an object. baseHash may still be null here, so
        // callers check it separately.
        return config.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// The configured primary model of the gateway's <b>default agent
    /// baseline</b>: <c>agents.defaults.model.primary</c> (or model-as-string
    /// under <c>defaults</c>). Deliberately not a single global "the" model:
    /// per-agent model overrides exist, so the tray defines this as the
    /// default the picker governs.
    /// </summary>
    public static string? ReadPrimaryModel(JsonElement config)
    {
        // defaults of any kind gets through here; ReadModelPrimary returns null for non-objects.
        if (config.ValueKind != JsonValueKind.Object ||
            !config.TryGetProperty("agents", out var agents) ||
            agents.ValueKind != JsonValueKind.Object ||
            !agents.TryGetProperty("defaults", out var defaults))
        {
            return null;
        }

        return ReadModelPrimary(defaults);
    }

    /// <summary>
    /// The id the connected gateway's default agent resolves to: the agents
    /// roster list's <c>defaultId</c> when present, else the only agent of the
    /// persisted config roster, or <c>null</c> when no single default is
    /// determinable.
    /// </summary>
    public static string? ResolveDefaultAgentId(JsonElement config, JsonElement? agentsList)
    {
        if (agentsList is { ValueKind: JsonValueKind.Object } list)
        {
            // The discovery path resolved the roster but found no single
            // default: that verdict wins.
            if (list.TryGetProperty("selectionRequired", out var required) &&
                required.ValueKind == JsonValueKind.True)
            {
                return null;
            }
            // The roster's defaultId is the gateway's own resolution, so it
            // wins over raw config.
            if (list.TryGetProperty("defaultId", out var defaultId) &&
                defaultId.ValueKind == JsonValueKind.String)
            {
                var value = defaultId.GetString();
                // A blank or whitespace-only defaultId falls through to the config roster instead
                // of resolving.
                if (value != null && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }

        // Taking two is enough to tell exactly one agent from several. Zero or more than one gives
        // null.
        var rosterIds = RosterAgents(config).Take(2).Select(agent => agent.Id).ToArray();
        return rosterIds.Length == 1 ? rosterIds[0] : null;
    }

    /// <summary>
    /// The selected agent's own <c>model.primary</c> from the connected
    /// Gateway config. The agent must be discoverable from persisted config
    /// and identified by id.
    /// </summary>
    public static string? ReadAgentPrimaryModel(JsonElement config, string? agentId)
    {
        var agent = FindAgent(config, agentId);
        return agent is null ? null : ReadModelPrimary(agent.Entry);
    }

    /// <summary>
    /// Sets <c>agents.defaults.model.primary</c>, registers the model under
    /// <c>agents.defaults.models</c> when the config keeps such a map without
    /// it, and clears the default agent's own model override so it follows
    /// the new default.
    /// </summary>
    public static JsonObject BuildPrimaryPatch(JsonElement config, string modelRef, string defaultAgentId)
    {
        // Example result:
        // {"agents":{"defaults":{"model":{"primary":"m"}},"list":[{"id":"a","model":{"primary":null}}]}}.
        var model = new JsonObject { ["primary"] = modelRef };
        var defaultsPatch = new JsonObject { ["model"] = model };
        // A models entry is added only when the map already exists as an object and lacks this
        // exact key. An absent map is never created.
        if (config.ValueKind == JsonValueKind.Object &&
            config.TryGetProperty("agents", out var agents) &&
            agents.ValueKind == JsonValueKind.Object &&
            agents.TryGetProperty("defaults", out var defaults) &&
            defaults.ValueKind == JsonValueKind.Object &&
            defaults.TryGetProperty("models", out var models) &&
            models.ValueKind == JsonValueKind.Object &&
            !models.TryGetProperty(modelRef, out _))
        {
            defaultsPatch["models"] = new JsonObject
            {
                [modelRef] = new JsonObject()
            };
        }

        // An unknown agent or one without an override yields an empty object here, so the patch
        // still always carries defaults.
        JsonObject agentPatch = BuildAgentModelClear(config, defaultAgentId) ?? new JsonObject();
        agentPatch["defaults"] = defaultsPatch;
        return new JsonObject { ["agents"] = agentPatch };
    }

    /// <summary>
    /// Patch that clears an agent's model override so it follows the shared
    /// defaults, addressed through the agent's list or entries location.
    /// Null when the agent has no configured model override to clear.
    /// </summary>
    public static JsonObject? BuildClearAgentModelPatch(JsonElement config, string agentId)
    {
        var agentPatch = BuildAgentModelClear(config, agentId);
        return agentPatch is null ? null : new JsonObject { ["agents"] = agentPatch };
    }

    private static string? ReadModelPrimary(JsonElement holder)
    {
        if (holder.ValueKind != JsonValueKind.Object ||
            !holder.TryGetProperty("model", out var model))
        {
            return null;
        }

        if (model.ValueKind == JsonValueKind.String)
        {
            return model.GetString();
        }

        return model.ValueKind == JsonValueKind.Object &&
               model.TryGetProperty("primary", out var primary) &&
               primary.ValueKind == JsonValueKind.String
            ? primary.GetString()
            : null;
    }

    private static JsonObject? BuildAgentModelClear(JsonElement config, string? agentId)
    {
        var agent = FindAgent(config, agentId);
        // A model object without a string primary counts as no override, and nothing is cleared.
        if (agent is null || ReadModelPrimary(agent.Entry) is null)
        {
            return null;
        }

        // Null removes a member in a merge patch. For an object model only primary is nulled,
        // keeping its other keys. For a string model the whole model member is removed.
        JsonNode? cleanedModel = agent.Entry.GetProperty("model").ValueKind == JsonValueKind.Object
            ? new JsonObject { ["primary"] = null }
            : null;

        // entries is keyed by the id as stored in config, not the requested spelling.
        if (!agent.Listed)
        {
            return new JsonObject
            {
                ["entries"] = new JsonObject
                {
                    [agent.Id] = new JsonObject { ["model"] = cleanedModel }
                }
            };
        }

        return new JsonObject
        {
            ["list"] = new JsonArray(new JsonObject
            {
                ["id"] = agent.Id,
                ["model"] = cleanedModel
            })
        };
    }

    private static RosterAgent? FindAgent(JsonElement config, string? agentId)
    {
        // A null or blank id never matches an agent.
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return null;
        }

        // The requested id is trimmed and compared case-insensitively.
        return RosterAgents(config)
            .FirstOrDefault(agent => string.Equals(agent.Id, agentId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The shell's agent roster rule over raw config: <c>agents.entries</c>
    /// map, else <c>agents.list</c> array. Entries are addressed by config
    /// origin, not requested id: the config is authoritative.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<RosterAgent> RosterAgents(JsonElement config)
    {
        if (config.ValueKind != JsonValueKind.Object ||
            !config.TryGetProperty("agents", out var agents))
        {
            yield break;
        }
        if (agents.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }
        JsonElement entries;
        JsonElement list;
        // An object entries map takes precedence, and list is then ignored even if entries is
        // empty.
        if (agents.TryGetProperty("entries", out entries) &&
            entries.ValueKind == JsonValueKind.Object)
        {
            foreach (var entry in entries.EnumerateObject())
            {
                // Non-object entry values are skipped.
                if (entry.Value.ValueKind == JsonValueKind.Object)
                {
                    yield return new RosterAgent(entry.Name, entry.Value, Listed: false);
                }
            }
        }
        else if (agents.TryGetProperty("list", out list) &&
                 list.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in list.EnumerateArray())
            {
                JsonElement idProp;
                // List items without a non-blank string id are skipped. The id is kept untrimmed,
                // as stored. With duplicate ids, FindAgent returns the first.
                if (entry.ValueKind == JsonValueKind.Object &&
                    entry.TryGetProperty("id", out idProp) &&
                    idProp.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(idProp.GetString()))
                {
                    yield return new RosterAgent(idProp.GetString()!, entry, Listed: true);
                }
            }
        }
    }

    /// <summary>
    /// Listed records which location the agent came from, so the clearing patch targets that same
    /// location.
    /// </summary>
    private sealed record RosterAgent(string Id, JsonElement Entry, bool Listed);
}
