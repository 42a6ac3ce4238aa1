
/*
 * Two flags marking whether a position starts or ends an assistant run.
 */
namespace EvdeVio.Chat;

internal record struct ChatAssistantRunPosition(bool IsStart, bool IsEnd);
