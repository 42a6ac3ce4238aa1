/*
 * Types for a locally sent queued message and the outcome of retrying it.
 */
namespace EvdeVio.Chat;

internal readonly record struct ChatLocalSentText(
    string Text,
    DateTimeOffset SentAt,
    string QueuedMessageId,
    string AttachmentCorrelationSignature = "");
internal sealed record ChatQueueRetryResult(
    bool Requeued,
    TimeSpan Delay,
    bool ShouldEndTurn);
