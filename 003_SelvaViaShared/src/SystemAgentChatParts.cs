/*
 * Defines the data shapes for a system agent's chat: step kinds, follow-up actions, selectable
 * options, device codes, and questions with reply options.
 */
using System.Text.Json;

namespace SelvaVia.Shared;

public enum SystemAgentChatAction
{
    None,
    OpenAgent,
    Exit
}

public enum SystemAgentChatStepKind
{
    Unknown,
    Note,
    Text,
    Select,
    MultiSelect,
    Confirm,
    Progress,
    Action,
    Review,
    Import,
    /// <summary>
    /// Aliases share an existing member's value, so External is treated as Action and FreeText as
    /// Text wherever these values are compared.
    /// </summary>
    External = Action,
    FreeText = Text,
    Choice = Select,
    SingleChoice = Select,
    Multi = MultiSelect,
    SelectMany = MultiSelect
}

/// <summary>
/// Value stays a raw JsonElement, so an option can carry any JSON value, not only a string.
/// </summary>
public sealed record SystemAgentChatStepOption(JsonElement Value, string Label, string? Hint = null);

public sealed record SystemAgentChatDeviceCode(string Code, int? ExpiresInMinutes, string? Message = null);

public sealed record SystemAgentChatQuestionOption(string Label, string? Description, bool Recommended, string Reply);

/// <summary>SkipExits is true when skipping the question leaves the chat.</summary>
public sealed record SystemAgentChatQuestion(
    string Id,
    string Header,
    string Text,
    IReadOnlyList<SystemAgentChatQuestionOption> Options,
    bool AllowsFreeText,
    bool SkipExits);
