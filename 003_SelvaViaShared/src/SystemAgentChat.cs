/*
 * Defines the data exchanged with a hidden system-agent chat surface: step and result records read
 * back by the caller, a history-turn record, a protocol exception, and a request type built only
 * through static factories. Each factory checks its inputs and sets one mix of message, wizard
 * answer, continue, cancel or reset. ToParameters then turns that mix into a JSON parameter
 * object. Wizard values are deep-cloned on entry and again when written out, so the caller's node
 * and the request never share a node.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared;

/// <summary>Result of one hidden system-agent chat step.</summary>
public sealed record SystemAgentChatStep(
    string Id,
    SystemAgentChatStepKind Kind,
    string Title,
    string Message,
    string? ProgressMessage,
    IReadOnlyList<SystemAgentChatStepOption> Options,
    JsonElement? InitialValue,
    string? Placeholder,
    bool Sensitive,
    bool ClientExecutes,
    Uri? ExternalUrl,
    SystemAgentChatDeviceCode? DeviceCode)
{
    /// <summary>The action a review step asks the user to take; empty when none is given.</summary>
    public string Action { get; init; } = "";
}

/// <summary>Result returned by the hidden system-agent chat surface.</summary>
public sealed record SystemAgentChatResult(
    string SessionId,
    string Reply,
    SystemAgentChatAction Action,
    bool OptionalWelcome,
    bool Sensitive,
    bool WizardInputPending,
    bool OpensModelAccounts,
    bool HatchDraft,
    string? AgentId,
    bool NeedsApproval,
    SystemAgentChatQuestion? Question,
    SystemAgentChatStep? Step);

/// <summary>One retained display-only turn.</summary>
public sealed record SystemAgentChatHistoryTurn(bool FromUser, string Text, DateTimeOffset At);

/// <summary>Controller protocol validation failure.</summary>
public sealed class SystemAgentChatProtocolException : InvalidOperationException
{
    public SystemAgentChatProtocolException(string message) : base(message) { }
}

/// <summary>
/// Typed request body for the hidden system-agent chat surface.
/// </summary>
public sealed partial class SystemAgentChatRequest
{
    /// <summary>
    /// Every request needs a session id that is not blank, so each factory throws ArgumentException
    /// for a null, empty or whitespace id.
    /// </summary>
    private SystemAgentChatRequest(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        SessionId = sessionId;
    }

    /// <summary>UI state identity.</summary>
    public string SessionId { get; }
    public string? Message { get; private init; }
    public string? WizardStepId { get; private init; }
    /// <summary>
    /// Tells an answer apart from a plain continue, since WizardValue is null in both cases; only
    /// when this is true does ToParameters write a value key.
    /// </summary>
    public bool HasWizardValue { get; private init; }
    public JsonNode? WizardValue { get; private init; }
    public bool IsWizardCancel { get; private init; }
    /// <summary>A continue that also accepts an import the wizard step offers.</summary>
    public bool ImportIfOffered { get; private init; }
    public bool Reset { get; private init; }
    /// <summary>Short page id.</summary>
    public string? Page { get; private init; }

    public static SystemAgentChatRequest Welcome(string sessionId, bool reset = false) =>
        new(sessionId) { Reset = reset };

    public static SystemAgentChatRequest ForMessage(string sessionId, string message, string? page = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // Page is optional, but when given it must be 1 to 64 letters, digits, slashes,
        // underscores or hyphens, so "setup/models" passes while "setup models" throws.
        if (page is not null && !PagePattern().IsMatch(page))
            throw new ArgumentException("The page context must match ^[A-Za-z0-9/_-]{1,64}$.", nameof(page));
        return new(sessionId) { Message = message, Page = page };
    }

    /// <summary>
    /// Always marks the answer as carrying a value, so ToParameters writes a value key even for a
    /// null node, which serializes as JSON null.
    /// </summary>
    public static SystemAgentChatRequest ForWizardAnswer(string sessionId, string stepId, JsonNode value) =>
        ForWizardAnswer(sessionId, stepId, value, hasValue: true);

    public static SystemAgentChatRequest ForWizardContinue(string sessionId, string stepId, bool importIfOffered = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        return new(sessionId) { WizardStepId = stepId, ImportIfOffered = importIfOffered };
    }

    public static SystemAgentChatRequest ForWizardCancel(string sessionId, string stepId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        return new(sessionId) { WizardStepId = stepId, IsWizardCancel = true };
    }

    private static SystemAgentChatRequest ForWizardAnswer(string sessionId, string stepId, JsonNode? value, bool hasValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        return new(sessionId) { WizardStepId = stepId, HasWizardValue = hasValue, WizardValue = value?.DeepClone() };
    }

    internal JsonObject ToParameters()
    {
        var parameters = new JsonObject { ["sessionId"] = SessionId };
        if (Message is not null) parameters["message"] = Message;
        if (Page is not null) parameters["context"] = new JsonObject { ["page"] = Page };
        // Cancel takes priority: a cancel request writes only wizardCancel with the step id. A
        // continue writes wizardAnswer holding just stepId, plus importIfOffered when it is set.
        if (WizardStepId is not null && IsWizardCancel)
            parameters["wizardCancel"] = new JsonObject { ["stepId"] = WizardStepId };
        else if (WizardStepId is not null)
        {
            var wizardAnswer = new JsonObject { ["stepId"] = WizardStepId };
            // Cloned again because a JsonNode can have only one parent; attaching WizardValue
            // itself would bind it here, and a second ToParameters call would throw.
            if (HasWizardValue) wizardAnswer["value"] = WizardValue?.DeepClone();
            if (ImportIfOffered) wizardAnswer["importIfOffered"] = true;
            parameters["wizardAnswer"] = wizardAnswer;
        }
        // Reset is written only when true, so Welcome("s1", true) yields
        // {"sessionId":"s1","reset":true}.
        if (Reset) parameters["reset"] = true;
        return parameters;
    }

    [GeneratedRegex("^[A-Za-z0-9/_-]{1,64}$")]
    private static partial Regex PagePattern();
}
