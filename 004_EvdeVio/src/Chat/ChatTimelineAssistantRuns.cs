/*
 * Marks, for each display row, where a continuous block of agent rows starts and which row ends
 * each assistant run inside it. Describe walks the rows once. It opens a block after any non-agent
 * row or on a change of sender. It splits blocks into runs when a step starts a new turn or
 * carries a different run id. Closed runs keep their last non-commentary assistant row and a live
 * flag, and those rows get IsEnd unless that run counts as still working.
 */
using SelvaVia.Chat;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>
/// One row anchors a continuous assistant chapter (<see cref="ChatAssistantRunPosition"/>).
/// </summary>
internal static class ChatTimelineAssistantRuns
{
    public static IReadOnlyList<ChatAssistantRunPosition> Describe(
        IReadOnlyList<ChatToolActivityRow> rows,
        Func<ChatTimelineItem, ChatMessagePresentation?>? facts = null,
        bool lastRunWorking = false)
    {
        var result = new ChatAssistantRunPosition[rows.Count];
        var runs = new List<(int Owner, bool Live)>();
        var agentRun = false;
        string? runSender = null;
        var runOpen = false;
        string? run = null;
        var owner = -1;
        var live = false;
        // Records the current run only if some step opened it, then resets run state; the block
        // flag agentRun is reset by the callers.
        void close()
        {
            if (runOpen) runs.Add((owner, live));
            runOpen = false; run = null; owner = -1; live = false;
        }

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (!IsAgentRow(row))
            {
                close();
                agentRun = false;
                continue;
            }

            var first = row.Entry ?? (row.Tools.Count > 0 ? row.Tools[0] : row.Work?.FirstOrDefault());
            var sender = first is null ? null : facts?.Invoke(first);
            var rowSender = (sender?.SenderSession ?? sender?.SenderAgentId);

            // Sender is the session, else the agent id, of the row's first item; a change ends
            // both the run and the block, so this row starts a new one.
            if (agentRun && rowSender != runSender)
            {
                close();
                agentRun = false;
            }

            if (!agentRun)
            {
                result[i].IsStart = true;
                agentRun = true;
                runSender = rowSender;
            }

            foreach (var (step, stepRun) in RunSteps(row, facts))
            {
                // Steps with run ids "a", "a", "b" give two runs; a null step id never splits, and
                // run stays null until a step brings an id.
                if (runOpen &&
                    (StartsTurn(step, facts) ||
                     run is not null && stepRun is not null && stepRun != run))
                {
                    close();
                }
                runOpen = true;
                run ??= stepRun;
                live |= step.IsStreaming || step.Kind == ChatTimelineItemKind.ToolCall && step.ToolResult == ChatToolCallStatus.Running;
            }

            // owner follows the latest non-commentary assistant row and is only read when close
            // records the run.
            if (row.Entry?.Kind == ChatTimelineItemKind.Assistant && facts?.Invoke(row.Entry)?.Phase != "commentary")
                owner = i;
        }

        close();
        var hasLive = runs.Exists(item => item.Live);
        for (var i = 0; i < runs.Count; i++)
        {
            var item = runs[i];
            // When lastRunWorking is set, every live run counts as working, or the last run if
            // none is live; working runs get no IsEnd.
            var working = lastRunWorking && (hasLive ? item.Live : i == runs.Count - 1);
            if (item.Owner >= 0 && !working)
                result[item.Owner].IsEnd = true;
        }
        return result;
    }

    private static bool IsAgentRow(ChatToolActivityRow row) =>
        row.IsActivityGroup || row.Entry?.Kind is ChatTimelineItemKind.Assistant or
            ChatTimelineItemKind.ToolCall or
            ChatTimelineItemKind.Thinking;

    private static bool StartsTurn(ChatTimelineItem entry,
        Func<ChatTimelineItem, ChatMessagePresentation?>? facts)
    {
        var item = facts?.Invoke(entry);
        var independent = entry.IsBackgroundFinal || item?.TurnBoundary == true || item?.IsIndependent == true;
        return independent || item?.SenderSession is not null || item?.SenderAgentId is not null;
    }

    private static IEnumerable<(ChatTimelineItem Item, string? RunId)> RunSteps(
        ChatToolActivityRow row,
        Func<ChatTimelineItem, ChatMessagePresentation?>? facts)
    {
        // The item's own tool run id wins over the presentation RunId; an empty string counts as
        // no id.
        string? RunIdFor(ChatTimelineItem item) =>
            item.ToolRunId is { Length: > 0 }
                ? item.ToolRunId
                : facts?.Invoke(item)?.RunId is { Length: > 0 } rid ? rid : null;

        if (row.Entry is { } entry)
        {
            yield return (entry, RunIdFor(entry));
            yield break;
        }
        // A row with an Entry yields only that entry, so its Tools and Work are never read.
        if (row.Tools.Count > 0)
            foreach (var tool in row.Tools) yield return (tool, RunIdFor(tool));
        else if (row.Work is { Count: > 0 } work)
            yield return (work[0], work.Select(RunIdFor).FirstOrDefault(id => id is not null));
    }
}
