namespace SelvaVia.Chat;

/// <summary>
/// A provider tool execution was linked to the chat turn.
/// </summary>
public record ChatToolPresentationEvent(
    string ParentToolCallId,
    string ToolName,
    ChatToolIdentityStrength IdentityStrength,
    System.Text.Json.Nodes.JsonObject? ToolArgs = null,
    string? ChildToolCallId = null,
    bool ActivatesTurn = true,
    string? RunId = null,
    ChatToolInputDetails? InputDetails = null,
    SelvaVia.Shared.ChatToolActivityFacts? ActivityFacts = null) : ChatEvent;

/// <summary>
/// Terminal output for a linked provider tool.
/// </summary>
public record ChatToolOutputEvent(
    string Text,
    string? ToolCallId = null,
    string? RunId = null,
    SelvaVia.Shared.ChatToolHandoffReceipt? HandoffReceipt = null,
    ChatToolResultReference? ResultReference = null,
    SelvaVia.Shared.ChatToolResultDiffFacts? DiffFacts = null,
    SelvaVia.Shared.ChatToolActivityFacts? ActivityFacts = null) : ChatEvent;

/// <summary>
/// A provider tool execution is still running and has produced progress text.
/// </summary>
public record ChatToolProgressEvent(
    string Text,
    string ToolCallId,
    string RunId,
    int Sequence = 0,
    bool Append = false) : ChatEvent;

/// <summary>
/// Terminal error for a linked provider tool execution.
/// </summary>
public record ChatToolErrorEvent(
    string Text,
    string? ToolCallId = null,
    string? RunId = null,
    ChatToolErrorTextQuality ErrorTextQuality = ChatToolErrorTextQuality.Unspecified,
    ChatToolResultReference? ResultReference = null,
    SelvaVia.Shared.ChatToolActivityFacts? ActivityFacts = null) : ChatEvent;

/// <summary>
/// The tool event replay state was reset.
/// </summary>
public record ChatToolReplayResetEvent : ChatEvent;
