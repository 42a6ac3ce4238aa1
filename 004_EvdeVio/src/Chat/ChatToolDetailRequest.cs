/*
 * Captures the identity of a tool entry in the chat timeline, along with the session, timeline
 * generation and history revision it was seen under, so that the same entry can be found again
 * later. Resolve first rejects any change of context. It then scans the current entries for
 * exactly one tool entry whose id and run id match, and whose tool call id matches when one was
 * captured.
 */
using SelvaVia.Chat;
using System.Collections.Generic;

namespace EvdeVio.Chat;

public sealed record ChatToolDetailRequest(
    string SessionKey,
    long TimelineGeneration,
    string EntryId,
    string RunId,
    long HistoryRevision = 0,
    string? ToolCallId = null,
    string? ToolName = null)
{
    public static ChatToolDetailRequest Capture(
        string sessionKey,
        long generation,
        long historyRevision,
        ChatTimelineItem entry) =>
        new(
            sessionKey,
            generation,
            entry.Id,
            entry.ToolRunId,
            historyRevision,
            entry.ToolCallId,
            entry.ToolName);

    public ChatTimelineItem? Resolve(
        string sessionKey,
        long generation,
        long historyRevision,
        IReadOnlyList<ChatTimelineItem> entries)
    {
        // A blank captured session key never resolves, even when the caller passes the same blank
        // key.
        if (string.IsNullOrWhiteSpace(SessionKey)
            || SessionKey != sessionKey
            || TimelineGeneration != generation
            || HistoryRevision != historyRevision)
        {
            return null;
        }

        ChatTimelineItem? exact = null;
        foreach (var candidate in entries)
        {
            if (candidate.Kind != ChatTimelineItemKind.Tool
                || candidate.Id != EntryId
                || candidate.ToolRunId != RunId)
            {
                continue;
            }

            // When no tool call id was captured, any call id matches. For example, two entries
            // sharing an id and run id but with different call ids then return null.
            if (string.IsNullOrWhiteSpace(ToolCallId) || candidate.ToolCallId == ToolCallId)
            {
                // A second matching target would be ambiguous.
                if (exact is not null)
                    return null;
                exact = candidate;
            }
        }
        // Null when nothing matched.
        return exact;
    }
}
