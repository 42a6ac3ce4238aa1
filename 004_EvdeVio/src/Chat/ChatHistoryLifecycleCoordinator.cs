/*
 * Four immutable records carry values between chat steps: a history rebuild plan, a queued-send
 * admission, a queue start and an opened-session transition; as records they compare by value.
 */
using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>
/// The three older-page members default to null, so a plan can be built without them.
/// </summary>
internal sealed record ChatHistoryRebuildPlan(
    string SessionId,
    SelvaVia.Chat.ChatTimelineState Timeline,
    IReadOnlyDictionary<string, ChatEntryMetadata> Metadata,
    int MaxHistorySequence,
    string OlderCursor = null,
    ChatHistoryPageRequest OlderPage = null,
    string OlderMessageId = null);

internal sealed record ChatQueuedAdmission(
    string MessageId,
    bool Queued,
    ChatQueuedSendDispatch Dispatch,
    SelvaVia.Chat.ChatDataSnapshot Snapshot,
    ChatRuntimeGeneration RuntimeGeneration);

/// <summary>
/// DelayedRetry is nullable, so a start may carry no delay.
/// </summary>
internal sealed record ChatQueueStart(
    ChatQueuedSendDispatch Dispatch,
    TimeSpan? DelayedRetry,
    SelvaVia.Chat.ChatDataSnapshot Snapshot);

internal sealed record ChatOpenedLifecycleTransition(
    AgentEventInfo Event,
    bool AllowRemoteTurn,
    string DeferredAbortRunId,
    int DeferredAbortCount);
