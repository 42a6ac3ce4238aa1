using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared;

public sealed record ChatToolResultDiffFacts(
    /// <summary>Exact change counts when Gateway supplied edit metadata.</summary>
    [property: JsonPropertyName("added")] long? Added = null,
    /// <summary>Exact removed-count when Gateway supplied edit metadata.</summary>
    [property: JsonPropertyName("removed")] long? Removed = null,
    /// <summary>Preview is a strict prefix; counts, when present, describe the complete diff.</summary>
    [property: JsonPropertyName("diffTruncated")] bool DiffTruncated = false,
    /// <summary>Unified metadata may prove create intent; code may also prove create success from ENOENT.</summary>
    [property: JsonPropertyName("created")] bool? Created = null,
    /// <summary>Unified metadata success; the plain edit summary proves the same for exact-match edits.</summary>
    [property: JsonPropertyName("changed")] bool? Changed = null
)
{
    /// <summary>
    /// The pattern is marker, line number, then text. For example, '+ 12 foo' counts as added and '
    /// 12 foo' as context.
    /// </summary>
    private static readonly Regex DetailsLine = new(@"^([+\- ])\s*(\d+) ?(.*)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex DetailsTruncated = new(
        @"^\s*\.\.\.\(truncated\)\.\.\.\s*$", RegexOptions.CultureInvariant);
    private static readonly Regex DetailsSkip = new(@"^\s*\.\.\.\s*$",
        RegexOptions.CultureInvariant);
    private const int MaxDiffRenderLines = 400;

    /// <summary>Whether any structured patch body was available, including an empty missing-file sentinel.</summary>
    public bool HasDiff => Added is not null || DiffTruncated;

    /// <summary>Surfaces must read structured metadata; keeping this seam shared prevents clients silently parsing prose.</summary>
    public static ChatToolResultDiffFacts? Read(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("details", out var details)
            || details.ValueKind != JsonValueKind.Object) return null;
        long? added = null, removed = null;
        var complete = false;
        if (details.TryGetProperty("diff", out var diff) && diff.ValueKind == JsonValueKind.String &&
            TryParseDetailsDiff(diff.GetString(), out var counts))
        {
            if (counts is { } exact) (added, removed) = exact;
            // For a truncated diff, added and removed stay null and DiffTruncated is set, since
            // partial counts would understate the change.
            complete = !counts.HasValue;
        }
        return new(added, removed, complete, ReadBool(details, "created"), ReadBool(details, "changed"));
    }

    public static bool TryParseDetailsDiff(string? diff, out (long Added, long Removed)? counts)
    {
        counts = default;
        if (string.IsNullOrWhiteSpace(diff)) return false;
        long added = 0, removed = 0;
        var rendered = 0;
        var truncated = false;
        foreach (var raw in diff.Split('\n'))
        {
            // Blank lines, such as the one after a trailing newline, are ignored.
            if (raw.Length == 0) continue;
            if (DetailsTruncated.IsMatch(raw))
            {
                truncated = true;
                rendered++;
                continue;
            }
            if (DetailsSkip.IsMatch(raw))
            {
                rendered++;
                continue;
            }
            var parsed = DetailsLine.Match(raw);
            // One malformed line rejects the whole diff instead of yielding partial counts.
            if (!parsed.Success) return false;
            if (parsed.Groups[1].Value == "+") added++;
            else if (parsed.Groups[1].Value == "-") removed++;
            // Marker and skip lines count toward the 400-line cap. The 401st line marks the diff
            // truncated and discards its counts.
            if (++rendered > MaxDiffRenderLines)
            {
                truncated = true;
                break;
            }
        }
        // A diff with only context or marker lines yields no facts at all.
        if (added == 0 && removed == 0) return false;
        counts = truncated ? null : (added, removed);
        return true;
    }

    /// <summary>
    /// Absent or non-boolean values read as null, not false.
    /// </summary>
    private static bool? ReadBool(JsonElement source, string key) =>
        source.TryGetProperty(key, out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;
}
