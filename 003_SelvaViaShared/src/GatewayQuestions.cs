/*
 * Turns gateway question JSON into immutable request, event and question records, and throws
 * JsonException on any shape, type or range it does not accept. ParseEvent picks the path by event
 * name: "question.requested" runs the full ParseRequest, and "question.resolved" reads only id and
 * status. ParseRequest calls ParseQuestion for each entry. Every read goes through OptionalString,
 * RequiredString, Boolean or Timestamp, so wrong JSON types are rejected instead of coerced. A bad
 * question URL is the one exception: it is flagged rather than thrown.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared;

public sealed record GatewayQuestionRequest(
    string Id,
    string SessionKey,
    string AgentId,
    string RunId,
    long CreatedAtMs,
    long ExpiresAtMs,
    string Status,
    IReadOnlyList<GatewayQuestion> Questions);

public sealed record GatewayQuestionEvent(
    string Id,
    string Status,
    GatewayQuestionRequest? Request = null);

public sealed record GatewayQuestionList(
    bool IsSupported,
    IReadOnlyList<GatewayQuestionRequest> Questions);

/// <summary>
/// All three exceptions derive from InvalidOperationException, so a catch for that base type also
/// catches them.
/// </summary>
public sealed class GatewayQuestionUnavailableException : InvalidOperationException
{
    public GatewayQuestionUnavailableException()
        : base("The question is no longer available.")
    {
    }
}

public sealed class GatewayQuestionAlreadyTerminalException : InvalidOperationException
{
    public GatewayQuestionAlreadyTerminalException()
        : base("The question is already resolved or being resolved.")
    {
    }
}

public sealed class GatewayQuestionInvalidAnswerException : InvalidOperationException
{
    public GatewayQuestionInvalidAnswerException()
        : base("Choose a valid answer for each question.")
    {
    }
}

public static class GatewayQuestions
{
    /// <summary>
    /// The request id and status are required. The timestamps must satisfy expiresAtMs &gt;=
    /// createdAtMs, and there must be one to three questions.
    /// </summary>
    public static GatewayQuestionRequest ParseRequest(JsonElement value)
    {
        var id = RequiredString(value, "id");
        var status = Status(value);
        var created = Timestamp(value, "createdAtMs");
        var expires = Timestamp(value, "expiresAtMs");
        // For example, createdAtMs 1000 with expiresAtMs 500 fails here, and so does an empty or
        // four-item questions array.
        if (expires < created ||
            !value.TryGetProperty("questions", out var questions) ||
            questions.ValueKind != JsonValueKind.Array ||
            questions.GetArrayLength() is < 1 or > 3)
        {
            throw new JsonException("Invalid question request.");
        }
        var parsed = questions.EnumerateArray().Select(ParseQuestion).ToArray();
        // Question ids are compared ordinally. Ids "a", "a" give one distinct value against a
        // length of two, so the request is rejected.
        if (parsed.Select(question => question.Id).Distinct(StringComparer.Ordinal).Count() != parsed.Length)
            throw new JsonException("Duplicate question identity.");
        return new GatewayQuestionRequest(id, OptionalString(value, "sessionKey"), OptionalString(value, "agentId"),
            OptionalString(value, "runId"), created, expires, status, Array.AsReadOnly(parsed));
    }

    public static GatewayQuestionEvent ParseEvent(string eventName, JsonElement value)
    {
        if (eventName == "question.requested")
        {
            var request = ParseRequest(value);
            // A requested event must carry a pending request. Any other status is treated as
            // malformed.
            return request.Status == "pending"
                ? new GatewayQuestionEvent(request.Id, request.Status, request)
                : throw new JsonException("Requested question is not pending.");
        }
        if (eventName != "question.resolved")
            throw new JsonException("Unknown question event.");
        // A resolved event is parsed with just id and status. It carries no request, and a pending
        // status is rejected.
        var status = Status(value);
        return status == "pending"
            ? throw new JsonException("Resolved question is still pending.")
            : new GatewayQuestionEvent(RequiredString(value, "id"), status);
    }

    public static string Status(JsonElement value)
    {
        var status = RequiredString(value, "status");
        // Only these four exact lowercase values are accepted. "Pending" fails the case-sensitive
        // match.
        return status is "pending" or "answered" or "cancelled" or "expired"
            ? status
            : throw new JsonException("Invalid question status.");
    }

    private static GatewayQuestion ParseQuestion(JsonElement value)
    {
        var identity = RequiredString(value, "questionId");
        // Ids must start with a lowercase letter followed by lowercase letters, digits or
        // underscores. A regex timeout surfaces as RegexMatchTimeoutException, not JsonException.
        if (!Regex.IsMatch(identity, "^[a-z][a-z0-9_]*$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
            throw new JsonException("Invalid question identity.");
        var presentation = OptionalString(value, "presentation");
        if (presentation is not null and not "form")
            throw new JsonException("Unsupported question presentation.");
        // The options array is required but may be empty, with at most 64 entries.
        if (!value.TryGetProperty("options", out var options) ||
            options.ValueKind != JsonValueKind.Array || options.GetArrayLength() > 64)
            throw new JsonException("Invalid question options.");
        var parsedOptions = options.EnumerateArray().Select(option =>
        {
            var label = RequiredString(option, "label");
            // A missing value falls back to the label. The 4096-character limit is checked on this
            // choice only, not on the label.
            var choice = OptionalString(option, "value") ?? label;
            if (choice.Length > 4096) throw new JsonException("Question option is too long.");
            return new GatewayQuestionOption(label, choice, OptionalString(option, "description"));
        }).ToArray();
        var defaults = Array.Empty<string>();
        if (value.TryGetProperty("defaultAnswers", out var defaultAnswers))
        {
            if (defaultAnswers.ValueKind != JsonValueKind.Array || defaultAnswers.GetArrayLength() > 64)
                throw new JsonException("Invalid default answers.");
            // Each default answer must be a string of at most 4096 characters. The defaults are
            // dropped when isSecret is true.
            defaults = defaultAnswers.EnumerateArray().Select(answer =>
                answer.ValueKind == JsonValueKind.String && answer.GetString() is { Length: <= 4096 } text ? text
                    : throw new JsonException("Invalid default answer.")).ToArray();
        }
        var url = OptionalString(value, "url");
        var invalidUrl = url is not null && (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http") ||
            !string.IsNullOrEmpty(uri.UserInfo));
        var answerFormat = OptionalString(value, "answerFormat");
        if (answerFormat is not null and not "lines")
            throw new JsonException("Unsupported answer format.");
        var isSecret = Boolean(value, "isSecret");
        return new GatewayQuestion(identity, OptionalString(value, "header") ?? "",
            RequiredString(value, "question"), Array.AsReadOnly(parsedOptions),
            Boolean(value, "multiSelect"), Boolean(value, "isOther"), Boolean(value, "allowEmpty"),
            answerFormat == "lines", isSecret, Array.AsReadOnly(isSecret ? Array.Empty<string>() : defaults), invalidUrl ? null : url,
            value.TryGetProperty("secretStore", out _) || value.TryGetProperty("resource", out _), invalidUrl,
            presentation == "form");
    }

    private static bool Boolean(JsonElement value, string name, bool fallback = false)
    {
        // A missing flag yields the fallback. A present one must be a JSON boolean; a string
        // "true" throws.
        if (!value.TryGetProperty(name, out var flag)) return fallback;
        return flag.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new JsonException("Invalid question flag.")
        };
    }

    private static long Timestamp(JsonElement value, string name)
    {
        // The value must be a non-negative integer that fits in a long and stays within
        // DateTimeOffset's millisecond range, so converting it later cannot overflow. 1.5 fails
        // TryGetInt64.
        return value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number &&
            item.TryGetInt64(out var number) && number >= 0 &&
            number <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
                ? number
                : throw new JsonException("Invalid question timestamp.");
    }

    private static string RequiredString(JsonElement value, string name) =>
        OptionalString(value, name) is { Length: > 0 } item ? item : throw new JsonException("Missing question field.");

    private static string? OptionalString(JsonElement value, string name)
    {
        // This object check runs on every field read, so any helper given a non-object throws.
        if (value.ValueKind != JsonValueKind.Object)
            throw new JsonException("Expected question object.");
        // A present property whose value is JSON null or a number throws. Only an absent property
        // yields null.
        return value.TryGetProperty(name, out var item)
            ? item.ValueKind == JsonValueKind.String ? item.GetString()
                : throw new JsonException("Invalid question string.")
            : null;
    }
}
