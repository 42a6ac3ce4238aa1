using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>One child session in the subagents list, with its status and how long it ran.</summary>
internal sealed record ChatSubagentRow(ChatThread Thread, ChatSubagentStatus Status, TimeSpan? Elapsed)
{
    public bool IsRunning => Status is not (ChatSubagentStatus.Done or ChatSubagentStatus.Ended
        or ChatSubagentStatus.Failed or ChatSubagentStatus.Stopped);
}

internal sealed record ChatSubagentSummary(IReadOnlyList<ChatSubagentRow> Running, IReadOnlyList<ChatSubagentRow> Finished)
{
    public int RunningCount => Running.Count;
    public int Total => Running.Count + Finished.Count;
}
