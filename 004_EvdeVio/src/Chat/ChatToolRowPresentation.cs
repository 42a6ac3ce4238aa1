/*
 * Turns one persisted tool call into a ChatToolRowView. It first normalizes the tool name and
 * classifies the call, then reads arguments from the parsed input details before falling back to
 * ToolArgs. Command rows prefer a title for known shell tools; otherwise they unwrap an `sh -c`
 * wrapper and strip leading set, export and cd stages. Patch rows parse structured changes or
 * patch text into sections and pick a verb from the operations and the run state. Subagent
 * launches find their child thread through a key read from the tool output. Parsed details, child
 * keys and patch sections are memoized in ConditionalWeakTables keyed by object reference, so
 * rendering the same item again reuses earlier work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// Resolves a persisted tool invocation into an outcome-bearing row. Bash title,
/// file edit/write events, and subagent launches are first-class data in the
/// gateway session; none of this reads model text or terminal buffers.
/// </summary>
internal static class ChatToolRowPresentation
{
    /// <summary>
    /// Number of lines PreviewOutput keeps before it reports the rest as hidden.
    /// </summary>
    private const int OutputPreviewLines = 12;
    private const int MaxTitleChars = 120;
    private const int MaxCommandChars = 200;
    /// <summary>
    /// Tool outputs longer than this are not parsed when looking for a child session key.
    /// </summary>
    private const int MaxParsedOutputChars = 64 * 1024;
    /// <summary>
    /// Caps how many leading preamble commands are removed. With 4, "cd a &amp;&amp; cd b
    /// &amp;&amp; cd c &amp;&amp; cd d &amp;&amp; make" becomes "make", but a fifth cd would stay
    /// in front.
    /// </summary>
    private const int MaxPreambleStages = 4;
    /// <summary>
    /// IsCut treats text ending with this marker, or containing SuppressedMarker, as incomplete, so
    /// no command or patch row is built from it.
    /// </summary>
    private const string CutMarker = "…[truncated]";
    private const string SuppressedMarker = "full text suppressed]";

    /// <summary>
    /// Tools whose "title" argument, when present, is shown instead of their command text.
    /// </summary>
    private static readonly HashSet<string> s_titledCommandTools = new(StringComparer.Ordinal)
    { "bash", "exec", "shell", "run_command", "run_terminal_cmd", "powershell", "pwsh", "system.run" };
    /// <summary>
    /// Values are boxed so that a null result, such as text that is not a JSON object, is cached
    /// too and not parsed again.
    /// </summary>
    private static readonly ConditionalWeakTable<ChatToolInputDetails, StrongBox<JsonObject>> s_details = new();
    private static readonly ConditionalWeakTable<string, StrongBox<string>> s_childKeys = new();
    private static readonly ConditionalWeakTable<string, List<PatchSection>> s_patchText = new();
    private static readonly ConditionalWeakTable<JsonArray, List<PatchSection>> s_patchChanges = new();
    /// <summary>
    /// Matches forms like `sh -c '…'`, `bash -lc "…"` or `/usr/bin/zsh -c '…'`. Group 1 is the
    /// quote, which must also close the string, and group 2 is the wrapped command.
    /// </summary>
    private static readonly Regex s_shellWrapper = new(
        """^\s*(?:/(?:usr/)?bin/)?(?:ba|z|da)?sh\s+-l?c\s+(['"])([\s\S]+)\1\s*$""",
        RegexOptions.CultureInvariant);
    private static readonly Regex s_whitespace = new(@"\s+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only names like "read_file" match; DisplayName title-cases these and returns all other names
    /// unchanged.
    /// </summary>
    private static readonly Regex s_snakeName = new("^[a-z][a-z0-9]*(?:_[a-z0-9]+)*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Headers such as "*** Update File: src/a.cs"; group 1 is the operation and group 2 the path.
    /// </summary>
    private static readonly Regex s_codexFile = new(@"^\*\*\* (Update|Add|Delete) File: (.+)$", RegexOptions.CultureInvariant);
    private static readonly Regex s_codexMove = new(@"^\*\*\* Move to: (.+)$", RegexOptions.CultureInvariant);
    private static readonly Regex s_gitHeader = new(@"^diff --git a/(.+) b/(.+)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Groups 1 and 2 capture the old and new line counts; a missing count means one line, as
    /// HunkCount applies.
    /// </summary>
    private static readonly Regex s_hunkHeader = new(@"^@@ -\d+(?:,(\d+))? \+\d+(?:,(\d+))? @@", RegexOptions.CultureInvariant);

    /// <summary>
    /// A trailing newline does not count as a line. Fifteen lines ending in '\n' split into 16
    /// pieces, so totalLines is 15 and the result is the first 12 lines with 3 hidden. At most 12
    /// lines return the whole text and 0.
    /// </summary>
    public static (string Visible, int TotalLines) PreviewOutput(string output)
    {
        string[] lines = output.Split('\n');
        var totalLines = lines.Length - (output.EndsWith('\n') ? 1 : 0);
        if (totalLines <= OutputPreviewLines) return (output, 0);
        return (string.Join('\n', lines.Take(OutputPreviewLines)).TrimEnd('\r'),
            totalLines - OutputPreviewLines);
    }

    /// <summary>
    /// Every path returns a view; when nothing can be shown, all fields are null and the count is
    /// 0.
    /// </summary>
    public static ChatToolRowView Resolve(
        ChatTimelineItem entry,
        IReadOnlyList<ChatThread>? children = null)
    {
        string name = Normalize(entry.ToolName);
        // Spawn calls only ever fill the subagent field, even when no subagent can be resolved.
        if (name == "sessions_spawn")
        {
            return ResolveSubagent(entry, children) is { } subagent
                ? new(null, null, null, null, null, 0, subagent)
                : new(null, null, null, null, null, 0, null);
        }
        // Classification sees the parsed details when they form a JSON object, and otherwise the
        // raw ToolArgs.
        ChatToolActivityCategory category = ChatToolActivityPresentation.Classify(entry.ToolName, Details(entry) ?? entry.ToolArgs);
        // An unclassified tool that still carries a command is shown as a command row.
        if (category == ChatToolActivityCategory.Generic && entry.ToolInputDetails?.Command is not null)
        {
            category = ChatToolActivityCategory.Command;
        }
        // A missing result counts as running, like Pending. Failed and Blocked are neither running
        // nor succeeded, which selects the base verb in MutationVerb.
        bool running = entry.ToolResult is null or ChatToolCallStatus.Pending;
        bool succeeded = entry.ToolResult == ChatToolCallStatus.Succeeded;
        switch (category)
        {
            case ChatToolActivityCategory.Command:
                // Only known shell tools may use a title; any other tool goes straight to its
                // command text.
                string title = s_titledCommandTools.Contains(name) ? Clean(String(entry, "title"), MaxTitleChars) : "";
                if (title.Length > 0) return new(title, null, null, null, null, 0, null);
                string? command = entry.ToolInputDetails?.Command ?? String(entry, "command");
                // Truncated or suppressed command text gives an empty row rather than a partial
                // command.
                if (string.IsNullOrWhiteSpace(command) || IsCut(command)) return new(null, null, null, null, null, 0, null);
                Match shell = s_shellWrapper.Match(command);
                // `bash -lc 'cd repo && npm test'` yields the body `cd repo && npm test`, and
                // stripping leaves `npm test`.
                string inner = StripShellPreamble(shell.Success ? shell.Groups[2].Value : command);
                // If stripping removed everything, as with `export X=1`, the original full command
                // is shown instead.
                command = Clean(inner.Length > 0 ? inner : command, MaxCommandChars);
                return command.Length > 0 ? new(null, command, null, null, null, 0, null) : new(null, null, null, null, null, 0, null);
            // This guarded case must stay above the plain Edit case; patch-style names go to
            // ResolvePatch, and other edit tools fall through to single-file handling.
            case ChatToolActivityCategory.Edit when name is "apply_patch" or "applypatch" or "patch" || name.EndsWith("_apply_patch", StringComparison.Ordinal):
                return ResolvePatch(entry, running, succeeded);
            case ChatToolActivityCategory.Edit:
            case ChatToolActivityCategory.Read:
            case ChatToolActivityCategory.Write:
                string? path = Path(entry);
                if (path is null) return new(null, null, null, null, null, 0, null);
                (string fileName, string location) = SplitPath(path);
                // Read has one fixed verb, while Write and Edit change tense with the run state.
                ChatToolRowVerb fileVerb = category switch
                {
                    ChatToolActivityCategory.Read => ChatToolRowVerb.Read,
                    ChatToolActivityCategory.Write => MutationVerb("write", running, succeeded),
                    _ => MutationVerb("update", running, succeeded),
                };
                return new(null, null, fileVerb, fileName, location, 0, null);
            case ChatToolActivityCategory.Search:
                // The pattern comes from "pattern", then "query", then "glob". When it is empty,
                // the scope becomes the main text with no location.
                string? pattern = Clean(String(entry, "pattern") ?? String(entry, "query") ?? String(entry, "glob"));
                string? scope = Path(entry) is { } target && Clean(target) is { Length: > 0 } cleaned ? cleaned : null;
                if (pattern.Length == 0 && scope is null) return new(null, null, null, null, null, 0, null);
                return pattern.Length > 0
                    ? new(null, null, ChatToolRowVerb.Searched, pattern, scope, 0, null)
                    : new(null, null, ChatToolRowVerb.Searched, scope, null, 0, null);
            case ChatToolActivityCategory.Fetch:
                string? url = Clean(String(entry, "url"));
                return url.Length > 0 ? new(null, null, ChatToolRowVerb.Fetched, url, null, 0, null) : new(null, null, null, null, null, 0, null);
            default:
                return new(null, null, null, null, null, 0, null);
        }
    }

    /// <summary>
    /// "read_file" becomes "Read File". "ReadFile" or "read-file" fail the snake-case check and
    /// come back trimmed but unchanged. The regex rules out empty parts, so part[0] always exists.
    /// </summary>
    public static string DisplayName(string? toolName)
    {
        string clean = (toolName ?? string.Empty).Trim();
        if (!s_snakeName.IsMatch(clean)) return clean;
        return string.Join(' ', clean.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(part =>
        {
            char first = char.ToUpperInvariant(part[0]);
            return first + part[1..];
        }));
    }

    /// <summary>True for polling, reaction, and control calls that add no information to the transcript.</summary>
    public static bool IsRoutine(ChatTimelineItem entry)
    {
        // Failed and blocked calls always stay visible, even for tools that are otherwise routine.
        if (entry.ToolResult is ChatToolCallStatus.Failed or ChatToolCallStatus.Blocked) return false;
        string name = Normalize(entry.ToolName);
        // "process" is routine only for a poll action, and "message" only for a react action.
        return name is "sessions_yield" or "update_plan" or "progress_card"
            || (name == "process" && String(entry, "action") == "poll")
            || (name == "message" && String(entry, "action") == "react");
    }

    /// <summary>
    /// Failed or blocked spawns, and launches into the agent's own dashboard session, are not
    /// counted as subagent launches.
    /// </summary>
    public static bool IsSubagentLaunch(ChatTimelineItem entry) =>
        Normalize(entry.ToolName) == "sessions_spawn"
        && entry.ToolResult is not (ChatToolCallStatus.Failed or ChatToolCallStatus.Blocked)
        && !IsOwnSessionLaunch(entry);

    /// <summary>
    /// Returns null without a label, which leaves Resolve with an empty row. When no child thread
    /// matches the key, only the label and key are shown. Otherwise the child is projected as of
    /// now, and elapsed time is shown only once it is no longer running.
    /// </summary>
    private static ChatSpawnedSubagent? ResolveSubagent(
        ChatTimelineItem entry,
        IReadOnlyList<ChatThread>? children)
    {
        string label = Clean(String(entry, "label"), MaxTitleChars);
        if (label.Length == 0 || IsOwnSessionLaunch(entry)) return null;
        string? childKey = ChildSessionKey(entry);
        ChatThread? child = childKey is null
            ? null
            : children?.FirstOrDefault(thread => string.Equals(
                thread.Id, childKey, StringComparison.OrdinalIgnoreCase));
        if (child is null)
            return new(label, null, null, childKey);
        ChatSubagentSummary summary = ChatSubagentPresentation.Project(
            [child], DateTimeOffset.UtcNow);
        ChatSubagentRow row = summary.Running.Count > 0
            ? summary.Running[0]
            : summary.Finished[0];
        return new(label, row.Status, row.IsRunning ? null : row.Elapsed, child.Id);
    }

    /// <summary>
    /// A launch belongs to the agent's own session when its "visible" argument is true or its child
    /// key is a dashboard key.
    /// </summary>
    private static bool IsOwnSessionLaunch(ChatTimelineItem entry) =>
        Bool(entry, "visible") == true
        || (ChildSessionKey(entry) is { } key
            && IsDashboardSessionKey(key));

    private static bool IsDashboardSessionKey(string key)
    {
        string[] parts = key.Trim().ToLowerInvariant().Split(':');
        // Needs "agent:<x>:dashboard:<y>" with non-empty x and y, and may have more parts.
        // "Agent:main:Dashboard:42" matches after lowercasing; "agent:main:dashboard:" does not,
        // because its last part is empty.
        return parts is ["agent", { Length: > 0 }, "dashboard", { Length: > 0 }, ..];
    }

    private static string? ChildSessionKey(ChatTimelineItem entry)
    {
        if (entry.ToolOutput is not { } output) return null;
        // Cached per output string instance, so the same output is parsed at most once.
        return s_childKeys.GetValue(output, static text => new(ReadChildSessionKey(text))).Value;
    }

    private static string? ReadChildSessionKey(string text)
    {
        string trimmed = text.Trim();
        // These cheap checks skip outputs that are not JSON objects or are too large before any
        // parsing.
        if (trimmed.Length == 0 || trimmed[0] != '{' || trimmed.Length > MaxParsedOutputChars) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(trimmed);
            // Only a non-blank string property named childSessionKey counts; it is returned
            // trimmed.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("childSessionKey", out JsonElement key)
                && key.ValueKind == JsonValueKind.String
                && key.GetString() is { } value
                && !string.IsNullOrWhiteSpace(value)
                    ? value.Trim()
                    : null;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            // Malformed JSON means "no key" rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// Operation is "add", "delete" or "update". Path is the file as it ends up. Source is the
    /// earlier path for a move or diff, and is null otherwise.
    /// </summary>
    private sealed record PatchSection(string Operation, string Path, string? Source = null);

    private static ChatToolRowView ResolvePatch(ChatTimelineItem entry, bool running, bool succeeded)
    {
        var sections = ParsePatch(entry);
        if (sections.Count == 0) return new(null, null, null, null, null, 0, null);
        // One distinct operation gives its own verb, and several give the "mixed" verb.
        string[] operations = sections.Select(section => section.Operation).Distinct().ToArray();
        ChatToolRowVerb verb = MutationVerb(operations.Length > 1 ? "mixed" : operations[0], running, succeeded);
        string[] paths = sections.Select(section => section.Path).Distinct(StringComparer.Ordinal).ToArray();
        // When the sections touch more than one distinct path, the row shows only their count.
        if (paths.Length > 1) return new(null, null, verb, null, null, paths.Length, null);
        // With a single distinct path, the last section decides how it is shown.
        PatchSection section = sections[^1];
        if (section.Source is not null && section.Source != section.Path)
        {
            (string sourceName, string sourcePlace) = SplitPath(section.Source);
            (string pathName, string pathPlace) = SplitPath(section.Path);
            // "src/a.cs" to "src/b.cs" shows "a.cs → b.cs" in "src". Across directories, both
            // cleaned full paths are shown with no location.
            if (sourcePlace != pathPlace)
                return new(null, null, verb, Clean(section.Source) + " → " + Clean(section.Path), null, 0, null);
            return new(null, null, verb, sourceName + " → " + pathName, sourcePlace, 0, null);
        }
        (string file, string place) = SplitPath(section.Path);
        return new(null, null, verb, file, place, 0, null);
    }

    private static List<PatchSection> ParsePatch(ChatTimelineItem entry)
    {
        // Structured changes are preferred. Patch text is used only when they are missing or yield
        // no sections.
        if (Details(entry)?["changes"] is JsonArray changes)
        {
            var parsed = s_patchChanges.GetValue(changes, ParseChanges);
            if (parsed.Count > 0) return parsed;
        }
        string? patch = String(entry, "patch") ?? String(entry, "input") ?? String(entry, "diff");
        // Raw detail text is used as the patch only if it does not look like a JSON object.
        if (patch is null && entry.ToolInputDetails is { Unavailable: false, Text: { } text } && !text.TrimStart().StartsWith('{'))
        {
            patch = text;
        }
        // Truncated patch text yields no sections rather than a guess from a partial patch.
        return string.IsNullOrWhiteSpace(patch) || IsCut(patch) ? [] : s_patchText.GetValue(patch, ParsePatchText);
    }

    private static List<PatchSection> ParseChanges(JsonArray changes)
    {
        var sections = new List<PatchSection>();
        foreach (JsonObject change in changes.OfType<JsonObject>())
        {
            // Entries without a path, and array items that are not objects, are skipped.
            string? path = ReadString(change, "path");
            if (path is null) continue;
            JsonNode? kind = change["kind"];
            // "kind" may be a plain string or an object with a "type". Anything other than add or
            // delete counts as update.
            string? declared = kind is JsonValue value && value.TryGetValue<string>(out string? text)
                ? text
                : kind is JsonObject obj ? ReadString(obj, "type") : null;
            string operation = declared is "add" or "delete" ? declared : "update";
            // A move target makes the destination the Path and the original path the Source.
            string? destination = kind is JsonObject move ? ReadString(move, "move_path") ?? ReadString(move, "movePath") : null;
            sections.Add(destination is null
                ? new(operation, path)
                : new(operation, destination, path));
        }
        return sections;
    }

    private static List<PatchSection> ParsePatchText(string patch)
    {
        var sections = new List<PatchSection>();
        string[] lines = patch.ReplaceLineEndings("\n").Split('\n');
        // If any line looks like a Codex-style header, the whole text is read in that format, and
        // only its file and move headers are used.
        bool codex = lines.Any(line => line.Trim() == "*** Begin Patch" || s_codexFile.IsMatch(line.Trim()));
        (int OldCount, int NewCount)? hunk = null;
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index];
            if (codex)
            {
                // Inside an update section, lines keep their leading whitespace, so indented
                // content cannot match the anchored header patterns.
                string? structural = sections.Count > 0 && sections[^1].Operation == "update"
                    ? line.TrimEnd()
                    : line.Trim();
                Match file = s_codexFile.Match(structural);
                if (file is { Success: true })
                {
                    sections.Add(new(file.Groups[1].Value.ToLowerInvariant(), file.Groups[2].Value.Trim()));
                    continue;
                }
                Match move = s_codexMove.Match(structural);
                // A move applies only to an update section; the old path becomes the Source.
                if (move is { Success: true } && sections.Count > 0 && sections[^1].Operation == "update")
                {
                    sections[^1] = sections[^1] with { Source = sections[^1].Path, Path = move.Groups[1].Value.Trim() };
                    continue;
                }
                continue;
            }
            Match git = s_gitHeader.Match(line);
            if (git is { Success: true })
            {
                // The b-side path is the target and the a-side path the Source. Any open hunk is
                // closed.
                sections.Add(new("update", git.Groups[2].Value.Trim(), git.Groups[1].Value.Trim()));
                hunk = null;
                continue;
            }
            Match header = s_hunkHeader.Match(line);
            if (header is { Success: true }) { hunk = (HunkCount(header.Groups[1]), HunkCount(header.Groups[2])); continue; }
            // While line counts remain, each line is hunk body, so "--- " or "+++ " content lines
            // are not read as headers. For "@@ -1,2 +1,3 @@", the lines " a", "+b", "-c" and "+d"
            // take the counts from (2,3) to (1,2), (1,1), (0,1) and then (0,0), which closes the
            // hunk.
            if (hunk is { } remaining)
            {
                // Empty lines and lines starting with any other character leave the counts
                // unchanged.
                remaining = line.Length == 0 ? remaining : line[0] switch { '+' => (remaining.OldCount, remaining.NewCount - 1), ' ' => (remaining.OldCount - 1, remaining.NewCount - 1), '-' => (remaining.OldCount - 1, remaining.NewCount), _ => remaining };
                hunk = remaining.OldCount > 0 || remaining.NewCount > 0 ? remaining : null;
                continue;
            }
            // A "--- " line directly followed by "+++ " is a file header pair; /dev/null on either
            // side marks an add or a delete.
            if (line.StartsWith("--- ", StringComparison.Ordinal) && index + 1 < lines.Length && lines[index + 1].StartsWith("+++ ", StringComparison.Ordinal))
            {
                string before = UnifiedPath(line[4..]);
                string after = UnifiedPath(lines[index + 1][4..]);
                string operation = before == "/dev/null" ? "add" : after == "/dev/null" ? "delete" : "update";
                string path = after == "/dev/null" ? before : after;
                // This replaces the section just added by a git header for the same path, leaving
                // one section per file. For example, "diff --git a/x b/x" followed by "---
                // /dev/null" and "+++ b/x" ends as one add section for x.
                bool duplicate = sections.Count > 0 && sections[^1].Source is not null && sections[^1].Path == path && sections[^1].Operation == "update";
                var section = new PatchSection(operation, path, operation == "update" ? before : null);
                if (duplicate) sections[^1] = section; else sections.Add(section);
                // Skips the "+++ " line that was just consumed.
                index++;
            }
        }
        return sections;
    }

    /// <summary>
    /// A missing count gives 1. A count too large for int gives int.MaxValue, which keeps the hunk
    /// open to the end of the text.
    /// </summary>
    private static int HunkCount(Group count) =>
        count.Success
            && int.TryParse(count.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                ? value
                : (count.Success ? int.MaxValue : 1);

    private static bool IsCut(string text) =>
        text.EndsWith(CutMarker, StringComparison.Ordinal)
        || text.Contains(SuppressedMarker, StringComparison.Ordinal);

    /// <summary>
    /// Removes leading set, export and unset commands, and cd, pushd or popd, at top-level
    /// separators. A cd counts only before a non-|| separator, or as the last segment after an
    /// earlier stage. "cd /repo &amp;&amp; npm test" gives "npm test", while "cd /repo || exit 1"
    /// stays unchanged. The result may be empty.
    /// </summary>
    internal static string StripShellPreamble(string command)
    {
        string remainder = command.Trim();
        for (int stage = 0; stage < MaxPreambleStages && remainder.Length > 0; stage++)
        {
            (int separator, int width, bool isOr) = FirstTopLevelSeparator(remainder);
            string head = (separator < 0 ? remainder : remainder[..separator]).Trim();
            string word = FirstWord(head);
            bool harmless = head.StartsWith("set ", StringComparison.Ordinal)
                || head.StartsWith("export ", StringComparison.Ordinal)
                || head.StartsWith("unset ", StringComparison.Ordinal)
                || ((separator >= 0 ? !isOr : stage > 0) && word is "cd" or "pushd" or "popd");
            if (!harmless) break;
            remainder = separator < 0 ? "" : remainder[(separator + width)..].TrimStart();
        }
        return remainder.Trim();
    }

    /// <summary>
    /// Scans outside quotes and parentheses; a backslash skips the next character except inside
    /// single quotes. It returns width 2 for &amp;&amp; or ||, and width 1 for ; or a newline. A
    /// single &amp; or | is not a separator. When no separator is found, it returns (-1, 0, false).
    /// </summary>
    private static (int Index, int Width, bool IsOr) FirstTopLevelSeparator(string text)
    {
        var depth = 0;
        char? quote = null;
        for (int index = 0; index < text.Length; index++)
        {
            char current = text[index];
            if (current == '\\' && quote is not '\'') { index++; continue; }
            if (quote is { } q) { if (current == q) quote = null; continue; }
            switch (current)
            {
                case '"' or '\'' or '`': quote = current; continue;
                case '(': depth++; continue;
                case ')': if (depth > 0) depth--; continue;
                case '&' or '|' when depth == 0 && index + 1 < text.Length && text[index + 1] == current:
                    return (index, 2, current == '|');
                case '\n' or ';' when depth == 0:
                    return (index, 1, false);
            }
        }
        return (-1, 0, false);
    }

    /// <summary>
    /// Takes the first whitespace-delimited token, trims quotes, drops any directory part and
    /// lowercases it. `"/bin/cd"` becomes "cd".
    /// </summary>
    private static string FirstWord(string head)
    {
        int len = 0;
        while (len < head.Length && !char.IsWhiteSpace(head[len])) len++;
        string raw = head[..len].Trim('\'', '"');
        int slash = raw.LastIndexOfAny(['/', '\\']);
        return (slash >= 0 ? raw[(slash + 1)..] : raw).ToLowerInvariant();
    }

    /// <summary>
    /// Drops a tab-separated suffix and a leading a/ or b/. "b/src/x.cs" becomes "src/x.cs", and
    /// "/dev/null" is kept as is.
    /// </summary>
    private static string UnifiedPath(string raw)
    {
        string path = raw.Split('\t', 2)[0].Trim();
        return path.StartsWith("a/", StringComparison.Ordinal) || path.StartsWith("b/", StringComparison.Ordinal) ? path[2..] : path;
    }

    /// <summary>
    /// Running wins over succeeded; calls that neither run nor succeeded get the base form.
    /// "update" and any unknown value map to the Edit verbs.
    /// </summary>
    private static ChatToolRowVerb MutationVerb(string mutation, bool running, bool succeeded) => mutation switch
    {
        "add" when running => ChatToolRowVerb.Creating,
        "add" when succeeded => ChatToolRowVerb.Created,
        "add" => ChatToolRowVerb.Create,
        "delete" when running => ChatToolRowVerb.Deleting,
        "delete" when succeeded => ChatToolRowVerb.Deleted,
        "delete" => ChatToolRowVerb.Delete,
        "mixed" when running => ChatToolRowVerb.Changing,
        "mixed" when succeeded => ChatToolRowVerb.Changed,
        "mixed" => ChatToolRowVerb.Change,
        "write" when running => ChatToolRowVerb.Writing,
        "write" when succeeded => ChatToolRowVerb.Wrote,
        "write" => ChatToolRowVerb.Write,
        _ when running => ChatToolRowVerb.Editing,
        _ when succeeded => ChatToolRowVerb.Edited,
        _ => ChatToolRowVerb.Edit,
    };

    /// <summary>
    /// Keys are tried in this order, and the first non-blank value wins after trimming.
    /// </summary>
    private static string? Path(ChatTimelineItem entry)
    {
        foreach (string key in new[] { "path", "file_path", "filePath", "file", "filepath", "filename", "notebook_path" })
        {
            string? value = String(entry, key)?.Trim();
            if (value is { Length: > 0 }) return value;
        }
        return null;
    }

    /// <summary>
    /// "src/app/main.cs" gives ("main.cs", "src/app"). "/etc" has its only slash at index 0 and
    /// stays whole with no location. "dir/" becomes ("dir", null).
    /// </summary>
    private static (string FileName, string? Location) SplitPath(string path)
    {
        string trimmed = path.TrimEnd('/', '\\');
        int slash = trimmed.LastIndexOfAny(['/', '\\']);
        if (slash > 0) return (Clean(trimmed[(slash + 1)..])!, Clean(trimmed[..slash]) is { Length: > 0 } place ? place : null);
        // If trimming separators left nothing, as with "/", the original path is used.
        return (Clean(trimmed.Length > 0 ? trimmed : path)!, null);
    }

    /// <summary>Whitespace folding and cap are presentation-only; the durable identity keeps full facts.</summary>
    private static string? Clean(string? value, int maxChars = 240)
    {
        string clean = NativeToolProjector.SanitizeToolDisplayValue(value is null ? null : s_whitespace.Replace(value, " "));
        if (clean.Length <= maxChars) return clean;
        int end = maxChars - 1;
        // Stepping back one more character keeps a surrogate pair from being split by the cut.
        if (char.IsHighSurrogate(clean[end - 1])) end--;
        return clean[..end] + "…";
    }

    /// <summary>
    /// Blank strings count as missing, so a blank detail value falls back to ToolArgs.
    /// </summary>
    private static string? String(ChatTimelineItem entry, string key) =>
        ReadString(Details(entry), key) ?? ReadString(entry.ToolArgs, key);

    private static bool? Bool(ChatTimelineItem entry, string key)
    {
        JsonNode? node = Details(entry)?[key] ?? entry.ToolArgs?[key];
        // Values that are not JSON booleans yield null.
        return node is JsonValue value && value.TryGetValue(out bool result) ? result : null;
    }

    private static string? ReadString(JsonObject? args, string key) =>
        args?[key] is JsonValue value && value.TryGetValue<string>(out string? result) && !string.IsNullOrWhiteSpace(result)
            ? result
            : null;

    /// <summary>
    /// Text is parsed once per details instance. Text that is not a JSON object, or is invalid
    /// JSON, is cached as null.
    /// </summary>
    private static JsonObject? Details(ChatTimelineItem entry) =>
        entry.ToolInputDetails is { Unavailable: false } details
            ? s_details.GetValue(details, static value =>
            {
                string trimmed = value.Text.TrimStart();
                if (!trimmed.StartsWith('{')) return new(null);
                try { JsonObject? parsed = JsonNode.Parse(trimmed) as JsonObject; _ = parsed?.Count; return new(parsed); }
                catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException) { return new StrongBox<JsonObject>(null); }
            }).Value
            : null;

    /// <summary>
    /// "functions.Apply-Patch" becomes "apply_patch". The prefixes are checked in turn against the
    /// already-shortened name, so more than one can be removed.
    /// </summary>
    private static string Normalize(string? toolName)
    {
        string name = (toolName ?? string.Empty).Trim().ToLowerInvariant();
        foreach (string prefix in new[] { "functions.", "tools.", "mcp." })
            if (name.StartsWith(prefix, StringComparison.Ordinal)) name = name[prefix.Length..];
        return name.Replace('-', '_').Replace(' ', '_');
    }
}
