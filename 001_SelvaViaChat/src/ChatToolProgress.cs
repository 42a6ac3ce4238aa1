/*
 * Immutable records describing a chat tool call's input, diff counts, review, progress feedback
 * and result reference, plus a correlation key; all compare by value.
 */
namespace SelvaVia.Chat;

public sealed record ChatToolInputDetails(
    string Text,
    string? Command = null,
    string? Preview = null,
    bool Unavailable = false,
    bool Lossy = false);

public sealed record ChatToolDiffStat(long Added, long Removed);

public sealed record ChatToolReview(
    string Id,
    string Label,
    string Status,
    string? RiskLevel = null,
    string? UserAuthorization = null,
    string? Rationale = null);

public sealed record ChatToolFeedback(
    int Sequence,
    bool PreparingInput = false,
    ChatToolDiffStat? Diff = null,
    ChatToolReview? Review = null);

public sealed record ChatToolResultReference(
    string MessageId,
    bool IsTruncated,
    string? Reason = null,
    string? SessionId = null,
    string? CallId = null);

/// <summary>
/// Equality and hashing of this readonly record struct cover all three fields, so a null RunId or
/// ToolCallId counts toward a match.
/// </summary>
public readonly record struct ChatToolCorrelationKey(
    string? RunId,
    long LegacyTurn,
    string? ToolCallId);
