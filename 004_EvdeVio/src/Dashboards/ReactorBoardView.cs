/*
 * Renders one dashboard board as a Reactor component: a header with actions, a body chosen by load
 * status, and, for a ready board, a tab strip with an overflow menu above one widget grid per
 * visited tab. An effect keyed on client, target and connection revision creates a
 * BoardDocumentModel. The model loads the board and pushes snapshots into state, tagged with the
 * client and revision that made them. Refs that live across renders hold the tab strip, the tab
 * panels by id, measured widget heights and a pending overflow focus request. The Set callbacks
 * fill these refs, and a snapshot-keyed effect reads them after layout.
 */
namespace EvdeVio.Dashboards;

using System.Collections.Immutable;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using static Microsoft.UI.Reactor.Factories;
using Microsoft.UI.Reactor.Wrappers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Helpers;
using Microsoft.UI.Xaml.Automation;
using EvdeVio.Presentation;

internal sealed class ReactorBoardView : Component<BoardViewProps>
{
    /// <summary>
    /// Number of tabs shown inline at tiers other than Narrow (2) and Medium (4); further tabs go
    /// to the overflow menu.
    /// </summary>
    private const int VisibleTabLimit = 6;

    public override Element Render()
    {
        // Each snapshot is stored with the client and connection revision of the model that
        // produced it. Render compares these to the current props, so a snapshot from a model
        // built for an earlier connection is marked not current.
        var (delivery, setDelivery) = UseState<(BoardDocumentSnapshot Snapshot, IBoardGatewayClient? Client, int ConnectionRevision)>(
            (BoardDocumentSnapshot.Initial, null, 0), true);
        var snapshot = delivery.Snapshot;
        var (contentHeights, setContentHeights) = UseState(ImmutableDictionary<string, double>.Empty, true);
        // The ref mirrors the state on every render so that callbacks posted later read the newest
        // dictionary, not a copy captured by an older closure.
        var heightCache = UseRef(ImmutableDictionary<string, double>.Empty);
        heightCache.Current = contentHeights;
        // Fallback width, 480 at first, used only while Props.ViewportWidth is not positive; the
        // root grid's size handler updates it.
        var (measuredWidth, setWidth) = UseState(480d, false);
        var width = Props.ViewportWidth > 0 ? Props.ViewportWidth : measuredWidth;
        var model = UseRef<BoardDocumentModel?>(null);
        var tabStrip = UseRef<SelectorBar?>(null);
        // Holds the tab picked from the overflow menu. Keyboard stays false while the menu is open
        // and becomes true once the menu has closed; RestoreOverflowFocus acts only on a request
        // marked true.
        var overflowFocus = UseRef<(string TabId, bool Keyboard)?>(null);
        // Maps tab id to the grid element built for that tab, with ordinal keys. TabGrid's Set
        // callbacks fill it, and the model effect's cleanup empties it.
        var tabPanels = UseRef(new Dictionary<string, FrameworkElement>(StringComparer.Ordinal));
        // Runs after each new snapshot commits, so the strip and panels it reads belong to the
        // layout just rendered.
        UseEffect(() =>
        {
            // current turns false in cleanup so work that was posted but has not run yet does
            // nothing. queued folds a burst of LayoutUpdated events into one posted restore
            // attempt.
            var current = true;
            var queued = false;
            SelectorBar? focusOwner = null;
            // LayoutUpdated handler that posts one focus restore per burst, while this effect is
            // still current and a request is pending.
            void restoreWhenCommitted(object? sender, object e)
            {
                if (!current || queued || overflowFocus.Current is null) return;
                queued = true;
                Props.State.Post(() =>
                {
                    queued = false;
                    if (current) RestoreOverflowFocus(tabStrip.Current, overflowFocus, tabPanels);
                });
            }
            // Link each tab item to its loaded panel so automation discovers
            // the content that a tab controls.
            Props.State.Post(() =>
            {
                var strip = tabStrip.Current;
                if (!current || strip is null) return;
                // A pending focus request subscribes to LayoutUpdated so the restore can be
                // retried until the new grid has real bounds. focusOwner records the strip so
                // cleanup unsubscribes from the same instance.
                if (overflowFocus.Current is not null)
                {
                    focusOwner = strip;
                    strip.LayoutUpdated += restoreWhenCommitted;
                    // Tries once at once, in case layout has already settled and no further
                    // LayoutUpdated will fire.
                    restoreWhenCommitted(null, EventArgs.Empty);
                }
                // Controlled-peer links need loaded elements, so an unloaded strip skips the
                // linking step.
                if (!strip.IsLoaded) return;
                foreach (var item in strip.Items)
                {
                    var peers = AutomationProperties.GetControlledPeers(item);
                    // Cleared first so a tab whose panel is missing or unloaded keeps no link from
                    // an earlier snapshot.
                    peers.Clear();
                    // Recovers the tab id from the automation id that Tabs assigns,
                    // "DashboardTab_" followed by the id.
                    var tabId = AutomationProperties.GetAutomationId(item)["DashboardTab_".Length..];
                    if (tabPanels.Current.TryGetValue(tabId, out var panel) && panel.IsLoaded)
                    {
                        peers.Add(panel);
                    }
                }
            });
            // Cleanup stops posted work from acting and detaches the layout handler from the strip
            // it was added to.
            return () =>
            {
                current = false;
                if (focusOwner is not null) focusOwner.LayoutUpdated -= restoreWhenCommitted;
            };
        }, snapshot);
        // The document model lives across the render phase: render is pure, and
        // creating it here would bind a live gateway client and event handler to
        // a prepared element that might be discarded.
        UseEffect(() =>
        {
            // The current snapshot seeds the new model, so a reconnect or target change starts
            // from what is already shown.
            var document = new BoardDocumentModel(
                Props.Client,
                Props.Target,
                Props.State.Post,
                Props.State.Schedule,
                snapshot);
            model.Current = document;
            // The client and revision are captured when the model is created. Every delivery from
            // this model carries them, even after the props move on, which lets Render detect a
            // stale model.
            var documentClient = Props.Client;
            var documentRevision = Props.ConnectionRevision;
            document.Changed += next => setDelivery((next, documentClient, documentRevision));
            // Not awaited; results arrive only through the Changed handler above.
            document.LoadAsync();
            return () =>
            {
                // Clearing the refs makes refresh, tab selection and widget callbacks no-ops until
                // the next model exists. A null tab strip also stops an overflow menu's Closed
                // handler from queuing a restore.
                model.Current = null;
                tabStrip.Current = null;
                tabPanels.Current.Clear();
                document.Dispose();
            };
        }, Props.Client, Props.Target, Props.ConnectionRevision);
        var title = Props.State.OpenTitle ?? LocalizationHelper.GetString("Dashboards_BoardLabel");
        var reducedMotion = UseReducedMotion();
        var highContrast = UseHighContrast();
        // Goes through the ref, so pressing refresh during a model swap does nothing instead of
        // reaching a disposed model.
        Action refresh = () => model.Current?.RefreshAsync();
        var actions = new List<Element>();
        var openChat = Props.State.OpenChat;
        if (openChat is not null)
        {
            // The chat button is added only when the host supplies an OpenChat callback; it
            // receives the target's session key.
            actions.Add(DashboardsStates.ChatButton(title, () => openChat(Props.Target.SessionKey), "DashboardOpenChat"));
        }
        actions.Add(DashboardsStates.IconButton("\uE72C", LocalizationHelper.GetString("Dashboards_Refresh"), refresh, "DashboardRefresh"));
        var more = MoreActions(Props);
        if (more is not null) actions.Add(more);

        // An embedded view replaces the hero header with a right-aligned row of the same actions.
        Element header = Props.Embedded
            ? HStack(8d, actions.ToArray()).HAlign(HorizontalAlignment.Right).Margin(0, 0, 0, 12).AutomationId("DashboardMastActions")
            : BoardHeader(Props, title, reducedMotion, actions.ToArray(), width, highContrast);
        // A Ready status whose Board is null falls through to the loading ring, like any status
        // not listed.
        Element body = snapshot.Status switch
        {
            DashboardLoadStatus.Unavailable => DashboardsStates.Unavailable(),
            DashboardLoadStatus.Disconnected => DashboardsStates.Disconnected(Props.State),
            DashboardLoadStatus.Error => DashboardsStates.Status("DashboardLoadError", "\uEA39", LocalizationHelper.GetString("Dashboards_BoardLoadError_Title"), LocalizationHelper.Format("Dashboards_LoadErrorFormat", snapshot.Error ?? string.Empty), Button(LocalizationHelper.GetString("Dashboards_Retry"), refresh).AutomationName(LocalizationHelper.GetString("Dashboards_Retry")).AutomationId("DashboardRetry")),
            DashboardLoadStatus.Ready when snapshot.Board is not null => Board(Props, snapshot, model, heightCache, setContentHeights, width, reducedMotion, tabStrip, overflowFocus, tabPanels, ReferenceEquals(delivery.Client, Props.Client) && delivery.ConnectionRevision == Props.ConnectionRevision),
            _ => ProgressRing().IsActive().Size(32, 32).Center().AutomationName(LocalizationHelper.GetString("Dashboards_Loading")).AutomationId("DashboardLoading"),
        };

        var rows = new List<Element> { header.Grid(0, 0) };
        // A Ready snapshot that still carries an error keeps showing its board, with a
        // non-closable warning in grid row 1 between header and body.
        if (snapshot.Status == DashboardLoadStatus.Ready && snapshot.Error is { } stale)
        {
            rows.Add(InfoBar(
                        LocalizationHelper.GetString("Dashboards_BoardLoadError_Title"),
                        LocalizationHelper.Format("Dashboards_LoadErrorFormat", stale))
                    .Warning()
                    .IsClosable(false)
                    .Margin(0, 0, 0, 12)
                    .AutomationId("DashboardStaleError")
                    .Grid(1, 0));
        }
        rows.Add(body.Grid(2, 0));

        // Horizontal padding depends on the width tier. Width and MaxWidth add it on both sides so
        // the inner column keeps the content width.
        var horizontal = PageResponsiveLayout.HorizontalPadding(PageResponsiveLayout.TierFor(width));
        var content = Border(Grid(
            columns: [GridSize.Star(1)],
            rows: [GridSize.Auto, GridSize.Auto, GridSize.Auto],
            children: rows.ToArray()))
            .Width(PageResponsiveLayout.ContentWidth(width) + 2 * horizontal)
            .MaxWidth(PageResponsiveLayout.ContentMaxWidth + 2 * horizontal)
            .Padding(horizontal, Props.Embedded ? 12 : PageResponsiveLayout.PaddingTop, horizontal, Props.Embedded ? 0 : PageResponsiveLayout.PaddingBottom)
            .HAlign(HorizontalAlignment.Center)
            .AutomationName(LocalizationHelper.GetString("Dashboards_BoardLabel"))
            .AutomationId("DashboardView");
        return Grid(
            rows: [GridSize.Star(1)],
            columns: [GridSize.Star(1)],
            children: DashboardsStates.VerticalScroll(content)
                .Margin(0, Props.TopInset, 0, 0)
                .AutomationName(LocalizationHelper.GetString("Dashboards_GridLabel"))
                .AutomationId("DashboardPageScroll"))
            .OnSizeChanged((_, args) =>
            {
                // Width is stored only when the props give none and the snapped value changes.
                // Resizes within one snap step therefore cause no re-render.
                if (Props.ViewportWidth <= 0 &&
                    PageResponsiveLayout.Snap(args.NewSize.Width) != PageResponsiveLayout.Snap(measuredWidth))
                {
                    setWidth(args.NewSize.Width);
                }
            });
    }

    /// <summary>
    /// Returns null when neither web gallery nor session-key copying is available, so no empty menu
    /// button appears.
    /// </summary>
    private static Element? MoreActions(BoardViewProps props)
    {
        var state = props.State;
        if (state.OpenWebDashboards is null && state.CopySessionKey is null)
        {
            return null;
        }
        var menu = new MenuFlyout();
        if (state.OpenWebDashboards is { } openWeb)
        {
            var item = new MenuFlyoutItem
            {
                Text = LocalizationHelper.GetString("Dashboards_OpenWebGallery"),
                Icon = new FontIcon { Glyph = "\uE8A7" },
            };
            ToolTipService.SetToolTip(item, LocalizationHelper.GetString("Dashboards_OpenWebGallery_BoardHint"));
            AutomationProperties.SetAutomationId(item, "DashboardOpenWeb");
            item.Click += (_, _) => openWeb();
            menu.Items.Add(item);
        }
        if (state.CopySessionKey is { } copy)
        {
            // The session key is captured when the menu is built; the tooltip shows exactly the
            // key that a click copies.
            var sessionKey = props.Target.SessionKey;
            var item = new MenuFlyoutItem
            {
                Text = LocalizationHelper.GetString("Dashboards_CopySessionKey"),
                Icon = new FontIcon { Glyph = "\uE8C8" },
            };
            ToolTipService.SetToolTip(item, sessionKey);
            AutomationProperties.SetAutomationId(item, "DashboardCopySessionKey");
            item.Click += (_, _) => copy(sessionKey);
            menu.Items.Add(item);
        }
        // The click action is empty because the attached flyout opens on click.
        return DashboardsStates.IconButton("\uE712", LocalizationHelper.GetString("Dashboards_MoreActions"), () => { }, "DashboardMoreActions")
            .Set(button => button.Flyout = menu);
    }

    private static Element BoardHeader(
        BoardViewProps props,
        string title,
        bool reducedMotion,
        Element[] actions,
        double width,
        bool highContrast)
    {
        // Narrow widths stack the hero header.
        var stacked = PageResponsiveLayout.TierFor(width) == PageWidthTier.Narrow;
        var row = props.State.OpenRow;
        Element dashboardSubtitle = Empty();
        if (row is not null)
        {
            // The author comes from the open row, using the target's agent id or, if that is null,
            // the state's agent id.
            var author = DashboardGalleryPolicy.ResolveAuthor(row, props.Target.AgentId ?? props.State.AgentId);
            // The "updated" text is computed against the current UTC time at each render.
            var updated = DashboardsPresentation.UpdatedText(row, DateTimeOffset.UtcNow);
            var subtitle = Grid(
                columns: [GridSize.Auto, GridSize.Star(1)],
                rows: [GridSize.Auto],
                children:
                [
                    DashboardsArt.Avatar(author.Initial, DashboardHues.For(author.Id), 18)
                        .VAlign(VerticalAlignment.Center),
                    TextBlock(LocalizationHelper.Format("Dashboards_ByAuthorFormat", author.Label) + " · " + updated)
                        .FontSize(13)
                        .Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                        .VAlign(VerticalAlignment.Center)
                        .TextWrapping(TextWrapping.WrapWholeWords)
                        .Margin(8, 0, 0, 0)
                        .Grid(0, 1),
                ])
                .MaxWidth(PageResponsiveLayout.ContentWidth(width) / 2);
            dashboardSubtitle = Grid(
                columns: [GridSize.Auto, GridSize.Auto, GridSize.Star(1)],
                rows: [GridSize.Auto],
                children:
                [
                    subtitle.Grid(0, 0),
                    row.IsLive
                        ? DashboardsArt.LiveBadge(reducedMotion)
                            .Margin(8, 0, 0, 0)
                            .VAlign(VerticalAlignment.Center)
                            .Grid(0, 1)
                        : Empty(),
                ])
                .AutomationId("DashboardsSubtitle");
        }
        return PageHero.Header(
                "DashboardHero",
                "\uECA5",
                title,
                "DashboardsTitle",
                dashboardSubtitle,
                null,
                HStack(8, actions).AutomationId("DashboardMastActions"),
                stacked,
                reducedMotion,
                highContrast,
                null,
                null,
                "dashboards")
            .Margin(0, 0, 0, 20);
    }

    private static Element Board(
        BoardViewProps props,
        BoardDocumentSnapshot snapshot,
        Ref<BoardDocumentModel?> model,
        Ref<ImmutableDictionary<string, double>> contentHeights,
        Action<ImmutableDictionary<string, double>> setContentHeights,
        double width,
        bool reducedMotion,
        Ref<SelectorBar?> tabStrip,
        Ref<(string TabId, bool Keyboard)?> overflowFocus,
        Ref<Dictionary<string, FrameworkElement>> tabPanels,
        bool documentCurrent)
    {
        var board = snapshot.Board;
        var tabs = board.OrderedTabs;
        // A board with neither tabs nor widgets shows the board-level empty state with no tab
        // strip.
        if (tabs.IsEmpty && board.Widgets.IsEmpty)
        {
            return EmptySection(props, props.State.OpenTitle ?? LocalizationHelper.GetString("Dashboards_BoardLabel"), "DashboardEmpty", reducedMotion);
        }
        var stacked = PageResponsiveLayout.TierFor(width) == PageWidthTier.Narrow;
        // Keep every visited TabGrid alive (hidden via visibility) so widget
        // views and their gateway subscriptions survive tab switches.
        var grids = snapshot.VisitedTabs
            .OrderBy(tab => tab, StringComparer.Ordinal)
            .Select(tabId =>
                TabGrid(
                    props,
                    snapshot,
                    tabId,
                    model,
                    contentHeights,
                    setContentHeights,
                    stacked,
                    reducedMotion,
                    tabPanels,
                    documentCurrent)
                    .IsVisible(tabId == snapshot.ActiveTabId)
                    .Grid(0, 0)
                    .WithKey("tab:" + tabId))
            .ToArray();
        Element panels = Border(
                Grid(columns: [GridSize.Star(1)], rows: [GridSize.Auto], children: grids).Margin(0, 0, 0, 24))
            .AutomationName(LocalizationHelper.GetString("Dashboards_GridLabel"))
            .AutomationId("DashboardGrid");
        return Grid(
            columns: [GridSize.Star(1)],
            rows: [GridSize.Auto, GridSize.Auto],
            children:
            [
                Tabs(tabs, snapshot.ActiveTabId, tabId => model.Current?.SelectTab(tabId), width, tabStrip, overflowFocus, tabPanels).Grid(0, 0),
                panels.Grid(1, 0),
            ]);
    }

    private static Element Tabs(
        ImmutableArray<BoardTab> tabs,
        string activeTabId,
        Action<string> select,
        double width,
        Ref<SelectorBar?> tabStrip,
        Ref<(string TabId, bool Keyboard)?> overflowFocus,
        Ref<Dictionary<string, FrameworkElement>> tabPanels)
    {
        // One tab or none gives no strip, since nothing else could be selected.
        if (tabs.Length <= 1)
        {
            // A tab view is meaningful only when another tab can be selected.
            return Empty();
        }
        var tier = PageResponsiveLayout.TierFor(width);
        var visibleCount = tier switch
        {
            PageWidthTier.Narrow => 2,
            PageWidthTier.Medium => 4,
            _ => VisibleTabLimit,
        };
        var visible = tabs.Take(visibleCount).ToList();
        // Finds the active tab wherever it sits. If it is past the inline limit, it takes the last
        // inline slot. Example: Medium tier, six tabs, sixth active: inline 1,2,3,6, overflow 4,5.
        // An unknown active id leaves no tab selected (index -1).
        var activeOverflow = tabs.FirstOrDefault(tab => tab.TabId == activeTabId);
        if (activeOverflow is not null && !visible.Contains(activeOverflow))
        {
            visible[^1] = activeOverflow;
        }
        // Overflow keeps the board's tab order, minus whatever is shown inline.
        var overflow = tabs.Where(tab => !visible.Contains(tab)).ToArray();
        var selected = visible.FindIndex(tab => tab.TabId == activeTabId);

        var strip = SelectorBar(
            visible.Select(tab => SelectorBarItem(tab.Title)).ToArray(),
            selected,
            index =>
            {
                // Ignores out-of-range indexes, such as -1 when the bar clears its selection.
                if (index >= 0 && index < visible.Count)
                {
                    select(visible[index].TabId);
                }
            })
            .Set(bar =>
            {
                // Stores the live bar for the focus and peer-linking code. Each item is capped at
                // (content width − 120) ÷ inline count, at least 40; example: 840 content width
                // and 4 tabs gives 180.
                tabStrip.Current = bar;
                for (var i = 0; i < bar.Items.Count; i++)
                {
                    var item = bar.Items[i];
                    item.MaxWidth = Math.Max(40, (PageResponsiveLayout.ContentWidth(width) - 120) / Math.Max(1, visible.Count));
                    ToolTipService.SetToolTip(item, item.Text);
                    // The automation name copies the visible title, and the automation id carries
                    // the tab id that the effect and RestoreOverflowFocus parse back.
                    AutomationProperties.SetName(item, item.Text);
                    AutomationProperties.SetAutomationId(item, "DashboardTab_" + visible[i].TabId);
                }
            })
            .AutomationName(LocalizationHelper.GetString("Dashboards_TabsLabel"))
            .AutomationId("DashboardTabs");
        if (overflow.Length == 0)
        {
            return strip.Margin(0, 0, 0, 12);
        }
        var menu = new MenuFlyout();
        // Shared by every item's click handler and the Closed handler, so the menu knows after
        // closing whether a tab was picked.
        string? selectedFromMenu = null;
        // After the menu closes, focus moves at low dispatcher priority so it runs once the flyout
        // has finished closing. The request is marked keyboard-ready only if it still names the
        // same tab; a newer pick or a finished restore wins. If the grid is not laid out yet, the
        // snapshot effect's layout handler retries.
        menu.Closed += (_, _) =>
        {
            if (selectedFromMenu is { } tabId && tabStrip.Current is { } owner)
            {
                owner.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    if (overflowFocus.Current?.TabId != tabId)
                    {
                        return;
                    }
                    overflowFocus.Current = (tabId, true);
                    RestoreOverflowFocus(tabStrip.Current, overflowFocus, tabPanels);
                });
            }
        };
        foreach (var tab in overflow)
        {
            var item = new MenuFlyoutItem { Text = tab.Title };
            var tabId = tab.TabId;
            AutomationProperties.SetAutomationId(item, "DashboardOverflowTab_" + tabId);
            // Records the pick with Keyboard false, so no focus move is attempted while the menu
            // is still open.
            item.Click += (_, _) => { selectedFromMenu = tabId; overflowFocus.Current = (tabId, false); select(tabId); };
            menu.Items.Add(item);
        }
        return HStack(8, [
                strip,
                DropDownButton(LocalizationHelper.GetString("Dashboards_MoreTabs"))
                    .Set(button => ((Button)button).Flyout = menu)
                    .AutomationId("DashboardMoreTabs")
                    .VAlign(VerticalAlignment.Center),
            ])
            .Margin(0, 0, 0, 12);
    }

    // Restore only after the grid commit supplies panel bounds.
    private static void RestoreOverflowFocus(SelectorBar? strip, Ref<(string TabId, bool Keyboard)?> pending,
        Ref<Dictionary<string, FrameworkElement>> tabPanels)
    {
        // Acts only on a keyboard-ready request and a loaded strip.
        if (pending.Current is not { Keyboard: true } target || strip is not { IsLoaded: true })
        {
            return;
        }
        var item = strip.SelectedItem;
        // The selected item must be loaded with nonzero size and be the requested tab, and that
        // tab's panel must be loaded. If any check fails, the request stays pending for a later
        // layout pass.
        if (item is not { IsLoaded: true, ActualWidth: > 0, ActualHeight: > 0 } ||
            AutomationProperties.GetAutomationId(item) != "DashboardTab_" + target.TabId ||
            !tabPanels.Current.TryGetValue(target.TabId, out var panel) ||
            !panel.IsLoaded)
        {
            return;
        }
        // The item is linked to its panel before focusing, so the control relationship already
        // exists when focus arrives.
        var peers = AutomationProperties.GetControlledPeers(item);
        peers.Clear();
        peers.Add(panel);
        // The request is cleared only when focus succeeds; a refused focus is retried on the next
        // layout.
        if (item.Focus(FocusState.Programmatic))
        {
            pending.Current = null;
        }
    }

    private static Element TabGrid(
        BoardViewProps props,
        BoardDocumentSnapshot snapshot,
        string tabId,
        Ref<BoardDocumentModel?> model,
        Ref<ImmutableDictionary<string, double>> contentHeights,
        Action<ImmutableDictionary<string, double>> setContentHeights,
        bool stacked,
        bool reducedMotion,
        Ref<Dictionary<string, FrameworkElement>> tabPanels,
        bool documentCurrent)
    {
        var widgets = snapshot.Board.WidgetsForTab(tabId);
        // tabId must be one of the board's tabs; First throws otherwise.
        var tabTitle = snapshot.Board.OrderedTabs.First(tab => tab.TabId == tabId).Title;
        // Only the active tab's empty state gets the plain id. Hidden tabs get a suffixed one so
        // ids stay unique among the grids kept alive together.
        var emptyAutomationId = tabId == snapshot.ActiveTabId
            ? "DashboardEmpty"
            : "DashboardEmpty_" + tabId;
        if (widgets.IsEmpty)
        {
            // An empty tab still registers its grid as the tab's panel so the tab item can be
            // linked to it.
            return Grid(
                    columns: [GridSize.Star(1)],
                    rows: [GridSize.Auto],
                    children: [EmptySection(props, tabTitle, emptyAutomationId, reducedMotion)])
                .Set(grid => tabPanels.Current[tabId] = grid)
                .AutomationName(tabTitle)
                .AutomationId("DashboardTabGrid_" + tabId);
        }
        // Widget names must be unique within a tab, since ToDictionary throws on duplicates.
        var byName = widgets.ToDictionary(widget => widget.Name, StringComparer.Ordinal);
        // Each widget's row span comes from its measured content height when one is known, capped
        // at MaxItemRows. Stacked layouts give every widget the full column count.
        var rects = BoardGridLayout.Layout(widgets.Select(widget =>
            // Stacked layouts must measure in the same column width they place
            // in, otherwise wrapped text inside a sliver column is measured for
            // six columns and overflows its card.
            new BoardGridItem(
                widget.Name,
                stacked ? BoardGridLayout.Columns : widget.SizeW,
                BoardGridLayout.EffectiveRows(
                    widget,
                    contentHeights.Current.TryGetValue(widget.Name, out var h) ? h : null,
                    BoardGridLayout.MaxItemRows),
                widget.Position)), BoardGridLayout.MaxItemRows);
        // At least one row, so an empty layout still yields a valid grid definition.
        var rowCount = Math.Max(
            1,
            BoardGridLayout.RowCount(rects));
        var kinds = snapshot.PluginWidgetKinds;
        // Collects every row spanned by a chart widget; a chart at Y=2 with H=3 adds rows 2, 3 and
        // 4.
        var reportRows = rects
            .Where(rect =>
                BoardWidgetBodyPolicy.Resolve(byName[rect.Name], kinds) ==
                BoardWidgetBodyKind.Chart)
            .SelectMany(rect => Enumerable.Range(rect.Y, rect.H))
            .ToHashSet();
        var cells = rects.Select((rect, index) =>
        {
            var widget = byName[rect.Name];
            var bodyKind = BoardWidgetBodyPolicy.Resolve(widget, kinds);
            // Height of H rows at 56 plus the 12 gaps between them; H=3 gives 168 + 24 = 192.
            var minimumHeight = (rect.H * 56) + ((rect.H - 1) * 12);
            return Factories.Component<ReactorBoardWidgetCell, BoardWidgetCellProps>(new BoardWidgetCellProps(
                    widget,
                    bodyKind,
                    DashboardsPresentation.KindLabel(widget, kinds),
                    snapshot.GatewayOrigin,
                    snapshot.TicketFailures.TryGetValue(widget.Name, out var ticketFailure)
                        ? ticketFailure
                        : null,
                    name => model.Current?.ReportWidgetUnauthorized(name),
                    name => model.Current?.ReportWidgetReady(name),
                    name => model.Current?.RetryWidget(name),
                    (name, contentHeight) => props.State.Post(() =>
                    {
                        var measured = contentHeights.Current;
                        if (measured.TryGetValue(name, out var current) &&
                            Math.Abs(current - contentHeight) < 1)
                        {
                            return;
                        }
                        contentHeights.Current = measured.SetItem(name, contentHeight);
                        setContentHeights(contentHeights.Current);
                    }),
                    reducedMotion,
                    props.State.OpenWebDashboards,
                    minimumHeight,
                    props.Client,
                    props.ConnectionRevision,
                    documentCurrent,
                    () => props.State.Connected &&
                        ReferenceEquals(props.State.Client, props.Client) &&
                        props.State.ConnectionRevision == props.ConnectionRevision,
                    snapshot.ProgressCards.TryGetValue(widget.Name, out var progressState) ? progressState : null,
                    name => model.Current?.RetryProgress(name)))
                .MinHeight(minimumHeight)
                .VAlign(VerticalAlignment.Stretch)
                .PositionInSet(index + 1, rects.Length)
                .Grid(rect.Y, rect.X, rect.H, rect.W)
                .WithKey(widget.Name);
        }).ToArray();

        var columns = Enumerable.Repeat(GridSize.Star(1), BoardGridLayout.Columns).ToArray();
        // Rows holding a chart size to their content; all others use the fixed row height.
        var rows = Enumerable.Range(0, rowCount)
            .Select(row => reportRows.Contains(row)
                ? GridSize.Auto
                : GridSize.Px(BoardGridLayout.RowHeight))
            .ToArray();
        return Grid(columns: columns, rows: rows, children: cells)
            .Set(grid =>
            {
                // Registers this grid as the tab's panel each time the element is set, so the peer
                // links point at the live instance.
                tabPanels.Current[tabId] = grid;
                grid.ColumnSpacing = BoardGridLayout.Gap;
                grid.RowSpacing = BoardGridLayout.Gap;
                // Each report owns its complete intrinsic height; fixed
                // 56 px rows would clip only the row that carries it.
                foreach (var row in reportRows)
                {
                    // Auto rows keep the fixed row height as a floor, so a chart row is never
                    // shorter than an ordinary row.
                    grid.RowDefinitions[row].MinHeight = BoardGridLayout.RowHeight;
                }
            })
            .Stagger(TimeSpan.FromMilliseconds(reducedMotion ? 0 : 45))
            .AutomationName(tabTitle)
            .AutomationId("DashboardTabGrid_" + tabId);
    }

    private static Element EmptySection(
        BoardViewProps props,
        string title,
        string automationId,
        bool reducedMotion)
    {
        // The empty state offers an accent chat button only when the host supplies OpenChat; its
        // automation name includes the board or tab title.
        var openChat = props.State.OpenChat;
        return DashboardsStates.Status(
            automationId,
            "\uECA5",
            LocalizationHelper.GetString("Dashboards_BoardEmpty_Title"),
            LocalizationHelper.GetString("Dashboards_BoardEmpty_Detail"),
            openChat is null
                ? null
                : Button(
                        LocalizationHelper.GetString("Dashboards_OpenChat"),
                        () => openChat(props.Target.SessionKey))
                    .AccentButton()
                    .AutomationName(LocalizationHelper.Format("Dashboards_OpenChatFor", title))
                    .AutomationId(automationId + "OpenChat"),
            false,
            DashboardsArt.Mosaic(1.2, reducedMotion));
    }
}
