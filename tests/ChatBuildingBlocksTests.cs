using System.Text.Json.Nodes;
using SelvaVia.Chat;
using EvdeVio.Chat;
using Xunit;

namespace SelvaVia.Tests;

public sealed class ChatBuildingBlocksTests
{
    private static ChatTimelineItem Tool(string name, JsonObject args, ChatToolCallStatus? result = ChatToolCallStatus.Success) =>
        new("t1", ChatTimelineItemKind.Tool, "", ToolName: name, ToolResult: result, ToolArgs: args,
            ToolInputDetails: new ChatToolInputDetails(args.ToJsonString()));

    [Fact]
    public void ToolRowShowsTheInnerCommandOfAShellWrapperAndTheFileOfARead()
    {
        var command = ChatToolRowPresentation.Resolve(Tool("bash", new JsonObject { ["command"] = "bash -lc 'cd /repo && npm test'" }));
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
        var args = new JsonObject { ["path"] = "a.txt", ["old_string"] = "one\ntwo\nthree", ["new_string"] = "one\n2\n2b\nthree" };

        Assert.Equal(new ChatToolDiffStat(2, 1), ChatToolDiffStats.Resolve(Tool("edit", args)));
        Assert.Equal(new ChatToolDiffStat(5, 0), ChatToolDiffStats.Resolve(Tool("edit", args, ChatToolCallStatus.Running) with { ToolLiveDiff = new(5, 0) }));
        Assert.Null(ChatToolDiffStats.Resolve(Tool("edit", args, ChatToolCallStatus.Error)));
    }

    [Fact]
    public void DiffStatOfAWriteCountsOnlyACreatedFile()
    {
        var create = new JsonObject { ["command"] = "create", ["path"] = "n.txt", ["file_text"] = "a\nb\nc" };
        var overwrite = new JsonObject { ["path"] = "n.txt", ["content"] = "a\nb" };

        Assert.Equal(new ChatToolDiffStat(3, 0), ChatToolDiffStats.Resolve(Tool("str_replace_based_edit_tool", create)));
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

        Assert.Equal("2.0K/10.0K (20%)", ChatUsageFormatter.Format(entries, metadata));
    }
}
