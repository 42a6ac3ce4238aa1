/*
 * Bundles all of the Sessions Hub screen's state into one record of init-only properties with
 * defaults, so a changed state has to be a new instance, such as one made with a with expression.
 * Two members are computed from the others on each read: CanMutateRows and DetailsRow.
 */
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;

namespace EvdeVio.Sessions;

/// <summary>
/// Immutable view model state for the Reactor Sessions Hub.
/// </summary>
internal sealed record SessionsHubState
{
    public SessionsHubTab Tab { get; init; } = default;
    public bool IsConnected { get; init; }
    /// <summary>
    /// Starts as Disconnected to match IsConnected defaulting to false.
    /// </summary>
    public SessionsHubPermissions Permissions { get; init; } = SessionsHubPermissions.Disconnected;
    public IReadOnlyList<SessionsHubAgent> Agents { get; init; } = Array.Empty<SessionsHubAgent>();
    /// <summary>
    /// Limit is kept as text, like ActiveMinutes, and defaults to "50" while the archive filter
    /// starts on Active.
    /// </summary>
    public SessionsHubFilters Filters { get; init; } = new(
        AgentId: null,
        Search: string.Empty,
        Status: SessionArchiveFilter.Active,
        ActiveMinutes: string.Empty,
        Limit: "50",
        true,
        false,
        false,
        false);
    public SessionsGroupBy GroupBy { get; init; } = SessionsGroupBy.None;
    public SessionsSortColumn SortColumn { get; init; } = SessionsSortColumn.LastActive;
    public bool SortDescending { get; init; } = true;
    public int PageSize { get; init; } = 25;
    public int PageIndex { get; init; }
    public SessionsHubLoad Load { get; init; } = SessionsHubLoad.Idle;
    public string? LoadError { get; init; }
    public IReadOnlyList<SessionInfo> Rows { get; init; } = Array.Empty<SessionInfo>();
    public DateTime? LastLoadedAtUtc { get; init; }
    public string? GatewayName { get; init; }
    public bool HasMore { get; init; }
    public int? NextOffset { get; init; }
    public int? TotalCount { get; init; }
    public string? DetailsKey { get; init; }
    /// <summary>
    /// Ordinal comparison makes key matching case-sensitive.
    /// </summary>
    public IReadOnlySet<string> ExpandedKeys { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public SessionsHubRowReveal? RowReveal { get; init; }
    /// <summary>
    /// Key is null when no label edit is open; SessionId is the session the draft was typed for.
    /// </summary>
    public (string? Key, string Text, string? SessionId) LabelDraft { get; init; } = (null, string.Empty, null);
    public bool IsBusy { get; init; }
    public bool IsReloading { get; init; }
    /// <summary>
    /// True only when all four conditions hold, so rows stay locked during any load, reload or busy
    /// operation.
    /// </summary>
    public bool CanMutateRows => IsConnected && Load == SessionsHubLoad.Loaded && !IsBusy && !IsReloading;

    public SessionsHubNotice? Notice { get; init; }
    public TranscriptSearchState Transcript { get; init; } = new(
        Query: "",
        IsSearching: false,
        IsOpen: false,
        Error: null,
        Result: null);

    public WorktreesState Worktrees { get; init; } = new(
        SessionsHubLoad.Idle,
        null,
        null,
        null,
        false);
    public SessionsHubDialog? Dialog { get; init; }

    /// <summary>
    /// Looks the key up in the current Rows on each read, so it yields null if a reload drops that
    /// row, and the first match if keys repeat.
    /// </summary>
    public SessionInfo? DetailsRow =>
        DetailsKey is null
            ? null
            : Rows.FirstOrDefault(row => row.Key == DetailsKey);
}

/// <summary>
/// A label and value pair kept as display text.
/// </summary>
internal sealed record SessionsHubDialogFact(string Label, string Value);
