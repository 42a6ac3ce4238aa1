namespace EvdeVio.Chat;

internal enum AskSelvaViaNotice
{
    None,
    NotSent,
    AiUnavailable,
    ReplyUnknown,
    Failed,
    SessionRestarted,
}
