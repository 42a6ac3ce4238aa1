/*
 * Holds the mutable view state of the dashboards page: viewport and theme, gateway connection,
 * agent list and selection, the open board session, gallery settings and copy feedback. Each
 * setter compares against the current value and raises Changed only when something actually
 * differs. The revision counters increase on each accepted update, so consumers can tell repeated
 * updates apart. Navigation goes through ApplyNavigation, which chooses an agent, calls SetAgents
 * and then Open. When navigation named no agent, ResolveDefaultAgent later picks one from session
 * rows.
 */
using System.Collections.Immutable;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Presentation;

namespace EvdeVio.Dashboards;

internal sealed class DashboardsPageState
{
    /// <summary>
    /// Last hub agent id given to ApplyNavigation. It is null until the first call, which is how
    /// the first navigation is recognized.
    /// </summary>
    private string? _hubAgentId;

    public IBoardGatewayClient? Client { get; private set; }
    public bool Connected { get; private set; }
    public event Action? Changed;
    /// <summary>
    /// Starts as ["main"] to match the AgentId default. SetAgents and SelectAgent keep the selected
    /// id inside this list.
    /// </summary>
    public ImmutableArray<string> AgentIds { get; private set; } = ImmutableArray.Create("main");
    public IReadOnlyDictionary<string, string> AgentNames { get; set; } =
        ImmutableDictionary<string, string>.Empty;
    public string AgentId { get; private set; } = "main";
    public double ViewportWidth { get; private set; }
    public double TopInset { get; private set; }

    /// <summary>
    /// ThrowIfNegative lets NaN through because NaN never compares below zero. The IsFinite check
    /// therefore rejects both NaN and infinities.
    /// </summary>
    public void SetTopInset(double topInset)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(topInset);
        if (!double.IsFinite(topInset))
        {
            throw new ArgumentOutOfRangeException(nameof(topInset));
        }

        if (TopInset == topInset)
        {
            return;
        }

        TopInset = topInset;
        Changed?.Invoke();
    }

    /// <summary>
    /// Widths that snap to the same layout bucket are ignored, and ViewportWidth keeps its earlier
    /// raw value until the bucket changes.
    /// </summary>
    public void SetViewportWidth(double width)
    {
        if (PageResponsiveLayout.Snap(ViewportWidth) == PageResponsiveLayout.Snap(width))
        {
            return;
        }

        ViewportWidth = width;
        Changed?.Invoke();
    }
    public int ConnectionRevision { get; private set; }
    /// <summary>
    /// Falls back to the raw id when no display name is known.
    /// </summary>
    public string AgentName(string id) =>
        AgentNames.TryGetValue(id, out var name) ? name : id;
    public bool NeedsDefaultAgent { get; private set; }
    public BoardSessionTarget? OpenTarget { get; private set; }
    public string? OpenTitle { get; private set; }
    public DashboardSessionRow? OpenRow { get; private set; }
    public string? ReturnCardId { get; private set; }
    /// <summary>
    /// Set when a board closes while a return card id is known. It is cleared by
    /// CompleteGalleryReturn and by switching agents.
    /// </summary>
    public bool ReturnFocusPending { get; private set; }
    public DashboardGallerySort GallerySort { get; set; }
    public int GalleryShown { get; set; } = 24;
    public string GalleryQuery { get; set; } = "";
    public void CompleteGalleryReturn() => ReturnFocusPending = false;
    public Action<string?> OpenChat { get; init; }
    public Action<string>? OpenAgentChat { get; init; }
    public Action? OpenConnection { get; init; }
    public Action? OpenWebDashboards { get; init; }
    public Action<string> CopySessionKey { get; init; }
    public bool? CopySucceeded { get; private set; }
    public int CopyNoticeRevision { get; private set; }
    public bool DarkTheme { get; private set; }

    public void SetTheme(bool dark)
    {
        if (DarkTheme == dark)
        {
            return;
        }

        DarkTheme = dark;
        Changed?.Invoke();
    }

    /// <summary>
    /// The revision increases even when the result repeats, so two failed copies in a row still
    /// produce two distinct notices.
    /// </summary>
    public void ReportCopyResult(bool? succeeded)
    {
        CopySucceeded = succeeded;
        CopyNoticeRevision++;
        Changed?.Invoke();
    }

    public required Action<Action> Post { get; init; }
    public required Func<TimeSpan, Action, IDisposable> Schedule { get; init; }

    /// <summary>
    /// NeedsDefaultAgent turns on only for a first navigation without a target agent, and any
    /// target agent clears it. The target's agent wins; otherwise the current agent is kept while
    /// the hub id is unchanged, else the new hub id is used. For example, the first call with hub
    /// "main" selects "main" because null does not equal "main". A later call with hub "ops"
    /// selects "ops".
    /// </summary>
    public void ApplyNavigation(
        IEnumerable<string> agentIds,
        string hubAgentId,
        BoardSessionTarget? target)
    {
        if (_hubAgentId is null && target?.AgentId is null)
        {
            NeedsDefaultAgent = true;
        }

        if (target?.AgentId is not null)
        {
            NeedsDefaultAgent = false;
        }

        var selectedAgent = target?.AgentId
            ?? (_hubAgentId == hubAgentId ? AgentId : hubAgentId);
        // Assigned only after selectedAgent is computed, so the comparison above sees the previous
        // hub id.
        _hubAgentId = hubAgentId;
        SetAgents(agentIds, selectedAgent);
        Open(target);
    }

    /// <summary>
    /// The client is compared by reference. A new client object or a changed flag bumps
    /// ConnectionRevision.
    /// </summary>
    public void SetConnection(IBoardGatewayClient? client, bool connected)
    {
        if (ReferenceEquals(client, Client) && connected == Connected)
        {
            return;
        }

        Client = client;
        Connected = connected;
        ConnectionRevision++;
        Changed?.Invoke();
    }

    /// <summary>
    /// Drops blank ids, removes ordinal duplicates and keeps the first-seen order. A blank current
    /// id becomes "main", and a selection missing from the list is inserted at the front. For
    /// example, ["a", "", "a", "b"] with current "c" gives ["c", "a", "b"] with "c" selected.
    /// </summary>
    public void SetAgents(IEnumerable<string> agentIds, string? currentAgentId)
    {
        var ids = agentIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToImmutableArray();
        var selected = string.IsNullOrWhiteSpace(currentAgentId) ? "main" : currentAgentId!;
        if (!ids.Contains(selected))
        {
            ids = ids.Insert(0, selected);
        }

        if (ids.SequenceEqual(AgentIds) && selected == AgentId)
        {
            return;
        }

        AgentIds = ids;
        AgentId = selected;
        Changed?.Invoke();
    }

    /// <summary>
    /// Clears NeedsDefaultAgent even when the request is ignored because the id is unknown or
    /// already selected. A real switch also drops the card to return to and any pending focus.
    /// </summary>
    public void SelectAgent(string agentId)
    {
        NeedsDefaultAgent = false;
        if (agentId == AgentId || !AgentIds.Contains(agentId))
        {
            return;
        }

        AgentId = agentId;
        ReturnCardId = null;
        ReturnFocusPending = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs once: the flag is cleared before searching, so finding no match also ends it. It picks
    /// the agent of the most recently updated row among known agents; rows with a null UpdatedAtMs
    /// sort last when ordering descending.
    /// </summary>
    public void ResolveDefaultAgent(IEnumerable<DashboardSessionRow> rows)
    {
        if (!NeedsDefaultAgent)
        {
            return;
        }

        NeedsDefaultAgent = false;
        var agentId = rows
            .Where(row => row.AgentId is not null && AgentIds.Contains(row.AgentId))
            .OrderByDescending(row => row.UpdatedAtMs)
            .FirstOrDefault()?.AgentId;
        if (agentId is not null)
        {
            SelectAgent(agentId);
        }
    }

    /// <summary>
    /// Does nothing when the target compares equal, the title matches and the row is the same
    /// instance. Closing keeps ReturnCardId, and it sets ReturnFocusPending only if a board was
    /// open and a return card id was recorded. Title and row are always cleared on close.
    /// </summary>
    public void Open(
        BoardSessionTarget? target,
        string? title = null,
        DashboardSessionRow? row = null,
        string? returnCardId = null)
    {
        if (target == OpenTarget && title == OpenTitle && ReferenceEquals(row, OpenRow))
        {
            return;
        }

        ReturnFocusPending = target is null && OpenTarget is not null && ReturnCardId is not null;
        if (target is not null)
        {
            ReturnCardId = returnCardId;
        }

        OpenTarget = target;
        OpenTitle = target is null ? null : title;
        OpenRow = target is null ? null : row;
        Changed?.Invoke();
    }
}
