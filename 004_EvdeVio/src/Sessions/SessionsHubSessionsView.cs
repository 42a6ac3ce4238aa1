/*
 * Builds the session list pane of the sessions hub as a declarative element tree, using a view
 * context that holds the current state and a controller. Render stacks several sections in order:
 * a title with shown and loaded counts, a filter toolbar, a filter summary, an optional prompt to
 * search messages, and then either the transcript search view or the roster. The roster filters,
 * sorts, groups and pages the loaded rows, then flattens them into keyed items (group headers,
 * empty-group placeholders and rows) for an ItemsView component. RevealDetails adjusts filters,
 * page and group collapse, then files a reveal request. RosterList acts on that request after
 * layout by scrolling to the row and, when asked, focusing it. User actions never edit state here;
 * they call the controller or the context.
 */
namespace EvdeVio.Sessions;

using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using MenuFlyoutItemBase = Microsoft.UI.Reactor.Core.MenuFlyoutItemBase;

internal static class SessionsHubSessionsView
{
    private const string ChevronLeftGlyph = "\uE76B";
    private const double ItemsViewItemSpacing = 4;
    /// <summary>
    /// Icon for the placement pill that Row adds to cloud worker rows.
    /// </summary>
    private const string CloudGlyph = "\uE753";

    /// <summary>
    /// Shorthands that forward text-key lookup to SessionsHubPresentation; F also passes its
    /// arguments through for formatting.
    /// </summary>
    private static string T(string key) => SessionsHubPresentation.T(key);
    private static string F(string key, params object[] args) => SessionsHubPresentation.F(key, args);

    /// <summary>
    /// Each section sits in its own Auto row of a one-column grid, with the roster or search
    /// content in the last row.
    /// </summary>
    public static Element Render(SessionsHubViewContext context)
    {
        var state = context.State;
        var titles = SessionsHubPresentation.Titles(state.Rows);
        // Titles are built once here and handed to whichever view renders. When transcript search
        // is open, it replaces the roster entirely.
        Element content = state.Transcript.IsOpen
            ? SessionsHubSearchView.Render(context, titles)
            : Roster(context, titles);
        return Factories.Grid(
                [GridSize.Star(1)],
                [GridSize.Auto, GridSize.Auto, GridSize.Auto, GridSize.Auto, GridSize.Auto],
                InventoryTitle(context).Margin(0, 4, 0, 10).Grid(0, 0),
                Toolbar(context).Grid(1, 0),
                FilterNote(state).Grid(2, 0),
                TranscriptPrompt(context).Grid(3, 0),
                content.Grid(4, 0))
            .Padding(0, 0, 12, 12);
    }

    /// <summary>
    /// Builds the section title with a count beside it. The first number is the row count of the
    /// current page under the roster's own ordering. The second number is every loaded row, before
    /// any client filter.
    /// </summary>
    private static Element InventoryTitle(SessionsHubViewContext context)
    {
        var state = context.State;
        // Search text takes priority over the status filter, and Trim makes whitespace-only search
        // count as no search.
        var header = state.Filters.Search.Trim().Length > 0
            ? T("MatchingSessions")
            : state.Filters.Status switch
            {
                SessionArchiveFilter.Archived => T("ArchivedSessions"),
                SessionArchiveFilter.All => T("StatAll"),
                _ => T("CurrentSessions")
            };
        // Ordered is called without titles, so it builds its own title map from state.Rows.
        var shown = SessionsHubProjection.Page(Ordered(context), state.PageIndex, state.PageSize).Rows.Count;
        return Factories.HStack(
                8,
                SessionsHubView.SectionTitle(header, countColor: "blue"),
                Factories.TextBlock(F("ShownOfLoaded", shown, state.Rows.Count))
                    .FontSize(12)
                    .Foreground(Theme.SecondaryText)
                    .VAlign(VerticalAlignment.Center)
                    .AutomationId("SessionsHubInventoryCount"))
            .AutomationId("SessionsHubAllSessions");
    }

    /// <summary>
    /// Builds a one-line summary: how many loaded rows pass the client filters, plus three
    /// shown-or-hidden labels.
    /// </summary>
    private static Element FilterNote(SessionsHubState state)
    {
        var filters = state.Filters;
        // Completed sessions are reported as shown whenever the status filter is anything other
        // than Active, even if ShowCompleted is off.
        var note = F(
            "ViewFilterNote",
            filters.ApplyClientFilters(state.Rows).Count(),
            T(filters.ShowBackground ? "BackgroundShown" : "BackgroundHidden"),
            T(filters.ShowCompleted || filters.Status != SessionArchiveFilter.Active ? "CompletedShown" : "CompletedHidden"),
            T(filters.IncludeUnknown ? "UnroutedShown" : "UnroutedHidden"));
        return Factories.TextBlock(note)
            .FontSize(12)
            .Foreground(Theme.SecondaryText)
            .TextWrapping(TextWrapping.Wrap)
            .Margin(0, 0, 0, 8)
            .AutomationId("SessionsHubFilterNote");
    }

    /// <summary>
    /// Offers a full-text message search for the typed query. It appears only when the transcript
    /// is closed, the trimmed query is non-empty, the hub is connected and the "sessions.search"
    /// permission is supported.
    /// </summary>
    private static Element TranscriptPrompt(SessionsHubViewContext context)
    {
        var state = context.State;
        var query = state.Filters.Search.Trim();
        if (state.Transcript.IsOpen || query.Length is 0 || !state.IsConnected || !state.Permissions.Supports("sessions.search"))
        {
            return Factories.Empty();
        }

        // Clicking calls SearchTranscriptsForCurrentQuery on the controller; the label and
        // automation name both embed the trimmed query.
        return Factories.Border(
                Factories.Button(
                        Factories.HStack(8, SessionsHubView.Glyph("\uE721", 14, Theme.Accent), Factories.TextBlock(F("SearchMessagesFor", query)).Foreground(Theme.Accent).FontWeight(FontWeights.SemiBold), SessionsHubView.Glyph("\uE76C", 12, Theme.Accent)),
                        context.Controller.SearchTranscriptsForCurrentQuery)
                    .SubtleButton()
                    .HAlign(HorizontalAlignment.Stretch)
                    .HorizontalContentAlignment(HorizontalAlignment.Left)
                    .AutomationName(F("SearchMessagesFor", query)))
            .Background(Theme.Ref("AccentFillColorSecondaryBrush"))
            .WithBorder(Theme.Accent, 1)
            .CornerRadius(8)
            .Padding(4)
            .Margin(0, 0, 0, 8)
            .AutomationId("SessionsHubTranscriptPrompt");
    }

    /// <summary>
    /// Makes one row visible and opens its details. The row must be among the loaded rows; an
    /// unknown key returns before anything changes. The steps are widen filters, open details, move
    /// to the row's page, expand its group, close the transcript, then request a reveal. The reveal
    /// runs last because RosterList reads it from State.RowReveal on its next render.
    /// </summary>
    public static void RevealDetails(SessionsHubViewContext context, string key, bool focus = false)
    {
        var controller = context.Controller;
        var state = controller.State;
        var row = state.Rows.FirstOrDefault(row => row.Key == key);
        if (row is null) { return; }

        // Only turns filters on, never off. ShowCompleted is set when the Active view would hide
        // this completed row, and ShowBackground when the row counts as background; existing true
        // values are kept.
        controller.SetFilters(state.Filters with
        {
            ShowCompleted = state.Filters.ShowCompleted || (state.Filters.Status == SessionArchiveFilter.Active && SessionRunState.IsCompleted(row)),
            ShowBackground = state.Filters.ShowBackground || SessionDisplayResolver.IsBackground(row)
        }, reload: true, resetTranscript: false);
        controller.OpenDetails(key);

        // context.State was read before SetFilters and OpenDetails, so a new view context is built
        // from controller.State to compute the row's position under the widened filters.
        var viewContext = context with { State = controller.State };
        var ordered = Ordered(viewContext);
        // The index is taken in the grouped, flattened order, which is the same order that paging
        // uses.
        var index = ordered.ToList().FindIndex(row => row.Key == key);
        if (index >= 0)
        {
            // Integer division gives the page holding the row; with a page size of 25, index 57
            // lands on page 2 (rows 50 to 74).
            controller.SetPage(index / viewContext.State.PageSize);
        }

        // Rebuilds the groups with the same inputs as Ordered, then finds the one that contains
        // the key. That group is expanded so that the row's item is emitted.
        var group = SessionsHubProjection.Group(ordered, viewContext.State.GroupBy, controller.KnownGroups()).FirstOrDefault(group => group.Rows.Any(row => row.Key == key));
        if (group is not null)
        {
            context.SetGroupCollapsed(group.Id, false);
        }

        // Closing the transcript makes Render show the roster again, which is where the reveal
        // request is handled.
        controller.SetTranscriptOpen(false);
        controller.RequestRowReveal(key, focus);
    }

    /// <summary>
    /// Builds the agent picker, search box, status selector and options menu, then lays them out
    /// for the current width tier. Each callback captures filters and state as of this render and
    /// passes a modified copy to SetFilters.
    /// </summary>
    private static Element Toolbar(SessionsHubViewContext context)
    {
        var state = context.State;
        var controller = context.Controller;
        var filters = state.Filters;
        var isConnected = state.IsConnected;
        // Item 0 is always the "all agents" entry, so agent n in state.Agents sits at combo index
        // n + 1.
        var agentItems = new[] { T("AllAgents") }.Concat(state.Agents.Select(agent => agent.Name)).ToArray();
        // FindIndex returns -1 for an agent that is not in the list, and adding 1 makes that 0,
        // the same as "all agents".
        var agentIndex = filters.AgentId is null ? 0 : state.Agents.ToList().FindIndex(agent => agent.Id == filters.AgentId) + 1;
        // Keeps a filter for an unlisted agent visible by appending its raw id as an extra last
        // item. With three agents and unknown id "x", the items are [All, a, b, c, x] and the
        // index is 4.
        if (filters.AgentId is not null && agentIndex == 0)
        {
            agentItems = [.. agentItems, filters.AgentId];
            agentIndex = agentItems.Length - 1;
        }
        ComboBoxElement control = Factories.ComboBox(agentItems, agentIndex, index =>
                {
                    if (index < 0)
                    {
                        return;
                    }
                    // 0 clears the filter, 1 to Agents.Count maps back to an agent id, and any
                    // higher index is the appended raw id, so the current AgentId is kept. In the
                    // example above, index 4 is greater than 3 and keeps "x".
                    var value = index <= 0 ? null : index <= state.Agents.Count ? state.Agents[index - 1].Id : filters.AgentId;
                    controller.SetFilters(filters with { AgentId = value }, reload: true, resetTranscript: true);
                })
            .IsEnabled(isConnected)
            .ToolTip(T("AgentFilter"))
            .AutomationName(T("AgentFilter"))
            .MinWidth(160)
            .VAlign(VerticalAlignment.Center)
            .AutomationId("SessionsHubAgentFilter")
            .WithKey("agent");
        // Search is disabled while the transcript is open, and every text change goes straight to
        // controller.SetSearch.
        TextBoxElement search = Factories.TextBox(filters.Search, controller.SetSearch, T("SearchPlaceholder"))
            .AcceptsReturn(false)
            .TextWrapping(TextWrapping.NoWrap)
            .AutomationName(T("SearchPlaceholder"))
            .IsEnabled(isConnected && !state.Transcript.IsOpen)
            .MinWidth(220)
            .VAlign(VerticalAlignment.Center)
            .AutomationId("SessionsHubSearch")
            .WithKey("search");
        // The selected index is the Status enum cast to int, and the handler casts the index back.
        // Item order must therefore match the enum's numeric values, and indexes outside 0 to 2
        // are ignored.
        SelectorBarElement status = Factories.SelectorBar(
                [Factories.SelectorBarItem(T("StatusActive")), Factories.SelectorBarItem(T("StatusArchived")), Factories.SelectorBarItem(T("StatusAll"))],
                (int)filters.Status,
                index =>
                {
                    if (index >= 0 && index <= 2)
                    {
                        controller.SetFilters(filters with { Status = (SessionArchiveFilter)index }, reload: true, resetTranscript: true);
                    }
                })
            .Set(bar =>
                {
                    SessionsHubView.TagItems(bar, "SessionsPageStatus", "Active", "Archived", "All");
                })
            .Set(bar =>
                {
                    // The tooltip is attached only when the bar already has items, so that
                    // Items[0] exists.
                    if (bar.Items.Count > 0)
                    {
                        ToolTipService.SetToolTip(bar.Items[0], T("StatusCurrentHelp"));
                    }
                })
            .IsEnabled(isConnected)
            .AutomationName(T("StatusFilter"))
            .AutomationId("SessionsHubStatus")
            .WithKey("status");
        var options = T("Options");
        DropDownButtonElement optionsButton = Factories.DropDownButton(options, Factories.MenuItems(OptionItems(context)))
            .IsEnabled(isConnected)
            .AutomationName(options)
            .ToolTip(options)
            .AutomationId("SessionsHubOptions")
            .WithKey("options");
        // Wide puts everything on one row, with a star spacer pushing the 360-pixel search box and
        // the options button to the right. Medium moves search to a second row spanning all four
        // columns. Narrow gives status a full row, then agent and options, then search.
        Element layout = context.Tier switch
        {
            PageWidthTier.Wide => Factories.Grid(
                [GridSize.Auto, GridSize.Auto, GridSize.Star(1), GridSize.Px(360), GridSize.Auto],
                [GridSize.Auto],
                status.Grid(0, 0),
                control.Margin(8, 0, 0, 0).Grid(0, 1),
                Factories.Border(Factories.Empty()).Grid(0, 2),
                search.Grid(0, 3),
                optionsButton.Margin(8, 0, 0, 0).Grid(0, 4)),
            PageWidthTier.Medium => Factories.Grid(
                [GridSize.Auto, GridSize.Auto, GridSize.Star(1), GridSize.Auto],
                [GridSize.Auto, GridSize.Auto],
                status.Grid(0, 0),
                control.Margin(8, 0, 0, 0).Grid(0, 1),
                Factories.Border(Factories.Empty()).Grid(0, 2),
                optionsButton.Grid(0, 3),
                search.HAlign(HorizontalAlignment.Stretch).Margin(0, 12, 0, 0).Grid(1, 0, 1, 4)),
            _ => Factories.Grid(
                [GridSize.Star(1), GridSize.Auto],
                [GridSize.Auto, GridSize.Auto, GridSize.Auto],
                status.Grid(0, 0, 1, 2),
                control.Margin(0, 12, 0, 0).Grid(1, 0),
                optionsButton.Margin(8, 12, 0, 0).Grid(1, 1),
                search.HAlign(HorizontalAlignment.Stretch).Margin(0, 12, 0, 0).Grid(2, 0, 1, 2)),
        };
        return layout.Margin(0, 0, 0, 8).AutomationId("SessionsHubToolbar");
    }

    /// <summary>
    /// The menu has three headed sections: grouping radios, sort radios, then filter toggles. Each
    /// toggle flips one flag, reloads and resets the transcript.
    /// </summary>
    private static MenuFlyoutItemBase[] OptionItems(SessionsHubViewContext context)
    {
        var state = context.State;
        var controller = context.Controller;
        var filters = state.Filters;
        return
        [
            MenuHeader(T("GroupBy")),
            GroupItem(context, SessionsGroupBy.Time),
            GroupItem(context, SessionsGroupBy.Agent),
            GroupItem(context, SessionsGroupBy.Classification),
            GroupItem(context, SessionsGroupBy.None),
            Factories.MenuSeparator(),
            MenuHeader(T("Sort")),
            SortItem(context, SessionsSortColumn.UpdatedAt, true, T("SortNewest")),
            SortItem(context, SessionsSortColumn.Title, false, T("SortNameAsc")),
            Factories.MenuSeparator(),
            MenuHeader(T("Filters")),
            ToggleItem(LocalizationHelper.GetString("SessionsPage_ShowBackground.Header"), filters.ShowBackground, () => controller.SetFilters(filters with { ShowBackground = !filters.ShowBackground }, reload: true, resetTranscript: true)),
            ToggleItem(LocalizationHelper.GetString("SessionsPage_ShowCompleted.Header"), filters.ShowCompleted, () => controller.SetFilters(filters with { ShowCompleted = !filters.ShowCompleted }, reload: true, resetTranscript: true)),
            ToggleItem(T("IncludeGlobal"), filters.IncludeGlobal, () => controller.SetFilters(filters with { IncludeGlobal = !filters.IncludeGlobal }, reload: true, resetTranscript: true)),
            ToggleItem(T("IncludeUnknown"), filters.IncludeUnknown, () => controller.SetFilters(filters with { IncludeUnknown = !filters.IncludeUnknown }, reload: true, resetTranscript: true))
        ];
    }

    /// <summary>
    /// A header is an ordinary menu item with no glyph and an empty action.
    /// </summary>
    private static MenuFlyoutItemBase MenuHeader(string text) => SessionsHubView.Item(text, null, () => { }, false);
    /// <summary>
    /// Radios share the "sessions-group" group name, and the item whose mode equals State.GroupBy
    /// is checked.
    /// </summary>
    private static MenuFlyoutItemBase GroupItem(SessionsHubViewContext context, SessionsGroupBy mode) => new RadioMenuFlyoutItemData(SessionsHubPresentation.GroupByLabel(mode), "sessions-group", context.State.GroupBy == mode, () => context.Controller.SetGroupBy(mode));
    /// <summary>
    /// The check glyph is passed only for checked toggles; unchecked items get no glyph.
    /// </summary>
    private static MenuFlyoutItemBase ToggleItem(string label, bool isChecked, Action toggle) => SessionsHubView.Item(label, isChecked ? "\uE73E" : null, toggle, true);
    /// <summary>
    /// Checked only when both column and direction match, so a sort outside these two pairs leaves
    /// neither radio checked.
    /// </summary>
    private static MenuFlyoutItemBase SortItem(SessionsHubViewContext context, SessionsSortColumn column, bool descending, string label)
        => new RadioMenuFlyoutItemData(label, "sessions-sort", context.State.SortColumn == column && context.State.SortDescending == descending, () => context.Controller.SetSort(column, descending));

    /// <summary>
    /// Produces the display order that paging works on. It applies the client filters, sorts by the
    /// chosen column using the title (or the key when there is no title), groups, then concatenates
    /// each group's rows in group order.
    /// </summary>
    private static IReadOnlyList<SessionInfo> Ordered(SessionsHubViewContext context, IReadOnlyDictionary<string, string>? titles = null)
    {
        var state = context.State;
        titles ??= SessionsHubPresentation.Titles(state.Rows);
        return SessionsHubProjection.Group(
                SessionsHubProjection.Sort(state.Filters.ApplyClientFilters(state.Rows).ToArray(), state.SortColumn, state.SortDescending, row => titles.GetValueOrDefault(row.Key) ?? row.Key),
                state.GroupBy,
                context.Controller.KnownGroups())
            .SelectMany(group => group.Rows)
            .ToArray();
    }

    /// <summary>
    /// Decides between the status screens and the list. The checks run in order: disconnected,
    /// unsupported, failed with no rows, loading with no rows. A failed load that still has rows
    /// falls through and keeps showing them.
    /// </summary>
    private static Element Roster(SessionsHubViewContext context, IReadOnlyDictionary<string, string> titles)
    {
        var state = context.State;
        var controller = context.Controller;
        if (!state.IsConnected)
        {
            return SessionsHubView.EmptyState("\uE8BD", T("DisconnectedTitle"), T("DisconnectedBody"), automationId: "SessionsHubDisconnectedEmpty");
        }
        if (state.Load == SessionsHubLoad.Unsupported)
        {
            return SessionsHubView.EmptyState("\uE7BA", T("UnsupportedTitle"), T("Unsupported"));
        }
        if (state.Load == SessionsHubLoad.Failed && state.Rows.Count == 0)
        {
            return SessionsHubView.EmptyState(
                "\uEA39",
                T("LoadFailedTitle"),
                state.LoadError ?? "",
                Factories.Button(T("Retry"), () => controller.ReloadAsync()).AutomationName(T("Retry")).AutomationId("SessionsHubRetry"),
                "SessionsHubLoadFailed");
        }
        // The pattern binds before &&, so this reads as (Idle or Loading) and no rows.
        // Once rows exist they stay visible while a reload or retry is running.
        if (state.Load is SessionsHubLoad.Idle or SessionsHubLoad.Loading && state.Rows.Count == 0)
        {
            return LoadingRows();
        }

        var ordered = Ordered(context, titles);
        var page = SessionsHubProjection.Page(ordered, state.PageIndex, state.PageSize);
        // Ordinal key set of the current page, used to pick each group's on-page rows out of the
        // full grouping below.
        var pageKeys = page.Rows.Select(row => row.Key).ToHashSet(StringComparer.Ordinal);
        // Regroups with the same filter, sort and grouping as Ordered to keep the group structure.
        // A group split across pages therefore shows its header on each page, holding only that
        // page's rows.
        var groups = SessionsHubProjection.Group(
            SessionsHubProjection.Sort(state.Filters.ApplyClientFilters(state.Rows), state.SortColumn, state.SortDescending, row => titles.GetValueOrDefault(row.Key) ?? row.Key),
            state.GroupBy,
            controller.KnownGroups());
        var items = new List<RosterItem>();
        foreach (var group in groups)
        {
            var rows = group.Rows.Where(row => pageKeys.Contains(row.Key)).ToArray();
            // An empty classification group gets its own item only when grouping by
            // classification, no filter narrows the list and the page's Index is 0.
            var showsEmptyCurrentGroup = state.GroupBy == SessionsGroupBy.Classification && group.Rows.Count == 0 && page.Index == 0 && !state.Filters.IsNarrowed;
            // Groups with no rows on this page are skipped, header included, unless they are the
            // empty-classification case.
            if (rows.Length == 0 && !showsEmptyCurrentGroup)
            {
                continue;
            }
            // With GroupBy None, the single group gets no header item.
            if (state.GroupBy != SessionsGroupBy.None)
            {
                items.Add(new RosterItem($"group:{group.Id}", group, null));
            }
            // A collapsed group keeps its header but emits no rows or placeholder. The collapsed
            // set is ignored when not grouping, since no header exists there to expand the group
            // again.
            if (!context.CollapsedGroups.Contains(group.Id) || state.GroupBy == SessionsGroupBy.None)
            {
                if (showsEmptyCurrentGroup)
                {
                    items.Add(new RosterItem($"group-empty:{group.Id}", group, null, IsEmptyGroup: true));
                }
                items.AddRange(rows.Select(row => new RosterItem($"row:{row.Key}", null, row)));
            }
        }
        // An empty item list, because of filters or an empty load, switches to EmptyRoster.
        if (items.Count == 0)
        {
            return EmptyRoster(context);
        }

        // The list fills the star row and the footer takes the auto row. The footer's total is
        // every row in the ordered list, and shown is the page's row count.
        return Factories.Grid(
                [GridSize.Star(1)],
                [GridSize.Star(1), GridSize.Auto],
                Factories.Component<RosterList, RosterListProps>(new RosterListProps(context, items, titles)).Grid(0, 0),
                Footer(context, ordered.Count, page.Rows.Count).Grid(1, 0));
    }

    /// <summary>
    /// Placeholder while the first load runs: a politely announced loading text and five static
    /// cards. Each card has a round 36-pixel avatar spot and grey bars, at reduced opacity.
    /// </summary>
    private static Element LoadingRows() =>
        Factories.VStack(
                8,
                Factories.TextBlock(T("Loading"))
                    .LiveRegion(AutomationLiveSetting.Polite)
                    .AccessibilityView(AccessibilityView.Content),
                Factories.VStack(
                    6,
                    [.. Enumerable.Range(0, 5).Select(
                        index => SessionsHubView.Card(Factories.Grid(
                                    [GridSize.Auto, GridSize.Star(1), GridSize.Px(120)],
                                    [GridSize.Auto],
                                    Factories.Border(Factories.Empty()).Size(36, 36).CornerRadius(18).Background(Theme.Ref("SubtleFillColorSecondaryBrush")).Grid(0, 0),
                                    Factories.VStack(
                                            7,
                                            Factories.Border(Factories.Empty()).Height(12).MaxWidth(320).CornerRadius(4).Background(Theme.Ref("SubtleFillColorSecondaryBrush")),
                                            Factories.Border(Factories.Empty()).Height(9).MaxWidth(220).CornerRadius(4).Background(Theme.Ref("SubtleFillColorTertiaryBrush")))
                                        .Margin(12, 0, 0, 0)
                                        .Grid(0, 1),
                                    Factories.Border(Factories.Empty()).Height(12).CornerRadius(4).Background(Theme.Ref("SubtleFillColorSecondaryBrush")).Grid(0, 2)), 12, 10)
                                .Opacity(0.75)
                            .WithKey($"skeleton:{index}"))
                    ]))
            .AutomationId("SessionsPageLoading");

    /// <summary>
    /// Props for RosterList; items arrive already flattened and in display order.
    /// </summary>
    private sealed record RosterListProps(SessionsHubViewContext Context, IReadOnlyList<RosterItem> Items, IReadOnlyDictionary<string, string> Titles);

    /// <summary>
    /// Keys are prefixed "group:", "group-empty:" or "row:", so a group id and a row key with the
    /// same text stay distinct. Row is set only for session rows; headers and placeholders carry
    /// Group.
    /// </summary>
    private sealed record RosterItem(string Key, SessionRowGroup? Group, SessionInfo? Row, bool IsEmptyGroup = false);

    private sealed class RosterList : Component<RosterListProps>
    {
        /// <summary>
        /// Renders the ItemsView and runs the reveal request from State.RowReveal. The effect takes
        /// request and Props.Items as dependencies, and its cleanup removes both handlers it may
        /// add.
        /// </summary>
        public override Element Render()
        {
            var reference = this.UseElementRef<ItemsView>();
            var request = Props.Context.State.RowReveal;
            UseEffect(() =>
            {
                var view = reference.Current;
                // With no realized view or no pending request, there is nothing to reveal and the
                // cleanup does nothing.
                if (view is null || request is null) { return () => { }; }
                var broughtIntoView = false;
                // One-shot handler: it unsubscribes from Loaded before doing anything else. It
                // bails out if the controller's request is no longer this exact object, because of
                // a newer request or completion. It then scrolls the matching row's item to the
                // top without animation.
                void bringIntoView(object sender, RoutedEventArgs args)
                {
                    view.Loaded -= bringIntoView;
                    var controller = Props.Context.Controller;
                    if (!ReferenceEquals(controller.State.RowReveal, request)) { return; }
                    var key = request.Key;
                    var index = Props.Items.ToList().FindIndex(item => item.Row?.Key == key);
                    if (index >= 0)
                    {
                        view.StartBringItemIntoView(index, new BringIntoViewOptions { AnimationDesired = false, VerticalAlignmentRatio = 0 });
                        // Without a focus request, scrolling ends the reveal. A focus request
                        // stays open for complete to finish.
                        if (!request.Focus) { controller.CompleteRowReveal(request); }
                    }
                    // Set even when the key was not found, which lets complete keep looking for
                    // the realized row on later layouts.
                    broughtIntoView = true;
                }
                // Runs on every layout pass until the request is completed or replaced. An open
                // dialog ends the reveal without moving focus. A realized row that already holds
                // focus ends it. Otherwise the row is focused, and completion waits for a later
                // pass where focus is seen inside it.
                void complete(object? sender, object? args)
                {
                    var controller = Props.Context.Controller;
                    if (!broughtIntoView || !ReferenceEquals(controller.State.RowReveal, request)) { return; }
                    if (controller.State.Dialog is not null) { controller.CompleteRowReveal(request); return; }
                    if (FindRow(view, request.Key) is { } row)
                    {
                        if (HasFocusWithin(row)) { controller.CompleteRowReveal(request); }
                        else { FocusRow(row); }
                    }
                }
                // When the view is already loaded, the scroll is queued on the dispatcher rather
                // than run inside the effect; otherwise it waits for Loaded.
                if (view.IsLoaded) { view.DispatcherQueue.TryEnqueue(() => bringIntoView(view, new RoutedEventArgs())); }
                else { view.Loaded += bringIntoView; }
                if (request.Focus) { view.LayoutUpdated += complete; }
                return () =>
                {
                    view.Loaded -= bringIntoView;
                    view.LayoutUpdated -= complete;
                };
            }, request, Props.Items);
            return (Factories.ItemsView(Props.Items, item => item.Key, (item, _) => RosterContainer(Props.Context, item, Props.Titles)) with
            {
                LayoutKind = ItemsViewLayoutKind.Stack,
                SelectionMode = ItemsViewSelectionMode.None,
                IsItemInvokedEnabled = false
            })
            .Ref(reference)
            .AutomationName(T("ListLabel"))
            .AutomationId("SessionsHubList");
        }

        /// <summary>
        /// Walks up the visual tree from the focused element; finding the row on the way means
        /// focus is on the row or one of its descendants.
        /// </summary>
        private static bool HasFocusWithin(Expander row)
        {
            for (var focused = FocusManager.GetFocusedElement(row.XamlRoot) as DependencyObject; focused is not null; focused = VisualTreeHelper.GetParent(focused))
            {
                if (ReferenceEquals(focused, row))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries the Expander itself first, then its first focusable descendant.
        /// </summary>
        private static bool FocusRow(Expander row)
        {
            if (row.Focus(FocusState.Programmatic))
            {
                return true;
            }
            return FocusManager.FindFirstFocusableElement(row) is UIElement focusable && focusable.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Depth-first search of the visual tree that skips collapsed subtrees. It matches on the
        /// automation id that Row sets, so that id format and this one must stay identical.
        /// </summary>
        private static Expander? FindRow(DependencyObject parent, string key)
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                var child = VisualTreeHelper.GetChild(parent, index);
                if (child is UIElement { Visibility: Visibility.Collapsed }) { continue; }
                if (child is Expander row && AutomationProperties.GetAutomationId(row) == $"SessionsHubRow:{key}") { return row; }
                if (FindRow(child, key) is { } nested) { return nested; }
            }
            return null;
        }
    }

    /// <summary>
    /// Wraps a roster item in an ItemContainer. A row gets its expander, a placeholder gets muted
    /// text, and a header gets its toggle button.
    /// </summary>
    private static Element RosterContainer(SessionsHubViewContext context, RosterItem item, IReadOnlyDictionary<string, string> titles)
    {
        string automationName;
        Element content;
        if (item.Row is { } row)
        {
            var title = titles.GetValueOrDefault(row.Key) ?? row.Key;
            automationName = RowAccessibleName(context, row, title);
            content = Row(context, row, title, titles);
        }
        else if (item.IsEmptyGroup)
        {
            automationName = T("EmptyGroup");
            content = Factories.TextBlock(T("EmptyGroup")).FontSize(12).Foreground(Theme.TertiaryText);
        }
        else
        {
            automationName = SessionsHubPresentation.GroupLabel(item.Group!, context.State.GroupBy, context.State.Agents);
            content = GroupHeader(context, item.Group!);
        }
        // Placeholders are indented 36 pixels under their header, and group headers get 12 pixels
        // of top spacing; every item gets the same right and bottom margins.
        return Factories.ItemContainer(content
                .Margin(item.IsEmptyGroup ? 36 : 0, item.Row is null && !item.IsEmptyGroup ? 12 : 0, 12, 4)
                .HAlign(HorizontalAlignment.Stretch))
            .Resources(resources => resources
                .Set("ItemContainerPointerOverBackground", Theme.Ref("SubtleFillColorTransparentBrush"))
                .Set("ItemContainerPressedBackground", Theme.Ref("SubtleFillColorTransparentBrush"))
                .Set("ItemContainerSelectedBackground", Theme.Ref("SubtleFillColorTransparentBrush")))
            .IsTabStop(false)
            .Set(container =>
            {
                container.IsSelected = false;
                container.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            })
            .AutomationName(automationName)
            .HAlign(HorizontalAlignment.Stretch)
            .WithKey(item.Key);
    }

    /// <summary>
    /// Joins the title, status, error, unread and archived labels and the relative update time with
    /// ", ", dropping null or empty parts. An unread row with no error that is not archived reads
    /// as title, status, unread label, time.
    /// </summary>
    private static string RowAccessibleName(SessionsHubViewContext context, SessionInfo row, string title)
    {
        var (status, _) = SessionsHubPresentation.Status(row);
        return string.Join(", ", new[]
        {
            title,
            status,
            SessionsHubPresentation.HasStoppedWithError(row) ? T("StoppedWithError") : null,
            row.Unread ? T("Unread") : null,
            row.Archived ? T("Archived") : null,
            SessionsHubPresentation.RelativeTime(row.UpdatedAt, context.NowUtc)
        }.Where(part => !string.IsNullOrEmpty(part)));
    }

    /// <summary>
    /// Empty-list screen. Hidden completed rows take priority and offer to show them; otherwise a
    /// narrowed filter offers ShowAll via ClearFilters. Otherwise the text depends on the status
    /// filter. A Load More button is attached in every case when the server has more rows.
    /// </summary>
    private static Element EmptyRoster(SessionsHubViewContext context)
    {
        var state = context.State;
        var filters = state.Filters;
        Element? more = state.HasMore
            ? Factories.Button(T("LoadMore"), () => context.Controller.LoadMoreAsync())
                .AutomationName(T("LoadMore"))
                .IsEnabled(!state.IsBusy && !state.IsReloading)
                .AutomationId("SessionsHubLoadMore")
            : null;
        var hidden = filters.CountHiddenCompleted(state.Rows);
        if (hidden > 0)
        {
            var label = LocalizationHelper.GetString("SessionsPage_ShowCompleted.Header");
            Element show = Factories.Button(label, () => context.Controller.SetFilters(filters with { ShowCompleted = true }, reload: true, resetTranscript: true))
                .AutomationName(label)
                .AutomationId("SessionsHubShowCompleted");
            Element actions = more is null ? show : Factories.HStack(8, show, more).HAlign(HorizontalAlignment.Center);
            // A count of exactly 1 uses the singular text; anything larger is formatted with the
            // count.
            return SessionsHubView.EmptyState("\uE73E", T("EmptyCompletedTitle"), hidden == 1 ? T("EmptyCompletedOne") : F("EmptyCompletedMany", hidden), actions, "SessionsPageEmpty");
        }
        if (filters.IsNarrowed)
        {
            var clear = T("ShowAll");
            Element button = Factories.Button(clear, context.Controller.ClearFilters)
                .AutomationName(clear)
                .AutomationId("SessionsHubShowAll");
            Element action = more is null ? button : Factories.HStack(8, button, more).HAlign(HorizontalAlignment.Center);
            return SessionsHubView.EmptyState("\uE74D", T("EmptyFilteredTitle"), T("EmptyFilteredBody"), action, "SessionsPageEmpty");
        }
        return filters.Status switch
        {
            SessionArchiveFilter.Archived => SessionsHubView.EmptyState("\uE7B8", T("EmptyArchivedTitle"), T("EmptyArchivedBody"), more, "SessionsPageEmpty"),
            SessionArchiveFilter.All => SessionsHubView.EmptyState("\uE8BD", T("EmptyAllTitle"), T("EmptyAllBody"), more, "SessionsPageEmpty"),
            _ => SessionsHubView.EmptyState("\uE8BD", T("EmptyActiveTitle"), T("EmptyActiveBody"), more, "SessionsPageEmpty")
        };
    }

    /// <summary>
    /// A button that flips the group's collapsed flag in the context. The count covers all of the
    /// group's rows, not only those on the current page. The heading level lets screen readers move
    /// between groups, and the ungrouped group uses "(none)" in its automation id.
    /// </summary>
    private static Element GroupHeader(SessionsHubViewContext context, SessionRowGroup group)
    {
        var state = context.State;
        var label = SessionsHubPresentation.GroupLabel(group, state.GroupBy, state.Agents);
        var collapsed = context.CollapsedGroups.Contains(group.Id);
        var countText = group.Rows.Count == 1 ? T("CountOne") : F("CountMany", group.Rows.Count);
        var color = GroupColor(state.GroupBy, group);
        return Factories.Button(
                Factories.HStack(
                        10,
                        SessionsHubView.Glyph(collapsed ? "\uE76C" : "\uE70D", 12, Theme.SecondaryText).VAlign(VerticalAlignment.Center),
                        GroupLeading(state, group, color),
                        Factories.TextBlock(label).FontSize(15).FontWeight(FontWeights.SemiBold).VAlign(VerticalAlignment.Center),
                        color is null ? SessionsHubView.NeutralBadge(countText) : SessionsHubView.Pill(countText, color))
                    .Padding(0, 2),
                () => context.SetGroupCollapsed(group.Id, !collapsed))
            .SubtleButton()
            .HAlign(HorizontalAlignment.Stretch)
            .HorizontalContentAlignment(HorizontalAlignment.Left)
            .AutomationName($"{label}, {countText}")
            .HeadingLevel(AutomationHeadingLevel.Level2)
            .AutomationId($"SessionsHubGroup:{(group.IsUngrouped ? "(none)" : group.Id)}");
    }

    /// <summary>
    /// Null means no color: used for the ungrouped group and for modes not listed, and GroupHeader
    /// shows a neutral badge in that case. Classification, channel and agent groups get a palette
    /// color derived from the group id, and kind groups get the kind's color.
    /// </summary>
    private static string? GroupColor(SessionsGroupBy mode, SessionRowGroup group)
        => group.IsUngrouped ? null : mode switch
        {
            SessionsGroupBy.Classification or SessionsGroupBy.Channel or SessionsGroupBy.Agent => SessionAppearance.PaletteColor(group.Id),
            SessionsGroupBy.Kind => SessionsHubPresentation.KindColor(group.Id),
            _ => null
        };

    /// <summary>
    /// Leading visual per grouping mode. An ungrouped agent group falls to the last branch, which
    /// uses a color dot when a color exists and a generic glyph when it does not.
    /// </summary>
    private static Element GroupLeading(SessionsHubState state, SessionRowGroup group, string? colorId) => state.GroupBy switch
    {
        SessionsGroupBy.Agent when !group.IsUngrouped => SessionsHubView.AgentAvatar(state.Agents.FirstOrDefault(agent => agent.Id == group.Id), group.Id, 24),
        SessionsGroupBy.Channel => SessionsHubView.IconTile(SessionsHubPresentation.ChannelGlyph(group.Id), colorId ?? "blue", 24),
        SessionsGroupBy.Owner => SessionsHubView.IconTile("\uE77B", "purple", 24),
        SessionsGroupBy.Time => SessionsHubView.IconTile("\uE787", "cyan", 24),
        _ => colorId is null ? SessionsHubView.Glyph("\uE8DA", 14, Theme.SecondaryText).VAlign(VerticalAlignment.Center) : SessionsHubView.ColorDot(colorId, 12),
    };

    /// <summary>
    /// Builds one session as an Expander. The header grid holds a title line, an optional error
    /// badge, a meta line and trailing actions. The details view is rendered only while the row's
    /// key is in ExpandedKeys.
    /// </summary>
    private static Element Row(SessionsHubViewContext context, SessionInfo row, string title, IReadOnlyDictionary<string, string> titles)
    {
        var state = context.State;
        var controller = context.Controller;
        var (status, tone) = SessionsHubPresentation.Status(row);
        var expanded = state.ExpandedKeys.Contains(row.Key);
        var resolvedDisplay = SessionDisplayResolver.Resolve(row);
        var agentId = resolvedDisplay.AgentId;
        var agent = agentId is null ? null : state.Agents.FirstOrDefault(entry => entry.Id == agentId);
        var color = SessionAppearance.NormalizeColor(row.Color);
        var icon = SessionAppearance.NormalizeIcon(row.Icon);
        var kind = SessionsHubProjection.DisplayKind(row);
        var titleLine = new List<Element>();
        Element? attention = null;

        if (icon is not null)
        {
            // The icon takes the row's normalized color when one exists, and secondary text color
            // otherwise.
            titleLine.Add(SessionsHubView.Glyph(SessionsHubPresentation.IconGlyph(icon), 14, color is null ? Theme.SecondaryText : SessionsHubView.Strong(color)).VAlign(VerticalAlignment.Center));
        }
        titleLine.Add(Factories.TextBlock(title).FontSize(14).FontWeight(row.Unread ? FontWeights.SemiBold : FontWeights.Normal).TextTrimming(TextTrimming.CharacterEllipsis).VAlign(VerticalAlignment.Center));
        if (SessionsHubPresentation.HasStoppedWithError(row))
        {
            var detail = string.IsNullOrWhiteSpace(row.LastRunError) ? T("NeedsAttentionFallback") : row.LastRunError!;
            attention = PageHero.AttentionBadge(
                    $"SessionsHubStoppedWithError:{row.Key}",
                    T("StoppedWithError"),
                    detail,
                    "\uEA39",
                    PageHeroTone.Critical,
                    context.ReducedMotion)
                .VAlign(VerticalAlignment.Center);
            // On wide layouts the error badge joins the title line. Otherwise attention stays set
            // and the badge gets its own line under the title.
            if (context.IsWide)
            {
                titleLine.Add(attention!);
                attention = null;
            }
        }
        if (row.Pinned)
        {
            titleLine.Add(SessionsHubView.Glyph("\uE718", 12, SessionsHubView.Strong("yellow")).VAlign(VerticalAlignment.Center));
        }
        if (row.Unread)
        {
            titleLine.Add(SessionsHubView.Badge(T("Unread"), Theme.Accent, Theme.Ref("TextOnAccentFillColorPrimaryBrush"), $"SessionsHubUnread:{row.Key}"));
        }
        // The category pill is left out when rows are grouped by classification.
        if (row.Category is { } category && state.GroupBy != SessionsGroupBy.Classification)
        {
            titleLine.Add(SessionsHubView.Pill(category, SessionAppearance.PaletteColor(category), "\uE8DA", null));
        }
        if (SessionsHubProjection.IsCloudWorker(row))
        {
            titleLine.Add(SessionsHubView.Pill(SessionsHubPresentation.Placement(row.PlacementState), "purple", CloudGlyph, null));
        }
        // The archived badge, and the dimmed header below, appear only in the All view, where
        // archived and current rows are mixed.
        if (row.Archived && state.Filters.Status == SessionArchiveFilter.All)
        {
            titleLine.Add(SessionsHubView.NeutralBadge(T("Archived")));
        }

        var meta = new List<Element>();
        // Appends one meta part, putting a "·" separator before every part except the first.
        void AddMetaPart(string? glyph, string text, ThemeRef? brush = null)
        {
            if (meta.Count > 0)
            {
                meta.Add(Factories.TextBlock("·").FontSize(12).Foreground(Theme.TertiaryText).VAlign(VerticalAlignment.Center));
            }
            var tone = brush ?? Theme.SecondaryText;
            var parts = new List<Element>();
            if (glyph is not null)
            {
                parts.Add(SessionsHubView.Glyph(glyph, 11, tone).VAlign(VerticalAlignment.Center));
            }
            parts.Add(Factories.TextBlock(text).FontSize(12).Foreground(tone).TextTrimming(TextTrimming.CharacterEllipsis).VAlign(VerticalAlignment.Center));
            meta.Add(Factories.HStack(4, [.. parts]));
        }
        // The kind is shown only for kinds other than "direct" and "main" that have a color.
        if (kind is not ("direct" or "main") && SessionsHubPresentation.KindColor(kind) is { } kindColor)
        {
            AddMetaPart(null, SessionsHubPresentation.KindLabel(kind), SessionsHubView.Strong(kindColor));
        }
        // The agent name is left out while an agent filter is active; when the id is not among the
        // known agents, the raw id is shown.
        if (state.Filters.AgentId is null && resolvedDisplay.AgentId is { } metaAgentId)
        {
            AddMetaPart(null, agent?.Name ?? metaAgentId);
        }
        if (resolvedDisplay.Channel is { } channel)
        {
            AddMetaPart(SessionsHubPresentation.ChannelGlyph(channel), SessionsHubPresentation.ChannelLabel(channel));
        }
        if (row.Owner is { } owner)
        {
            AddMetaPart("\uE77B", F("OwnedBy", SessionsHubPresentation.OwnerLabel(owner, state.Agents)));
        }
        if (!string.IsNullOrWhiteSpace(row.Model))
        {
            AddMetaPart(null, row.Model);
        }
        // When nothing else produced meta text, the status fills the line so it is never empty.
        if (meta.Count is 0)
        {
            AddMetaPart(null, status);
        }

        var header = Factories.Grid(
                [GridSize.Auto, GridSize.Star(1)],
                [GridSize.Auto],
                Leading(row, agent, resolvedDisplay.AgentId ?? row.Key, tone).Grid(0, 0),
                Factories.VStack(
                        3,
                        Factories.HStack(8, [.. titleLine]),
                        attention is null ? Factories.Empty() : attention.HAlign(HorizontalAlignment.Left).Margin(0, 2, 0, 2),
                        Factories.HStack(6, [.. meta]))
                    .VAlign(VerticalAlignment.Center)
                    .Margin(12, 0, 0, 0)
                    .Grid(0, 1))
            .HAlign(HorizontalAlignment.Stretch)
            .Padding(10, 8);
        var menu = Factories.MenuItems(SessionsHubMenus.SessionMenu(context, row, title));
        var widgetStatusGlyph = tone switch
        {
            SessionsHubPresentation.StatusTone.Ready => "\uE73E",
            SessionsHubPresentation.StatusTone.Attention => "\uE7BA",
            SessionsHubPresentation.StatusTone.Working => "\uE915",
            _ => "\uE946"
        };
        var widgetStatus = Factories.HStack(
                5,
                SessionsHubView.Glyph(widgetStatusGlyph, 11, tone switch
                {
                    SessionsHubPresentation.StatusTone.Attention => SessionsHubView.Strong("red"),
                    SessionsHubPresentation.StatusTone.Working => SessionsHubView.Strong("green"),
                    _ => Theme.SecondaryText
                }),
                Factories.TextBlock(status).FontSize(12).Foreground(Theme.SecondaryText))
            .VAlign(VerticalAlignment.Center);
        var updatedTextBlock = Factories.TextBlock(SessionsHubPresentation.RelativeTime(row.UpdatedAt, context.NowUtc))
            .FontSize(12)
            .Foreground(Theme.SecondaryText)
            .VAlign(VerticalAlignment.Center)
            .Margin(8, 0)
            .ToolTip(SessionsHubPresentation.AbsoluteTime(row.UpdatedAt));
        // Status and relative time (with the absolute time as tooltip) always come first.
        // Unarchive is added only for archived rows and is enabled when writes and row mutations
        // are allowed. Open in chat is disabled for the "global" kind.
        var actions = new List<Element> { widgetStatus, updatedTextBlock };
        if (row.Archived)
        {
            actions.Add(SessionsHubView.WithMutationHelp(SessionsHubView.IconButton("\uE777", F("UnarchiveNamed", title), () => controller.UnarchiveAsync(row, title), state.Permissions.CanWrite && state.CanMutateRows, $"SessionsPageUnarchive:{row.Key}"), state, F("UnarchiveNamed", title)));
        }
        actions.Add(SessionsHubView.IconButton("\uE8BD", F("OpenInChatNamed", title), () => controller.OpenInChat(row.Key), row.Kind != "global", $"SessionsHubOpen:{row.Key}"));
        // A 4-pixel spacer column, a star header column and an auto actions column. Each child's
        // column is Count - 1 read right after its column is added, which keeps children and
        // columns aligned.
        var widgetColumns = new List<GridSize> { GridSize.Px(4) };
        var widgetChildren = new List<Element> { Factories.Empty().Grid(0, 0) };
        widgetColumns.Add(GridSize.Star(1));
        widgetChildren.Add(header.Grid(0, widgetColumns.Count - 1));
        widgetColumns.Add(GridSize.Auto);
        widgetChildren.Add(Factories.HStack(2, [.. actions]).VAlign(VerticalAlignment.Center).Margin(0, 0, 8, 0).Grid(0, widgetColumns.Count - 1));
        return (Factories.Expander("", expanded ? SessionsHubDetailsView.Render(context, row, titles) : Factories.Empty(), expanded, (Action<bool>)(value =>
            {
                // Compares against the controller's current state, not the captured one, so
                // OpenDetails or CloseDetails runs only when the expander's value actually differs
                // from ExpandedKeys.
                if (value && !controller.State.ExpandedKeys.Contains(row.Key))
                {
                    controller.OpenDetails(row.Key);
                }
                else if (!value && controller.State.ExpandedKeys.Contains(row.Key))
                {
                    controller.CloseDetails(row.Key);
                }
            }))
            with
            {
                HeaderContent = Factories.Grid([.. widgetColumns], [GridSize.Auto], [.. widgetChildren])
                    .Opacity(row.Archived && state.Filters.Status == SessionArchiveFilter.All ? 0.75 : 1)
            })
            .HAlign(HorizontalAlignment.Stretch)
            .HorizontalContentAlignment(HorizontalAlignment.Stretch)
            .Background(Theme.Ref("CardBackgroundFillColorSecondaryBrush"))
            .WithBorder(Theme.CardStroke, 1)
            .CornerRadius(8)
            .WithContextFlyout(menu)
            .AutomationName(RowAccessibleName(context, row, title))
            .HelpText(T("RowHelp"))
            .AutomationId($"SessionsHubRow:{row.Key}");
    }

    /// <summary>
    /// Draws the 36-pixel avatar, with a 12-pixel status dot in the lower right for working (green)
    /// or attention (red) rows. The dot sits 2 pixels past the edge and is hidden from
    /// accessibility, since the status is already in the row's name.
    /// </summary>
    private static Element Leading(SessionInfo row, SessionsHubAgent? agent, string fallbackName, SessionsHubPresentation.StatusTone tone)
    {
        var avatar = SessionsHubView.AgentAvatar(agent, fallbackName, 36);
        string? activity = tone switch
        {
            SessionsHubPresentation.StatusTone.Working => "green",
            SessionsHubPresentation.StatusTone.Attention => "red",
            _ => null,
        };
        return activity is null
            ? avatar
            : Factories.Grid(
                [GridSize.Auto],
                [GridSize.Auto],
                avatar,
                Factories.Border(Factories.Empty()).Size(12, 12).CornerRadius(6).Background(SessionsHubView.Strong(activity)).WithBorder(Theme.Ref("CardBackgroundFillColorDefaultBrush"), 2).HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Bottom).Margin(0, 0, -2, -2).AccessibilityView(AccessibilityView.Raw));
    }

    /// <summary>
    /// Shows page, total and loaded counts, plus a short note when the server has more rows. Show
    /// More grows the page size by 25 (for example from 25 to 50) when the ordered total exceeds
    /// the rows shown. Load More fetches further rows and is disabled while busy or reloading.
    /// </summary>
    private static Element Footer(SessionsHubViewContext context, int total, int shown)
    {
        var state = context.State;
        var controller = context.Controller;
        var parts = F("FooterLoaded", shown, total, state.Rows.Count) + (state.HasMore ? $" · {T("MoreAvailableShort")}" : "");
        return Factories.Border(Factories.Grid(
                    [GridSize.Star(1), GridSize.Auto],
                    [GridSize.Auto],
                    Factories.TextBlock(parts).FontSize(12).Foreground(Theme.SecondaryText).VAlign(VerticalAlignment.Center).AutomationId("SessionsHubPageInfo").Grid(0, 0),
                    Factories.HStack(
                            8,
                            total > shown ? Factories.Button(T("ShowMore"), () => controller.SetPageSize(state.PageSize + 25)).AutomationName(T("ShowMore")).AutomationId("SessionsHubShowMore") : Factories.Empty(),
                            state.HasMore ? Factories.Button(T("LoadMore"), () => controller.LoadMoreAsync()).AutomationName(T("LoadMore")).IsEnabled(!state.IsBusy && !state.IsReloading).AutomationId("SessionsHubLoadMore") : Factories.Empty())
                        .Grid(0, 1)))
                .Padding(0, 8, 12, 0);
    }
}
