/*
 * ChatEvent record whose only required arguments are Text and a nullable ToolName; every other
 * member has a default.
 */
using System.Text.Json.Nodes;
using SelvaVia.Shared;

namespace SelvaVia.Chat;

/// <summary>
/// With no arguments past ToolName, IdentityStrength is Explicit, ActivatesTurn is true,
/// IsExecutionStart is false and the rest are null; ToolArgs is a JsonObject, so record equality
/// compares its reference rather than its contents.
/// </summary>
public record ChatToolStartEvent(
    string Text,
    string? ToolName,
    JsonObject? ToolArgs = null,
    string? ToolCallId = null,
    ChatToolIdentityStrength IdentityStrength = ChatToolIdentityStrength.Explicit,
    string? RunId = null,
    ChatToolHandoffInput? HandoffInput = null,
    ChatToolInputDetails? InputDetails = null,
    ChatToolFeedback? Feedback = null,
    string? ParentCallId = null,
    bool ActivatesTurn = true,
    ChatToolActivityFacts? ActivityFacts = null,
    bool IsExecutionStart = false,
    long? ProducerStartedAtMs = null) : ChatEvent;
