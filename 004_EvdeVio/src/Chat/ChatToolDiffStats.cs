/*
 * Computes added and removed line counts for a tool entry in the chat timeline that is classified
 * as an edit or a write. Resolve classifies the entry and caches the category and final stat per
 * ChatToolInputDetails instance in a weak table. Outcome then shows the live diff while the call
 * is running and the final stat once it completes. Final prefers the result's diff facts, then
 * patch arguments (structured changes, "*** File:"-style patches, or unified/git diffs), then
 * old/new text pairs measured by LineDiff, then the full content of a newly created file.
 * HunkCounter holds the per-hunk state that the patch parsers share.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text.Json.Nodes;
using SelvaVia.Chat;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

internal static class ChatToolDiffStats
{
    /// <summary>
    /// Bounds on work: the line cap per side in LineDiff (its table is old times new lines), the
    /// number of edit pairs in a batch, and the total characters across all pairs.
    /// </summary>
    private const int MaxDiffInputLines = 600;
    private const int MaxLocalDiffPairs = 8;
    private const int MaxLocalDiffInputChars = 120_000;
    /// <summary>
    /// Groups 1 to 4 are the old start, the optional old length, the new start and the optional new
    /// length; HunkCounter.Length treats an omitted length as 1.
    /// </summary>
    private static readonly Regex HunkHeader = new(@"^@@ -(\d+)(?:,(\d+))? \+(\d+)(?:,(\d+))? @@",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a patch marker at the start of any line; when it matches, PatchStat uses
    /// CodexPatchStat instead of the unified parser.
    /// </summary>
    private static readonly Regex CodexPatch = new(@"(?:^|\n)\s*\*\*\* (?:Begin Patch|Update File:|Add File:|Delete File:)",
        RegexOptions.CultureInvariant);
    private static readonly Regex CodexFileHeader = new(@"^\*\*\* (Update|Add|Delete) File: (.+)$",
        RegexOptions.CultureInvariant);
    private static readonly Regex GitHeader = new(@"^diff --git a/(.+) b/(.+)$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Git header lines that can sit between a diff --git line and its hunks; UnifiedPatchStat
    /// skips them so they never reach the hunk counter.
    /// </summary>
    private static readonly Regex GitMetadata = new(@"^index |^new file mode |^deleted file mode |^similarity index ",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Weakly keyed by the details object, so an entry lives only as long as that instance and
    /// needs no eviction.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        ChatToolInputDetails, StatCache> s_cache = new();
    /// <summary>
    /// Per-details memo: the category is redone when the tool name changes, and the final stat when
    /// the (tool name, result facts) pair changes.
    /// </summary>
    private sealed class StatCache
    {
        public string? CategoryToolName;
        public ChatToolActivityCategory? Category;
        /// <summary>
        /// Null means the final stat must be computed again; it is separate from Final because a
        /// null Final can itself be a cached result.
        /// </summary>
        public (string Name, ChatToolResultDiffFacts? Facts)? FinalKey;
        public ChatToolDiffStat? Final;
    }

    /// <summary>
    /// Returns null for non-tool entries, for entries not classified Edit or Write, and whenever no
    /// count can be derived.
    /// </summary>
    internal static ChatToolDiffStat? Resolve(ChatTimelineItem entry)
    {
        if (entry.Kind != ChatTimelineItemKind.Tool) return null;
        var details = entry.ToolInputDetails;
        if (details is null)
        {
            // Without details there is nothing to cache against, and Final gets no arguments, so
            // only the result's diff facts can produce a final stat here.
            var displayCategory = ChatToolActivityPresentation.Classify(
                entry.ToolName, entry.ToolArgs);
            if (displayCategory is ChatToolActivityCategory.Edit
                or ChatToolActivityCategory.Write)
            {
                return Outcome(entry, () => Final(entry.ToolName, displayCategory,
                    null, entry.ToolResultDiffFacts));
            }
            return null;
        }

        var cache = s_cache.GetValue(details, _ => new StatCache());
        // Serializes callers on the same details so the category and final fields change together;
        // the Outcome lambda runs synchronously, so it is still under this lock.
        lock (cache)
        {
            // Clearing FinalKey when the category is redone forces the final stat to be recomputed
            // as well.
            if (cache.Category is null
                || cache.CategoryToolName != entry.ToolName)
            {
                cache.Category = ChatToolActivityPresentation.Classify(
                    entry.ToolName, NativeToolProjector.ReadInputArguments(details)
                    ?? entry.ToolArgs);
                cache.CategoryToolName = entry.ToolName;
                cache.FinalKey = null;
            }
            var category = cache.Category.Value;
            if (category is not (ChatToolActivityCategory.Edit
                or ChatToolActivityCategory.Write))
            {
                return null;
            }

            return Outcome(entry, () =>
            {
                // A completed entry that is rendered again with the same tool name and facts
                // returns the cached stat without parsing again.
                var key = (entry.ToolName, entry.ToolResultDiffFacts);
                if (cache.FinalKey != key)
                {
                    // Lossy input never yields parsed arguments.
                    var args = details.Lossy
                        ? null
                        : ReadToolArguments(details, entry.ToolName);
                    cache.Final = Final(entry.ToolName, category, args,
                        entry.ToolResultDiffFacts);
                    cache.FinalKey = key;
                }
                return cache.Final;
            });
        }
    }

    /// <summary>
    /// With no result yet or a running call, the entry's streamed live diff is shown; a complete
    /// call gets the final stat; any other status gets none.
    /// </summary>
    private static ChatToolDiffStat? Outcome(ChatTimelineItem entry,
        Func<ChatToolDiffStat?> final) => entry.ToolResult switch
    {
        null or ChatToolCallStatus.Running => entry.ToolLiveDiff,
        ChatToolCallStatus.Complete => final(),
        _ => null
    };

    private static ChatToolDiffStat? Final(string toolName,
        ChatToolActivityCategory category, JsonObject? args,
        ChatToolResultDiffFacts? facts)
    {
        var normalized = NormalizeToolName(toolName);
        // Facts that report a diff but lack either count give null rather than falling through to
        // parsing the arguments.
        if (facts?.HasDiff == true)
        {
            return facts.Added is { } added && facts.Removed is { } removed
                ? new ChatToolDiffStat(added, removed) : null;
        }
        if (IsPatchTool(normalized))
        {
            return args is not null ? PatchStat(args) : null;
        }
        if (args is null) return null;
        // Only the str_replace editor tools carry a command: insert and undo_edit give no stat,
        // and create reads file_text instead of content.
        var command = IsTextEditorTool(normalized)
            ? ReadString(args, "command")?.Trim().ToLowerInvariant() : null;
        if (category == ChatToolActivityCategory.Edit)
            return command is "insert" or "undo_edit" ? null : EditStat(args);
        // Write content counts as added lines only for a created file, e.g. "a\nb\n" gives 2 added
        // and 0 removed; a write without create facts or a create command gives null.
        if (facts?.Changed == false) return null;
        var content = ReadString(args, command == "create"
            ? "file_text" : "content");
        if (content is null || Unreliable(content)) return null;
        return facts?.Created == true || command == "create"
            ? new ChatToolDiffStat(SplitLines(content).Count, 0) : null;
    }

    /// <summary>
    /// Takes a batch under "edits" or treats the args themselves as one edit, with each side looked
    /// up under several key spellings. Pairs missing a side are skipped, but cut text, too many
    /// entries, an exceeded budget or a LineDiff overflow makes the whole stat null, not partial.
    /// </summary>
    private static ChatToolDiffStat? EditStat(JsonObject args)
    {
        var edits = args["edits"] is JsonArray batch
            ? batch.ToArray() : new JsonNode?[] { args };
        var budget = 0;
        long added = 0, removed = 0;
        var hunks = 0;
        for (var index = 0; index < edits.Length; index++)
        {
            // The limit counts array entries, including ones skipped below, so a ninth entry of
            // any kind aborts.
            if (index >= MaxLocalDiffPairs) return null;
            if (edits[index] is not JsonObject edit) continue;
            var old = ReadText(edit, "oldText", "old_string", "oldString", "old_str");
            var replacement = ReadText(edit, "newText", "new_string",
                "newString", "new_str");
            if (old is null || replacement is null) continue;
            if (Unreliable(old) || Unreliable(replacement)) return null;
            // Checked before the inputs are split: too much input stands the chip down.
            budget += old.Length + replacement.Length;
            if (budget > MaxLocalDiffInputChars) return null;
            if (LineDiff(old, replacement) is not { } edited) return null;
            added += edited.Added;
            removed += edited.Removed;
            hunks++;
        }
        // No usable pair gives null rather than 0/0.
        return hunks > 0 ? new ChatToolDiffStat(added, removed) : null;
    }

    /// <summary>
    /// Line count of added and removed lines between two texts, used when completion has
    /// no edit-result facts.
    /// </summary>
    internal static ChatToolDiffStat? LineDiff(string oldText, string newText)
    {
        // Trims shared leading and trailing lines, then runs a longest-common-subsequence table
        // over the middle with two rolling rows; middle lines outside the subsequence count as
        // added (new side) or removed (old side).
        var old = SplitLines(oldText);
        var current = SplitLines(newText);
        // Identical texts give 0/0 even above the line cap; otherwise more than MaxDiffInputLines
        // lines on either side gives null.
        if (old.SequenceEqual(current, StringComparer.Ordinal))
        {
            return new ChatToolDiffStat(0, 0);
        }
        if (old.Count > MaxDiffInputLines || current.Count > MaxDiffInputLines) return null;

        var prefix = 0;
        while (prefix < old.Count && prefix < current.Count
            && string.Equals(old[prefix], current[prefix], StringComparison.Ordinal))
        {
            prefix++;
        }
        var suffix = 0;
        // Subtracting prefix keeps the suffix from reusing lines the prefix matched, e.g. old "a"
        // and new "a\na" give prefix 1, suffix 0 and one added line.
        while (suffix < old.Count - prefix && suffix < current.Count - prefix
            && string.Equals(old[old.Count - 1 - suffix],
                current[current.Count - 1 - suffix], StringComparison.Ordinal))
        {
            suffix++;
        }
        var oldCount = old.Count - prefix - suffix;
        var newCount = current.Count - prefix - suffix;
        // Index 0 of both rows stays 0 as the empty-prefix column; after each swap, previous holds
        // the row just finished.
        var previous = new int[newCount + 1];
        var row = new int[newCount + 1];
        for (var oldIndex = 1; oldIndex <= oldCount; oldIndex++)
        {
            for (var newIndex = 1; newIndex <= newCount; newIndex++)
            {
                row[newIndex] = string.Equals(
                    old[prefix + oldIndex - 1], current[prefix + newIndex - 1],
                    StringComparison.Ordinal)
                    ? previous[newIndex - 1] + 1
                    : Math.Max(previous[newIndex], row[newIndex - 1]);
            }
            (previous, row) = (row, previous);
        }
        // Example: old a,b,c and new a,x,c give prefix 1 and suffix 1, leaving b against x with a
        // common length of 0, so the result is 1 added and 1 removed.
        var unchanged = previous[newCount];
        return new ChatToolDiffStat(newCount - unchanged, oldCount - unchanged);
    }

    private static ChatToolDiffStat? PatchStat(JsonObject args)
    {
        // Structured change stats take precedence over raw patch text.
        if (args["changes"] is JsonArray changes
            && StructuredPatchStat(changes) is { } stat)
        {
            return stat;
        }
        // If the structured stats are absent or fail, the text is read from "patch", then "input",
        // then "diff".
        var text = ReadString(args, "patch") ?? ReadString(args, "input")
            ?? ReadString(args, "diff");
        if (text is null || Unreliable(text)) return null;
        var lines = SplitLines(text);
        return CodexPatch.IsMatch(text) ? CodexPatchStat(lines)
            : UnifiedPatchStat(lines);
    }

    /// <summary>
    /// Entries without a path are ignored and not counted. A reported stat with both counts is used
    /// as is. Otherwise the entry's diff is read: "add" counts every line as added, "delete" every
    /// line as removed, and other kinds go through hunk headers. A missing or cut diff makes the
    /// whole result null.
    /// </summary>
    private static ChatToolDiffStat? StructuredPatchStat(JsonArray changes)
    {
        long added = 0, removed = 0;
        var count = 0;
        foreach (var node in changes)
        {
            if (node is not JsonObject change || ReadString(change, "path") is null) continue;
            count++;
            // Kind is either an object with a "type" field or a plain string.
            var kind = change["kind"] is JsonObject typed
                ? ReadString(typed, "type")
                : ReadString(change, "kind");
            if (change["stat"] is JsonObject reported
                && ReadCount(reported, "added") is { } reportedAdded
                && ReadCount(reported, "removed") is { } reportedRemoved)
            {
                added += reportedAdded;
                removed += reportedRemoved;
                continue;
            }
            var diff = ReadText(change, "diff");
            if (diff is null || Unreliable(diff)) return null;
            var changed = SplitLines(diff);
            if (kind == "add")
            {
                added += changed.Count;
            }
            else if (kind == "delete")
            {
                removed += changed.Count;
            }
            else
            {
                var hunk = new HunkCounter();
                foreach (var line in changed)
                {
                    // Without unnumbered mode, lines before the first @@ header are ignored.
                    hunk.Count(line, allowUnnumbered: false);
                }
                added += hunk.Added;
                removed += hunk.Removed;
            }
        }
        return count > 0 ? new ChatToolDiffStat(added, removed) : null;
    }

    /// <summary>
    /// Splits on CRLF, CR and LF only; other separators (form feed, vertical tab,
    /// U+0085/U+2028/U+2029) stay inside lines. A single trailing empty line is dropped.
    /// </summary>
    private static List<string> SplitLines(string text)
    {
        // CRLF is replaced first so it becomes one break, not two: "a\r\nb\r\n" becomes
        // ["a","b",""], then ["a","b"]. Empty text gives no lines, and "\n" gives one empty line.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        if (normalized.Length == 0) return new();
        var lines = normalized.Split('\n').ToList();
        if (lines.Count > 1 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>
    /// A file header sets the current operation, and a Delete anywhere makes the stat null. Add
    /// lines starting with '+' count as added. Update lines go to the hunk counter in unnumbered
    /// mode, so +/- lines count even without @@ headers. Lines before the first header and other
    /// "*** " lines are skipped.
    /// </summary>
    private static ChatToolDiffStat? CodexPatchStat(IReadOnlyList<string> lines)
    {
        string? operation = null;
        var files = 0;
        var hunk = new HunkCounter();
        long added = 0;
        foreach (var rawLine in lines)
        {
            // Update lines keep their leading marker character, so only trailing whitespace is
            // trimmed; other lines are fully trimmed for header matching.
            var line = operation == "update" ? rawLine.TrimEnd() : rawLine.Trim();
            var header = CodexFileHeader.Match(line);
            if (header.Success)
            {
                operation = header.Groups[1].Value.ToLowerInvariant();
                if (operation == "delete") return null;
                // Reset only ends the current hunk; Added and Removed keep accumulating, so the
                // totals cover every file in the patch.
                hunk.Reset();
                files++;
            }
            else if (operation is not null && !line.StartsWith("*** ", StringComparison.Ordinal))
            {
                if (operation == "add" && rawLine.StartsWith('+')) added++;
                else if (operation == "update") hunk.Count(rawLine, allowUnnumbered: true);
            }
        }
        return files > 0 ? new ChatToolDiffStat(added + hunk.Added, hunk.Removed) : null;
    }

    /// <summary>
    /// Counting starts only after a diff --git header or a ---/+++ pair. The +++ line is consumed
    /// so it is not read as an added line, and the pair check is skipped inside a hunk so a removed
    /// "-- x" line is not taken as a header.
    /// </summary>
    private static ChatToolDiffStat? UnifiedPatchStat(IReadOnlyList<string> lines)
    {
        var git = false;
        var hunk = new HunkCounter();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (GitHeader.IsMatch(line))
            {
                git = true;
                hunk.Reset();
            }
            else if (!hunk.InHunk && line.StartsWith("--- ", StringComparison.Ordinal)
                && index + 1 < lines.Count
                && lines[index + 1].StartsWith("+++ ", StringComparison.Ordinal))
            {
                git = true;
                index++;
            }
            else if (!GitMetadata.IsMatch(line) && git)
            {
                hunk.Count(line, allowUnnumbered: false);
            }
        }
        // Text with +/- lines but no header at all gives null.
        return git ? new ChatToolDiffStat(hunk.Added, hunk.Removed) : null;
    }

    /// <summary>
    /// Text flagged as cut for display would give a partial count, so callers return no stat for
    /// it.
    /// </summary>
    internal static bool Unreliable(string text)
        => NativeToolProjector.IsCutDisplayText(text);

    /// <summary>Strips leading namespace prefixes and normalizes separators to underscores.</summary>
    internal static string NormalizeToolName(string? toolName)
    {
        // Prefixes are stripped in list order, so "functions.mcp.x" becomes "x", but
        // "mcp.functions.x" only loses "mcp.".
        var name = (toolName ?? string.Empty).Trim().ToLowerInvariant();
        foreach (var prefix in new[] { "functions.", "tools.", "mcp." })
        {
            if (name.StartsWith(prefix, StringComparison.Ordinal)) name = name[prefix.Length..];
        }
        return name.Replace('-', '_').Replace(' ', '_');
    }

    /// <summary>
    /// "my-apply-patch" normalizes to my_apply_patch and matches through the suffix test.
    /// </summary>
    internal static bool IsPatchTool(string normalizedName)
        => normalizedName == "apply_patch" || normalizedName == "applypatch" || normalizedName == "patch"
            || normalizedName.EndsWith("_apply_patch", StringComparison.Ordinal);

    /// <summary>Reads the structured tool arguments; raw non-JSON patch text is wrapped as input.</summary>
    internal static JsonObject? ReadToolArguments(ChatToolInputDetails? details, string? toolName)
    {
        // The fallback applies only to patch tools whose raw text does not start with '{'; for
        // example, raw "*** Begin Patch" text becomes {"input": raw}, which PatchStat reads under
        // "input".
        var parsed = NativeToolProjector.ReadInputArguments(details);
        if (parsed is not null) return parsed;
        if (details is null || details.Unavailable) return null;
        var raw = details.Text;
        if (raw is null || string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith('{')
            || !IsPatchTool(NormalizeToolName(toolName))) return null;
        return new JsonObject { ["input"] = raw };
    }

    private static bool IsTextEditorTool(string normalizedName)
        => normalizedName is "str_replace_editor" or "str_replace_based_edit_tool";

    private static string? ReadText(JsonObject source, params string[] keys)
    {
        foreach (var key in keys)
        {
            // The first key holding a string wins; a key with a non-string value is passed over
            // for the next spelling.
            if (source[key] is JsonValue value && value.TryGetValue<string>(out var text)) return text;
        }
        return null;
    }

    private static string? ReadString(JsonObject source, string key)
    {
        var value = ReadText(source, key);
        // Whitespace-only values count as absent.
        return value is null || string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static long? ReadCount(JsonObject source, string key)
        => source[key] is JsonValue value && value.TryGetValue<double>(out var count)
            && count >= 0 && double.IsFinite(count) ? (long)Math.Truncate(count) : null;

    /// <summary>
    /// On an @@ header, the counter enters a hunk with the remaining old and new line counts from
    /// that header. Context and -/+ lines decrement them, and the hunk closes when both reach zero,
    /// so later lines such as the next file's headers are not counted. A header the regex cannot
    /// parse leaves the counts null, so the hunk never closes by count.
    /// </summary>
    internal sealed class HunkCounter
    {
        internal long Added { get; private set; }
        internal long Removed { get; private set; }
        internal bool InHunk => _inHunk;
        private bool _inHunk;
        private long? _oldLeft;
        private long? _newLeft;

        internal void Reset() => _inHunk = false;

        internal void Count(string raw, bool allowUnnumbered) {
            if (raw.StartsWith("@@", StringComparison.Ordinal))
            {
                var match = HunkHeader.Match(raw);
                _inHunk = true;
                _oldLeft = match.Success ? Length(match.Groups[2]) : null;
                _newLeft = match.Success ? Length(match.Groups[4]) : null;
                return;
            }
            if (!_inHunk && !allowUnnumbered) return;
            // In unnumbered mode an empty line counts as context; otherwise its '\0' code fails
            // the marker test and it is ignored.
            var code = raw.Length == 0 ? (allowUnnumbered ? ' ' : '\0') : raw[0];
            if (code is not (' ' or '+' or '-')) return;
            if (code == '+') Added++;
            if (code == '-') Removed++;
            if (!_inHunk) return;
            // Context decrements both sides, '-' only the old side and '+' only the new side; "@@
            // -1,2 +1,3 @@" followed by " a", "-b", "+c", "+d" closes after "+d".
            if (code != '+' && _oldLeft is { } oldLeft) _oldLeft = Math.Max(0, oldLeft - 1);
            if (code != '-' && _newLeft is { } newLeft) _newLeft = Math.Max(0, newLeft - 1);
            if (_oldLeft == 0 && _newLeft == 0) _inHunk = false;
        }

        /// <summary>
        /// An omitted length means one line, so "@@ -5 +5 @@" expects one line on each side.
        /// </summary>
        private static long Length(Group group)
            => group.Success && long.TryParse(group.Value, out var value) ? value : 1;
    }

}
