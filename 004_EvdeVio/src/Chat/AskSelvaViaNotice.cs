/*
 * The notices the Ask SelvaVia chat can show beside its conversation.
 */
namespace EvdeVio.Chat;

public enum AskSelvaViaNotice
{
    None,
    NotSent,
    AiUnavailable,
    ReplyUnknown,
    Failed,
    SessionRestarted,
}
