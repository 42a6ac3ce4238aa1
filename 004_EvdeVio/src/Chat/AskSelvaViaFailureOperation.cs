/*
 * Which Ask SelvaVia operation failed, from none through rejoining a conversation.
 */
namespace EvdeVio.Chat;

public enum AskSelvaViaFailureOperation
{
    None,
    Action,
    StartConversation,
    LoadHistory,
    Rejoin,
    RejoinConversation,
}
