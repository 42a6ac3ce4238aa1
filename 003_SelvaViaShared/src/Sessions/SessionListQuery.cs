using System.Globalization;

namespace SelvaVia.Shared.Sessions;

/// <summary>
/// Shared color/icon catalogs + derived display attributes for sessions.
/// </summary>
public static class SessionAppearance
{
    /// <summary>
    /// Order matters: PaletteColor indexes by position and uses ColorIds[1] as its fallback.
    /// Reordering or adding an entry changes the hashed colour of every existing seed.
    /// </summary>
    public static IReadOnlyList<string> ColorIds { get; } =
        ["red", "blue", "green", "yellow", "purple", "orange", "pink", "cyan"];

    public static IReadOnlyList<string> IconIds { get; } =
        ["braces", "book", "monitor", "bot", "kanban", "coins"];

    /// <summary>Case- and whitespace-normalised color id; rejects off-catalog values.</summary>
    public static string? NormalizeColor(string? value)
    {
        string? normalized = value?.Trim().ToLowerInvariant();
        return normalized != null && ColorIds.Contains(normalized) ? normalized : null;
    }

    /// <summary>Case- and whitespace-normalised icon id; rejects off-catalog values.</summary>
    public static string? NormalizeIcon(string? value)
    {
        string? normalized = value?.Trim().ToLowerInvariant();
        return normalized != null && IconIds.Contains(normalized) ? normalized : null;
    }

    /// <summary>
    /// FNV-1a 32-bit hash of the normalised seed, mapped onto
    /// <see cref="ColorIds"/>. Returns the catalog default for a
    /// null/blank seed.
    /// </summary>
    public static string PaletteColor(string? seed)
    {
        if (string.IsNullOrWhiteSpace(seed))
        {
            // A null or blank seed gets the second catalog entry ("blue" in the current order).
            return ColorIds[1];
        }

        const uint FnvOffset = 0x811c9dc5;
        const uint FnvPrime = 16777619;
        uint hash = FnvOffset;
        // The hash runs over trimmed, lower-cased UTF-16 chars rather than bytes, so "Alice " and
        // "alice" get the same colour.
        foreach (char character in seed.Trim().ToLowerInvariant())
        {
            hash ^= character;
            // This relies on unsigned wraparound modulo 2^32. In a checked context this
            // multiplication would throw on overflow.
            hash *= FnvPrime;
        }
        // The result always falls in 0..Count-1. For example, a hash of 13 with 8 colours gives
        // index 5, "orange".
        return ColorIds[(int)(hash % (uint)ColorIds.Count)];
    }

    /// <summary>
    /// Word-initials avatar label (first two, upper-cased). Does NOT
    /// strip a leading icon-marker segment — callers pass an
    /// already-stripped display name.
    /// </summary>
    public static string Initials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }

        var words = name
            .Split([' ', '-', '_', '.', ':', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Where(word => char.IsLetterOrDigit(word[0]))
            .ToArray();
        if (words.Length == 0)
        {
            return "?";
        }

        // The first text element of each word keeps combining marks
        // attached to their base glyph.
        string first = StringInfo.GetNextTextElement(words[0]);
        string second = words.Length > 1 ? StringInfo.GetNextTextElement(words[1]) : "";
        // Upper-casing is culture-sensitive: under tr-TR, "i" becomes "İ".
        return (first + second).ToUpper(CultureInfo.CurrentCulture);
    }
}

/// <summary>
/// Checkpoint-selection kernel for session compaction checkpoints.
/// </summary>
public static class SessionCheckpointSelection
{
    /// <summary>
    /// Newest checkpoint when its timestamp is strictly greater than
    /// the next. Null on empty input, missing timestamps
    /// (unknown ordering), exact ties, or an empty id — the ordering
    /// callers must treat as ambiguous.
    /// </summary>
    public static SessionCompactionCheckpoint? ResolveUnambiguousLatest(
        IReadOnlyList<SessionCompactionCheckpoint> checkpoints)
    {
        if (checkpoints.Count == 0)
        {
            return null;
        }
        // One missing timestamp makes the whole order unknown, even when other checkpoints have
        // one.
        if (checkpoints.Any(checkpoint => checkpoint.CreatedAt == null))
        {
            return null;
        }

        var ordered = checkpoints.OrderByDescending(checkpoint => checkpoint.CreatedAt!.Value).ToList();
        SessionCompactionCheckpoint newest = ordered[0];
        // An empty id on the newest checkpoint gives null; it never falls back to the
        // second-newest.
        if (string.IsNullOrEmpty(newest.Id))
        {
            return null;
        }
        if (ordered.Count == 1)
        {
            return newest;
        }
        // The comparison is strict, so equal newest timestamps count as ambiguous.
        return newest.CreatedAt!.Value > ordered[1].CreatedAt!.Value ? newest : null;
    }
}

/// <summary>
/// filter/search/paginate query controller shared by the native
/// session-list shells: it builds the sessions.list params
/// (includeGlobal/includeUnknown plus the optional
/// archived/search/activeMinutes/limit/offset knobs).
///
/// Deliberately view-only — the shell owns session loading, success/error
/// rendering, retry, pull-to-refresh, and
/// optimistic UI on top of whatever SessionInfo[] it receives back.
/// </summary>
public sealed record SessionListQuery
{
    /// <summary>Default page size.</summary>
    public const int DefaultLimit = 50;

    /// <summary>Agent-id scope, sent trimmed; null/blank = every agent.</summary>
    public string? AgentId { get; init; }

    /// <summary>Raw search text; null/blank = no search.</summary>
    public string? Search { get; init; }

    /// <summary>Archived filter.</summary>
    public SessionArchiveFilter Archive { get; init; }

    /// <summary>
    /// Explicit active-window minutes; null/non-positive = omit
    /// (gateway default). Only sent while the archive filter is
    /// <see cref="SessionArchiveFilter.Active"/>.
    /// </summary>
    public int? ActiveMinutes { get; init; }

    /// <summary>Sent as includeGlobal; on by default.</summary>
    public bool IncludeGlobal { get; init; } = true;

    /// <summary>Sent as includeUnknown; off by default.</summary>
    public bool IncludeUnknown { get; init; }

    /// <summary>Page size; non-positive falls back to <see cref="DefaultLimit"/>.</summary>
    public int Limit { get; init; } = DefaultLimit;

    /// <summary>Page offset, sent as an absolute index when positive.</summary>
    public int Offset { get; init; }

    /// <summary>
    /// Builds the sessions.list params dict this query represents: the
    /// search scope plus source=sessions-page (when
    /// <paramref name="includePageSource"/> is set), limit, a positive
    /// offset, and includeDerivedTitles.
    /// </summary>
    public Dictionary<string, object?> ToParameters(bool includePageSource = true)
    {
        // includePageSource also serves as excludeDock, so page requests that send source also
        // send excludeDock=true.
        Dictionary<string, object?> parameters = ToSearchScope(includePageSource);
        if (includePageSource)
        {
            parameters["source"] = "sessions-page";
        }
        // There is no upper cap. Zero or a negative limit sends 50.
        parameters["limit"] = Limit > 0 ? Limit : DefaultLimit;
        // Zero or a negative offset is omitted, not sent as 0.
        if (Offset > 0)
        {
            parameters["offset"] = Offset;
        }
        parameters["includeDerivedTitles"] = true;
        return parameters;
    }

    /// <summary>
    /// Filter-only scope for the native session search coordinator.
    /// Deliberately carries NO page slice: a moved-on paginated result
    /// page must never count as a complete search dataset.
    /// </summary>
    public Dictionary<string, object?> ToSearchScope(bool excludeDock = false)
    {
        var scope = new Dictionary<string, object?>
        {
            ["includeGlobal"] = IncludeGlobal,
            ["includeUnknown"] = IncludeUnknown,
        };
        if (excludeDock)
        {
            scope["excludeDock"] = true;
        }
        if (!string.IsNullOrWhiteSpace(AgentId))
        {
            scope["agentId"] = AgentId.Trim();
        }
        if (!string.IsNullOrWhiteSpace(Search))
        {
            scope["search"] = Search.Trim();
        }

        // activeMinutes is only forwarded for the default archive filter.
        if (Archive == SessionArchiveFilter.Active && ActiveMinutes is > 0)
        {
            scope["activeMinutes"] = ActiveMinutes;
        }

        // Active sends no archived key. Archived sends a bool and All sends the string "all",
        // which is why values are typed object?.
        if (Archive == SessionArchiveFilter.Archived)
        {
            scope["archived"] = true;
        }
        else if (Archive == SessionArchiveFilter.All)
        {
            scope["archived"] = "all";
        }
        return scope;
    }

    /// <summary>Null for empty/invalid/non-positive text.</summary>
    public static int? ParsePositiveInteger(string? text)
    {
        // NumberStyles.None rejects signs, inner whitespace and separators, so the text is trimmed
        // first. " 42 " gives 42, while "+5", "1,000", "0" and values above int.MaxValue give
        // null.
        if (!int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value)
            || value <= 0)
        {
            return null;
        }
        return value;
    }
}

/// <summary>
/// The loaded/paginated session list — view-only, no UI.
/// <see cref="TotalCount"/>/<see cref="HasMore"/>/<see cref="NextOffset"/> are
/// the gateway paging metadata; <see cref="IsSupported"/> is false when the
/// gateway does not support the list method.
/// </summary>
public sealed class SessionListPage
{
    /// <summary>
    /// Defaults to an empty list, never null.
    /// </summary>
    public IReadOnlyList<SessionInfo> Sessions { get; init; } = Array.Empty<SessionInfo>();

    public int? TotalCount { get; init; }

    public bool HasMore { get; init; }

    public int? NextOffset { get; init; }

    /// <summary>
    /// Defaults to true, so a page built without setting this counts as supported.
    /// </summary>
    public bool IsSupported { get; init; } = true;
}
