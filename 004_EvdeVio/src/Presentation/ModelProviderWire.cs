/*
 * Turns JSON payloads into model-provider data and builds the matching config. ParseAuthStatus
 * joins each provider capability with the configured-provider record that has the same id, and
 * returns entries sorted by display name. ParseModelIds and Validate check a custom-provider
 * draft. ProviderExists reads the nested models.providers shape, and BuildCustomProviderPatch
 * writes that same shape. BuildCustomProviderPatch does no checking of its own, because the draft
 * rules live only in Validate. The readers treat missing or wrong-kind JSON as empty or null and
 * do not throw.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SelvaVia.Chat;

namespace EvdeVio.Presentation;

internal static partial class ModelProviderWire
{
    public const string OpenAiCompletionsApi = "openai-completions";
    public const string LocalAiProviderId = "llamacpp";
    public static readonly string[] CustomApis = [OpenAiCompletionsApi, "openai-responses", "anthropic-messages"];
    public const int CustomContextWindowTokens = 128000;
    public const int CustomMaxTokens = 4096;
    private const int MaxModelIdLength = 256;
    /// <summary>
    /// Allows 1 to 64 characters of lowercase letters, digits and hyphens, with no hyphen at either
    /// end: "my-llm" matches, while "-x", "My" and "a_b" do not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$")]
    private static partial Regex ProviderIdPattern();

    /// <summary>
    /// Kinds are compared ordinally, and ReadLoginOptions drops any option whose kind is not in
    /// this list.
    /// </summary>
    private static readonly string[] LoginKinds = ["oauth", "device-code", "secret"];

    public static IReadOnlyList<ModelProviderCatalogEntry> ParseAuthStatus(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("providerCapabilities", out var capabilities)
            || capabilities.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        // The lookup ignores case, so a capability "OpenAI" joins a record "openai". With
        // duplicate ids, TryAdd keeps the first record.
        var configuredById = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (payload.TryGetProperty("providers", out var configured) && configured.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in configured.EnumerateArray())
            {
                if (ReadString(element, "provider") is { } id)
                {
                    configuredById.TryAdd(id, element);
                }
            }
        }

        var entries = new List<ModelProviderCatalogEntry>();
        foreach (var capability in capabilities.EnumerateArray())
        {
            if (ReadString(capability, "provider") is not { } providerId)
            {
                continue;
            }
            // Only a JSON true counts here, so the string "true" or a missing property gives
            // false.
            var apiKeySupported = capability.ValueKind == JsonValueKind.Object
                && capability.TryGetProperty("apiKeySupported", out var supportsKey)
                && supportsKey.ValueKind == JsonValueKind.True;
            var loginOptions = ReadLoginOptions(capability);
            // Drops providers that offer neither an API key nor a usable login option.
            if (!apiKeySupported && loginOptions.Count == 0)
            {
                continue;
            }
            // When there is no match, status stays default with kind Undefined, so ReadString
            // returns null and IsConfigured returns false.
            configuredById.TryGetValue(providerId, out var status);
            var displayName = ReadString(status, "displayName") ?? ChatModelLabels.FormatProviderName(providerId);
            entries.Add(new ModelProviderCatalogEntry(
                providerId,
                displayName,
                apiKeySupported,
                IsConfigured(status),
                loginOptions));
        }
        return [.. entries.OrderBy(entry => entry.DisplayName, StringComparer.CurrentCultureIgnoreCase)];
    }
    /// <summary>
    /// "a, b\nb,,c" gives ["a","b","c"] in first-seen order, and null gives an empty list.
    /// Duplicate removal is case-sensitive, so "A" and "a" are both kept.
    /// </summary>
    public static IReadOnlyList<string> ParseModelIds(string? text) => [.. (text ?? "")
        .Split([',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.Ordinal)];
    public static CustomProviderValidationError Validate(
        CustomModelProviderDraft draft,
        IEnumerable<string> reservedProviderIds)
    {
        // Checks run in a fixed order and the first failure is returned, so a draft with a bad id
        // and a bad URL reports only InvalidProviderId.
        if (!ProviderIdPattern().IsMatch(draft.ProviderId))
        {
            return CustomProviderValidationError.InvalidProviderId;
        }
        // "llamacpp" is always reserved, and the other reserved ids are compared ignoring case.
        if (string.Equals(draft.ProviderId, LocalAiProviderId, StringComparison.OrdinalIgnoreCase)
            || reservedProviderIds.Any(id => string.Equals(id, draft.ProviderId, StringComparison.OrdinalIgnoreCase)))
        {
            return CustomProviderValidationError.ProviderIdReserved;
        }
        var baseUrlValid = Uri.TryCreate(draft.BaseUrl.Trim(), UriKind.Absolute, out var baseUri)
            && baseUri.Scheme is "http" or "https"
            && string.IsNullOrEmpty(baseUri.UserInfo);
        if (!baseUrlValid)
        {
            return CustomProviderValidationError.InvalidBaseUrl;
        }
        // A null key is allowed only for openai-completions. An empty string is not null, so it
        // passes this check.
        if (draft.ApiKey is null && draft.Api is not OpenAiCompletionsApi)
        {
            return CustomProviderValidationError.ApiKeyRequired;
        }
        if (draft.ModelIds.Count == 0)
        {
            return CustomProviderValidationError.MissingModels;
        }
        // Each model id may have at most 256 characters and no whitespace or control characters.
        if (draft.ModelIds.Any(id => id.Length > MaxModelIdLength || id.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))))
        {
            return CustomProviderValidationError.InvalidModelId;
        }
        return CustomProviderValidationError.None;
    }
    /// <summary>
    /// TryGetProperty matches case-sensitively, so providerId must match the stored key exactly.
    /// </summary>
    public static bool ProviderExists(JsonElement config, string providerId) =>
        config.ValueKind == JsonValueKind.Object
        && config.TryGetProperty("models", out var models)
        && models.ValueKind == JsonValueKind.Object
        && models.TryGetProperty("providers", out var providers)
        && providers.ValueKind == JsonValueKind.Object
        && providers.TryGetProperty(providerId, out _);

    public static JsonObject BuildCustomProviderPatch(CustomModelProviderDraft draft)
    {
        var provider = new JsonObject
        {
            ["baseUrl"] = draft.BaseUrl.Trim(),
            ["api"] = draft.Api,
        };
        // A null key writes auth "none" in place of apiKey.
        if (draft.ApiKey is not null)
        {
            provider["apiKey"] = draft.ApiKey;
        }
        else
        {
            provider["auth"] = "none";
        }
        var models = new JsonArray();
        foreach (var id in draft.ModelIds)
        {
            // Each model gets the same fixed context window, token limit and text-only input, with
            // every cost set to zero.
            models.Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = $"{id} (Custom Provider)",
                ["contextWindow"] = CustomContextWindowTokens,
                ["maxTokens"] = CustomMaxTokens,
                ["input"] = new JsonArray("text"),
                ["cost"] = new JsonObject
                {
                    ["input"] = 0,
                    ["output"] = 0,
                    ["cacheRead"] = 0,
                    ["cacheWrite"] = 0,
                },
                ["reasoning"] = false,
            });
        }
        provider["models"] = models;
        // Nests the provider under models.providers.<id>, the same path that ProviderExists looks
        // up.
        return new JsonObject
        {
            ["models"] = new JsonObject
            {
                ["providers"] = new JsonObject
                {
                    [draft.ProviderId] = provider,
                },
            },
        };
    }
    private static IReadOnlyList<ModelProviderLoginOption> ReadLoginOptions(JsonElement capability)
    {
        if (capability.ValueKind != JsonValueKind.Object
            || !capability.TryGetProperty("loginOptions", out var options)
            || options.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var result = new List<ModelProviderLoginOption>();
        foreach (var option in options.EnumerateArray())
        {
            // Skips an option that lacks a non-blank id, label or kind, or whose kind is unknown.
            // The hint is optional.
            if (ReadString(option, "id") is not { } id
                || ReadString(option, "label") is not { } label
                || ReadString(option, "kind") is not { } kind
                || !LoginKinds.Contains(kind, StringComparer.Ordinal))
            {
                continue;
            }
            result.Add(new ModelProviderLoginOption(
                id,
                label,
                kind,
                ReadString(option, "hint")));
        }
        return result;
    }
    /// <summary>
    /// A provider counts as configured when it has a non-empty profiles array or an apiKey that is
    /// an object. An apiKey string does not count.
    /// </summary>
    private static bool IsConfigured(JsonElement status) =>
        status.ValueKind == JsonValueKind.Object
        && ((status.TryGetProperty("profiles", out var profiles)
            && profiles.ValueKind == JsonValueKind.Array
            && profiles.GetArrayLength() > 0)
            || (status.TryGetProperty("apiKey", out var key)
                && key.ValueKind == JsonValueKind.Object));
    /// <summary>
    /// Returns null for a non-object element or a missing or non-string property. It also returns
    /// null for an empty or whitespace-only value, so callers can fall back with ??.
    /// </summary>
    private static string? ReadString(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.String
        && value.GetString() is { Length: > 0 } text
        && !string.IsNullOrWhiteSpace(text)
            ? text
            : null;
}
