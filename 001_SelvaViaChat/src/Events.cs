using SelvaVia.Shared;

namespace SelvaVia.Chat;

/// <summary>
/// Token accounting for a run. Scope is constrained to <c>outputTokens</c>.
/// </summary>
public record ChatRunUsageEvent(
    string RunId,
    long? OutputTokens,
    int Sequence) : ChatEvent;

/// <summary>
/// Completed reasoning text, either live or replayed from history.
/// </summary>
public record ChatReasoningEvent(
    string Text,
    ChatMessagePresentation? Presentation = null,
    bool IsStreaming = false,
    bool AttachToAssistant = false,
    bool ActivatesTurn = true) : ChatEvent;

/// <summary>
/// Streaming delta of reasoning text from an agent run.
/// `Text` is the cumulative run display buffer, not an isolated packet.
/// </summary>
public record ChatReasoningDeltaEvent(string Text, ChatMessagePresentation? Presentation = null) : ChatEvent;

/// <summary>
/// Explicit start of a stable reasoning stream tied to a run/message.
/// </summary>
public record ChatReasoningStreamEvent(
    string RunId,
    string ItemId,
    string Text,
    double StartedAtMs) : ChatEvent;

/// <summary>
/// Durable receipt linking a reasoning item to the final assistant row.
/// </summary>
public record ChatReasoningReceiptEvent(
    string RunId,
    string ItemId,
    string MessageRunId,
    string MessageId) : ChatEvent;

/// <summary>
/// End of a reasoning block — finalizes reasoning into a collapsed message.
/// </summary>
public record ChatReasoningEndEvent : ChatEvent;

/// <summary>
/// Event carrying a chat message (user or assistant).
/// Can mark a message as streaming (still being typed) or complete.
/// Optionally includes thinking/reasoning blocks.
/// </summary>
public record ChatMessageEvent(
    string Text,
    string? ReasoningText = null,
    bool ReconcilePrevious = false,
    bool IsStreaming = false,
    ChatMessagePresentation? Presentation = null,
    bool IsContentPart = false,
    bool ReplacesStreamText = false,
    bool ActivatesTurn = true) : ChatEvent;
