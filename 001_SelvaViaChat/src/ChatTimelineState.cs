using System.Collections.Immutable;

namespace SelvaVia.Chat;

public sealed record ChatTimelineState(
    ImmutableList<ChatTimelineItem> Entries,
    int NextId = 1,
    bool TurnActive = false,
    bool HistoryLoaded = false,
    string? SessionId = null,
    ChatRunUsage? RunUsage = null,
    ImmutableList<ChatRunUsage>? ObservedRunUsage = null,
    ChatTimelineItem? PendingPermission = null,
    string? ProgressText = null,
    long? ProgressRetryAtMs = null,
    ChatReasoningStream? ReasoningStream = null,
    string? ActiveAssistantId = null,
    string? ActiveReasoningId = null,
    DateTimeOffset? TurnStartedAt = null,
    DateTimeOffset? TurnEndedAt = null)
{
    public static ChatTimelineState Initial() => new(ImmutableList<ChatTimelineItem>.Empty);
}
