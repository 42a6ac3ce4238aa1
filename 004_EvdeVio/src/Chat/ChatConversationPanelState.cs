/*
 * Tracks the details side panel for one chat window: an ordered list of named tab slots, the
 * selected slot, open, hidden, launcher and expanded flags, plus panel width and title-bar
 * measurements. Bind ties the state to a provider and session snapshot, drops tabs whose data went
 * stale and bumps Revision. The Open methods take the Revision a caller saw earlier and refuse if
 * it has moved, so requests made against an older binding are rejected. Most mutators raise
 * Changed so the window re-renders; Bind does not, so its caller must re-render. Dashboard tabs
 * can also arrive passively through RevealDashboard without taking focus, and stay marked unseen
 * until the user engages with them.
 */
using SelvaVia.Chat;
using SelvaVia.Shared.Dashboards;

namespace EvdeVio.Chat;

/// <summary>Per-window tab and panel state for conversation details.</summary>
internal sealed class ChatConversationPanelState
{
    /// <summary>
    /// Bounds for the stored Width; Resize clamps into them and the initial 440 lies inside, so
    /// Width is always in this range.
    /// </summary>
    internal const double MinimumPanelWidth = 280;
    internal const double MaximumPanelWidth = 800;
    /// <summary>Narrowest conversation area kept beside the panel.</summary>
    internal const double MinimumConversationWidth = 360;
    internal const double ResizeStep = 16;
    /// <summary>
    /// Subtracted with MinimumConversationWidth from the viewport in MaximumWidthForViewport.
    /// </summary>
    internal const double DividerWidth = 12;
    /// <summary>
    /// Least width that must remain for tabs after the insets for CanJoinTitleRow to succeed.
    /// </summary>
    internal const double MinimumTitleRowTabsWidth = 160;

    /// <summary>Native caption-button band that forms the tab row when the panel starts at the title bar's right edge.</summary>
    internal double TitleRowHeight { get; private set; }
    /// <summary>
    /// Set by SetTitleRow to the given caption height capped at TitleRowHeight, or to
    /// TitleRowHeight when none is given.
    /// </summary>
    internal double TitleRowCaptionHeight { get; private set; }

    /// <summary>Width outside the tabs, matching Windows' native caption-button band.</summary>
    internal double TitleRowEndInset { get; private set; }
    /// <summary>
    /// Also subtracted in CanJoinTitleRow when the panel fills the whole area.
    /// </summary>
    internal double TitleRowStartInset { get; private set; }
    internal object? TabStrip { get; private set; }
    internal bool JoinsTitleRow { get; private set; }

    /// <summary>Whether tabs can leave the body and occupy the title-bar caption band.</summary>
    internal bool CanJoinTitleRow(double panelWidth, bool fillsArea = false)
    {
        // Zero height, the initial value, means no caption band has been reported, so tabs stay in
        // the body.
        if (TitleRowHeight <= 0)
        {
            return false;
        }

        // For example, width 440 with end inset 138 leaves 302, which is at least 160, so true;
        // with fillsArea and a start inset of 200 it leaves 102, so false.
        return panelWidth - TitleRowEndInset - (fillsArea ? TitleRowStartInset : 0) >= MinimumTitleRowTabsWidth;
    }

    /// <summary>
    /// Slot names are the tab identifiers kept in _tabs and matched by ordinal string equality.
    /// </summary>
    internal const string DetailsSlot = "details";
    internal const string SubagentsSlot = "subagents";
    internal const string DashboardSlot = "dashboard";
    internal const string FilesSlot = "files";
    /// <summary>One open workspace file per conversation; it reuses this tab.</summary>
    internal const string FileSlot = "file";

    /// <summary>
    /// Holds no duplicates: Show checks Contains, RevealDashboard requires no dashboard tab, and
    /// Reorder accepts only a permutation.
    /// </summary>
    private readonly List<string> _tabs = new();
    /// <summary>
    /// Session keys whose dashboard the user closed; it blocks RevealDashboard until OpenDashboard
    /// removes the key, and Clear leaves it untouched.
    /// </summary>
    private readonly HashSet<string> _dismissedDashboards = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by RevealDashboard and cleared once the dashboard is selected, shown, engaged or
    /// removed.
    /// </summary>
    private bool _dashboardUnseen;
    private object? _provider;
    private string? _session;
    /// <summary>
    /// Snapshot from the last Bind, compared on the next Bind to choose which tabs have gone stale.
    /// </summary>
    private long _connectionGeneration;
    private long _timelineGeneration;
    private long _historyRevision;
    private long _profileRevision;
    private IReadOnlyList<ChatTimelineItem> _entries = Array.Empty<ChatTimelineItem>();
    /// <summary>
    /// Defaults to false, so IsReady and AreSubagentsReady are false before Bind and after
    /// Invalidate.
    /// </summary>
    private Func<bool> _isCurrent = () => false;
    private Func<bool> _subagentsCurrent = () => false;

    /// <summary>Fires after state changes so the window can re-render.</summary>
    internal event Action? Changed;

    internal IReadOnlyList<string> Tabs => _tabs;
    internal string? Selected { get; private set; }
    internal ChatToolDetailRequest? Details { get; private set; }
    internal BoardSessionTarget? Dashboard { get; private set; }
    /// <summary>
    /// True when the current selection arrived without user action.
    /// </summary>
    internal bool Passive { get; private set; }
    internal ChatWorkspaceFileRequest? File { get; private set; }

    /// <summary>Increments when the bound session or its history changes, or the state
    /// is invalidated, so requests made against an older binding are rejected.</summary>
    internal long Revision { get; private set; }
    internal long OpenVersion { get; private set; }
    internal bool Hidden { get; private set; }
    internal bool LauncherOpen { get; private set; }
    internal bool Expanded { get; private set; }

    /// <summary>
    /// With no tabs the panel counts as open only while the launcher is showing.
    /// </summary>
    internal bool IsOpen =>
        !Hidden && (_tabs.Count > 0 || LauncherOpen);
    internal bool Presented { get; private set; }
    internal bool Narrow { get; private set; }
    internal bool CanExpand => Presented && !Narrow;
    internal bool IsExpanded => Expanded && CanExpand;
    /// <summary>
    /// Requested width; EffectiveWidth may render it narrower for a small viewport.
    /// </summary>
    internal double Width { get; private set; } = 440;

    internal void SetTitleRow(
        double height, double endInset, double startInset = 0, double captionHeight = 0)
    {
        // Non-finite input is ignored and the previous measurements are kept.
        if (!double.IsFinite(height)
            || !double.IsFinite(endInset)
            || !double.IsFinite(startInset)
            || !double.IsFinite(captionHeight))
        {
            return;
        }

        height = Math.Max(0, height);
        endInset = Math.Max(0, endInset);
        startInset = Math.Max(0, startInset);
        // For example, height 40 with caption 32 gives 32, caption 0 gives 40, and caption 50 is
        // capped to 40.
        captionHeight = captionHeight > 0
            ? Math.Min(captionHeight, height)
            : height;
        // Differences under half a unit on all four values count as no change, so Changed is not
        // raised.
        if (Math.Abs(TitleRowHeight - height) < 0.5
            && Math.Abs(TitleRowEndInset - endInset) < 0.5
            && Math.Abs(TitleRowStartInset - startInset) < 0.5
            && Math.Abs(TitleRowCaptionHeight - captionHeight) < 0.5)
        {
            return;
        }

        TitleRowHeight = height;
        TitleRowEndInset = endInset;
        TitleRowStartInset = startInset;
        TitleRowCaptionHeight = captionHeight;
        Changed?.Invoke();
    }

    internal void SetTabStrip(object? tabStrip)
    {
        // Compared by reference.
        if (TabStrip == tabStrip)
        {
            return;
        }

        TabStrip = tabStrip;
        Changed?.Invoke();
    }

    internal void SetPresentation(bool presented, bool narrow, bool joinsTitleRow = false)
    {
        if (Presented == presented && Narrow == narrow && JoinsTitleRow == joinsTitleRow)
        {
            return;
        }

        Presented = presented;
        Narrow = narrow;
        JoinsTitleRow = joinsTitleRow;
        Changed?.Invoke();
    }

    internal void ToggleOpen()
    {
        // A presented, non-expanded panel is closed; otherwise the panel opens in side mode and
        // shows the launcher when there are no tabs.
        if (Presented && !IsExpanded)
        {
            Hide();
            return;
        }

        Hidden = false;
        Expanded = false;
        LauncherOpen = _tabs.Count == 0;
        Passive = false;
        if (Selected == DashboardSlot)
        {
            _dashboardUnseen = false;
        }

        OpenVersion++;
        Changed?.Invoke();
    }

    /// <summary>Closes side presentation and expanded report state; an agent-revealed
    /// active tab remains waiting for an explicit user action.</summary>
    internal void Hide()
    {
        // Already closed with nothing to collapse, so no event.
        if (Hidden && !Expanded && !LauncherOpen)
        {
            return;
        }

        // Tabs, Selected and Passive are kept, so reopening restores them.
        Hidden = true;
        Expanded = false;
        LauncherOpen = false;
        Changed?.Invoke();
    }

    internal void ToggleExpanded()
    {
        // Expanded can remain true while IsExpanded is false, because IsExpanded also needs
        // CanExpand.
        if (!IsOpen)
        {
            return;
        }

        Expanded = !Expanded;
        Passive = false;
        if (Selected == DashboardSlot)
        {
            _dashboardUnseen = false;
        }

        Changed?.Invoke();
    }

    internal void Bind(
        object provider,
        string session,
        long connectionGeneration,
        long timelineGeneration,
        long historyRevision,
        IReadOnlyList<ChatTimelineItem> entries,
        Func<bool> isCurrent,
        long profileRevision = 0,
        Func<bool>? subagentsCurrent = null)
    {
        var previousSelected = Selected;
        // A different provider (by reference) or session clears everything; a changed connection,
        // timeline or history generation drops details, subagents and files, plus the file tab
        // only on a new connection; a profile change alone just bumps Revision.
        if (!ReferenceEquals(_provider, provider) || !string.Equals(_session, session, StringComparison.Ordinal))
        {
            Clear();
            Revision++;
        }
        else if (_connectionGeneration != connectionGeneration
            || _timelineGeneration != timelineGeneration
            || _historyRevision != historyRevision)
        {
            Remove(DetailsSlot);
            Remove(SubagentsSlot);
            Remove(FilesSlot);
            if (_connectionGeneration != connectionGeneration)
            {
                Remove(FileSlot);
            }
            Revision++;
        }
        else if (_profileRevision != profileRevision)
        {
            Revision++;
        }

        // Stored only after the comparisons above.
        _provider = provider;
        _session = session;
        _connectionGeneration = connectionGeneration;
        _timelineGeneration = timelineGeneration;
        _historyRevision = historyRevision;
        _profileRevision = profileRevision;
        _entries = entries;
        _isCurrent = isCurrent;
        _subagentsCurrent = subagentsCurrent ?? (() => false);

        // Runs against the newly stored subagentsCurrent; if it is not ready, the subagent and
        // file tabs go and a removed selection falls to the last remaining tab or null.
        if (!AreSubagentsReady
            && (_tabs.Contains(SubagentsSlot)
                || _tabs.Contains(FilesSlot) || _tabs.Contains(FileSlot)))
        {
            var removedSelection =
                Selected is SubagentsSlot or FilesSlot or FileSlot;
            Remove(SubagentsSlot);
            Remove(FilesSlot);
            Remove(FileSlot);
            if (removedSelection)
            {
                Selected = _tabs.LastOrDefault();
            }
        }

        // A selection that Bind changed was not chosen by the user, so it is marked passive.
        if (Selected != null && Selected != previousSelected)
        {
            Passive = true;
        }
    }

    internal bool IsReady =>
        _session != null && _isCurrent();

    internal bool AreSubagentsReady =>
        _session != null && _subagentsCurrent();

    /// <summary>
    /// Returns null until bound to a current session; otherwise the request matches itself against
    /// the stored generations and entries.
    /// </summary>
    internal ChatTimelineItem? Resolve(ChatToolDetailRequest request) =>
        IsReady
            ? request.Resolve(_session!, _timelineGeneration, _historyRevision, _entries)
            : null;

    internal bool Open(ChatToolDetailRequest request, long expectedRevision)
    {
        // A moved Revision means the request was made against an older binding.
        if (Revision != expectedRevision || Resolve(request) == null)
        {
            return false;
        }

        Details = request;
        Show(DetailsSlot);
        return true;
    }

    internal bool OpenSubagents(long expectedRevision)
    {
        if (Revision != expectedRevision || !AreSubagentsReady)
        {
            return false;
        }

        Show(SubagentsSlot);
        return true;
    }

    internal bool OpenFiles(long expectedRevision)
    {
        if (Revision != expectedRevision || !AreSubagentsReady)
        {
            return false;
        }

        Show(FilesSlot);
        return true;
    }

    internal bool OpenFile(ChatWorkspaceFileRequest request, long expectedRevision)
    {
        // The file request must also belong to the bound session.
        if (Revision != expectedRevision || !AreSubagentsReady
            || request.SessionKey != _session)
        {
            return false;
        }

        File = request;
        // Increments even when the same request is reopened, so FileBodyKey changes and the body
        // reloads.
        FileOpenVersion++;
        Show(FileSlot);
        return true;
    }

    /// <summary>Increments on each forced reload of the dedicated file tab.</summary>
    internal long FileOpenVersion { get; private set; }

    /// <summary>Key for the file tab's body; changes on each open or forced reload.</summary>
    internal string? FileBodyKey
    {
        get
        {
            var request = File;
            // Combines the request's string form with the version, for example "…|3".
            return request == null ? null : $"{request}|{FileOpenVersion}";
        }
    }

    internal bool OpenDashboard(BoardSessionTarget target)
    {
        // An explicit open clears any dismissal for the session, and Show selects the tab and
        // clears unseen.
        if (_session == null || target.SessionKey != _session)
        {
            return false;
        }

        _dismissedDashboards.Remove(target.SessionKey);
        Dashboard = target;
        Show(DashboardSlot);
        return true;
    }

    /// <summary>Surfaces a local Board fact and records unseen passively.</summary>
    internal bool RevealDashboard(BoardSessionTarget target)
    {
        // Refused when a dashboard tab already exists or the user dismissed this session's
        // dashboard.
        if (_session == null
            || target.SessionKey != _session
            || !CanRevealDashboard(target.SessionKey))
        {
            return false;
        }

        // Appended without unhiding the panel or taking the selection from another tab; it is
        // selected, passively, only when nothing was selected.
        _tabs.Add(DashboardSlot);
        Dashboard = target;
        _dashboardUnseen = true;
        LauncherOpen = false;
        if (Selected == null)
        {
            Selected = DashboardSlot;
            Passive = true;
        }

        Changed?.Invoke();
        return true;
    }

    internal bool CanRevealDashboard(string sessionKey) =>
        !_tabs.Contains(DashboardSlot) && !_dismissedDashboards.Contains(sessionKey);

    internal void Engage()
    {
        // Turns a passive selection into an engaged one, marking a selected dashboard as seen.
        if (!Passive)
        {
            return;
        }

        Passive = false;
        if (Selected == DashboardSlot)
        {
            _dashboardUnseen = false;
        }

        Changed?.Invoke();
    }

    internal void Select(string slot)
    {
        // Unknown slots and reselecting the current slot are ignored.
        if (!_tabs.Contains(slot) || Selected == slot)
        {
            return;
        }

        Selected = slot;
        Passive = false;
        if (slot == DashboardSlot)
        {
            _dashboardUnseen = false;
        }
        Changed?.Invoke();
    }

    internal void Close(string slot)
    {
        // Records the dismissal so RevealDashboard will not bring this session's dashboard back.
        if (slot == DashboardSlot && Dashboard is { } target)
        {
            _dismissedDashboards.Add(target.SessionKey);
        }

        if (Remove(slot))
        {
            Changed?.Invoke();
        }
    }

    internal bool Reorder(IReadOnlyList<string> order)
    {
        // Accepts only a different ordering of exactly the current tabs: with tabs [details,
        // files], [files, details] passes but [files, files] fails the sorted comparison.
        if (order.Count != _tabs.Count
            || order.SequenceEqual(_tabs, StringComparer.Ordinal)
            || !order.OrderBy(slot => slot, StringComparer.Ordinal).SequenceEqual(
                _tabs.OrderBy(slot => slot, StringComparer.Ordinal),
                StringComparer.Ordinal))
        {
            return false;
        }

        _tabs.Clear();
        _tabs.AddRange(order);
        Changed?.Invoke();
        return true;
    }

    internal void Invalidate()
    {
        // Keeps the provider, session and generation snapshot but drops every tab and readiness,
        // and bumps Revision so outstanding requests are rejected.
        Clear();
        _entries = Array.Empty<ChatTimelineItem>();
        _isCurrent = () => false;
        _subagentsCurrent = () => false;
        Revision++;
        Changed?.Invoke();
    }

    private void Show(string slot)
    {
        // New slots go to the end; showing always selects, unhides, engages and closes the
        // launcher.
        if (!_tabs.Contains(slot))
        {
            _tabs.Add(slot);
        }

        Selected = slot;
        Passive = false;
        Hidden = false;
        LauncherOpen = false;
        if (slot == DashboardSlot)
        {
            _dashboardUnseen = false;
        }

        OpenVersion++;
        Changed?.Invoke();
    }

    private bool Remove(string slot)
    {
        // Selection moves to the tab now at the removed index, or to the previous one at the end:
        // removing selected b from [a, b, c] selects c, removing selected c selects b.
        var index = _tabs.IndexOf(slot);
        if (index < 0)
        {
            return false;
        }

        _tabs.RemoveAt(index);
        if (slot == DetailsSlot)
        {
            Details = null;
        }

        if (slot == FileSlot)
        {
            File = null;
        }

        if (slot == DashboardSlot)
        {
            Dashboard = null;
            _dashboardUnseen = false;
        }

        if (Selected == slot)
        {
            Selected = _tabs.Count == 0
                ? null
                : _tabs[Math.Min(index, _tabs.Count - 1)];
            // Only an unseen dashboard inherits a passive selection.
            Passive = Selected == DashboardSlot && _dashboardUnseen;
        }

        // With no tabs left there is nothing to expand.
        if (_tabs.Count == 0)
        {
            Expanded = false;
        }

        return true;
    }

    /// <summary>
    /// Leaves Hidden, Width, title-row data, Revision and dismissed dashboards as they were.
    /// </summary>
    private void Clear()
    {
        _tabs.Clear();
        Selected = null;
        Details = null;
        File = null;
        Dashboard = null;
        Passive = false;
        _dashboardUnseen = false;
        LauncherOpen = false;
        Expanded = false;
    }

    /// <summary>
    /// For example, viewport 1200 gives 828, capped to 800; 900 gives 528; 500 gives 128, raised to
    /// 280.
    /// </summary>
    internal static double MaximumWidthForViewport(double viewportWidth) =>
        Math.Clamp(
            viewportWidth - MinimumConversationWidth - DividerWidth,
            MinimumPanelWidth,
            MaximumPanelWidth);

    /// <summary>
    /// Width itself is not changed, so the requested width returns when the viewport grows.
    /// </summary>
    internal double EffectiveWidth(double viewportWidth) =>
        Math.Min(Width, MaximumWidthForViewport(viewportWidth));

    internal void Resize(double width, double maximumWidth = MaximumPanelWidth)
    {
        // Non-finite widths, and maximums below MinimumPanelWidth, throw instead of being clamped.
        if (!double.IsFinite(width))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (!double.IsFinite(maximumWidth) || maximumWidth < MinimumPanelWidth)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumWidth));
        }
        // For example, width 900 with maximum 600 gives 600 and width 100 gives 280; Changed is
        // raised even when the value is unchanged.
        Width = Math.Clamp(
            width,
            MinimumPanelWidth,
            Math.Min(maximumWidth, MaximumPanelWidth));
        Changed?.Invoke();
    }
}
