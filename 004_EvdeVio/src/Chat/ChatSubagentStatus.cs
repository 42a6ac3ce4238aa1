/*
 * Eleven subagent states; Paused is the enum's default value.
 */
namespace EvdeVio.Chat;

internal enum ChatSubagentStatus
{
    Paused,
    Background,
    AwaitingAnswer,
    AwaitingApproval,
    Queued,
    Working,
    AwaitingSubagents,
    Failed,
    Stopped,
    Done,
    Ended,
}
