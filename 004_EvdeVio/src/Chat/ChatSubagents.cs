/*
 * Turns a parent session's child sessions into display data. ProjectWait decides whether the
 * parent is parked on a "sessions_yield" handoff. If it is, ProjectWait returns the relevant
 * children ordered by urgency. Project splits children into running and finished rows with
 * durations. ProjectWait filters the parent and its timeline, checks HasLaterActivity, overlays
 * any pending question or permission onto each child, and ranks the children with
 * ClassifyHandoffChild. Classify is the status mapping that both paths share, and the order of its
 * checks decides which signal wins when several are set.
 */
using SelvaVia.Chat;
using SelvaVia.Shared.Sessions;

namespace EvdeVio.Chat;

/// <summary>
/// Result of ProjectWait: the handoff's run id, the handoff start in Unix milliseconds, the
/// parent's end time used as the moment the wait began, and the ordered children.
/// </summary>
public sealed record ChatSubagentWaitPresentation(
    string RunId,
    long HandoffStartTimestampMs,
    DateTimeOffset WaitStartedAt,
    IReadOnlyList<ChatThread> Sessions);

internal static class ChatSubagentPresentation
{
    internal static ChatSubagentWaitPresentation? ProjectWait(
        ChatThread? parent,
        ChatTimelineState timeline,
        IEnumerable<ChatThread> children,
        IReadOnlyDictionary<string, ChatEntryMetadata>? metadata,
        ChatQuestionSnapshot? questions = null,
        IReadOnlyDictionary<string, ChatTimelineState>? childTimelines = null)
    {
        // Rejects a parent that lacks a start or end time, or that is still streaming or blocked
        // on a question or permission. Also rejects an end time before the start or beyond the
        // range that DateTimeOffset.FromUnixTimeMilliseconds accepts, since endedAtMs is converted
        // with it below.
        if (parent?.CreatedAt is not { } parentStartedAt
            || parent.EndedAt is not { } endedAtMs
            || parent.Activity is ChatActivity.Streaming or ChatActivity.Question or ChatActivity.Permission
            || endedAtMs < parentStartedAt.ToUnixTimeMilliseconds()
            || endedAtMs > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            return null;
        }

        // Only the latest confirmed sessions_yield entry counts; earlier yields in the timeline
        // are ignored.
        var handoff = timeline.Entries.LastOrDefault(entry =>
            entry.ConfirmedHandoff?.ToolName == "sessions_yield");
        // The handoff needs metadata with a positive start timestamp, because that timestamp later
        // decides which children are relevant.
        if (handoff is null
            || metadata is null || !metadata.TryGetValue(handoff.Id, out var handoffMetadata)
            || handoffMetadata?.HandoffStartTimestampMs is not > 0)
        {
            return null;
        }

        // The run id falls back in order: the entry's tool run id, its presentation, the metadata
        // presentation, then the metadata's live run id.
        var runId = handoff.ToolRunId ?? handoff.Presentation?.RunId ?? handoffMetadata.Presentation?.RunId ?? handoffMetadata.LiveRunId;
        // An active turn must belong to the handoff's run. The handoff must start strictly after
        // the parent started and no later than it ended. For example, with the parent created at
        // 1000 ms and ended at 5000 ms, a handoff at 1000 is rejected and one at 5000 is accepted.
        if (string.IsNullOrWhiteSpace(runId)
            || timeline.TurnActive && !string.Equals(timeline.RunUsage?.RunId, runId, StringComparison.Ordinal)
            || handoffMetadata.HandoffStartTimestampMs.Value <= parentStartedAt.ToUnixTimeMilliseconds()
            || handoffMetadata.HandoffStartTimestampMs.Value > endedAtMs
            || HasLaterActivity(timeline, handoff, metadata, runId))
        {
            return null;
        }

        // A child must be unarchived, must not be the parent itself, and must name the parent as
        // its ParentSessionKey.
        var selected = children
            .Where(child => !child.IsArchived && child.Id != parent.Id && child.ParentSessionKey == parent.Id)
            .ToArray();
        // Checked on the children as stored, before any pending question or permission state is
        // overlaid.
        var hasYieldedChild = selected.Any(IsYieldedChild);
        // Relevance is tested on the raw child, but ordering uses the overlaid state. So a child
        // with a pending question sorts first (order 0). Ties fall back to creation time, then an
        // ordinal id comparison, so the order is stable.
        var ordered = selected
            .Where(child => IsHandoffRelevant(child, handoffMetadata.HandoffStartTimestampMs.Value))
            .Select(child => ApplyPendingChildState(child, questions, childTimelines))
            .OrderBy(child => HandoffStatusOrder(ClassifyHandoffChild(child)))
            .ThenBy(child => child.SessionCreatedAtMs ?? child.CreatedAt?.ToUnixTimeMilliseconds() ?? 0)
            .ThenBy(child => child.Id, StringComparer.Ordinal)
            .ToArray();
        // A result appears only when the parent flags itself as waiting or some child is paused or
        // background; the ordered list itself may be empty.
        return parent.WaitingForSubagents || hasYieldedChild
            ? new(runId, handoffMetadata.HandoffStartTimestampMs.Value, DateTimeOffset.FromUnixTimeMilliseconds(endedAtMs), ordered)
            : null;
    }

    /// <summary>
    /// Any later user message, turn-starting tool, assistant text, or entry tagged with a different
    /// run means the parent has moved past the handoff. Entries with no resolvable run id don't
    /// count as different.
    /// </summary>
    private static bool HasLaterActivity(
        ChatTimelineState timeline,
        ChatTimelineItem handoff,
        IReadOnlyDictionary<string, ChatEntryMetadata>? metadata,
        string runId)
    {
        var start = timeline.Entries.IndexOf(handoff);
        // If the handoff isn't in the list, IndexOf gives -1, the start >= 0 guard stops the loop
        // at once, and the method returns false.
        for (var index = start + 1; start >= 0 && index < timeline.Entries.Count; index++)
        {
            var item = timeline.Entries[index];
            if (item.Kind == ChatTimelineItemKind.User
                || (item.Kind == ChatTimelineItemKind.Tool && item.StartsTurn)
                || (item.Kind == ChatTimelineItemKind.Assistant && !string.IsNullOrWhiteSpace(item.Text)))
            {
                return true;
            }

            // Metadata is consulted only when the item itself carries no run id.
            var itemRun = item.ToolRunId ?? item.Presentation?.RunId;
            if (itemRun is null
                && metadata is not null
                && metadata.TryGetValue(item.Id, out var itemMetadata))
            {
                itemRun = itemMetadata.Presentation?.RunId ?? itemMetadata.LiveRunId;
            }

            if (!string.IsNullOrWhiteSpace(itemRun) && !string.Equals(itemRun, runId, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A pending question takes precedence over a pending permission. Changes are made on a
    /// with-copy, never on the passed thread.
    /// </summary>
    private static ChatThread ApplyPendingChildState(
        ChatThread child,
        ChatQuestionSnapshot? questions,
        IReadOnlyDictionary<string, ChatTimelineState>? childTimelines)
    {
        if (HasPendingQuestion(child, questions))
            return child with { Activity = ChatActivity.Question };
        return childTimelines is not null && childTimelines.TryGetValue(child.Id, out var childTimeline)
            && childTimeline.PendingPermission is not null
                ? child with { Activity = ChatActivity.Permission }
                : child;
    }

    /// <summary>
    /// A child still waiting or active is relevant, as is one that ended at or after the yield. A
    /// terminal child with no EndedAt is excluded, because the lifted comparison against null is
    /// false.
    /// </summary>
    private static bool IsHandoffRelevant(ChatThread child, long yieldedAtMs)
        => IsHandoffWaitEvidence(ClassifyHandoffChild(child))
           || child.EndedAt >= yieldedAtMs;

    private static bool IsYieldedChild(ChatThread child)
        => ClassifyHandoffChild(child) is ChatSubagentStatus.Paused or ChatSubagentStatus.Background;

    private static bool IsHandoffWaitEvidence(ChatSubagentStatus status)
        => status is ChatSubagentStatus.AwaitingAnswer
            or ChatSubagentStatus.AwaitingApproval
            or ChatSubagentStatus.Paused
            or ChatSubagentStatus.Queued
            or ChatSubagentStatus.Working
            or ChatSubagentStatus.AwaitingSubagents
            or ChatSubagentStatus.Background;

    /// <summary>
    /// Lower values sort first: gates that need a person, then paused, failed, active, background,
    /// stopped; Done and Ended fall to 6.
    /// </summary>
    private static int HandoffStatusOrder(ChatSubagentStatus status) => status switch
    {
        ChatSubagentStatus.AwaitingAnswer or ChatSubagentStatus.AwaitingApproval => 0,
        ChatSubagentStatus.Paused => 1,
        ChatSubagentStatus.Failed => 2,
        ChatSubagentStatus.Queued or ChatSubagentStatus.Working or ChatSubagentStatus.AwaitingSubagents => 3,
        ChatSubagentStatus.Background => 4,
        ChatSubagentStatus.Stopped => 5,
        _ => 6,
    };

    /// <summary>
    /// A terminal status with SubagentRunState "paused" (trimmed, case-insensitive) is reported as
    /// Paused, or as Background while background processes remain. For example, Done with " Paused
    /// " and BackgroundProcessCount 2 yields Background.
    /// </summary>
    internal static ChatSubagentStatus ClassifyHandoffChild(ChatThread child)
    {
        var status = Classify(child);
        return status is ChatSubagentStatus.Done or ChatSubagentStatus.Ended or ChatSubagentStatus.Failed or ChatSubagentStatus.Stopped
            && string.Equals(child.SubagentRunState?.Trim(), "paused", StringComparison.OrdinalIgnoreCase)
                ? child.BackgroundProcessCount is > 0 ? ChatSubagentStatus.Background : ChatSubagentStatus.Paused
                : status;
    }

    /// <summary>
    /// A null snapshot gives false. A prompt must have status exactly "pending", the child's id as
    /// its session key, and pass ChatQuestionCoordinator.Matches.
    /// </summary>
    private static bool HasPendingQuestion(ChatThread child, ChatQuestionSnapshot? questions)
        => questions?.Prompts.Any(prompt =>
            prompt.Request.Status == "pending"
            && string.Equals(prompt.Request.SessionKey, child.Id, StringComparison.Ordinal)
            && ChatQuestionCoordinator.Matches(prompt.Request, child.Id, child.AgentId)) == true;

    /// <summary>
    /// Running rows are ordered newest-created first. Finished rows are ordered most recently
    /// updated first, using creation time when there is no update time.
    /// </summary>
    internal static ChatSubagentSummary Project(IEnumerable<ChatThread> children, DateTimeOffset now)
    {
        var rows = children.Select(child => Row(child, now)).ToArray();
        return new(
            rows.Where(row => row.IsRunning).OrderByDescending(row => row.Thread.CreatedAt ?? DateTimeOffset.MinValue).ToArray(),
            rows.Where(row => !row.IsRunning).OrderByDescending(row => row.Thread.UpdatedAt ?? row.Thread.CreatedAt ?? DateTimeOffset.MinValue).ToArray());
    }

    /// <summary>
    /// Checks run in priority order: permission, question, streaming, waiting on subagents, queued,
    /// error, stopped, then the resolved run status.
    /// </summary>
    internal static ChatSubagentStatus Classify(ChatThread child)
    {
        if (child.Activity is ChatActivity.Permission) return ChatSubagentStatus.AwaitingApproval;
        // A child QUESTION is a human gate, not a subagent dependency — surface it
        // distinctly (answerable right here in the row) instead of generic "waiting".
        if (child.Activity is ChatActivity.Question) return ChatSubagentStatus.AwaitingAnswer;
        if (child.Activity is ChatActivity.Streaming) return ChatSubagentStatus.Working;
        if (child.WaitingForSubagents) return ChatSubagentStatus.AwaitingSubagents;
        if (string.Equals(child.RunStatus?.Trim(), "queued", StringComparison.OrdinalIgnoreCase))
            return ChatSubagentStatus.Queued;
        // A hard failure wins over a previously recorded "stopped": a session that
        // errored out should read as Failed, not as a user-cancelled terminal state.
        if (child.Activity is ChatActivity.Error) return ChatSubagentStatus.Failed;
        if (child.LastRunStopped) return ChatSubagentStatus.Stopped;
        // A run status of Failed maps to Stopped, Error or Timeout map to Failed, and anything
        // unresolved maps to Ended.
        return SessionRunState.ResolveStatus(child.RunStatus) switch
        {
            SessionRunStatus.Success => ChatSubagentStatus.Done,
            SessionRunStatus.Error or SessionRunStatus.Timeout => ChatSubagentStatus.Failed,
            SessionRunStatus.Failed => ChatSubagentStatus.Stopped,
            _ => ChatSubagentStatus.Ended
        };
    }

    /// <summary>
    /// Terminal rows use RuntimeMs when positive, otherwise the end time minus the creation time.
    /// Active rows use the time since creation, and queued rows get none. For example, a working
    /// child created 90 s before now shows 90 s. A zero or negative duration becomes null.
    /// </summary>
    private static ChatSubagentRow Row(ChatThread child, DateTimeOffset now)
    {
        var status = Classify(child);
        var terminal = status is ChatSubagentStatus.Done or ChatSubagentStatus.Ended or ChatSubagentStatus.Failed or ChatSubagentStatus.Stopped;
        TimeSpan? duration = terminal
            ? child.RuntimeMs is > 0 and var runtime
                ? TimeSpan.FromMilliseconds(runtime)
                : child.EndedAt is { } endedAt && child.CreatedAt is { } created ? DateTimeOffset.FromUnixTimeMilliseconds(endedAt) - created : null
            : status is not ChatSubagentStatus.Queued && child.CreatedAt is { } startedAt ? now - startedAt : null;
        return new(child, status, duration > TimeSpan.Zero ? duration : null);
    }
}
