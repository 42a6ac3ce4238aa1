/*
 * Records describing grouped tool activity in a chat timeline: per-category counts, outcome
 * tallies and the newest running tool, attached to a keyed row.
 */
using System.Collections.Generic;
using SelvaVia.Chat;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

public sealed record ChatToolActivityCount(
    ChatToolActivityCategory Category,
    int Count);

public sealed record ChatToolActivitySummary(
    IReadOnlyList<ChatToolActivityCount> Counts,
    int ToolCount,
    ChatTimelineItem NewestRunningTool,
    int FailedCount = 0,
    int BlockedCount = 0,
    int SkippedCount = 0,
    int UnknownCount = 0)
{
    public bool IsRunning => NewestRunningTool is not null;
}

public sealed record ChatToolActivityRow(
    string Key,
    ChatTimelineItem Entry,
    IReadOnlyList<ChatTimelineItem> Tools,
    ChatToolActivitySummary Summary,
    IReadOnlyList<ChatTimelineItem> Work = null,
    double? DurationMs = null)
{
    /// <summary>
    /// A non-null Work list makes the row a group even when both lists are empty.
    /// </summary>
    public bool IsActivityGroup => Tools.Count > 0 || Work != null;
    public bool IsCompletedWork => Work != null;
}
