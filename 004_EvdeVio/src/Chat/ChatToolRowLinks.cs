/*
 * Decides whether a chat tool-call row gets an openable file link, and whether a session key may
 * be opened as a subagent or handoff child. WorkspaceFilePath filters the entry, then caches one
 * computed path per ChatToolInputDetails instance. ComputeWorkspaceFilePath keeps only edit, read
 * and write tools, and takes the path either from a single patch operation or from the first
 * usable path-like argument. Candidate paths go through WorkspaceRelativePath, which rejects
 * anything not strictly workspace-relative. For patch tools, PatchOperations reads structured
 * "changes" first, then Codex-style or Git/unified patch text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

internal static class ChatToolRowLinks
{
    /// <summary>
    /// Candidate paths longer than this are rejected by UsablePath rather than truncated.
    /// </summary>
    private const int MaxLinkPathChars = 4096;

    // One cached path per immutable ChatToolInputDetails, recomputed whenever
    // the tool name or the display-args reference changes.
    private static readonly ConditionalWeakTable<ChatToolInputDetails, PathCache> s_pathCache = [];

    /// <summary>
    /// A mutable holder, locked while read or written, so that Key and Value always describe the
    /// same computation.
    /// </summary>
    private sealed class PathCache
    {
        /// <summary>
        /// Null until the first computation. It holds the tool name and the args object that
        /// produced Value.
        /// </summary>
        internal (string ToolName, JsonObject Args)? Key;
        internal string Value;
    }

    // Deliberately inert: only exact, immutable operation paths acquire an
    // openable action.
    internal static string WorkspaceFilePath(ChatTimelineItem entry)
    {
        // Only tool-call entries qualify, and "sessions_yield" calls never get a file link.
        if (entry.Kind != ChatTimelineItemKind.ToolCall || entry.ToolName == "sessions_yield") return null;
        var details = entry.ToolInputDetails;
        // Without details there is no cache key, so the path is recomputed on every call.
        if (details is null) return ComputeWorkspaceFilePath(entry.ToolName, null, entry.ToolArgs);

        // The weak table ties the cache's lifetime to the details instance, so it needs no
        // explicit eviction.
        var cache = s_pathCache.GetValue(details, _ => new PathCache());
        lock (cache)
        {
            var key = (entry.ToolName, entry.ToolArgs);
            // Args are compared by reference, so a new JsonObject with identical content still
            // forces a recompute.
            if (cache.Key is not { } cached || cached.ToolName != key.ToolName || !ReferenceEquals(cached.Args, key.ToolArgs))
            {
                cache.Value = ComputeWorkspaceFilePath(entry.ToolName, details, entry.ToolArgs);
                cache.Key = key;
            }
            return cache.Value;
        }
    }

    private static string ComputeWorkspaceFilePath(
        string toolName, ChatToolInputDetails details, JsonObject displayArgs)
    {
        var args = ChatToolDiffStats.ReadToolArguments(details, toolName);
        // Falls back to the display args when the tool arguments cannot be read from the details.
        var kind = ChatToolActivityPresentation.Classify(toolName, args ?? displayArgs);
        if (kind is not (ChatToolActivityCategory.Edit
            or ChatToolActivityCategory.Read or ChatToolActivityCategory.Write)) return null;

        if (ChatToolDiffStats.IsPatchTool(ChatToolDiffStats.NormalizeToolName(toolName)))
        {
            // Several files, a delete, or a rename do not make one openable file.
            if (args is null || PatchOperations(args) is not [{ Operation: not "delete", MovedFrom: null } operation]) return null;
            return WorkspaceRelativePath(operation.Path);
        }

        // Parsed arguments are checked before display args. A null source is skipped through the
        // null-conditional indexer.
        foreach (var source in new[] { args, displayArgs })
        {
            // Keys are tried in PathKeys order, and the first one whose string value survives
            // WorkspaceRelativePath wins.
            foreach (var key in PathKeys)
            {
                if (source?[key] is JsonValue { } value
                    && value.TryGetValue(out string path)
                    && WorkspaceRelativePath(path) is { } relative) return relative;
            }
        }
        return null;
    }

    // Rooted, home-relative, drive or scheme, escaping, cut, and oversized
    // paths stay inert.
    internal static string WorkspaceRelativePath(string path)
    {
        if (!UsablePath(path)) return null;

        // Backslashes become slashes, so "src\\app\\x.cs" is handled as "src/app/x.cs".
        var normalized = path.Trim().Replace('\\', '/');
        // A colon anywhere rejects drive letters such as "C:/x" and schemes such as "file:x".
        if (normalized.StartsWith('/') || normalized.StartsWith('~') || normalized.Contains(':'))
            return null;

        var relative = new List<string>();
        foreach (var part in normalized.Split('/'))
        {
            if (part is "" or ".") continue;
            // ".." pops one kept segment. "src/./lib/../y.cs" becomes "src/y.cs", while
            // "a/../../b" returns null because it climbs above the root.
            if (part == "..")
            {
                if (relative.Count == 0) return null;
                relative.RemoveAt(relative.Count - 1);
                continue;
            }
            relative.Add(part);
        }
        // Input made only of separators and dots, such as "./", leaves no segment and returns
        // null.
        return relative.Count == 0 ? null : string.Join('/', relative);
    }

    // Only a non-archived direct subagent child of the parent session, other
    // than the parent itself, is openable.
    internal static bool IsOpenableSubagent(
        IEnumerable<ChatThread> threads, string parentSession, string key) =>
        key != parentSession && threads.Any(thread =>
            thread.IsSubagent && !thread.IsArchived &&
            thread.ParentSessionKey == parentSession &&
            string.Equals(thread.Id, key, StringComparison.Ordinal));

    // Openable only while the parent session is the selected one.
    internal static bool IsOpenableSubagent(IEnumerable<ChatThread> threads, string selectedParentSession, string parentSession, string key) =>
        string.Equals(selectedParentSession, parentSession, StringComparison.Ordinal) &&
        IsOpenableSubagent(threads, parentSession, key);

    // Like IsOpenableSubagent, but any non-archived direct child qualifies.
    internal static bool IsOpenableHandoffChild(IEnumerable<ChatThread> threads, string selectedParentSession, string parentSession, string key) =>
        string.Equals(selectedParentSession, parentSession, StringComparison.Ordinal) &&
        key != parentSession && threads.Any(thread =>
            !thread.IsArchived &&
            thread.ParentSessionKey == parentSession &&
            string.Equals(thread.Id, key, StringComparison.Ordinal));

    private static bool UsablePath(string path) =>
        !string.IsNullOrWhiteSpace(path) && path.Length <= MaxLinkPathChars &&
        !path.Contains('\n') &&
        !path.Contains(@"\u{", StringComparison.Ordinal) &&
        !path.EndsWith("...", StringComparison.Ordinal) &&
        !path.Contains('…') && !path.Contains("***", StringComparison.Ordinal) &&
        !NativeToolProjector.IsCutDisplayText(path);

    private sealed record PatchOperation(string Operation, string Path, string MovedFrom);

    private static readonly string[] PathKeys = ["path", "file_path", "filePath", "notebook_path"];

    /// <summary>
    /// Matches Codex patch markers at the start of any line, allowing leading whitespace, anywhere
    /// in the text.
    /// </summary>
    private static readonly Regex CodexPatch = new("(?:^|\\n)\\s*\\*\\*\\* (?:Begin Patch|Update File:|Add File:|Delete File:)",
        RegexOptions.CultureInvariant);
    private static readonly Regex CodexFileHeader = new("^\\*\\*\\* (Update|Add|Delete) File: (.+)$", RegexOptions.CultureInvariant);
    private static readonly Regex CodexMove = new("^\\*\\*\\* Move to: (.+)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the a/ and b/ paths of a Git header. Because both groups are greedy, paths
    /// containing " b/" can split ambiguously.
    /// </summary>
    private static readonly Regex GitHeader = new("^diff --git a/(.+) b/(.+)$", RegexOptions.CultureInvariant);

    // Structured changes come first; otherwise Codex and Git patch text is
    // parsed, using final destinations for moved files.
    private static List<PatchOperation> PatchOperations(JsonObject args)
    {
        var operations = new List<PatchOperation>();
        // Each change needs a non-blank "path". Its kind may be an object with "type" and optional
        // move fields, or a plain string.
        if (args["changes"] as JsonArray is { } changes)
        {
            foreach (var node in changes)
            {
                if (node is not JsonObject change) continue;
                var path = ReadString(change, "path")?.Trim();
                if (path is null) continue;
                if (change["kind"] is JsonObject kind)
                {
                    var type = ReadString(kind, "type");
                    // Any type other than "add" or "delete", including a missing one, counts as
                    // "update".
                    var operation = type is "add" or "delete" ? type : "update";
                    var moved = (ReadString(kind, "move_path") ?? ReadString(kind, "movePath"))?.Trim();
                    // A move to a different path records the destination as Path and the original
                    // as MovedFrom. A move_path equal to path is treated as no move.
                    operations.Add(moved is { } movePath && movePath != path
                        ? new PatchOperation(operation, movePath, path)
                        : new PatchOperation(operation, path, null));
                    continue;
                }
                // Some callers use a plain kind string.
                var flat = ReadString(change, "kind");
                var op = flat is "add" or "delete" ? flat : "update";
                operations.Add(new PatchOperation(op, path, null));
            }
            // A "changes" array that yields no usable entry falls through to patch text parsing.
            if (operations.Count > 0) return operations;
        }

        // Text keys are tried in the order "patch", "input", "diff", taking the first non-blank
        // string.
        var raw = ReadString(args, "patch") ?? ReadString(args, "input") ?? ReadString(args, "diff");
        // A cut display property must never become a file authority.
        if (raw is null || NativeToolProjector.IsCutDisplayText(raw)) return null;

        // Carriage returns remain row text; only this copy normalises endings.
        var lines = raw.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // This is decided once for the whole text. When it is true, every line is handled only by
        // the Codex branch and Git headers are ignored.
        var codex = CodexPatch.IsMatch(raw);
        var unifiedPending = false;
        var hunk = new ChatToolDiffStats.HunkCounter();
        for (var index = 0; index < lines.Length; index++)
        {
            var rawLine = lines[index];
            if (codex)
            {
                // After an update header only trailing whitespace is trimmed, so a "*** Move to:"
                // line must start in the first column to match.
                var line = operations is { Count: >= 1 } && operations[^1] is { Operation: "update" }
                    ? rawLine.TrimEnd() : rawLine.Trim();
                // The verb is lowercased, so "Update" becomes "update" and matches the operation
                // names used elsewhere.
                if (CodexFileHeader.Match(line) is { Success: true } file)
                    operations.Add(new PatchOperation(file.Groups[1].Value.ToLowerInvariant(), file.Groups[2].Value.Trim(), null));
                else if (operations is { Count: >= 1 } && operations[^1] is { Operation: "update" } codexOp
                         && CodexMove.Match(line) is { Success: true } move)
                    operations[^1] = codexOp with { Path = move.Groups[1].Value.Trim(), MovedFrom = codexOp.Path };
                continue;
            }
            if (GitHeader.Match(rawLine) is { Success: true } git)
            {
                operations.Add(new PatchOperation("update", git.Groups[2].Value,
                    git.Groups[1].Value != git.Groups[2].Value ? git.Groups[1].Value : null));
                // A following "---"/"+++" pair will replace this Git-derived operation, because it
                // can show /dev/null for adds and deletes.
                unifiedPending = true;
                hunk.Reset();
                continue;
            }
            // Once a hunk starts, a later "---"/"+++" pair appends a new operation instead of
            // replacing the Git one.
            if (rawLine.StartsWith("@@", StringComparison.Ordinal)) unifiedPending = false;
            // While the counter reports being inside a hunk, a line starting with "--- " is hunk
            // content, not a file header.
            if (!hunk.InHunk && rawLine.StartsWith("--- ", StringComparison.Ordinal) &&
                index + 1 < lines.Length && lines[index + 1].StartsWith("+++ ", StringComparison.Ordinal))
            {
                var old = UnifiedPath(rawLine[4..]);
                var @new = UnifiedPath(lines[index + 1][4..]);
                // For example, "--- /dev/null" with "+++ b/x.cs" gives an "add" of x.cs, and a
                // /dev/null new side gives a "delete" that keeps the old path as target.
                var op = old == "/dev/null" ? "add" : @new == "/dev/null" ? "delete" : "update";
                var target = @new == "/dev/null" ? old : @new;
                var moved = op == "update" && old != @new ? old : null;
                var header = new PatchOperation(op, target, moved);
                if (unifiedPending) operations[^1] = header; else operations.Add(header);
                unifiedPending = false;
                // Skips the "+++ " line, which has just been consumed.
                index++;
            }
            else if (operations.Count > 0) hunk.Count(rawLine, false);
        }
        return operations.Count > 0 ? operations : null;
    }

    private static string UnifiedPath(string raw)
    {
        // Drops anything after the first tab, then strips one "a/" or "b/" prefix, so "a/src/x.cs"
        // becomes "src/x.cs".
        var path = raw.Split('\t', 2)[0].Trim();
        return path.StartsWith("a/", StringComparison.Ordinal) || path.StartsWith("b/", StringComparison.Ordinal)
            ? path[2..] : path;
    }

    /// <summary>
    /// Returns null for a missing key, a non-string value, or blank text.
    /// </summary>
    private static string ReadString(JsonObject source, string key) =>
        source[key] is JsonValue value && value.TryGetValue(out string text) && !string.IsNullOrWhiteSpace(text) ? text : null;
}
