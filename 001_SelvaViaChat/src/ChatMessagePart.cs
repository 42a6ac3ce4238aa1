/*
 * Enums classifying chat timeline items, tones, permission decisions, tool call statuses, tool
 * identity strengths and error text quality.
 */
using System.Text.Json;

namespace SelvaVia.Chat;

public enum ChatTimelineItemKind
{
    User,
    Assistant,
    ToolCall,
    Reasoning,
    Status,
    Raw,
    PermissionRequest,
    Stream,
    LoadEarlier,
    UserMessage = User,
    AssistantMessage = Assistant,
    Tool = ToolCall,
    /// <summary>
    /// Tool and ToolResult both equal ToolCall, so a switch or ToString cannot tell them apart.
    /// </summary>
    ToolResult = ToolCall,
    Thinking = Reasoning,
    SystemMessage = Status,
    Notice = Status
}

public enum ChatTone
{
    Info,
    Success,
    Warning,
    Error,
    Dim
}

public enum ChatPermissionDecision
{
    Pending,
    Allowed,
    Denied,
    Expired,
    AllowedAlways
}

public enum ChatToolCallStatus
{
    InProgress,
    Success,
    Error,
    Interrupted,
    NotStarted,
    Blocked,
    /// <summary>
    /// Running and Pending both equal InProgress, the zero default.
    /// </summary>
    Running = InProgress,
    Pending = InProgress,
    Complete = Success,
    Succeeded = Success,
    Failed = Error
}

public enum ChatToolIdentityStrength
{
    Fallback,
    Heuristic,
    Specific,
    Explicit,
    /// <summary>
    /// Resolved equals Explicit, value 3, the highest strength.
    /// </summary>
    Resolved = Explicit
}

public enum ChatToolErrorTextQuality
{
    Unspecified,

    SafeSummary
}
