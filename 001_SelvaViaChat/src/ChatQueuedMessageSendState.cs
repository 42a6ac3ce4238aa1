/*
 * Send states for a queued chat message, Queued being the default.
 */
namespace SelvaVia.Chat;

public enum ChatQueuedMessageSendState
{
    Queued,
    Sending,
    Failed
}
