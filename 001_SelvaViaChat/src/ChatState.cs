using System.Text.Json.Nodes;

namespace SelvaVia.Chat;

public record ChatIntentEvent(string Intent) : ChatEvent;

/// <summary>
/// Only Text and ToolName are required; omitted values default to an explicit tool identity with no
/// arguments, call id or run id.
/// </summary>
public record ChatToolStartEvent(string Text, string ToolName, JsonObject? ToolArgs = null, string? ToolCallId = null, ChatToolIdentityStrength IdentityStrength = ChatToolIdentityStrength.Explicit, string? RunId = null) : ChatEvent;

/// <summary>
/// ActivatesTurn defaults to true, so a presentation marks the turn active unless the sender passes
/// false.
/// </summary>
public record ChatToolPresentationEvent(string ParentToolCallId, string ToolName, ChatToolIdentityStrength IdentityStrength, JsonObject? ToolArgs = null, string? ChildToolCallId = null, bool ActivatesTurn = true, string? RunId = null) : ChatEvent;

public record ChatToolOutputEvent(string Text, string? ToolCallId = null, string? RunId = null) : ChatEvent;

/// <summary>
/// ErrorTextQuality defaults to Unspecified when the sender gives no rating of the error text.
/// </summary>
public record ChatToolErrorEvent(string Text, string? ToolCallId = null, string? RunId = null, ChatToolErrorTextQuality ErrorTextQuality = ChatToolErrorTextQuality.Unspecified) : ChatEvent;

public record ChatToolReplayResetEvent() : ChatEvent;

/// <summary>
/// GitBranch may be null while Cwd is always given.
/// </summary>
public record ChatContextChangedEvent(string Cwd, string? GitBranch) : ChatEvent;

public record ChatStatusEvent(string Text, ChatTone Tone) : ChatEvent;
