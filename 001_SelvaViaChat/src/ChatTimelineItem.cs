using System.Collections.Immutable;
using System.Text.Json.Nodes;
using SelvaVia.Shared;

namespace SelvaVia.Chat;

/// <summary>
/// One visible entry in the chat transcript.
/// </summary>
/// <param name="Id">Stable identity of the entry.</param>
public record ChatTimelineItem(
    string Id,
    ChatTimelineItemKind Kind,
    string Text,
    bool IsStreaming = false,
    string? ToolName = null,
    ChatToolCallStatus? ToolResult = null,
    string? ToolOutput = null,
    string? IntentSummary = null,
    JsonObject? ToolArgs = null,
    ChatTone? Tone = null,
    string? ToolCallId = null,
    string? PermissionRequestId = null,
    ChatPermissionDecision PermissionDecision = ChatPermissionDecision.Pending,
    IReadOnlyList<string>? PermissionActions = null,
    ChatToolIdentityStrength ToolIdentityStrength = ChatToolIdentityStrength.Fallback,
    ImmutableHashSet<string>? ToolCorrelationIds = null,
    long ToolOutcomeSequence = 0,
    string? ToolRunId = null,
    long ToolLegacyTurn = 0,
    ChatToolErrorTextQuality ToolErrorTextQuality = ChatToolErrorTextQuality.Unspecified,
    int ToolProgressSequence = 0,
    bool IsBackgroundFinal = false,
    ChatMessagePresentation? Presentation = null,
    ChatToolHandoffInput? HandoffInput = null,
    ChatToolHandoffReceipt? HandoffReceipt = null,
    ChatToolInputDetails? ToolInputDetails = null,
    ChatToolResultReference? ToolResultReference = null,
    ChatToolDiffStat? ToolLiveDiff = null,
    bool ToolInputPreparing = false,
    int ToolFeedbackSequence = 0,
    ImmutableList<ChatToolReview>? ToolReviews = null,
    string? ToolParentCallId = null,
    ChatToolResultDiffFacts? ToolResultDiffFacts = null,
    bool StartsTurn = false,
    ChatToolActivityFacts? ToolActivityFacts = null)
{
    /// <summary>
    /// Returns handoff facts only after the tool succeeded and still carries the
    /// identity of the call that initiated the handoff.
    /// </summary>
    public ChatToolHandoffReceipt? ConfirmedHandoff =>
        ToolResult == ChatToolCallStatus.Success
        && !string.IsNullOrWhiteSpace(ToolCallId)
        && HandoffInput?.ToolName == ToolName
        && HandoffReceipt?.ToolName == ToolName
            ? HandoffReceipt
            : null;
}
