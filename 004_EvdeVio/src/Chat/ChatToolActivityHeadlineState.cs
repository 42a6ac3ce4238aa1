/*
 * Picks one tool row to headline a chat bubble's activity and holds it for a dwell period, so
 * quick switches between tools don't flicker. Update filters the timeline through CurrentTools and
 * picks a failed or blocked latest tool, or else the newest running one. It lifts a nested child
 * to its top-level parent and builds the title with Title. The instance keeps the shown headline,
 * its scope and the time it last changed between calls, so nowMs must come from one consistent
 * millisecond clock, and Update should be called again after the returned delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelvaVia.Chat;
using SelvaVia.Shared;
namespace EvdeVio.Chat;

internal sealed record ChatToolActivityHeadline(
    ChatTimelineItem Tool,
    string Title,
    string Status)
{
    public bool Running => Status == "running";
}

internal sealed class ChatToolActivityHeadlineState
{
    /// <summary>
    /// How long a newly shown headline is held before a different tool may replace it.
    /// </summary>
    internal const int DwellMilliseconds = 3000;
    private string _scope;
    private ChatToolActivityHeadline _shown;
    private long _changedAt;

    internal (ChatToolActivityHeadline Value, int DelayMilliseconds) Update(
        string scope,
        IReadOnlyList<ChatTimelineItem> tools,
        string runId,
        long nowMs,
        Func<ChatTimelineItem, string> rowText = null)
    {
        var current = CurrentTools(tools, runId);
        var latest = current.LastOrDefault();
        // Parsed as Status(latest) is ("failed" or "blocked"), so a terminal latest tool wins over
        // any earlier tool that is still running.
        var latestTerminal = latest is not null && Status(latest) is "failed" or "blocked";
        var target = latestTerminal ? latest : current.LastOrDefault(tool => Status(tool) == "running") ?? latest;
        if (target is not null)
        {
            // Nested tools are not an extra lifecycle layer; keep one honest headline on the open parent.
            foreach (var node in ChatToolActivityPresentation.GroupNested(current))
            {
                if (!Contains(node.Children, target.Id))
                {
                    continue;
                }

                // Only top-level nodes are walked, so a target nested at any depth is replaced by
                // its outermost parent.
                target = node.Tool;
                break;
            }
        }

        var title = target is null ? null : Title(target, rowText);
        var candidate = target is null || title is null
            ? null
            : new ChatToolActivityHeadline(target, title, latestTerminal ? Status(latest) : Status(target));
        var newScope = _scope != scope;
        _scope = scope;
        if (candidate is null)
        {
            _shown = null;
            return (null, 0);
        }

        // Example: changed at 1000 and now 2200 gives 3000 - 1200 = 1800 ms left, while now 4500
        // clamps to 0.
        var remaining = Math.Max(0L, DwellMilliseconds - (nowMs - _changedAt));
        // Any of these lets the candidate replace the shown headline at once; otherwise the old
        // headline keeps dwelling.
        if ((newScope || _shown is null || latestTerminal || _shown.Tool.Id == candidate.Tool.Id || remaining == 0 || !current.Any(tool => tool.Id == _shown.Tool.Id)))
        {
            // The dwell restarts only for a new tool or title; a status change on the same tool
            // keeps the original start time.
            if (newScope || (_shown?.Tool.Id != candidate.Tool.Id || _shown.Title != candidate.Title))
            {
                _changedAt = nowMs;
            }
            _shown = candidate;
            return (candidate, 0);
        }
        // While a headline dwells, its lifecycle follows the live row without restarting the dwell.
        var live = current.LastOrDefault(tool => tool.Id == _shown.Tool.Id);
        _shown = _shown with { Status = live is null ? null : Status(live) };
        // The delay tells the caller when to call Update again so that the waiting candidate can
        // take over.
        return (_shown, (int)remaining);
    }

    internal static IReadOnlyList<ChatTimelineItem> CurrentTools(IEnumerable<ChatTimelineItem> tools, string runId)
    {
        var calls = tools
            .Where(tool => tool.Kind == ChatTimelineItemKind.Tool && (runId != null ? tool.ToolRunId == runId : tool.ToolResult is null or ChatToolCallStatus.NotStarted))
            .ToArray();
        var canonical = calls.Any(tool => tool.ToolActivityFacts?.IsCanonical == true);
        var current = new List<ChatTimelineItem>();
        foreach (var tool in calls)
        {
            var facts = tool.ToolActivityFacts;
            // Once any canonical row exists, every non-canonical row is dropped.
            if (canonical && facts?.IsCanonical != true) continue;
            if (facts is not null)
            {
                var copy = facts.ForHeadline();
                // Rows whose facts give no headline copy are skipped; kept rows become new records
                // that carry the copy.
                if (copy is not null) current.Add(tool with { ToolActivityFacts = copy });
            }
            else current.Add(tool);
        }
        if (!canonical)
        {
            return current;
        }

        return current
            // The adapter can split one reconnect/history window into progress rows with different entry ids.
            // Same callId is higher authority than transport row identity for the bubble's current headline.
            .GroupBy(tool => tool.ToolCallId ?? tool.Id, StringComparer.Ordinal)
            .Select(group => group.Last())
            .ToArray();
    }

    private static bool Contains(IReadOnlyList<ChatToolCallNode> nodes, string id) =>
        nodes.Any(node => node.Tool.Id == id || Contains(node.Children, id));

    private static string Title(ChatTimelineItem tool, Func<ChatTimelineItem, string> rowText)
    {
        var facts = tool.ToolActivityFacts;
        // A canonical row without a title yields null, and Update then shows no headline.
        if (facts?.IsCanonical == true && string.IsNullOrWhiteSpace(facts.Title)) return null;
        if (facts?.IsCanonical == true && facts.Status is null && facts.Summary is { Length: > 0 } summary) return summary;
        var rich = ChatToolRowPresentation.Resolve(tool, null);
        if (facts?.IsCanonical == true)
        {
            return string.IsNullOrWhiteSpace(facts.Title) ? null
                : rich.Subagent is not null ? rich.Subagent.Label
                : facts.Meta ?? (facts.Status is not null && (facts.Title == tool.ToolName || facts.Title == ChatToolRowPresentation.DisplayName(tool.ToolName)) ? "" : facts.Title);
        }
        // Non-canonical rows prefer the caller's row text, then the resolved title, then the input
        // preview.
        return rowText?.Invoke(tool) ?? rich.Title ?? tool.ToolInputDetails?.Preview;
    }

    private static string Status(ChatTimelineItem tool) => ChatToolActivityPresentation.Outcome(tool);
}
