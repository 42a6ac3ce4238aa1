/*
 * Unit tests of the chat view's display helpers, run without any gateway. They cover how tool
 * calls become row text and diff counts, how token usage and run progress become labels, how tail
 * navigation and reflow decide when to scroll, how the tool headline holds a shown tool, and how
 * skill undo reports its status. Most tests build ChatTimelineItem values through the Tool helper
 * and pass them to a static Resolve, Format or Project method. Each test therefore checks only the
 * mapping from one item or state to its shown value. The stateful helpers (queue, reflow, headline
 * and undo tracker) are driven through a short sequence of calls instead.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using SelvaVia.Chat;
using SelvaVia.Shared;
using EvdeVio.Chat;
using Xunit;

namespace SelvaVia.Tests;

public sealed class ChatBuildingBlocksTests
{
    /// <summary>
    /// Builds a tool item with the fixed id "t1"; the arguments go both into ToolArgs and,
    /// serialized, into ToolInputDetails, and the result defaults to Success, so the diff tests
    /// pass Running or Error to reach the other cases.
    /// </summary>
    private static ChatTimelineItem Tool(string name, JsonObject args, ChatToolCallStatus? result = ChatToolCallStatus.Success) =>
        new("t1", ChatTimelineItemKind.Tool, "", ToolName: name, ToolResult: result, ToolArgs: args,
            ToolInputDetails: new ChatToolInputDetails(args.ToJsonString()));

    [Fact]
    public void ToolRowShowsTheInnerCommandOfAShellWrapperAndTheFileOfARead()
    {
        // The expected "npm test" shows that the login-shell wrapper and the leading cd step are
        // dropped, and only the command after the && is kept.
        var command = ChatToolRowPresentation.Resolve(Tool("bash", new JsonObject { ["command"] = "bash -lc 'cd /repo && npm test'" }));
        // A tool name with a "functions." prefix still maps to the Read verb, and the target is
        // only the file name, not the whole path.
        var read = ChatToolRowPresentation.Resolve(Tool("functions.read_file", new JsonObject { ["path"] = "src/app/Main.cs" }));

        Assert.Equal("npm test", command.Command);
        Assert.Equal(ChatToolRowVerb.Read, read.Verb);
        Assert.Equal("Main.cs", read.Target);
    }

    [Fact]
    public void ToolRowShowsNothingForACutCommand()
        => Assert.True(ChatToolRowPresentation.Resolve(Tool("bash", new JsonObject { ["command"] = "rm -rf build…[truncated]" })).IsEmpty);

    [Fact]
    public void EditDiffStatCountsChangedLinesOnceCompleteAndTheLiveCountWhileRunning()
    {
        // The old text has three lines and the new text has four: "two" becomes "2" and "2b",
        // while "one" and "three" stay the same.
        var args = new JsonObject { ["path"] = "a.txt", ["old_string"] = "one\ntwo\nthree", ["new_string"] = "one\n2\n2b\nthree" };

        // The edit is complete, so the stat is counted from the arguments: two added lines ("2",
        // "2b") and one removed ("two") give (2, 1).
        Assert.Equal(new ChatToolDiffStat(2, 1), ChatToolDiffStats.Resolve(Tool("edit", args)));
        // While the edit is running, the live count on the item, (5, 0), is returned as given
        // instead of the count from the arguments.
        Assert.Equal(new ChatToolDiffStat(5, 0), ChatToolDiffStats.Resolve(Tool("edit", args, ChatToolCallStatus.Running) with { ToolLiveDiff = new(5, 0) }));
        // A failed edit yields no stat at all.
        Assert.Null(ChatToolDiffStats.Resolve(Tool("edit", args, ChatToolCallStatus.Error)));
    }

    [Fact]
    public void DiffStatOfAWriteCountsOnlyACreatedFile()
    {
        var create = new JsonObject { ["command"] = "create", ["path"] = "n.txt", ["file_text"] = "a\nb\nc" };
        var overwrite = new JsonObject { ["path"] = "n.txt", ["content"] = "a\nb" };

        // A create command counts its three file_text lines as added and none as removed.
        Assert.Equal(new ChatToolDiffStat(3, 0), ChatToolDiffStats.Resolve(Tool("str_replace_based_edit_tool", create)));
        // A write_file with only content is not a create, so it yields null.
        Assert.Null(ChatToolDiffStats.Resolve(Tool("write_file", overwrite)));
    }

    [Theory]
    [InlineData(70000, 4000, null, 37, "74.0K/200.0K (37%)")]
    [InlineData(null, null, 50000, 25, "50.0K/200.0K (25%)")]
    [InlineData(1000, null, null, null, null)]
    public void UsageFormatterReadsTheEntryMetadataTokens(int? input, int? output, int? response, int? percent, string? expected)
    {
        var metadata = new ChatEntryMetadata { InputTokens = input, OutputTokens = output, ResponseTokens = response, ContextPercent = percent };

        Assert.Equal(expected, ChatUsageFormatter.Format(metadata));
    }

    [Fact]
    public void LatestAssistantUsageWinsOverOlderEntries()
    {
        IReadOnlyList<ChatTimelineItem> entries =
        [
            new("a1", ChatTimelineItemKind.Assistant, "first"),
            new("a2", ChatTimelineItemKind.Assistant, "second"),
            new("u1", ChatTimelineItemKind.User, "question"),
        ];
        var metadata = new Dictionary<string, ChatEntryMetadata>
        {
            ["a1"] = new() { ResponseTokens = 1000, ContextPercent = 10 },
            ["a2"] = new() { ResponseTokens = 2000, ContextPercent = 20 },
            ["u1"] = new() { ResponseTokens = 9000, ContextPercent = 90 },
        };

        // The user entry u1 is newest, but its metadata is ignored; the latest assistant entry a2
        // wins: 2,000 tokens at 20% gives a 10.0K window.
        Assert.Equal("2.0K/10.0K (20%)", ChatUsageFormatter.Format(entries, metadata));
    }

    [Fact]
    public void RunProgressNamesTheRunningToolAndWaitsOnQuestionsAndSubagents()
    {
        var running = new ChatTimelineItem("t1", ChatTimelineItemKind.Tool, "", ToolName: "bash", ToolResult: ChatToolCallStatus.Running);
        // One running bash tool inside an active turn that is tagged with run "run-1".
        var turn = new ChatTimelineState(ImmutableList.Create(running), TurnActive: true, RunUsage: new ChatRunUsage("run-1"));

        // An inactive turn with nothing awaited gives no progress at all.
        Assert.Null(ChatRunProgressProjection.Project(turn with { TurnActive = false }));
        Assert.Equal(("Running bash", true, "run-1"), ChatRunProgressProjection.Project(turn) is { } progress ? (progress.Label, progress.Active, progress.RunId) : default);
        // A pending question replaces the running tool's label.
        Assert.Equal("Waiting for your answer", ChatRunProgressProjection.Project(turn, awaitingQuestion: true)!.Label);
        // Awaited subagents give progress even after the turn has ended, marked not Active but
        // Waiting.
        var waiting = ChatRunProgressProjection.Project(turn with { TurnActive = false }, awaitingSubagents: true)!;
        Assert.Equal(("Waiting for subagents", false, true), (waiting.Label, waiting.Active, waiting.Waiting));
    }

    [Fact]
    public void TailNavigationLandsOnlyOnTheNewestCurrentTail()
    {
        var queue = new TailNavigationQueue();
        // In these calls the third argument exceeds the first ((4, 5) and (5, 6)) and the capture
        // succeeds; (6, 6) below fails.
        Assert.True(TailNavigationPolicy.TryCapture(4, "m5", 5, out var first));
        Assert.True(queue.Enqueue(1, first));
        Assert.True(TailNavigationPolicy.TryCapture(5, "m6", 6, out var newest));
        // A second request for the same version replaces the first one, and Enqueue reports false
        // for it; the request that is later dequeued is the newest.
        Assert.False(queue.Enqueue(1, newest));
        Assert.True(queue.TryDequeue(1, out var landed));
        Assert.Equal(newest, landed);
        // A request from an older version is dropped, and another message at the same index is not the tail asked for.
        queue.Enqueue(1, newest);
        // A dequeue under version 2 finds nothing, because the queued request belongs to version
        // 1.
        Assert.False(queue.TryDequeue(2, out _));
        // The same index with a different message id cannot execute.
        Assert.False(TailNavigationPolicy.CanExecute(newest, 5, "m6-edited", 6));
        Assert.False(TailNavigationPolicy.TryCapture(6, "m7", 6, out _));

        // Reflow correction snaps once after a resize, only for a reader following the tail who is off the bottom.
        var reflow = new TailReflowCorrection();
        reflow.ViewportResized();
        // A reader who is not following the tail neither triggers nor uses up the armed
        // correction; the next following reader who is off the bottom consumes it, and only once.
        Assert.False(reflow.TryConsume(following: false, nearBottom: false, initialPending: false));
        Assert.True(reflow.TryConsume(following: true, nearBottom: false, initialPending: false));
        Assert.False(reflow.TryConsume(following: true, nearBottom: false, initialPending: false));
    }

    [Fact]
    public void ToolHeadlineDwellsOnTheShownToolUntilAFailureTakesOver()
    {
        var state = new ChatToolActivityHeadlineState();
        var read = new ChatTimelineItem("t1", ChatTimelineItemKind.Tool, "", ToolName: "read", ToolResult: ChatToolCallStatus.Running, ToolRunId: "run-1");
        var grep = read with { Id = "t2", ToolName = "grep" };

        // The first tool is shown at once (delay 0) at time 1000.
        Assert.Equal(("t1", 0), state.Update("row|run:run-1", [read], "run-1", 1000, _ => "Reading") is var first ? (first.Value.Tool.Id, first.DelayMilliseconds) : default);
        // At time 2200 the new grep tool does not replace read; the 1800 delay fits read being
        // held until 4000, which is 3000 after it appeared (1000 + 3000 − 2200).
        Assert.Equal(("t1", 1800), state.Update("row|run:run-1", [read, grep], "run-1", 2200, tool => tool.ToolName) is var dwell ? (dwell.Value.Tool.Id, dwell.DelayMilliseconds) : default);
        var failed = grep with { ToolResult = ChatToolCallStatus.Failed };
        // A failed tool takes over at once with delay 0, without waiting for the hold to end.
        Assert.Equal(("t2", 0), state.Update("row|run:run-1", [read, failed], "run-1", 2300, tool => tool.ToolName) is var takeover ? (takeover.Value.Tool.Id, takeover.DelayMilliseconds) : default);
    }

    [Fact]
    public async Task SkillUndoIsOfferedThenUndoneOrFailed()
    {
        var notice = new ChatSkillChangeNotice("main", "run-1", [new ChatSkillChange("deploy", ChatSkillChangeAction.Create)]);
        // The first delegate reports true; the second performs the undo and answers Updated, which
        // the tracker reports as Undone.
        var tracker = new ChatSkillUndoTracker(() => true, (_, _) => Task.FromResult(ChatSkillUndoOutcome.Updated));
        Assert.Equal(ChatSkillUndoStatus.Idle, tracker.StatusOf(notice));
        Assert.Equal(ChatSkillUndoStatus.Undone, await tracker.UndoAsync(notice));
        // The outcome is remembered for the notice, so StatusOf returns it afterwards.
        Assert.Equal(ChatSkillUndoStatus.Undone, tracker.StatusOf(notice));

        // An exception thrown by the undo delegate is reported as Failed and is not rethrown.
        var failing = new ChatSkillUndoTracker(() => true, (_, _) => throw new InvalidOperationException("offline"));
        Assert.Equal(ChatSkillUndoStatus.Failed, await failing.UndoAsync(notice));
    }
}
