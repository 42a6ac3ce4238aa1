/*
 * Implements the question and task-suggestion calls of the gateway client. Support checks read the
 * methods the server advertised. Questions and suggestions are listed through OptionalAsync, and a
 * null reply yields an empty list flagged false. Accept and dismiss are sent with the connection
 * epoch the caller passes in, and incoming question events are parsed here, with parse failures
 * raising a protocol-error event instead.
 */
using System.Text.Json;

namespace SelvaVia.Shared;

public sealed partial class SelvaViaGatewayClient : IChatQuestionGateway
{
    private const string TaskSuggestionsListMethod = "taskSuggestions.list";
    private const string TaskSuggestionsAcceptMethod = "taskSuggestions.accept";
    private const string TaskSuggestionsDismissMethod = "taskSuggestions.dismiss";

    public event EventHandler<GatewayQuestionEvent>? QuestionReceived;
    public event EventHandler? QuestionProtocolError;
    public event EventHandler? TaskSuggestionsInvalidated;

    /// <summary>
    /// The chat question gateway's connection flag mirrors IsConnectedToGateway.
    /// </summary>
    bool IChatQuestionGateway.IsConnected => IsConnectedToGateway;

    public long? TaskConnectionEpoch => SessionMutationConnectionEpoch;
    /// <summary>
    /// Method names are matched ordinally against the list the server advertised.
    /// </summary>
    public bool TaskSuggestionsSupported => AdvertisedServerMethods.Contains(TaskSuggestionsListMethod, StringComparer.Ordinal);
    public bool TaskAcceptanceSupported => AdvertisedServerMethods.Contains(TaskSuggestionsAcceptMethod, StringComparer.Ordinal)
        && OperatorScopeHelper.HasAdminScope(GrantedOperatorScopes);
    /// <summary>
    /// True exactly when acceptance is advertised but the admin scope is missing, so it never holds
    /// together with TaskAcceptanceSupported.
    /// </summary>
    public bool TaskAdministratorRequired => AdvertisedServerMethods.Contains(TaskSuggestionsAcceptMethod, StringComparer.Ordinal)
        && !OperatorScopeHelper.HasAdminScope(GrantedOperatorScopes);
    public bool TaskDismissalSupported => AdvertisedServerMethods.Contains(TaskSuggestionsDismissMethod, StringComparer.Ordinal);

    public async Task<GatewayQuestionList> ListQuestionsAsync()
    {
        // A non-null reply must hold a questions array, and each entry goes through
        // GatewayQuestions.ParseRequest.
        var payload = await OptionalAsync("question.list", new Dictionary<string, object?>()).ConfigureAwait(false);
        return payload is { } value
            ? new GatewayQuestionList(true, value.GetProperty("questions").EnumerateArray().Select(GatewayQuestions.ParseRequest).ToArray())
            : new GatewayQuestionList(false, Array.Empty<GatewayQuestionRequest>());
    }

    /// <summary>
    /// Unlike listing, a single question goes through SendWizardRequestAsync with the default
    /// timeout and no epoch.
    /// </summary>
    public async Task<GatewayQuestionRequest> GetQuestionAsync(string id)
        => GatewayQuestions.ParseRequest(await SendWizardRequestAsync("question.get",
            new Dictionary<string, object?> { ["id"] = id }, DefaultTimeoutMs).ConfigureAwait(false));

    /// <summary>Null answers cancel the question; the reply carries its new status.</summary>
    public async Task<string> ResolveQuestionAsync(string id, IReadOnlyDictionary<string, string[]>? answers)
        => GatewayQuestions.Status(await SendWizardRequestAsync("question.resolve",
            new Dictionary<string, object?> { ["id"] = id, ["answers"] = answers }, DefaultTimeoutMs).ConfigureAwait(false));

    public async Task<GatewayTaskSuggestionList> ListTaskSuggestionsAsync(long epoch)
    {
        // This follows the same pattern as questions, except that the caller's epoch is passed
        // along.
        var payload = await OptionalAsync(TaskSuggestionsListMethod, new Dictionary<string, object?>(), epoch).ConfigureAwait(false);
        return payload is { } value
            ? GatewayTaskSuggestions.ParseList(value)
            : new GatewayTaskSuggestionList(false, Array.Empty<GatewayTaskSuggestion>());
    }

    /// <summary>Returns the key of the session the accepted task started.</summary>
    public async Task<string?> AcceptTaskSuggestionAsync(GatewayTaskAcceptance request, long epoch)
    {
        // The request is validated before it is sent, and the reply is parsed against the same
        // task id.
        GatewayTaskSuggestions.Validate(request);
        var payload = await SendWizardRequestOnConnectionAsync(TaskSuggestionsAcceptMethod, new Dictionary<string, object?>
        {
            ["taskId"] = request.TaskId,
            ["mode"] = request.Mode,
            ["cloudProfileId"] = request.CloudProfileId,
            ["cwd"] = request.Cwd,
        }, epoch, DefaultTimeoutMs).ConfigureAwait(false);
        return GatewayTaskSuggestions.ParseAccepted(payload, request.TaskId);
    }

    public async Task<bool> DismissTaskSuggestionAsync(string id, long epoch)
    {
        var payload = await SendWizardRequestOnConnectionAsync(TaskSuggestionsDismissMethod,
            new Dictionary<string, object?> { ["taskId"] = id }, epoch, DefaultTimeoutMs).ConfigureAwait(false);
        // A reply without a dismissed flag counts as not dismissed.
        return Flag(payload, "dismissed") ?? false;
    }

    /// <summary>An event that fails the parser is reported, not dropped, so the listener can re-read the questions.</summary>
    private void RaiseQuestion(string name, JsonElement payload)
    {
        GatewayQuestionEvent question;
        try
        {
            question = GatewayQuestions.ParseEvent(name, payload);
        }
        catch (JsonException)
        {
            QuestionProtocolError?.Invoke(this, EventArgs.Empty);
            return;
        }
        QuestionReceived?.Invoke(this, question);
    }

    /// <summary>
    /// Maps a gateway detail code to a typed exception; any other code, or null, gives null.
    /// </summary>
    private static InvalidOperationException? QuestionFailure(string? detailCode) => detailCode switch
    {
        "QUESTION_UNAVAILABLE" => new GatewayQuestionUnavailableException(),
        "QUESTION_ALREADY_TERMINAL" => new GatewayQuestionAlreadyTerminalException(),
        "QUESTION_INVALID_ANSWER" => new GatewayQuestionInvalidAnswerException(),
        _ => null,
    };
}
