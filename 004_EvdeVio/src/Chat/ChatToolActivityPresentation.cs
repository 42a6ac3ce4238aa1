using System.Text.Json.Nodes;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>What kind of activity a tool call is, how it ended, and how nested calls group under their parent.</summary>
internal static class ChatToolActivityPresentation
{
    private static readonly HashSet<string> s_command = new(StringComparer.Ordinal)
    { "bash", "exec", "shell", "run_command", "run_terminal_cmd", "powershell", "pwsh", "system.run", "terminal" };
    private static readonly HashSet<string> s_read = new(StringComparer.Ordinal)
    { "read", "read_file", "view", "view_file", "open_file", "cat" };
    private static readonly HashSet<string> s_edit = new(StringComparer.Ordinal)
    { "edit", "edit_file", "multi_edit", "multiedit", "str_replace", "replace", "apply_patch", "applypatch", "patch" };
    private static readonly HashSet<string> s_write = new(StringComparer.Ordinal)
    { "write", "write_file", "create_file", "create" };
    private static readonly HashSet<string> s_search = new(StringComparer.Ordinal)
    { "grep", "glob", "search", "find", "search_files", "file_search", "codebase_search", "ls", "list_dir", "list_files" };
    private static readonly HashSet<string> s_fetch = new(StringComparer.Ordinal)
    { "fetch", "web_fetch", "webfetch", "web_search", "websearch", "http_request", "browse" };
    private static readonly HashSet<string> s_subagent = new(StringComparer.Ordinal)
    { "sessions_spawn", "task", "agent", "spawn_agent" };

    /// <summary>
    /// By name first ("read_file" reads, "apply_patch" edits); the text editor tool by its command
    /// (view reads, create writes, the rest edit); a tool of unknown name that carries a command
    /// argument runs a command, and anything else is generic.
    /// </summary>
    internal static ChatToolActivityCategory Classify(string? toolName, JsonObject? args)
    {
        var name = ChatToolDiffStats.NormalizeToolName(toolName);
        if (name is "str_replace_editor" or "str_replace_based_edit_tool")
            return (args?["command"] as JsonValue)?.ToString() switch
            {
                "view" => ChatToolActivityCategory.Read,
                "create" => ChatToolActivityCategory.Write,
                _ => ChatToolActivityCategory.Edit,
            };
        if (s_command.Contains(name)) return ChatToolActivityCategory.Command;
        if (s_read.Contains(name)) return ChatToolActivityCategory.Read;
        if (s_edit.Contains(name) || ChatToolDiffStats.IsPatchTool(name)) return ChatToolActivityCategory.Edit;
        if (s_write.Contains(name)) return ChatToolActivityCategory.Write;
        if (s_search.Contains(name)) return ChatToolActivityCategory.Search;
        if (s_fetch.Contains(name)) return ChatToolActivityCategory.Fetch;
        if (s_subagent.Contains(name)) return ChatToolActivityCategory.Subagent;
        return args?["command"] is JsonValue ? ChatToolActivityCategory.Command : ChatToolActivityCategory.Generic;
    }

    /// <summary>
    /// "running", "completed", "failed", "blocked" or "skipped": the stream's own status when it
    /// gave one, else the call's result, where no result yet counts as running.
    /// </summary>
    internal static string Outcome(ChatTimelineItem tool) => tool.ToolActivityFacts?.Status ?? tool.ToolResult switch
    {
        null or ChatToolCallStatus.InProgress or ChatToolCallStatus.NotStarted => "running",
        ChatToolCallStatus.Success => "completed",
        ChatToolCallStatus.Blocked => "blocked",
        _ => "failed",
    };

    /// <summary>Calls whose parent call is in the list become its children; the rest are top-level, in order.</summary>
    internal static IReadOnlyList<ChatToolCallNode> GroupNested(IReadOnlyList<ChatTimelineItem> tools)
    {
        var ids = tools.Where(tool => tool.ToolCallId is not null).Select(tool => tool.ToolCallId!).ToHashSet(StringComparer.Ordinal);
        var children = tools.Where(tool => tool.ToolParentCallId is { } parent && ids.Contains(parent) && parent != tool.ToolCallId)
            .ToLookup(tool => tool.ToolParentCallId!, StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        ChatToolCallNode Node(ChatTimelineItem tool) => new(tool,
            tool.ToolCallId is { } id && visited.Add(id) ? children[id].Select(Node).ToArray() : []);
        return tools.Where(tool => tool.ToolParentCallId is not { } parent || !ids.Contains(parent) || parent == tool.ToolCallId)
            .Select(Node).ToArray();
    }

    /// <summary>Keys a row's disclosure state to one session and timeline generation.</summary>
    internal static string ToolRowKey(string? sessionId, long generation, string entryId) => $"{sessionId}|{generation}|{entryId}";
}
