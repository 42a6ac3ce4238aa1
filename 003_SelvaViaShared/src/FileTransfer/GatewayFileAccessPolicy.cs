/*
 * Builds a config change that gives one gateway node an unrestricted "**" entry in both path lists
 * of the file-transfer plugin, and makes sure the gateway node command allowlist holds the file
 * commands. Plan first checks the node id and the policy version. It then works out the node's new
 * path arrays and wraps them in a nested patch that mirrors the config layout.
 * PlanCommandAllowlist adds a gateway section when commands are missing. Nodes, Entry and Child
 * are lookups that return null instead of throwing when a value is absent or has the wrong type.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.FileTransfer;

public static class GatewayFileAccessPolicy
{
    /// <summary>
    /// Ids that fail this pattern make Plan return InvalidNode before any config is read, including
    /// ids that are empty or longer than 128 characters.
    /// </summary>
    private static readonly Regex NodeIdPattern = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);
    public const string PluginId = "file-transfer";
    public const int PolicyVersion = 2;
    public const string AllowAll = "**";
    private const string AllowRead = "allowReadPaths";
    private const string AllowWrite = "allowWritePaths";
    private const string Deny = "denyPaths";
    private const string LegacyAllowCommands = "allowCommands";

    /// <summary>
    /// True when the node has no entry of its own but at least one named (non-"*") object entry
    /// exists, so a display name passed to Plan could pick that entry over "*".
    /// </summary>
    public static bool NeedsDisplayName(JsonElement config, string nodeId)
    {
        var nodes = Nodes(config);
        return nodes is not null &&
               Entry(nodes, nodeId) is null &&
               nodes.Value.EnumerateObject().Any(e => e.Name != "*" && e.Value.ValueKind == JsonValueKind.Object);
    }

    public static GatewayFileAccessPlan Plan(JsonElement config, string nodeId, string? nodeDisplayName = null)
    {
        if (string.IsNullOrEmpty(nodeId) || !NodeIdPattern.IsMatch(nodeId))
            return new GatewayFileAccessPlan(GatewayFileAccessPlanKind.InvalidNode);
        var fileConfig = Child(config, "plugins", "entries", PluginId, "config");
        // Keeps the policyVersion element whatever its kind, so a string "2" or 2.5 counts as
        // present but unsupported.
        var currentVersion = fileConfig?.TryGetProperty("policyVersion", out var version) == true ? version : (JsonElement?)null;
        var supportedVersion = currentVersion is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var numeric) && numeric == PolicyVersion;
        if (currentVersion is not null && !supportedVersion)
            return new GatewayFileAccessPlan(GatewayFileAccessPlanKind.UnsupportedPolicyVersion);
        var nodes = Nodes(config);
        // With no version marker, any node that already has a non-empty read or write list makes
        // Plan return MigrationRequired instead of a patch.
        if (!supportedVersion && nodes is not null && nodes.Value.EnumerateObject().Any(
                e => HasEntries(e.Value, AllowRead) || HasEntries(e.Value, AllowWrite)))
            return new GatewayFileAccessPlan(GatewayFileAccessPlanKind.MigrationRequired);
        var entry = Entry(nodes, nodeId);
        var desired = new JsonObject();
        foreach (var name in new[] { AllowRead, AllowWrite })
        {
            // Non-array values count as empty. For example, allowReadPaths ["/data"] and no
            // allowWritePaths give ["/data", "**"] and ["**"]. A list that already holds "**" is
            // left out of the patch.
            var existing = entry?.TryGetProperty(name, out var paths) == true && paths.ValueKind == JsonValueKind.Array
                ? paths.EnumerateArray().ToList()
                : [];
            if (existing.Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == AllowAll)) continue;
            // Existing items, strings or not, are copied through their raw JSON and keep their
            // order ahead of the wildcard.
            desired[name] = new JsonArray(existing
                .Select(item => JsonNode.Parse(item.GetRawText()))
                .Append(JsonValue.Create(AllowAll))
                .ToArray());
        }
        // NoChange is returned only when both lists already hold the wildcard, and in that case
        // the command allowlist is not checked.
        if (desired.Count == 0) return new GatewayFileAccessPlan(GatewayFileAccessPlanKind.NoChange);
        // A node without its own entry copies these settings from the entry named by its display
        // name, or else from "*". Allow lists are not copied, so the desired lists stay ["**"].
        if (entry is null &&
            (Entry(nodes, nodeDisplayName) ?? Entry(nodes, "*")) is { } scalarFallback)
        {
            foreach (var name in new[] { "ask", "maxBytes", "followSymlinks", Deny })
                if (scalarFallback.TryGetProperty(name, out var setting))
                    desired[name] = JsonNode.Parse(setting.GetRawText());
        }

        var configObject = new JsonObject
        {
            ["nodes"] = new JsonObject { [nodeId] = desired }
        };
        // The marker is written only when it is absent, because Plan has already returned for any
        // other value.
        if (!supportedVersion) configObject["policyVersion"] = PolicyVersion;
        var patch = new JsonObject
        {
            ["plugins"] = new JsonObject
            {
                ["entries"] = new JsonObject
                {
                    [PluginId] = new JsonObject { ["config"] = configObject }
                }
            }
        };
        var commandPatch = PlanCommandAllowlist(config);
        if (commandPatch is not null)
            patch["gateway"] = new JsonObject { ["nodes"] = commandPatch };
        return new GatewayFileAccessPlan(GatewayFileAccessPlanKind.Patch, patch);
    }

    /// <summary>
    /// Returns a gateway.nodes fragment that appends each command in FileCommandParser.Commands
    /// that is neither allowed nor denied, or null when none is missing.
    /// </summary>
    private static JsonObject? PlanCommandAllowlist(JsonElement config)
    {
        var gatewayNodes = Child(config, "gateway", "nodes");
        var commandSection = gatewayNodes is { } nodesSection ? Child(nodesSection, "commands") : null;
        var commands = commandSection?.TryGetProperty("allow", out var value) == true &&
                       value.ValueKind == JsonValueKind.Array
            ? value
            : (JsonElement?)null;
        var legacy = gatewayNodes?.TryGetProperty(LegacyAllowCommands, out var legacyValue) == true &&
                     legacyValue.ValueKind == JsonValueKind.Array
            ? legacyValue
            : (JsonElement?)null;
        // The legacy allowCommands array is read only when commands.allow is absent or is not an
        // array. The fragment is written back under whichever key was read.
        var useLegacy = commands is null && legacy is not null;
        var source = useLegacy ? legacy : commands;
        var existing = source?.EnumerateArray().ToList() ?? [];
        // Allow and deny strings are trimmed and compared ordinally, and non-string items are
        // ignored, so an entry with surrounding spaces still counts as present.
        var denied = commandSection?.TryGetProperty("deny", out var denyValue) == true &&
                     denyValue.ValueKind == JsonValueKind.Array
            ? denyValue.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!.Trim())
                .ToHashSet(StringComparer.Ordinal)
            : [];
        var present = existing
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!.Trim())
            .ToHashSet(StringComparer.Ordinal);
        var missing = FileCommandParser.Commands.Where(
            command => !present.Contains(command) && !denied.Contains(command)).ToArray();
        if (missing.Length == 0) return null;
        var future = new JsonArray(existing
            .Select(item => JsonNode.Parse(item.GetRawText()))
            .Concat(missing.Select(command => (JsonNode?)JsonValue.Create(command)))
            .ToArray());
        return useLegacy
            ? new JsonObject { [LegacyAllowCommands] = future }
            : new JsonObject { ["commands"] = new JsonObject { ["allow"] = future } };
    }

    /// <summary>
    /// Null when any step down to plugins.entries.file-transfer.config.nodes is missing or is not
    /// an object.
    /// </summary>
    private static JsonElement? Nodes(JsonElement config)
    {
        if (Child(config, "plugins", "entries", PluginId, "config") is not { } file ||
            !file.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Object)
            return null;
        return nodes;
    }

    /// <summary>
    /// Null for a null or empty key, a missing property or a non-object value, which lets callers
    /// chain fallbacks with ??.
    /// </summary>
    private static JsonElement? Entry(JsonElement? nodes, string? key) =>
        nodes is { } value && !string.IsNullOrEmpty(key) &&
        value.TryGetProperty(key, out var entry) && entry.ValueKind == JsonValueKind.Object ? entry : null;

    /// <summary>
    /// Every intermediate value and the result must be objects, otherwise the walk returns null.
    /// </summary>
    private static JsonElement? Child(JsonElement element, params string[] names)
    {
        foreach (var name in names)
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
        return element.ValueKind == JsonValueKind.Object ? element : null;
    }

    /// <summary>
    /// True only for a non-empty array, so empty lists do not trigger MigrationRequired.
    /// </summary>
    private static bool HasEntries(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object &&
        node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0;
}
