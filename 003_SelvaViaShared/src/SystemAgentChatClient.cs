/*
 * Wraps an operator Gateway connection to call a chat-turn method and a history method, and turns
 * their JSON replies into typed results. Both calls first check availability (connected, both
 * methods advertised, admin scope granted), then send a bounded request with the caller's
 * connection epoch and a timeout read from an environment variable, then parse the payload. Only
 * the top-level shape and a few fields are required; malformed optional parts such as steps,
 * questions, options and history entries are dropped instead of failing the call. A chat reply is
 * also rejected when it names a session other than the request's.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelvaVia.Shared;

/// <summary>
/// Typed client for the pinned Gateway system method <c>selvavia.chat</c>.
/// </summary>
public sealed class SystemAgentChatClient
{
    public const string ChatMethod = "selvavia.chat";
    public const string HistoryMethod = "selvavia.chat.history";
    public const string RequiredScope = "operator.admin";
    public const int DefaultHistoryLimit = 100;
    public const int MaximumHistoryLimit = 500;
    public const string ChatTimeoutEnvironmentVariable = "SELVAVIA_SYSTEM_AGENT_CHAT_TIMEOUT_MS";
    public const string HistoryTimeoutEnvironmentVariable = "SELVAVIA_SYSTEM_AGENT_HISTORY_TIMEOUT_MS";

    /// <summary>
    /// Optional capability a Gateway advertises when it supports cancelling the chat wizard.
    /// </summary>
    public const string WizardCancelCapability = "selvavia-chat-wizard-cancel";

    /// <summary>
    /// Fallbacks used when the environment variable is missing or not an integer: 190 seconds for a
    /// chat turn, 15 seconds for history.
    /// </summary>
    private const int DefaultChatTimeoutMs = 190_000;
    private const int DefaultHistoryTimeoutMs = 15_000;
    private readonly IOperatorGatewayClient _client;

    public SystemAgentChatClient(IOperatorGatewayClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>
    /// Evaluated on every access, so a changed variable affects later calls. An integer value is
    /// clamped to 1 to 900 seconds; for example "500" gives 1,000 ms and "2000000" gives 900,000
    /// ms.
    /// </summary>
    public static TimeSpan ChatTimeout => Timing(ChatTimeoutEnvironmentVariable, DefaultChatTimeoutMs, 1_000, 900_000);

    /// <summary>
    /// Same rule as ChatTimeout, clamped to 1 to 120 seconds.
    /// </summary>
    public static TimeSpan HistoryTimeout => Timing(HistoryTimeoutEnvironmentVariable, DefaultHistoryTimeoutMs, 1_000, 120_000);

    /// <summary>
    /// All four conditions must hold, and every name comparison is ordinal, so names must match
    /// case exactly.
    /// </summary>
    public static bool IsAvailable(IOperatorGatewayClient client) =>
        client.IsConnectedToGateway &&
        client.AdvertisedServerMethods.Contains(ChatMethod, StringComparer.Ordinal) &&
        client.AdvertisedServerMethods.Contains(HistoryMethod, StringComparer.Ordinal) &&
        client.GrantedOperatorScopes.Contains(RequiredScope, StringComparer.Ordinal);

    /// <summary>
    /// The cancel capability counts only when chat itself is available.
    /// </summary>
    public static bool CanCancelWizard(IOperatorGatewayClient client) =>
        IsAvailable(client) &&
        client.AdvertisedServerCapabilities.Contains(WizardCancelCapability, StringComparer.Ordinal);

    /// <summary>
    /// Throws NotSupportedException before sending when chat is unavailable. Throws
    /// SystemAgentChatProtocolException when the payload cannot be parsed or answers for another
    /// session. The connection epoch is handed to the gateway client unchanged.
    /// </summary>
    public async Task<SystemAgentChatResult> SendAsync(
        SystemAgentChatRequest request,
        long connectionEpoch,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsureAvailable();
        JsonElement payload = await _client.SendBoundedRequestOnConnectionAsync(
            ChatMethod,
            request.ToParameters(),
            connectionEpoch,
            ChatTimeout,
            cancellationToken).ConfigureAwait(false);
        SystemAgentChatResult result = ParseResult(payload);
        // The comparison is ordinal. A reply for a different session is thrown as a protocol
        // error, not returned.
        if (!string.Equals(result.SessionId, request.SessionId, StringComparison.Ordinal))
        {
            throw new SystemAgentChatProtocolException("selvavia.chat answered for a different session.");
        }

        return result;
    }

    public async Task<IReadOnlyList<SystemAgentChatHistoryTurn>> ReadHistoryAsync(
        long connectionEpoch,
        int limit = DefaultHistoryLimit,
        CancellationToken cancellationToken = default)
    {
        // Range checks come before the availability check, so a limit outside 1 to 500 throws
        // ArgumentOutOfRangeException even on a disconnected client.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(limit, MaximumHistoryLimit);
        EnsureAvailable();

        JsonObject parameters = new()
        {
            ["limit"] = limit,
        };
        JsonElement payload = await _client.SendBoundedRequestOnConnectionAsync(
            HistoryMethod,
            parameters,
            connectionEpoch,
            HistoryTimeout,
            cancellationToken).ConfigureAwait(false);
        return ParseHistory(payload);
    }

    internal static SystemAgentChatResult ParseResult(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw new SystemAgentChatProtocolException("selvavia.chat returned a non-object result.");
        }

        // sessionId and reply are the only required fields; each must be a non-blank string.
        string sessionId = RequiredString(payload, "sessionId");
        string reply = RequiredString(payload, "reply");
        // A missing or unrecognised action becomes None.
        SystemAgentChatAction action = OptionalString(payload, "action") switch
        {
            "open-agent" => SystemAgentChatAction.OpenAgent,
            "exit" => SystemAgentChatAction.Exit,
            _ => SystemAgentChatAction.None,
        };
        // This is true only when handoff is an object whose kind is exactly "model-accounts".
        bool modelAccounts = payload.TryGetProperty("handoff", out JsonElement handoff) &&
            handoff.ValueKind == JsonValueKind.Object &&
            OptionalString(handoff, "kind") == "model-accounts";
        SystemAgentChatStep? step = payload.TryGetProperty("step", out JsonElement rawStep)
            ? ParseStep(rawStep)
            : null;
        SystemAgentChatQuestion? question = payload.TryGetProperty("question", out JsonElement rawQuestion)
            ? ParseQuestion(rawQuestion)
            : null;
        // The result is sensitive if either the top-level flag or the parsed step says so.
        // agentDraft and agentId are read only for an open-agent action; for other actions they
        // yield false and null.
        return new SystemAgentChatResult(
            sessionId,
            reply,
            action,
            OptionalBool(payload, "optionalWelcome"),
            OptionalBool(payload, "sensitive") || (step?.Sensitive ?? false),
            OptionalBool(payload, "wizardInputPending"),
            modelAccounts,
            action == SystemAgentChatAction.OpenAgent && OptionalString(payload, "agentDraft") == "hatch",
            action == SystemAgentChatAction.OpenAgent ? OptionalString(payload, "agentId") : null,
            OptionalBool(payload, "needsApproval"),
            question,
            step);
    }

    internal static IReadOnlyList<SystemAgentChatHistoryTurn> ParseHistory(JsonElement payload)
    {
        // Only a missing or wrong-typed turns array fails the whole call; bad entries are skipped
        // one by one below.
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("turns", out JsonElement rawTurns) ||
            rawTurns.ValueKind != JsonValueKind.Array)
        {
            throw new SystemAgentChatProtocolException("selvavia.chat.history returned no turns array.");
        }

        List<SystemAgentChatHistoryTurn> turns = new(rawTurns.GetArrayLength());
        foreach (JsonElement raw in rawTurns.EnumerateArray())
        {
            if (raw.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string role = OptionalString(raw, "role") ?? string.Empty;
            // Skips entries whose role is not exactly "user" or "assistant" or whose text is not a
            // string, so the list can be shorter than the array.
            if ((role is not "user" and not "assistant") ||
                !raw.TryGetProperty("text", out JsonElement textElement) ||
                textElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            // "at" holds Unix milliseconds. The upper bound is the last millisecond that
            // DateTimeOffset can represent, so FromUnixTimeMilliseconds cannot throw. The cast
            // drops fractions, so 1500.9 becomes 1500 ms. A missing or out-of-range value becomes
            // MinValue.
            DateTimeOffset timestamp = raw.TryGetProperty("at", out JsonElement at) &&
                at.ValueKind == JsonValueKind.Number &&
                at.TryGetDouble(out double millis) &&
                double.IsFinite(millis) &&
                millis >= 0 &&
                millis <= 253_402_300_799_999
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)millis)
                : DateTimeOffset.MinValue;
            turns.Add(new SystemAgentChatHistoryTurn(
                FromUser: role == "user",
                Text: textElement.GetString() ?? string.Empty,
                timestamp));
        }
        return turns;
    }

    /// <summary>
    /// Returns null when the step is not an object or has no non-blank id.
    /// </summary>
    private static SystemAgentChatStep? ParseStep(JsonElement step)
    {
        if (step.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        string? id = OptionalString(step, "id");
        if (id is null)
        {
            return null;
        }

        // Unrecognised or missing types map to Unknown rather than failing.
        SystemAgentChatStepKind kind = OptionalString(step, "type") switch
        {
            "note" => SystemAgentChatStepKind.Note,
            "select" => SystemAgentChatStepKind.Select,
            "text" => SystemAgentChatStepKind.Text,
            "confirm" => SystemAgentChatStepKind.Confirm,
            "multiselect" => SystemAgentChatStepKind.MultiSelect,
            "progress" => SystemAgentChatStepKind.Progress,
            "action" => SystemAgentChatStepKind.Action,
            _ => SystemAgentChatStepKind.Unknown,
        };
        List<SystemAgentChatStepOption> options = new();
        if (step.TryGetProperty("options", out JsonElement rawOptions) &&
            rawOptions.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement rawOption in rawOptions.EnumerateArray())
            {
                if (rawOption.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                string? label = OptionalString(rawOption, "label");
                // An option needs a non-blank label and a value of any JSON kind. Clone makes the
                // value independent of the payload's document.
                if (label is not null && rawOption.TryGetProperty("value", out JsonElement value))
                {
                    options.Add(new SystemAgentChatStepOption(value.Clone(), label, OptionalString(rawOption, "hint")));
                }
            }
        }

        SystemAgentChatDeviceCode? deviceCode = null;
        if (step.TryGetProperty("deviceCode", out JsonElement rawDeviceCode) &&
            rawDeviceCode.ValueKind == JsonValueKind.Object)
        {
            string? code = OptionalString(rawDeviceCode, "code");
            if (code is not null)
            {
                // Only a positive Int32 is kept; 0, negative values, fractions and non-numbers
                // give null.
                int? expiresInMinutes = rawDeviceCode.TryGetProperty("expiresInMinutes", out JsonElement value) &&
                    value.ValueKind == JsonValueKind.Number &&
                    value.TryGetInt32(out int minutes) &&
                    minutes > 0
                        ? minutes
                        : null;
                deviceCode = new SystemAgentChatDeviceCode(code, expiresInMinutes, OptionalString(rawDeviceCode, "message"));
            }
        }

        // The client executor flag is true only for the exact string "client". An external URL is
        // kept only when it is absolute http or https. Action defaults to an empty string.
        return new SystemAgentChatStep(
            id,
            kind,
            OptionalString(step, "title"),
            OptionalString(step, "message"),
            OptionalString(step, "progressMessage"),
            options,
            step.TryGetProperty("initialValue", out JsonElement initialValue) ? initialValue.Clone() : null,
            OptionalString(step, "placeholder"),
            OptionalBool(step, "sensitive"),
            OptionalString(step, "executor") == "client",
            WebUrl(OptionalString(step, "externalUrl")),
            deviceCode)
        { Action = OptionalString(step, "action") ?? "" };
    }

    /// <summary>
    /// Returns null unless id, header, question and an options array are all present and at least
    /// one option survives filtering.
    /// </summary>
    private static SystemAgentChatQuestion? ParseQuestion(JsonElement question)
    {
        if (question.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        string? id = OptionalString(question, "id");
        string? header = OptionalString(question, "header");
        string? prompt = OptionalString(question, "question");
        if (id is null || header is null || prompt is null ||
            !question.TryGetProperty("options", out JsonElement rawOptions) ||
            rawOptions.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<SystemAgentChatQuestionOption> options = new();
        foreach (JsonElement rawOption in rawOptions.EnumerateArray())
        {
            if (rawOption.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            string? label = OptionalString(rawOption, "label");
            if (label is null)
            {
                continue;
            }
            string? description = OptionalString(rawOption, "description");
            // When reply is absent or blank, the option's label is used as the reply text.
            string reply = OptionalString(rawOption, "reply") ?? label;
            options.Add(new SystemAgentChatQuestionOption(
                label,
                description,
                OptionalBool(rawOption, "recommended"),
                reply));
        }
        return options.Count == 0
            ? null
            : new SystemAgentChatQuestion(
                id,
                header,
                prompt,
                options,
                OptionalBool(question, "isOther"),
                OptionalString(question, "skipAction") == "exit");
    }

    private void EnsureAvailable()
    {
        if (!IsAvailable(_client))
        {
            throw new NotSupportedException("This Gateway connection does not offer Ask SelvaVia.");
        }
    }

    private static Uri? WebUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri
            : null;

    private static string RequiredString(JsonElement element, string name) =>
        OptionalString(element, name) ??
        throw new SystemAgentChatProtocolException($"selvavia.chat result is missing '{name}'.");

    /// <summary>
    /// A missing property, a non-string value, an empty string and a whitespace-only string all
    /// yield null. Other text is returned untrimmed, so " a " stays " a ".
    /// </summary>
    private static string? OptionalString(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.String &&
        value.GetString() is { Length: > 0 } text &&
        !string.IsNullOrWhiteSpace(text)
            ? text
            : null;

    /// <summary>
    /// Only a literal JSON true counts; "true" as a string or 1 yields false.
    /// </summary>
    private static bool OptionalBool(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing or non-integer value uses the fallback without clamping; an integer is clamped
    /// into the given range.
    /// </summary>
    private static TimeSpan Timing(string variable, int fallback, int minimum, int maximum)
    {
        return TimeSpan.FromMilliseconds(
            int.TryParse(Environment.GetEnvironmentVariable(variable), out int configured)
                ? Math.Clamp(configured, minimum, maximum)
                : fallback);
    }
}
