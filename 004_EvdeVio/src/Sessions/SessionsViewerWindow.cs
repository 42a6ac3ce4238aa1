/*
 * Holds immutable state for a sessions hub view. Browse filters become a daemon list query, and
 * the rows that come back are narrowed again on the client. The other records hold notices, row
 * reveal, transcript search and worktree listing state.
 */
using System.Diagnostics.CodeAnalysis;
using FunctionalUI;
using FunctionalUI.Preview;
using Microsoft.UI.Xaml.Controls.Primitives;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using WinUIEx;
using static FunctionalUI.Reactor;
using Controls = Microsoft.UI.Xaml.Controls;

namespace EvdeVio.Sessions;

internal sealed record SessionsHubFilters(
    string? AgentId = null,
    string Search = "",
    SessionArchiveFilter Status = SessionArchiveFilter.Active,
    string ActiveMinutes = "",
    string Limit = "50",
    bool IncludeGlobal = true,
    bool IncludeUnknown = false,
    bool ShowCompleted = false,
    bool ShowBackground = false)
{
    /// <summary>
    /// Offset and the limit override pass through as given; when the Limit text yields null from
    /// ParsePositiveInteger, such as "abc", the query limit falls back to 50.
    /// </summary>
    public SessionListQuery ToQuery(int offset = 0, int? limitOverride = null)
        => new()
        {
            AgentId = AgentId,
            Search = Search.Trim(),
            Archive = Status,
            ActiveMinutes = SessionListQuery.ParsePositiveInteger(ActiveMinutes),
            IncludeGlobal = IncludeGlobal,
            IncludeUnknown = IncludeUnknown,
            Limit = limitOverride ?? SessionListQuery.ParsePositiveInteger(Limit) ?? 50,
            Offset = offset
        };

    /// <summary>
    /// True when trimmed search text, an active-minutes window (only counted under Active status)
    /// or excluding global sessions restricts the query; IncludeUnknown and the client-side toggles
    /// are ignored here.
    /// </summary>
    public bool IsNarrowed
        => Search.Trim().Length > 0
            || (Status == SessionArchiveFilter.Active
                && SessionListQuery.ParsePositiveInteger(ActiveMinutes) is not null)
            || !IncludeGlobal;

    /// <summary>
    /// Browse filter only: applied after the daemon returns rows.
    /// </summary>
    public IEnumerable<SessionInfo> ApplyClientFilters(IEnumerable<SessionInfo> rows)
        => rows.Where(row => SessionDisplayResolver.IsVisible(row, ShowBackground) && !HidesCompleted(row));

    /// <summary>
    /// Rows the completed-task filter hid. Background visibility is unaffected.
    /// </summary>
    public int CountHiddenCompleted(IEnumerable<SessionInfo> rows)
        => rows.Count(row => SessionDisplayResolver.IsVisible(row, ShowBackground) && HidesCompleted(row));

    /// <summary>
    /// Completed rows are hidden only while browsing Active status with ShowCompleted off; under
    /// any other status they stay.
    /// </summary>
    private bool HidesCompleted(SessionInfo row)
        => Status == SessionArchiveFilter.Active && !ShowCompleted && SessionRunState.IsCompleted(row);

    /// <summary>
    /// Resets only the query-narrowing text and scope fields; AgentId, Status, Limit and the show
    /// toggles keep their current values.
    /// </summary>
    public SessionsHubFilters Cleared() => this with
    {
        Search = "",
        ActiveMinutes = "",
        IncludeGlobal = true,
        IncludeUnknown = false
    };
}

internal sealed record SessionsHubNotice(
    string Title,
    string Message,
    Microsoft.UI.Xaml.Controls.InfoBarSeverity Severity,
    string? ActionLabel = null,
    Action? Action = null);

internal sealed record SessionsHubRowReveal(string Key, bool Focus);

internal sealed record TranscriptSearchState(
    string Query = "",
    bool IsOpen = false,
    bool IsSearching = false,
    string? Error = null,
    SessionSearchResult? Result = null);

internal sealed record WorktreesState(
    SessionsHubLoad Load = SessionsHubLoad.Idle,
    IReadOnlyList<WorktreeRecord>? Rows = null,
    string? Error = null,
    string? BusyId = null,
    bool IsCleaning = false)
{
    public string? DetailsId { get; init; }
}
