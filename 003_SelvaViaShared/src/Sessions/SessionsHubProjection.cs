using System;
using System.Collections.Generic;
using System.Linq;

namespace SelvaVia.Shared.Sessions;

/// <summary>
/// One bucket of the Sessions Hub picture: a stable key (the resolved
/// group id, coalesced to <see cref="SessionsHubProjection.UngroupedId"/>
/// for the terminal "none" bucket) and the rows that fell into it. Rows
/// keep the caller's order within each group.
/// </summary>
public sealed record SessionRowGroup(
    string Id,
    IReadOnlyList<SessionInfo> Rows)
{
    /// <summary>
    /// True for the terminal "none" bucket.
    /// </summary>
    public bool IsUngrouped => Id.Length == 0;
}

/// <summary>
/// Pure row projection for the Sessions Hub picture: sort → group → page.
/// No UI and no gateway I/O.
///
/// <para>Category buckets follow the supplied catalog order, then any
/// uncataloged categories alphabetically, with the "none" bucket LAST.
/// Other modes order their buckets alphabetically with the "none" bucket
/// LAST; date buckets use a fixed chronological order.</para>
///
/// <para>Date grouping buckets rows by WHEN they were last active in
/// LOCAL time: Today, Yesterday, the last week, then Older; rows with no
/// stamp land in a final "none" bucket. The current local instant
/// can be passed explicitly so the projection stays deterministic and
/// testable.</para>
///
/// <para>Pagination defaults to 25 rows per page
/// (<see cref="DefaultPageSize"/>) and clamps to the last page on
/// overflow rather than advancing into empty pages.</para>
/// </summary>
public static class SessionsHubProjection
{
    /// <summary>
    /// The bucket id for the terminal "none" bucket.
    /// </summary>
    public const string UngroupedId = "";

    /// <summary>
    /// Default page size, used when the caller passes a non-positive one.
    /// </summary>
    public const int DefaultPageSize = 25;

    /// <summary>
    /// True only for run lifecycle changes that name a session in
    /// <paramref name="tracked"/>.
    /// </summary>
    public static bool IsTrackedRunChange(
        SessionListChange change,
        IEnumerable<SessionInfo> tracked)
    {
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(tracked);
        // Only the two lifecycle reasons count. A null or empty key never matches, even when a
        // tracked row has an empty key.
        return change.Reason is string reason && RunLifecycleReasons.Contains(reason)
            && change.SessionKey is { Length: > 0 } key
            && tracked.Any(session => session.Key == key);
    }

    /// <summary>
    /// Signature of the visible row fields of every session, ordered by
    /// key. Every field is delimited so row boundaries and null-vs-empty
    /// stay distinguishable.
    /// </summary>
    public static string LiveSignature(IEnumerable<SessionInfo> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        // Rows are ordered by key first, so the same set of sessions yields the same signature
        // whatever order they arrive in. UpdatedAt is written as ticks, so that field does not
        // depend on date formatting.
        return string.Join("\n", sessions
            .OrderBy(s => s.Key, StringComparer.Ordinal)
            .Select(s => string
                .Join(
                    "\u001F",
                    s.Key,
                    s.SessionId,
                    s.Status,
                    s.HasActiveRun,
                    s.AbortedLastRun,
                    s.UpdatedAt?.Ticks,
                    s.Label,
                    s.DisplayName,
                    s.DerivedTitle,
                    s.LastRunError,
                    s.Archived,
                    s.ArchivedAt,
                    s.Pinned,
                    s.Unread,
                    s.Category,
                    s.Color,
                    s.Icon,
                    s.Kind,
                    s.Channel,
                    s.Owner?.Type,
                    s.Owner?.Id,
                    s.Owner?.Label,
                    s.Model,
                    s.ThinkingLevel,
                    s.ReasoningLevel,
                    s.VerboseLevel,
                    s.FastMode,
                    s.Worktree?.Id,
                    s.Worktree?.Branch,
                    s.TotalTokens,
                    s.PlacementState,
                    s.PlacementRecoveryAction)));
    }

    /// <summary>
    /// Sorts by column + direction with a stable tiebreaker on key.
    /// Pinned rows stay on top as a separate primary key, most recently
    /// pinned first.
    /// </summary>
    public static IReadOnlyList<SessionInfo> Sort(
        IEnumerable<SessionInfo> rows,
        SessionsSortColumn column,
        bool descending,
        Func<SessionInfo, string> title)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(title);

        // Pinned rows come first, newest PinnedAt first. The chosen column below only orders rows
        // within the pinned and unpinned groups.
        var pinned = rows
            .OrderByDescending(row => row.Pinned != false ? 1 : 0)
            .ThenByDescending(row => row.PinnedAt.GetValueOrDefault());

        // A missing UpdatedAt counts as DateTime.MinValue, so such rows sort first ascending and
        // last descending. Names compare culture-aware and case-insensitively on the caller's
        // title.
        IOrderedEnumerable<SessionInfo> primary = column == SessionsSortColumn.Name
            ? (descending
                ? pinned.ThenByDescending(title, StringComparer.CurrentCultureIgnoreCase)
                : pinned.ThenBy(title, StringComparer.CurrentCultureIgnoreCase))
            : (descending
                ? pinned.ThenByDescending(row => row.UpdatedAt ?? DateTime.MinValue)
                : pinned.ThenBy(row => row.UpdatedAt ?? DateTime.MinValue));
        // The key tiebreaker is always ascending, whatever the direction, so equal rows keep a
        // fixed order.
        return primary.ThenBy(row => row.Key, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Partitions rows by the chosen grouping source while keeping
    /// the caller's order within each bucket:
    /// <see cref="SessionsGroupBy.Category"/> uses each row's trimmed
    /// category, <see cref="SessionsGroupBy.Person"/> buckets
    /// by owner <c>{type}:{id}</c>, <see cref="SessionsGroupBy.Channel"/>
    /// by the resolved channel, <see cref="SessionsGroupBy.Kind"/>
    /// by <c>DisplayKind</c>, <see cref="SessionsGroupBy.Agent"/> by
    /// <c>AgentId</c>, and <see cref="SessionsGroupBy.Date"/> by local day
    /// bucket. The terminal "none" bucket carries <see cref="UngroupedId"/>.
    /// <paramref name="knownCategories"/> orders CATEGORY buckets only.
    /// </summary>
    public static IReadOnlyList<SessionRowGroup> Group(
        IReadOnlyList<SessionInfo> rows,
        SessionsGroupBy mode,
        IReadOnlyList<string>? knownCategories = null,
        DateTime? nowLocal = null)
    {
        ArgumentNullException.ThrowIfNull(rows);

        if (mode == SessionsGroupBy.None)
        {
            // The caller's list becomes the single ungrouped bucket as is, even when empty.
            return [new SessionRowGroup(UngroupedId, rows)];
        }

        // Now is read once, so every row is bucketed against the same instant and a call crossing
        // midnight cannot split "today".
        var groupNow = nowLocal ?? DateTime.Now;
        var buckets = new Dictionary<string, List<SessionInfo>>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var id = GroupId(row, mode, groupNow);
            // Buckets are created on first sight and rows are appended in input order, so the
            // caller's sort survives inside each bucket.
            if (!buckets.TryGetValue(id, out var bucket))
            {
                buckets[id] = bucket = new List<SessionInfo>();
            }
            bucket.Add(row);
        }

        // Category mode lists every catalog name plus the ungrouped bucket even when they hold no
        // rows. Date and the other modes list only buckets that received rows.
        IEnumerable<string> orderedIds = mode switch
        {
            SessionsGroupBy.Category => CategoryOrder(buckets.Keys, knownCategories ?? []),
            SessionsGroupBy.Date => DateBucketOrder.Where(buckets.ContainsKey),
            _ => buckets.Keys
                .Where(id => id.Length > 0)
                .OrderBy(id => id, StringComparer.CurrentCultureIgnoreCase)
                .Append(UngroupedId)
                .Where(buckets.ContainsKey)
        };

        // The empty-list fallback is only reached for catalog or ungrouped ids in Category mode
        // that no row carried.
        return orderedIds
            .Select(id => new SessionRowGroup(
                id,
                buckets.TryGetValue(id, out var bucket)
                    ? bucket
                    : (IReadOnlyList<SessionInfo>)Array.Empty<SessionInfo>()))
            .ToArray();
    }

    /// <summary>
    /// Blank ids are excluded here so the ungrouped bucket appears exactly once, at the end.
    /// </summary>
    private static IEnumerable<string> CategoryOrder(IEnumerable<string> present, IReadOnlyList<string> catalog) =>
        KnownCategories(catalog, present.Where(id => id.Length > 0))
            .Append(UngroupedId);

    /// <summary>
    /// Non-blank names from the catalog in catalog order, then any
    /// UNCATALOGED category a row actually carries (trimmed) — sorted
    /// case-insensitively: categories with no explicit order render
    /// alphabetically.
    /// </summary>
    public static IReadOnlyList<string> KnownCategories(
        IReadOnlyList<string> catalog,
        IEnumerable<string> rowCategories)
    {
        // Row categories already present in the catalog are not repeated.
        var seen = new HashSet<string>(
            catalog.Where(name => !string.IsNullOrWhiteSpace(name)),
            StringComparer.Ordinal);
        // Nulls are dropped and values trimmed before the catalog check, so " work " and "work"
        // count as one category. Catalog entries themselves are not trimmed.
        var uncataloged = rowCategories
            .OfType<string>()
            .Select(category => category.Trim())
            .Where(category => category.Length > 0 && !seen.Contains(category))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase);
        // Duplicate catalog names keep their first position. Uncataloged names always follow every
        // catalog name.
        return catalog
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .Concat(uncataloged)
            .ToArray();
    }

    /// <summary>
    /// Grouping key per mode. Category uses the trimmed category, then
    /// falls back to the terminal "none" bucket. Person buckets the owner
    /// id, while Channel/Kind/Agent use the display helpers.
    /// </summary>
    public static string GroupId(SessionInfo row, SessionsGroupBy mode, DateTime nowLocal)
    {
        // A whitespace-only category trims to empty and lands in the ungrouped bucket.
        return mode switch
        {
            SessionsGroupBy.Category => row.Category?.Trim() ?? UngroupedId,
            SessionsGroupBy.Person => OwnerGroupId(row.Owner),
            SessionsGroupBy.Channel => SessionDisplayResolver.Resolve(row).Channel ?? UngroupedId,
            SessionsGroupBy.Kind => DisplayKind(row),
            SessionsGroupBy.Agent => AgentId(row) ?? UngroupedId,
            SessionsGroupBy.Date => DateBucket(row.UpdatedAt, nowLocal),
            _ => UngroupedId
        };
    }

    /// <summary>
    /// Owner grouping id: the owner type and the non-empty owner id joined
    /// with ':', else the terminal "none" bucket.
    /// </summary>
    public static string OwnerGroupId(SessionOwnerInfo? owner)
    {
        var id = owner?.Id;
        // An owner without an id is ungrouped even when it has a type. A null type still joins,
        // giving ":id".
        return owner is not null && id is { Length: > 0 }
            ? owner.Type + ":" + id
            : UngroupedId;
    }

    /// <summary>
    /// Local calendar day bucket for the updated timestamp versus
    /// `nowLocal`: Today, Yesterday, the last week, Older, or the "none" bucket
    /// when no usable timestamp exists. Values at or before the Unix epoch are
    /// treated as none; DateTimeKind.Local values are not double-converted.
    /// </summary>
    public static string DateBucket(DateTime? updatedUtc, DateTime nowLocal)
    {
        // Null stamps, and stamps at or before the epoch such as DateTime.MinValue, fall into the
        // ungrouped bucket.
        if (updatedUtc is not { } raw || raw <= DateTime.UnixEpoch)
        {
            return UngroupedId;
        }

        // Unspecified-kind values are taken as UTC before converting to local time.
        var local = raw.Kind == DateTimeKind.Local
            ? raw
            : DateTime.SpecifyKind(raw, DateTimeKind.Utc).ToLocalTime();
        var today = nowLocal.Date;
        var yesterday = today.AddDays(-1);
        // With today on the 10th, "week" covers the 4th at 00:00 up to the 9th at 00:00. That is
        // five days, making seven calendar days together with today and yesterday.
        var weekAgo = today.AddDays(-6);
        // Future stamps also land in "today".
        if (local >= today)
        {
            return "today";
        }

        if (local >= yesterday)
        {
            return "yesterday";
        }

        if (local >= weekAgo)
        {
            return "week";
        }

        return "older";
    }

    /// <summary>
    /// Raw kind for built-ins (global/unknown/group), else the
    /// lowercase channel classification (unless it is "custom"), else the
    /// raw kind, defaulting to "direct".
    /// </summary>
    public static string DisplayKind(SessionInfo row)
    {
        // These kinds return before the resolver runs, so a classification never overrides them.
        if (row.Kind is "global" or "unknown" or "group")
        {
            return row.Kind;
        }

        var classification = SessionDisplayResolver.Resolve(row).Classification;
        // Blank or "custom" classifications fall back to the raw kind, which is not lowercased. A
        // null kind becomes "direct".
        return !string.IsNullOrWhiteSpace(classification) && !classification.Equals("custom", StringComparison.OrdinalIgnoreCase)
            ? classification.ToLowerInvariant()
            : row.Kind ?? "direct";
    }

    /// <summary>
    /// Agent id resolved by <c>SessionDisplayResolver</c>, if any.
    /// </summary>
    public static string? AgentId(SessionInfo row)
        => SessionDisplayResolver.Resolve(row).AgentId;

    /// <summary>
    /// Returns the clamped page-index slice of a row list with the total
    /// page count — clamps to the last page when <paramref name="pageIndex"/>
    /// runs past the end, so callers don't need a separate clamp step.
    /// </summary>
    public static (IReadOnlyList<SessionInfo> Rows, int Index, int TotalPages) Page(
        IReadOnlyList<SessionInfo> rows,
        int pageIndex,
        int pageSize)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Zero or negative sizes fall back to 25. Sizes outside PageSizes are still honored.
        var size = pageSize > 0 ? pageSize : DefaultPageSize;
        // Ceiling division, with at least one page. For example, 51 rows at 25 per page gives 3
        // pages, and 0 rows gives 1.
        var total = Math.Max(1, (rows.Count + size - 1) / size);
        // A negative index becomes 0. Index 7 with 3 pages becomes 2, the last page, which holds 1
        // row when there are 51 rows.
        var index = Math.Clamp(pageIndex, 0, total - 1);
        return (rows.Skip(index * size).Take(size).ToArray(), index, total);
    }

    /// <summary>
    /// True when the session has a placement state other than "local" or
    /// "reclaimed".
    /// </summary>
    public static bool IsCloudWorker(SessionInfo row)
        => !string.IsNullOrWhiteSpace(row.PlacementState)
            && row.PlacementState is not ("local" or "reclaimed");

    /// <summary>
    /// Closed 10/25/50/100 selector set.
    /// </summary>
    public static readonly IReadOnlyList<int> PageSizes = [10, 25, 50, 100];

    /// <summary>
    /// Fixed chronological display order for Date bucketing:
    /// Today, Yesterday, the last week, Older, then the terminal "none" bucket.
    /// </summary>
    public static readonly IReadOnlyList<string> DateBucketOrder = ["today", "yesterday", "week", "older", UngroupedId];

    /// <summary>
    /// Run lifecycle reasons that <see cref="IsTrackedRunChange"/> reacts to.
    /// </summary>
    static readonly HashSet<string> RunLifecycleReasons = new(StringComparer.Ordinal)
    {
        "agent.run.started", "agent.input.settled"
    };
}
