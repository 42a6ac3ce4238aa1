/*
 * Unit tests for gateway protocol helpers that run on JSON literals and strings with no
 * connection. They cover error codes, the startup retry delay, question and approval parsing, the
 * loopback host check, scope implication, URL normalisation and the async event guard. Most
 * theories feed edge cases into a single static parser and assert what it keeps, drops or rejects.
 */
using System.Text.Json;
using SelvaVia.Shared;
using Xunit;

namespace SelvaVia.Tests;

public sealed class GatewayProtocolTests
{
    /// <summary>
    /// Clone yields an element that does not depend on the lifetime of the parsed document.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Code and detail are kept only when they exactly match a listed spelling. A lowercase code
    /// becomes UNKNOWN and drops its detail. With no code, the lowercase detail
    /// "session_file_not_found" is kept, while NOT_PAIRED keeps its code but loses the uppercase
    /// detail.
    /// </summary>
    [Theory]
    [InlineData("METHOD_NOT_FOUND", "MISSING_SCOPE", "METHOD_NOT_FOUND", "MISSING_SCOPE")]
    [InlineData("INVALID_REQUEST", "CRON_JOB_CHANGED", "INVALID_REQUEST", "CRON_JOB_CHANGED")]
    [InlineData("method_not_found", "missing_scope", "UNKNOWN", null)]
    [InlineData(null, "session_file_not_found", "UNKNOWN", "session_file_not_found")]
    [InlineData("NOT_PAIRED", "SESSION_FILE_NOT_FOUND", "NOT_PAIRED", null)]
    public void RequestErrorsKeepOnlyListedCodesInExactCase(string? code, string? detail, string expectedCode, string? expectedDetail)
    {
        var error = GatewayRequestErrors.Create("boom", code, detail);

        Assert.True(GatewayRequestErrors.TryGetCodes(error, out var actualCode, out var actualDetail));
        Assert.Equal(("boom", expectedCode, expectedDetail), (error.Message, actualCode, actualDetail));
    }

    [Fact]
    public void ErrorsNotBuiltByTheGatewayCarryNoCodes()
        => Assert.False(GatewayRequestErrors.TryGetCodes(new InvalidOperationException("x"), out _, out _));

    /// <summary>
    /// 1500.7 is floored to 1500 and 99.9 floors to 99, then is raised to 100. 1e12 is capped at
    /// 2000, and a quoted "250" is not read as a number, so it gives 500.
    /// </summary>
    [Theory]
    [InlineData("1500.7", 1500)]
    [InlineData("99.9", 100)]
    [InlineData("1e12", 2000)]
    [InlineData("\"250\"", 500)]
    public void StartupUnavailableFloorsAndClampsTheRetryDelay(string retryAfterMs, int expected)
    {
        var startup = GatewayStartupUnavailable.Parse(Json($$$"""
            {"error":{"code":"UNAVAILABLE","retryable":true,"details":{"reason":"startup-sidecars"},"retryAfterMs":{{{retryAfterMs}}}}}
            """));

        Assert.Equal(expected, startup?.RetryAfterMs);
    }

    /// <summary>
    /// A warm-up needs code UNAVAILABLE, retryable true and reason startup-sidecars. A response
    /// missing any one of these, or with no error at all, gives null.
    /// </summary>
    [Theory]
    [InlineData("""{"error":{"code":"UNAVAILABLE","retryable":false,"details":{"reason":"startup-sidecars"}}}""")]
    [InlineData("""{"error":{"code":"UNAVAILABLE","retryable":true,"details":{"reason":"overloaded"}}}""")]
    [InlineData("""{"error":{"code":"FORBIDDEN","retryable":true,"details":{"reason":"startup-sidecars"}}}""")]
    [InlineData("""{"ok":true}""")]
    public void OtherResponsesAreNotStartupWarmUp(string json)
        => Assert.Null(GatewayStartupUnavailable.Parse(Json(json)));

    /// <summary>
    /// The url is a javascript: link, and option Dev has an explicit value that differs from its
    /// label.
    /// </summary>
    private const string Question = """
        {"questionId":"pick_branch","header":"Branch","question":"Which one?","options":[{"label":"Main"},{"label":"Dev","value":"develop","description":"d"}],
         "defaultAnswers":["Main"],"answerFormat":"lines","multiSelect":true,"url":"javascript:alert(1)"}
        """;

    /// <summary>
    /// The request is built with createdAtMs 1000, and expiry defaults to 2000 so it comes after
    /// creation.
    /// </summary>
    private static string Request(string questions, string status = "pending", long expires = 2000)
        => $$"""{"id":"q1","status":"{{status}}","createdAtMs":1000,"expiresAtMs":{{expires}},"sessionKey":"agent:main:main","questions":[{{questions}}]}""";

    [Fact]
    public void QuestionRequestParsesOptionsDefaultsAndDropsUnsafeLinks()
    {
        var request = GatewayQuestions.ParseRequest(Json(Request(Question)));

        var question = Assert.Single(request.Questions);
        Assert.Equal(("q1", "agent:main:main", 1000L, 2000L), (request.Id, request.SessionKey, request.CreatedAtMs, request.ExpiresAtMs));
        // An option's value falls back to its label when no value is given: Main stays Main, while
        // Dev uses develop.
        Assert.Equal(["Main", "develop"], question.Options.Select(option => option.Value));
        Assert.Equal(("pick_branch", "Which one?", true, true, false), (question.Id, question.Text, question.MultiSelect, question.AnswerAsLines, question.IsForm));
        Assert.Equal(["Main"], question.DefaultAnswers);
        // The unsafe link is dropped, leaving Url null while HasUnavailableLink records that one
        // was supplied.
        Assert.Null(question.Url);
        Assert.True(question.HasUnavailableLink);
        Assert.False(question.RequiresWebControl);
    }

    [Fact]
    public void SecretQuestionsDropDefaultsAndSecretStoresNeedTheWebControls()
    {
        var question = Assert.Single(GatewayQuestions.ParseRequest(Json(Request("""
            {"questionId":"key","question":"API key?","options":[],"isSecret":true,"defaultAnswers":["leak"],"secretStore":{},"presentation":"form"}
            """))).Questions);

        // The secret store requires web controls, and presentation "form" sets IsForm.
        Assert.Equal((true, true, true), (question.IsSecret, question.RequiresWebControl, question.IsForm));
        // A secret question discards its defaults so that the supplied answer is never prefilled.
        Assert.Empty(question.DefaultAnswers);
    }

    /// <summary>
    /// A question is rejected for an uppercase questionId, a string multiSelect, an unknown
    /// answerFormat, an option without a label or a repeated questionId. Any one of these fails the
    /// whole request.
    /// </summary>
    [Theory]
    [InlineData("""{"questionId":"Pick","question":"q","options":[]}""")]
    [InlineData("""{"questionId":"a","question":"q","options":[],"multiSelect":"yes"}""")]
    [InlineData("""{"questionId":"a","question":"q","options":[],"answerFormat":"csv"}""")]
    [InlineData("""{"questionId":"a","question":"q","options":[{"value":"x"}]}""")]
    [InlineData("""{"questionId":"a","question":"q","options":[]},{"questionId":"a","question":"r","options":[]}""")]
    public void MalformedQuestionsRejectTheWholeRequest(string questions)
        => Assert.Throws<JsonException>(() => GatewayQuestions.ParseRequest(Json(Request(questions))));

    [Fact]
    public void QuestionEventsMustMatchTheirStatus()
    {
        Assert.Equal("q1", GatewayQuestions.ParseEvent("question.requested", Json(Request(Question))).Request?.Id);
        // question.requested must carry a pending request, and question.resolved must not be
        // pending.
        Assert.Throws<JsonException>(() => GatewayQuestions.ParseEvent("question.requested", Json(Request(Question, "answered"))));
        Assert.Throws<JsonException>(() => GatewayQuestions.ParseEvent("question.resolved", Json("""{"id":"q1","status":"pending"}""")));
        // A resolved event with status expired parses but carries no request.
        Assert.Null(GatewayQuestions.ParseEvent("question.resolved", Json("""{"id":"q1","status":"expired"}""")).Request);
        // An expiresAtMs of 999, before createdAtMs 1000, is rejected.
        Assert.Throws<JsonException>(() => GatewayQuestions.ParseRequest(Json(Request(Question, expires: 999))));
    }

    /// <summary>
    /// Names must be exactly kind.approval.requested or kind.approval.resolved, where the prefix
    /// selvavia maps to SystemAgent. When parsing fails, the out values default to Exec and false.
    /// </summary>
    [Theory]
    [InlineData("exec.approval.requested", true, GatewayApprovalKind.Exec, true)]
    [InlineData("plugin.approval.resolved", true, GatewayApprovalKind.Plugin, false)]
    [InlineData("selvavia.approval.requested", true, GatewayApprovalKind.SystemAgent, true)]
    [InlineData("device.approval.requested", false, GatewayApprovalKind.Exec, false)]
    [InlineData(".approval.requested", false, GatewayApprovalKind.Exec, false)]
    [InlineData("exec.approval.requested.extra", false, GatewayApprovalKind.Exec, false)]
    public void ApprovalEventNamesGiveKindAndPhase(string name, bool ok, GatewayApprovalKind kind, bool requested)
    {
        Assert.Equal(ok, GatewayPendingApprovalParser.TryGetEventKind(name, out var actualKind, out var actualRequested));
        Assert.Equal((kind, requested), (actualKind, actualRequested));
    }

    [Fact]
    public void ApprovalListsKeepEachKindsContract()
    {
        const string Approvals = """
            {"approvals":[
              {"id":"e1","createdAtMs":1,"expiresAtMs":2,"request":{"command":"ls","title":"t","allowedDecisions":["deny","DENY","deny","allow-once","later"],
                "scope":{"kind":"payment","amount":12,"currency":"EUR","target":"shop"}}},
              {"id":"p1","createdAtMs":1,"expiresAtMs":2,"request":{"title":"Plugin wants","description":"d",
                "scope":{"kind":"message-send","target":"#ops","recipientCount":3}}},
              {"id":"s1","createdAtMs":1,"expiresAtMs":2,"request":{"command":"x","title":"t","description":"d","proposalHash":"h","allowedDecisions":["allow-always"]}},
              {"id":"bad","createdAtMs":0,"expiresAtMs":2,"request":{"command":"ls"}}]}
            """;

        // For the exec kind, Title and the payment scope are dropped. Allowed decisions keep only
        // known, exact-case values, once each, so "DENY", the repeated "deny" and "later" vanish.
        var exec = Assert.Single(GatewayPendingApprovalParser.ParseList(GatewayApprovalKind.Exec, Json(Approvals)), a => a.Id == "e1");
        Assert.Equal("ls", exec.Command);
        Assert.Null(exec.Title);
        Assert.Null(exec.Scope);
        Assert.Equal(["deny", "allow-once"], exec.AllowedDecisions);

        var plugin = Assert.Single(GatewayPendingApprovalParser.ParseList(GatewayApprovalKind.Plugin, Json(Approvals)), a => a.Id == "p1");
        // For the plugin kind, the request title becomes Command and the message-send scope keeps
        // its recipient count.
        Assert.Equal(("Plugin wants", GatewayApprovalScopeKind.MessageSend, 3), (plugin.Command, plugin.Scope!.Kind, plugin.Scope.RecipientCount));

        // For the system-agent kind only s1 parses, and its decisions come back as allow-once and
        // deny even though it offered only allow-always.
        var agent = Assert.Single(GatewayPendingApprovalParser.ParseList(GatewayApprovalKind.SystemAgent, Json(Approvals)));
        Assert.Equal("s1", agent.Id);
        Assert.Equal(["allow-once", "deny"], agent.AllowedDecisions);
    }

    /// <summary>
    /// Numeric hosts in short, decimal, hex, octal and trailing-dot forms must be judged by their
    /// numeric address. Names that merely start with digits, and the empty string, are not blocked.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("127.1", true)]
    [InlineData("2130706433", true)]
    [InlineData("0x7f.0.0.1", true)]
    [InlineData("0177.0.0.1", true)]
    [InlineData("127.0.0.1.", true)]
    [InlineData("0xA9.0xFE.0xA9.0xFE", true)]
    [InlineData("3232235777", true)]
    [InlineData("10.1", true)]
    [InlineData("100.64.0.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("134744072", false)]
    [InlineData("0x08080808", false)]
    [InlineData("[::1]", true)]
    [InlineData("::ffff:192.168.0.1", true)]
    [InlineData("fe80::1", true)]
    [InlineData("2001:db8::1", false)]
    [InlineData("example.com", false)]
    [InlineData("127.0.0.1.example", false)]
    [InlineData("", false)]
    public void CanvasHostGuardReadsNumericHostsAsBrowsersDo(string host, bool blocked)
        => Assert.Equal(blocked, CanvasUrlSafety.IsPrivateOrLoopbackHost(host));

    /// <summary>
    /// operator.admin satisfies any scope and operator.write satisfies operator.read.
    /// operator.pairing is not implied by write and read together, and read does not imply write.
    /// </summary>
    [Theory]
    [InlineData("operator.read", new[] { "operator.write" }, true)]
    [InlineData("operator.pairing", new[] { "operator.admin" }, true)]
    [InlineData("operator.pairing", new[] { "operator.write", "operator.read" }, false)]
    [InlineData("operator.write", new[] { "operator.read" }, false)]
    public void OperatorScopesGrantAdminEverythingAndWriteRead(string scope, string[] granted, bool expected) =>
        Assert.Equal(expected, OperatorScopeHelper.Satisfies(granted, scope));

    /// <summary>
    /// https becomes wss and a bare host:port is trimmed and given ws. The display form strips user
    /// info, path and query, so the password and token never show.
    /// </summary>
    [Theory]
    [InlineData("https://gw.example:8443/path", "wss://gw.example:8443/path", "wss://gw.example:8443/path")]
    [InlineData(" 127.0.0.1:18789 ", "ws://127.0.0.1:18789", "ws://127.0.0.1:18789")]
    [InlineData("ws://user:secret@host:1/?token=abc", "ws://user:secret@host:1/?token=abc", "ws://host:1")]
    public void GatewayUrlsNormalizeToWebSocketAndDisplayWithoutSecrets(string raw, string normalized, string display)
    {
        Assert.Equal(normalized, GatewayUrlHelper.NormalizeForWebSocket(raw));
        Assert.Equal(display, GatewayUrlHelper.SanitizeForDisplay(raw));
    }

    [Fact]
    public async Task EventHandlerGuardLogsAFaultInsteadOfThrowing()
    {
        var logger = new ListLogger();
        var failed = new TaskCompletionSource<Exception>();
        // The async handler fails after yielding. The guard must log a warning of the form "label
        // failed: message" and hand the exception to the callback instead of letting it escape.
        AsyncEventHandlerGuard.Run(async () =>
        {
            await Task.Yield();
            throw new InvalidOperationException("store down");
        }, logger, "Remove automation", failed.SetResult);

        Assert.Equal("store down", (await failed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Message);
        Assert.Equal(["Remove automation failed: store down"], logger.Warnings);
    }

    /// <summary>
    /// Collects warnings so they can be asserted and ignores info messages.
    /// </summary>
    private sealed class ListLogger : ISelvaViaLogger
    {
        public List<string> Warnings { get; } = [];
        public void Info(string message) { }
        public void Warn(string message) => Warnings.Add(message);
    }
}
