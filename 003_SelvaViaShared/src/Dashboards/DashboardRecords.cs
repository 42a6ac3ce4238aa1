using System.Collections.Immutable;
using System.Linq;

namespace SelvaVia.Shared.Dashboards;

/// <summary>
/// Immutable snapshot of a session canvas — the composition of tabs and widgets,
/// the wire payload of <c>dashboard.snapshot</c>.
/// </summary>
/// <param name="SessionKey">The session key this canvas belongs to.</param>
/// <param name="Revision">Store change counter.</param>
/// <param name="Tabs">The canvas tabs, in any order (<see cref="OrderedTabs"/> sorts).</param>
/// <param name="Widgets">The widget instances, across all tabs.</param>
public sealed record BoardSnapshot(
    string SessionKey,
    int Revision,
    System.Collections.Immutable.ImmutableArray<BoardTab> Tabs,
    System.Collections.Immutable.ImmutableArray<BoardWidget> Widgets)
{
    /// <summary>
    /// The active canvas composition, in ascending tab <see cref="BoardTab.Position"/>
    /// order (ties broken by <see cref="BoardTab.TabId"/> for determinism).
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<BoardTab> OrderedTabs =>
        Tabs.OrderBy(tab => tab.Position).ThenBy(tab => tab.TabId, System.StringComparer.Ordinal).ToArray().ToImmutableArray();

    /// <summary>The widgets a tab lays out, in ascending position order (ties broken by name).</summary>
    /// <param name="tabId">The tab whose widgets to list.</param>
    public System.Collections.Immutable.ImmutableArray<BoardWidget> WidgetsForTab(string tabId) =>
        Widgets.Where(widget => string.Equals(widget.TabId, tabId, System.StringComparison.Ordinal))
            .OrderBy(widget => widget.Position)
            .ThenBy(widget => widget.Name, System.StringComparer.Ordinal)
            .ToArray().ToImmutableArray();

    /// <summary>
    /// The tab a session opens on — the first <see cref="OrderedTabs"/> entry, or the first
    /// widget's tab when the session has no tabs yet.
    /// </summary>
    public string DefaultTabId =>
        OrderedTabs.FirstOrDefault()?.TabId ?? Widgets.FirstOrDefault()?.TabId ?? string.Empty;
}

/// <summary>
/// Which chat session and agent a dashboard targets.
/// </summary>
/// <param name="SessionKey">The gateway session key of the chat session.</param>
/// <param name="AgentId">The agent owning the session.</param>
public sealed record BoardSessionTarget(string SessionKey, string AgentId);

/// <summary>
/// The human or agent turn initiating a dashboard change.
/// </summary>
/// <param name="Id">The actor's dashboard id.</param>
/// <param name="Label">The display label shown in change history.</param>
public sealed record DashboardActor(string Id, string Label);
