/*
 * Renders the dashboards gallery page as a Reactor component. It draws a hero header with an agent
 * picker and action buttons, then picks a body by load status: an unavailable, disconnected,
 * loading, error or empty surface, or the searchable, sortable and paged card gallery. A
 * DashboardGalleryModel created in an effect loads rows and pushes snapshots into component state
 * through its Changed event. When the page state needs a default agent, the first load runs with
 * no agent so one can be discovered. A separate effect puts keyboard focus back on the card the
 * user left from once the gallery is Ready and laid out.
 */
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using System.Collections.Immutable;
using System.Globalization;
using Reactor = Microsoft.UI.Reactor;

namespace EvdeVio.Dashboards;

/// <summary>
/// Everything that outlives one render is read from or written to the shared page state carried in
/// Props.State: query, sort, page size, agent selection and the focus-return request.
/// </summary>
internal sealed class ReactorDashboardGallery : Component<DashboardGalleryProps>
{
    /// <summary>
    /// Fixed height of each loading placeholder tile in Skeleton. Real cards size to their content
    /// instead.
    /// </summary>
    private const double CardHeight = 296;

    public override Element Render()
    {
        var props = Props;
        // The snapshot starts at Initial. It is replaced only by the model's Changed handler or by
        // the discovery step in the model effect below.
        var (snapshot, setSnapshot) = UseState(DashboardGallerySnapshot.Initial, compare: false);
        // Query, sort and shown count start from the page state, so a remounted gallery restores
        // them. Their setters, further down, write to both places.
        var (query, updateQuery) = UseState(props.State.GalleryQuery);
        var (sort, updateSort) = UseState(props.State.GallerySort);
        var (shown, updateShown) = UseState(props.State.GalleryShown);
        // Used only when the parent passes no positive ViewportWidth. It starts at 480 and is
        // updated from OnSizeChanged at the bottom of Render.
        var (measuredWidth, setWidth) = UseState(480.0);
        var width = props.ViewportWidth > 0 ? props.ViewportWidth : measuredWidth;
        // Holds the model of the current model-effect run and is set to null on teardown. Posted
        // callbacks compare against it to tell whether their model is still the live one.
        var model = UseRef<DashboardGalleryModel>(null);
        // focusRoot is the mounted shell Border. bindReturnFocusRoot holds the Bind function of
        // the current focus-effect run, or null. The shell's Set callback invokes it so that a
        // freshly mounted root gets the Loaded and LayoutUpdated handlers.
        var focusRoot = UseRef<FrameworkElement>(null);
        var bindReturnFocusRoot = UseRef<Action<FrameworkElement>>(null);

        // Each run of this effect is one generation with its own root, queued flag and handlers.
        // The run starts when the snapshot or ReturnFocusPending changes. Its cleanup sets
        // currentGeneration to false, so any closure already posted from an older run does
        // nothing.
        UseEffect(() =>
        {
            var currentGeneration = true;
            var queued = false;
            FrameworkElement? root = null;
            // Returns early unless this generation is current, no attempt is queued, focus is
            // still pending and the root is loaded. The queued flag keeps one posted attempt in
            // flight at a time, because LayoutUpdated can fire many times in a row.
            void TryReturn()
            {
                if (!currentGeneration || queued || !props.State.ReturnFocusPending
                    || root is null || !root.IsLoaded)
                {
                    return;
                }
                queued = true;
                props.State.Post(async () =>
                {
                    try
                    {
                        // The same checks are repeated here because state can change between
                        // posting and running, for example when the effect is cleaned up or focus
                        // has already returned.
                        if (!currentGeneration || !props.State.ReturnFocusPending || root is null || !root.IsLoaded)
                        {
                            return;
                        }
                        // The tree is copied once because it is searched twice: first for the
                        // card, then for the fallback title.
                        var descendants = Descendants(root).ToArray();
                        // The card is found by an exact AutomationId match, so a Fresh card and a
                        // main-grid card for the same row are told apart by their prefix. For
                        // example, "DashboardCardFresh_k" and "DashboardCard_k" differ.
                        var card = descendants
                            .OfType<Button>()
                            .FirstOrDefault(button => AutomationProperties.GetAutomationId(button) == props.State.ReturnCardId);
                        // The card must have a nonzero size and accept focus before the return
                        // completes. Otherwise ReturnFocusPending stays set, and the next Loaded
                        // or LayoutUpdated event tries again.
                        if (card is { ActualWidth: > 0, ActualHeight: > 0 } && card.Focus(FocusState.Programmatic))
                        {
                            props.State.CompleteGalleryReturn();
                            return;
                        }
                        // Focus falls back to the title only when the card is missing from the
                        // tree entirely. A card that exists but has not been measured yet is
                        // waited for instead.
                        var fallback = card is null
                            ? descendants.FirstOrDefault(element =>
                                AutomationProperties.GetAutomationId(element) == "DashboardsTitle")
                            : null;
                        if (fallback is { ActualWidth: > 0, ActualHeight: > 0 }
                            && (await FocusManager.TryFocusAsync(fallback, FocusState.Programmatic)).Succeeded)
                        {
                            props.State.CompleteGalleryReturn();
                        }
                    }
                    finally
                    {
                        // Clearing queued in finally lets later layout passes retry, even after a
                        // failed focus attempt or an exception.
                        queued = false;
                    }
                });
            }
            void OnLoaded(object sender, RoutedEventArgs args) => TryReturn();
            void OnLayoutUpdated(object? sender, object args) => TryReturn();
            // Moves the event handlers from the previous root to the newly mounted one. Calls from
            // a stale generation and repeat calls with the same element are ignored.
            void Bind(FrameworkElement mountedRoot)
            {
                if (!currentGeneration || ReferenceEquals(root, mountedRoot))
                {
                    return;
                }
                if (root is not null)
                {
                    root.Loaded -= OnLoaded;
                    root.LayoutUpdated -= OnLayoutUpdated;
                }
                root = mountedRoot;
                root.Loaded += OnLoaded;
                root.LayoutUpdated += OnLayoutUpdated;
                TryReturn();
            }
            // Binding is published only while focus return is pending and rows are Ready. In every
            // other case this run leaves bindReturnFocusRoot as null, since the previous cleanup
            // cleared it.
            if (props.State.ReturnFocusPending && snapshot.Status == DashboardLoadStatus.Ready)
            {
                bindReturnFocusRoot.Current = Bind;
                // If the shell was mounted before this effect ran, binding happens at once.
                // Otherwise the shell's Set callback calls Bind when it mounts.
                if (focusRoot.Current is { } mounted)
                {
                    Bind(mounted);
                }
            }
            return () =>
            {
                currentGeneration = false;
                bindReturnFocusRoot.Current = null;
                if (root is not null)
                {
                    root.Loaded -= OnLoaded;
                    root.LayoutUpdated -= OnLayoutUpdated;
                }
            };
        }, snapshot, props.State.ReturnFocusPending);

        // Rebuilds the model whenever the client, agent id or connection revision changes. Cleanup
        // disposes the previous model, so at most one model from this component is live at a time.
        UseEffect(() =>
        {
            var gallery = new DashboardGalleryModel(props.Client, props.State.Post);
            model.Current = gallery;
            // While discovering is true, Changed events are dropped. This keeps the agent-less
            // discovery load from being shown as this agent's boards.
            var discovering = props.State.NeedsDefaultAgent;
            gallery.Changed += next => { if (!discovering) setSnapshot(next); };
            // In discovery mode the first load has no agent. On the posted continuation, a
            // non-Ready result is shown as it is. A Ready result is handed to ResolveDefaultAgent,
            // and this model loads the agent's boards only if the resolved agent equals this
            // component's AgentId. Outside discovery it loads props.AgentId directly.
            async Task Discover()
            {
                if (discovering)
                {
                    await gallery.LoadAsync(null);
                    props.State.Post(() =>
                    {
                        // Stops if the effect was torn down or rerun while the discovery load was
                        // in flight.
                        if (!ReferenceEquals(model.Current, gallery))
                        {
                            return;
                        }
                        var discovered = gallery.Snapshot;
                        // Cleared before the agent load starts, so that load's Changed events
                        // reach setSnapshot.
                        discovering = false;
                        if (discovered.Status != DashboardLoadStatus.Ready)
                        {
                            setSnapshot(discovered);
                            return;
                        }
                        props.State.ResolveDefaultAgent(discovered.Rows);
                        if (props.State.AgentId == props.AgentId)
                        {
                            gallery.LoadAsync(props.AgentId);
                        }
                    });
                    return;
                }
                await gallery.LoadAsync(props.AgentId);
            }

            // Started without awaiting, so Render never blocks. Results arrive through Changed or
            // the posted continuation.
            _ = Discover();
            // The ref is cleared before Dispose, so a continuation still queued from this model
            // fails the ReferenceEquals check.
            return () => { model.Current = null; gallery.Dispose(); };
        }, props.Client, props.AgentId, props.ConnectionRevision);
        // Reloads through whichever model is current. It does nothing if no model exists yet or
        // after teardown.
        Action refresh = () => model.Current?.LoadAsync(props.AgentId);
        var reducedMotion = UseReducedMotion();
        var highContrast = UseHighContrast();

        var hero = Hero(props.State, props.AgentId, snapshot, refresh, width, highContrast, reducedMotion);
        // Unavailable and Disconnected win whether or not rows exist. Loading and Error replace
        // the gallery only when there are no rows, so a reload keeps old cards on screen. The
        // empty state needs no rows and a blank query. For example, an Error with three cached
        // rows falls through to the gallery, and the stale warning bar is added below.
        Element content = snapshot.Status switch
        {
            DashboardLoadStatus.Unavailable => DashboardsStates.Unavailable(),
            DashboardLoadStatus.Disconnected => DashboardsStates.Disconnected(props.State),
            DashboardLoadStatus.Loading when !snapshot.HasRows => Skeleton(width),
            DashboardLoadStatus.Error when !snapshot.HasRows => DashboardsStates.Status(
                "DashboardsLoadError", "\uEA39", LocalizationHelper.GetString("Dashboards_LoadError_Title"),
                LocalizationHelper.Format("Dashboards_LoadErrorFormat", snapshot.Error ?? ""),
                Reactor.Factories.Button(
                    LocalizationHelper.GetString("Dashboards_Retry"), refresh)
                    .AutomationName(LocalizationHelper.GetString("Dashboards_Retry"))
                    .AutomationId("DashboardsRetry"), true, null, 0),
            _ when !snapshot.HasRows && string.IsNullOrWhiteSpace(query) => DashboardsStates.Status(
                "DashboardsEmpty", "\uECA5", LocalizationHelper.GetString("Dashboards_Empty_Title"),
                LocalizationHelper.GetString("Dashboards_Empty_Detail"),
                props.State.OpenAgentChat is { } openAgentChat ? Reactor.Factories.Button(
                    LocalizationHelper.GetString("Dashboards_OpenChat"), () => openAgentChat(props.AgentId))
                    .AutomationName(LocalizationHelper.GetString("Dashboards_OpenChat"))
                    .AutomationId("DashboardsEmptyOpenChat") : null, false,
                DashboardsArt.GlyphBadge("\uECA5", "AccentTextFillColorPrimaryBrush", "SubtleFillColorSecondaryBrush", 72), 0),
            _ => Gallery(props, snapshot, query, value =>
            {
                // Each setter writes the page state first and then local state. The local update
                // re-renders now, and the page-state copy restores the value on remount.
                props.State.GalleryQuery = value;
                updateQuery(value);
            }, sort, value =>
            {
                props.State.GallerySort = value;
                updateSort(value);
            }, reducedMotion, shown, value =>
            {
                props.State.GalleryShown = value;
                updateShown(value);
            }, width)
        };

        // The shell grid has three Auto rows: row 0 for the hero, row 1 for the stale-error bar
        // when present, row 2 for content. An unused row takes no height.
        var sections = new List<Element> { hero.Grid(0, 0) };
        // A refresh failure must never leave the old generation indistinguishable from current rows.
        if (snapshot.Status == DashboardLoadStatus.Error && snapshot.HasRows)
        {
            sections.Add(Reactor.Factories.InfoBar(
                    LocalizationHelper.GetString("Dashboards_LoadError_Title"),
                    LocalizationHelper.Format("Dashboards_LoadErrorFormat", snapshot.Error ?? ""))
                .Warning().IsClosable(false).Margin(0, 0, 0, 12)
                .AutomationId("DashboardsStaleError").Grid(1, 0));
        }
        sections.Add(content.Grid(2, 0));

        // The width is the content width plus horizontal padding on both sides, capped at the
        // maximum content width plus the same padding. The Set callback records the mounted Border
        // and, if a focus return is pending, binds it.
        var shell = Reactor.Factories.Border(Reactor.Factories.Grid(
            [GridSize.Star(1)],
            [GridSize.Auto, GridSize.Auto, GridSize.Auto],
            sections.ToArray()))
            .Set(control => { focusRoot.Current = control; bindReturnFocusRoot.Current?.Invoke(control); })
            .Width(PageResponsiveLayout.ContentWidth(width) + 2 * PageResponsiveLayout.HorizontalPadding(PageResponsiveLayout.TierFor(width)))
            .MaxWidth(PageResponsiveLayout.ContentMaxWidth + 2 * PageResponsiveLayout.HorizontalPadding(PageResponsiveLayout.TierFor(width)))
            .Padding(PageResponsiveLayout.HorizontalPadding(PageResponsiveLayout.TierFor(width)), PageResponsiveLayout.PaddingTop, PageResponsiveLayout.HorizontalPadding(PageResponsiveLayout.TierFor(width)), PageResponsiveLayout.PaddingBottom)
            .HAlign(HorizontalAlignment.Center)
            .AutomationId("DashboardsGallery");

        return Reactor.Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)],
            DashboardsStates.VerticalScroll(shell)
                .Margin(0, props.TopInset, 0, 0)
                .AutomationName(LocalizationHelper.GetString("Dashboards_GalleryLabel"))
                .AutomationId("DashboardsGalleryScroll"))
        .OnSizeChanged((_, args) =>
        {
            // Width is tracked from size changes only when no viewport width is supplied. It
            // updates only when the snapped value differs, so small resizes within the same
            // snapped value cause no re-render.
            if (props.ViewportWidth <= 0 && PageResponsiveLayout.Snap(args.NewSize.Width) != PageResponsiveLayout.Snap(measuredWidth))
            {
                setWidth(args.NewSize.Width);
            }
        });
    }

    /// <summary>
    /// Builds the page header with the title, the agent scope line, a read-only detail line and the
    /// action buttons. Which actions appear depends on connection state, the width tier and whether
    /// an open-web callback exists.
    /// </summary>
    internal static Element Hero(DashboardsPageState state, string agentId,
        DashboardGallerySnapshot snapshot, Action refresh, double width,
        bool highContrast, bool reducedMotion)
    {
        var narrow = PageResponsiveLayout.TierFor(width) == PageWidthTier.Narrow;
        var title = LocalizationHelper.GetString("Dashboards_Title");
        var detail = Reactor.Factories.TextBlock(
                LocalizationHelper.Format("Dashboards_ReadOnlyAgentFormat",
                    state.AgentName(agentId)))
            .FontSize(12).Foreground(Reactor.Core.Theme.Ref("TextFillColorSecondaryBrush"))
            .TextWrapping(TextWrapping.WrapWholeWords)
            .AutomationId("DashboardsReaderDetail");
        var more = new MenuFlyout();
        // The menu gets its single item only when connected with an open-web callback. An empty
        // menu means the narrow overflow button is not shown.
        if (state.Connected && state.OpenWebDashboards is { } openWeb)
        {
            var command = new MenuFlyoutItem { Text = LocalizationHelper.GetString("Dashboards_OpenWebGallery") };
            AutomationProperties.SetAutomationId(command, "DashboardsOpenWebMenu");
            command.Click += (_, _) => openWeb();
            more.Items.Add(command);
        }
        const double Gap = 8;
        // WinRT MenuFlyout ownership is bound to its declared XamlRoot.  When
        // Reactor remounts the hero into an empty/error message surface,
        // retained flyout state can retain the old vanished host.
        // Provide a fresh non-shared menu for every active mount, while keeping
        // the narrow-tier reference placement required by the Dashboards UI.
        var actionChildren = new Element[]
        {
            narrow && more.Items.Count > 0
                ? DashboardsStates.IconButton(
                        "\uE712",
                        LocalizationHelper.GetString("Dashboards_MoreActions"),
                        () => { },
                        "DashboardsGalleryMore")
                    .Set(button => button.Flyout = more)
                : state.Connected && state.OpenWebDashboards is { } openWebBrowser
                    ? DashboardsStates.IconButton(
                            "\uE8A7",
                            LocalizationHelper.GetString("Dashboards_OpenWebGallery"),
                            openWebBrowser,
                            "DashboardsOpenWeb")
                        .VAlign(VerticalAlignment.Top)
                        // Preserve the icon command's product meaning for
                        // pointer users while its AutomationProperties name is
                        // intentionally the same action.  The extra context is
                        // specifically for duplicate Open dashboards targets in
                        // narrow and dual/stale-error surfaces.
                        .ToolTip(LocalizationHelper.GetString(
                            "Dashboards_OpenWebGallery_GalleryHint"))
                    : Reactor.Factories.Empty(),
            state.Connected
                ? DashboardsStates.IconButton(
                    "\uE72C",
                    LocalizationHelper.GetString("Dashboards_Refresh"),
                    refresh, "DashboardsRefresh")
                : Reactor.Factories.Empty()
        };
        // In the Narrow tier the actions align left so they sit under the title; wider tiers push
        // them to the right edge.
        var actions = Reactor.Factories.HStack(Gap, actionChildren)
            .VAlign(VerticalAlignment.Top)
            .HAlign(narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right)
            .AutomationId("DashboardsMastActions");
        // The picker switches to its stacked layout in every tier except Wide, while the header's
        // own narrow flag is only for the Narrow tier. "DashboardsTitle" is the id the
        // focus-return fallback searches for.
        return PageHero.Header(
            "DashboardsHero", "\uECA5", title, "DashboardsTitle",
            AgentPicker(state, snapshot, PageResponsiveLayout.TierFor(width) != PageWidthTier.Wide),
            detail, actions,
            PageResponsiveLayout.TierFor(width) == PageWidthTier.Narrow, reducedMotion,
            highContrast, null, null, "dashboards", true).Margin(0, 0, 0, 20);
    }

    private static Element AgentPicker(DashboardsPageState state, DashboardGallerySnapshot snapshot,
        bool narrow)
    {
        // With no agent ids, one entry shows the current agent's name. The picker is then
        // disabled, because enabling needs more than one id. IndexOf gives -1 for an agent missing
        // from the list, which is clamped to 0.
        var names = state.AgentIds.IsEmpty
            ? new[] { state.AgentName(state.AgentId) }
            : state.AgentIds.Select(state.AgentName).ToArray();
        var selectedIndex = Math.Max(0, state.AgentIds.IndexOf(state.AgentId));
        var picker = Reactor.Factories.HStack(
            spacing: 8,
            Reactor.Factories.TextBlock(LocalizationHelper.GetString("Dashboards_BoardsFrom"))
                .Foreground(Reactor.Core.Theme.Ref("TextFillColorSecondaryBrush"))
                .VAlign(VerticalAlignment.Center),
            Reactor.Factories.ComboBox(names, selectedIndex, selected =>
                {
                    // Guards against indexes outside AgentIds, such as the single placeholder
                    // entry shown when the list is empty.
                    if (selected >= 0 && selected < state.AgentIds.Length)
                    {
                        state.SelectAgent(state.AgentIds[selected]);
                    }
                })
                .MinWidth(140).MaxWidth(240).IsEnabled(state.Connected && state.AgentIds.Length > 1)
                .AutomationName(LocalizationHelper.GetString("Dashboards_BoardsFrom"))
                .AutomationId("DashboardsAgentPicker"));
        Element latest = Reactor.Factories.Empty();
        // A "latest board" line is added only when LatestBoard finds a row; otherwise the grid
        // cell stays empty.
        var latestBoard = DashboardsPresentation.LatestBoard(snapshot.Rows);
        if (latestBoard is not null)
        {
            var title = DashboardsPresentation.RowTitle(latestBoard);
            var updated = DashboardsPresentation.UpdatedText(latestBoard, DateTimeOffset.UtcNow);
            var format = LocalizationHelper.GetString("Dashboards_LatestBoardFormat");
            // The raw format is searched for the "{0}" placeholder so the title can be split out
            // into its own bold run. If the placeholder is missing, the plain formatted text set
            // above stays as it is.
            var titleOffset = format.IndexOf("{0}", StringComparison.Ordinal);
            latest = Reactor.Factories.TextBlock(LocalizationHelper.Format(
                    "Dashboards_LatestBoardFormat", title, updated))
                .FontSize(14)
                .Foreground(Reactor.Core.Theme.Ref("TextFillColorSecondaryBrush"))
                .TextWrapping(TextWrapping.WrapWholeWords)
                .Set(text =>
                {
                    if (titleOffset < 0)
                    {
                        return;
                    }
                    text.Inlines.Clear();
                    // The text before "{0}" becomes the first run and the text after it the last
                    // run, with "{1}" replaced by the updated text in each. With the format
                    // "Latest: {0}, {1}", the runs are "Latest: ", the bold title, and ", "
                    // followed by the updated text. The +3 skips the three characters of "{0}".
                    text.Inlines.Add(new Run { Text = format[..titleOffset]
                        .Replace("{1}", updated, StringComparison.Ordinal) });
                    // The run is loaded from markup so its Foreground can use a ThemeResource
                    // reference, which XAML re-resolves when the theme changes.
                    var bold = (Run)XamlReader.Load(
                        "<Run xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" "
                        + "Foreground=\"{ThemeResource TextFillColorPrimaryBrush}\" "
                        + "FontWeight=\"SemiBold\"/>");
                    bold.Text = title;
                    text.Inlines.Add(bold);
                    text.Inlines.Add(new Run { Text = format[(titleOffset + 3)..]
                        .Replace("{1}", updated, StringComparison.Ordinal) });
                })
                .AutomationId("DashboardsLatestBoard");
        }
        // The narrow layout stacks the picker over the latest line, which gets an 8 top margin.
        // The wide layout puts them side by side with a 12 left gap.
        return Reactor.Factories.Grid(
            narrow ? [GridSize.Star(1)] : [GridSize.Auto, GridSize.Star(1)],
            narrow ? [GridSize.Auto, GridSize.Auto] : [GridSize.Auto],
            picker.Grid(0, 0),
            latest.Margin(
                    narrow ? 0 : 12,
                    narrow ? 8 : 0,
                    0,
                    0)
                .VAlign(VerticalAlignment.Center).Grid(narrow ? 1 : 0, narrow ? 0 : 1))
            .AutomationId("DashboardsScopeLine");
    }

    /// <summary>
    /// Builds the gallery body. It filters and sorts the rows, adds a "fresh today" feature section
    /// when there is no query, then the agent heading with a result count, optional search and sort
    /// controls, the first `shown` cards, and a Show more button.
    /// </summary>
    private static Element Gallery(DashboardGalleryProps props, DashboardGallerySnapshot snapshot,
        string query, Action<string> setQuery, DashboardGallerySort sort, Action<DashboardGallerySort> setSort,
        bool reducedMotion, int shown, Action<int> setShown, double width)
    {
        var fallback = props.AgentId;
        // Filtering and ordering come from DashboardGalleryPolicy.Apply, which gets the query, the
        // sort, this agent id as the fallback and RowTitle as the title source.
        var rows = DashboardGalleryPolicy.Apply(snapshot.Rows,
            new DashboardGalleryFilters(query, sort), fallback, DashboardsPresentation.RowTitle);
        // In the Wide tier, sort and search share one row: sort in column 0, search in column 1
        // capped at 360 wide. Other tiers stack the search box under the sort box with a 12 top
        // margin.
        var controls = Reactor.Factories.Grid(
            PageResponsiveLayout.TierFor(width) == PageWidthTier.Wide
                ? [GridSize.Auto, GridSize.Star(1)]
                : [GridSize.Star(1)],
            PageResponsiveLayout.TierFor(width) == PageWidthTier.Wide
                ? [GridSize.Auto]
                : [GridSize.Auto, GridSize.Auto],
            Reactor.Factories.TextBox(query, setQuery,
                    placeholder: LocalizationHelper.GetString("Dashboards_SearchPlaceholder"))
                .SearchInput().AutomationName(LocalizationHelper.GetString("Dashboards_SearchLabel"))
                .AutomationId("DashboardsSearch")
                .HAlign(HorizontalAlignment.Stretch).VAlign(VerticalAlignment.Bottom)
                .MinWidth(240)
                .MaxWidth(PageResponsiveLayout.TierFor(width) == PageWidthTier.Wide ? 360 : double.PositiveInfinity)
                .HAlign(PageResponsiveLayout.TierFor(width) == PageWidthTier.Wide
                    ? HorizontalAlignment.Right : HorizontalAlignment.Stretch)
                .Margin(0, PageResponsiveLayout.TierFor(width) == PageWidthTier.Wide ? 0 : 12, 0, 0)
                .Grid(PageResponsiveLayout.TierFor(width) == PageWidthTier.Wide ? 0 : 1,
                    PageResponsiveLayout.TierFor(width) == PageWidthTier.Wide ? 1 : 0),
            Reactor.Factories.ComboBox(
                [
                    LocalizationHelper.GetString("Dashboards_SortUpdated"),
                    LocalizationHelper.GetString("Dashboards_SortTitle")
                ],
                sort == DashboardGallerySort.Title ? 1 : 0,
                selected => setSort(selected == 1 ? DashboardGallerySort.Title : DashboardGallerySort.Updated))
                .AutomationName(LocalizationHelper.GetString("Dashboards_SortLabel"))
                .AutomationId("DashboardsSort").MinWidth(160).Grid(0, 0))
            .VAlign(VerticalAlignment.Bottom);
        // An empty filtered list shows the no-results surface. Otherwise only the first `shown`
        // rows become cards.
        var body = rows.IsEmpty
            ? DashboardsStates.Status("DashboardsNoResults", "\uE721",
                LocalizationHelper.GetString("Dashboards_NoResults_Title"),
                LocalizationHelper.GetString("Dashboards_NoResults_Detail"), null, false, null, DashboardHues.Teal)
            : Cards(props, rows.Take(shown).ToImmutableArray(), fallback, reducedMotion, width);
        var fresh = new List<Element>();
        // The fresh section comes from the unfiltered snapshot rows and appears only when the
        // query is empty.
        var freshRows = DashboardGalleryPolicy.FreshToday(snapshot.Rows, DateTimeOffset.Now);
        if (!freshRows.IsEmpty && string.IsNullOrEmpty(query))
        {
            fresh.Add(Reactor.Factories.TextBlock(LocalizationHelper.GetString("Dashboards_FreshToday"))
                .SemiBold().FontSize(22));
            var now = DateTimeOffset.UtcNow;
            // The first fresh row becomes the large featured card. The rest go into a side rail as
            // compact cards.
            var first = Reactor.Factories.Border(Card(props, freshRows[0], fallback, now,
                    reducedMotion, "Fresh", featured: true))
                .Margin(0)
                .HAlign(HorizontalAlignment.Stretch).VAlign(VerticalAlignment.Stretch);
            // In the Medium tier the side cards share one row in equal columns; other tiers stack
            // them in equal rows. Keys join AgentId and Key with a NUL character, so equal keys
            // from different agents stay distinct.
            var side = freshRows.Skip(1).Select((row, index) =>
                Reactor.Factories.Border(Card(props, row, fallback, now, reducedMotion, "Fresh",
                            compact: true))
                        .Margin(0)
                        .HAlign(HorizontalAlignment.Stretch).VAlign(VerticalAlignment.Stretch)
                        .Grid(PageResponsiveLayout.TierFor(width) == PageWidthTier.Medium ? 0 : index,
                              PageResponsiveLayout.TierFor(width) == PageWidthTier.Medium ? index : 0)
                    .WithKey(row.AgentId + "\0" + row.Key)).ToArray();
            var rail = Reactor.Factories.Grid(
                    PageResponsiveLayout.TierFor(width) == PageWidthTier.Medium
                        ? Enumerable.Repeat(GridSize.Star(1), side.Length).ToArray()
                        : new[] { GridSize.Star(1) },
                    PageResponsiveLayout.TierFor(width) == PageWidthTier.Medium
                        ? new[] { GridSize.Auto }
                        : Enumerable.Repeat(GridSize.Star(1), side.Length).ToArray(), side)
                .Set(grid => { grid.ColumnSpacing = 12; grid.RowSpacing = 16; })
                .HAlign(HorizontalAlignment.Stretch)
                .VAlign(VerticalAlignment.Stretch)
                .Margin(0).AutomationId("DashboardsFreshSides");
            // A single fresh row shows only the featured card. In the Wide tier the featured card
            // and rail split 3:2 side by side; otherwise the rail goes below the featured card.
            fresh.Add(
                (freshRows.Length == 1
                        ? (Element)first
                        : PageResponsiveLayout.TierFor(width) == PageWidthTier.Wide
                            ? Reactor.Factories.Grid([GridSize.Star(3), GridSize.Star(2)], [GridSize.Auto],
                                first.Grid(0, 0), rail.Grid(0, 1))
                                .Set(grid => { grid.ColumnSpacing = 16; grid.RowSpacing = 16; })
                            : Reactor.Factories.Grid([GridSize.Star(1)], [GridSize.Auto, GridSize.Auto],
                                first.Grid(0, 0), rail.Grid(1, 0))
                                .Set(grid => { grid.ColumnSpacing = 16; grid.RowSpacing = 16; }))
                    .AutomationId("DashboardsFreshLayout"));
        }
        // The badge counts all filtered rows, not just those shown. Its polite live region
        // announces the new count as searching changes it.
        fresh.Add(Reactor.Factories.HStack(12,
            Reactor.Factories.TextBlock(LocalizationHelper.Format("Dashboards_AgentBoards",
                    props.State.AgentName(props.AgentId)))
                .SemiBold().FontSize(24),
            Reactor.Factories.Border(
                    Reactor.Factories.TextBlock(rows.Length.ToString(CultureInfo.CurrentCulture))
                        .FontSize(14)
                        .LiveRegion(AutomationLiveSetting.Polite)
                        .AutomationName(LocalizationHelper.Format("Dashboards_ResultCountFormat", rows.Length))
                        .AutomationId("DashboardsResultCount"))
                .Padding(10, 3).CornerRadius(12).VAlign(VerticalAlignment.Center)
                .Background(Reactor.Core.Theme.Ref("SubtleFillColorSecondaryBrush"))));
        // Show search whenever present; a single-board Agent still can have no match.
        if (snapshot.Rows.Length > 5 || !string.IsNullOrWhiteSpace(query))
        {
            // The controls sit between the heading and the cards. The query check also keeps the
            // box visible when a query narrows a short list to nothing, so the query can still be
            // cleared.
            fresh.Add(controls);
        }
        fresh.Add(body);
        // Each click reveals 24 more rows. For example, with 30 rows and shown at 24 the button
        // appears; a click sets shown to 48, all 30 rows show, and the button disappears.
        if (rows.Length > shown)
        {
            fresh.Add(Reactor.Factories.Button(LocalizationHelper.GetString("Dashboards_ShowMore"),
                    () => setShown(shown + 24))
                .AutomationName(LocalizationHelper.GetString("Dashboards_ShowMore"))
                .AutomationId("DashboardsShowMore").HAlign(HorizontalAlignment.Center));
        }
        return Reactor.Factories.VStack(16, fresh.ToArray());
    }

    /// <summary>
    /// Lays the cards out in a tile grid. The column count comes from the content width and the
    /// minimum tile width, and the row count is the ceiling of cards divided by columns. With 10
    /// rows and 3 columns there are (10+3-1)/3 = 4 grid rows, and card index 7 lands in row 2,
    /// column 1.
    /// </summary>
    private static Element Cards(DashboardGalleryProps props, ImmutableArray<DashboardSessionRow> rows,
        string fallbackAgentId, bool reducedMotion, double width)
    {
        var now = DateTimeOffset.UtcNow;
        var columns = PageResponsiveLayout.TileColumns(
            PageResponsiveLayout.ContentWidth(width), DashboardsPresentation.BoardTileMinWidth, int.MaxValue, 12);
        // Main-grid cards use an empty prefix, so their ids are "DashboardCard_" plus the key.
        // They are never featured, and they switch to compact once there are more than nine.
        return Reactor.Factories.Grid(
                Enumerable.Repeat(GridSize.Star(1), columns).ToArray(),
                Enumerable.Repeat(GridSize.Auto, (rows.Length + columns - 1) / columns).ToArray(),
                rows.Select((row, index) =>
                    Reactor.Factories.Border(Card(props, row, fallbackAgentId, now, reducedMotion, "",
                            false, rows.Length > 9))
                        .Grid(index / columns, index % columns)
                        .WithKey(row.AgentId + "\0" + row.Key)).ToArray())
            .Set(grid => { grid.ColumnSpacing = 12; grid.RowSpacing = 12; })
            .Margin(0, 0, 0, 24)
            .AutomationName(LocalizationHelper.GetString("Dashboards_GalleryLabel"))
            .AutomationId("DashboardsCards");
    }

    /// <summary>
    /// A card is two layers in one grid. A full-size Button is the only activation and focus
    /// target. Over it sits a visual structure that is hidden from accessibility and hit testing,
    /// so clicks reach the button. An optional chat button in the second row is declared last, so
    /// it sits on top.
    /// </summary>
    private static Element Card(DashboardGalleryProps props, DashboardSessionRow row,
        string fallbackAgentId, DateTimeOffset now, bool reducedMotion, string prefix,
        bool featured = false, bool compact = false)
    {
        var title = DashboardsPresentation.RowTitle(row);
        var author = DashboardGalleryPolicy.ResolveAuthor(row, fallbackAgentId);
        var updated = DashboardsPresentation.UpdatedText(row, now);
        // The hue comes from the row's own agent, or from the fallback agent when the row has
        // none.
        var hue = DashboardHues.For(row.AgentId ?? fallbackAgentId);
        var heading = Reactor.Factories.TextBlock(title).SemiBold()
            .FontSize(featured ? 24 : 18).TextWrapping(TextWrapping.WrapWholeWords)
            .MaxLines(2).TextTrimming(TextTrimming.CharacterEllipsis)
            .ToolTip(title);
        var summary = DashboardsPresentation.Summary(row);
        var excerpt = Reactor.Factories.TextBlock(summary)
            .FontSize(13).Foreground(Reactor.Core.Theme.Ref("TextFillColorSecondaryBrush"))
            .TextWrapping(TextWrapping.WrapWholeWords).MaxLines(featured ? 3 : 2)
            .MaxWidth(440).TextTrimming(TextTrimming.CharacterEllipsis).HAlign(HorizontalAlignment.Left)
            .ToolTip(summary).VAlign(VerticalAlignment.Top);
        // The artwork is a colored band with a monogram tile built from the title initials.
        // Featured cards omit it and leave grid row 0 empty.
        Element artwork = Reactor.Factories.Border(
                Reactor.Factories.Border(
                        Reactor.Factories.TextBlock(DashboardsPresentation.TitleInitials(title))
                            .SemiBold().FontSize(20).Center().Foreground(Reactor.Core.Theme.Ref(DashboardHues.Strong(hue)))
                            // Card artwork is presentation-only; assistive technology gets one activation name for
                            // the complete card instead of an internal monogram fragment.
                            .AccessibilityHidden())
                    .Size(48, 48).CornerRadius(8)
                    .Background(Reactor.Core.Theme.Ref("CardBackgroundFillColorDefaultBrush"))
                    .HAlign(HorizontalAlignment.Left)
                    .Margin(16, compact ? 8 : 12))
            .Height(compact ? 64 : 80)
            .Background(Reactor.Core.Theme.Ref(DashboardHues.Subtle(hue)))
            .CornerRadius(12, 12, 0, 0);

        var structure = Reactor.Factories.Grid(
                [GridSize.Star(1)],
                [GridSize.Auto, GridSize.Star(1), GridSize.Auto],
                (featured ? Reactor.Factories.Empty() : artwork).Grid(0, 0),
                Reactor.Factories.VStack(8, heading, excerpt)
                    .Margin(16, 16, 16, 12).Grid(1, 0),
                Reactor.Factories.Grid(
                        [GridSize.Star(1), GridSize.Auto],
                        [GridSize.Auto, GridSize.Auto],
                        Reactor.Factories.TextBlock($"{author.Label} · {updated}")
                            .FontSize(12).Foreground(Reactor.Core.Theme.Ref("TextFillColorSecondaryBrush"))
                            .TextTrimming(TextTrimming.CharacterEllipsis)
                            .ToolTip($"{author.Label} · {updated}").Grid(0, 0),
                        (row.IsLive ? DashboardsArt.LiveBadge(reducedMotion) : Reactor.Factories.Empty())
                            .Margin(0, 4, 0, 0).Grid(1, 0),
                        Reactor.Factories.TextBlock(LocalizationHelper.GetString("Dashboards_OpenAction"))
                            .FontSize(12).SemiBold().Foreground(Reactor.Core.Theme.Ref("AccentTextFillColorPrimaryBrush"))
                            .Margin(8, 0, 0, 0).VAlign(VerticalAlignment.Center).Grid(0, 1, 2, 1)
                    ).Margin(16, 0, 16, 16).Grid(2, 0));
        // The accessible name joins only the non-empty parts. The live marker is null for rows
        // that are not live and is filtered out, giving for example "open-board text, by-author
        // text, updated text".
        var accessibilityText = string.Join(", ", new[]
        {
            LocalizationHelper.Format("Dashboards_OpenBoardFor", title),
            row.IsLive ? LocalizationHelper.GetString("Dashboards_Live") : null,
            LocalizationHelper.Format("Dashboards_ByAuthorFormat", author.Label),
            updated
        }.Where(part => !string.IsNullOrEmpty(part)));
        // The prefix keeps a Fresh card's id distinct from the same row's main-grid card. This id
        // goes to Open and is matched later by the focus-return effect.
        var cardId = "DashboardCard" + prefix + "_" + row.Key;
        var activate = Reactor.Factories.Button(Reactor.Factories.Empty(),
                () => props.State.Open(new BoardSessionTarget(row.Key, row.AgentId),
                    title, row, cardId))
            .CornerRadius(12).HAlign(HorizontalAlignment.Stretch).VAlign(VerticalAlignment.Stretch)
            .AutomationName(accessibilityText)
            .HelpText(summary)
            .ToolTip($"{title}\n{summary}\n{author.Label} · {updated}")
            .AutomationId(cardId);
        var gridColumns = new[] { GridSize.Star(1) };
        var gridRows = new[] { GridSize.Star(1), GridSize.Auto };
        // The chat action exists only when an OpenChat callback is set. It opens chat for this
        // row's key and has its own automation name and id.
        var chat = props.State.OpenChat is { } openChat
            ? Reactor.Factories.Button(
                    Reactor.Factories.HStack(spacing: 8,
                        Reactor.Factories.Icon(Reactor.Factories.FontIcon("\uE8BD"))
                            .VAlign(VerticalAlignment.Center),
                        Reactor.Factories.TextBlock(LocalizationHelper.GetString("Dashboards_OpenChat"))),
                    () => openChat(row.Key))
                .HAlign(HorizontalAlignment.Right)
                .AutomationName(LocalizationHelper.Format("Dashboards_OpenChatFor", title))
                .AutomationId("DashboardCardChat" + prefix + "_" + row.Key)
                .Margin(16, 0, 16, 12).Grid(1, 0)
            : Reactor.Factories.Empty();
        // The activation button spans both grid rows, so the whole card is clickable. The
        // structure fills only row 0, leaving row 1 for the chat button. Featured and compact
        // cards stretch to fill their rail cells.
        var card = Reactor.Factories.Grid(gridColumns, gridRows, activate.Grid(0, 0, 2, 1), structure
                // The skeleton is a mouse/visual target, not a second keyboard action beside Markdown.
                .AccessibilityHidden().IsHitTestVisible(false).Margin(1).Grid(0, 0), chat)
            .VAlign(featured || compact ? VerticalAlignment.Stretch : VerticalAlignment.Top);
        return DashboardsArt.Enter(card.AutomationId(cardId + "Layout"),
                reducedMotion)
            .Margin(0)
            .HAlign(HorizontalAlignment.Stretch).VAlign(featured || compact
                ? VerticalAlignment.Stretch : VerticalAlignment.Top);
    }

    /// <summary>
    /// Walks the visual tree depth-first, yielding each element before its children. Children that
    /// are not FrameworkElements are not yielded but are still recursed into. It is lazy, which is
    /// why the caller materializes it once.
    /// </summary>
    private static IEnumerable<FrameworkElement> Descendants(DependencyObject root)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is FrameworkElement element)
            {
                yield return element;
            }
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Shows six placeholder tiles using the same column formula as Cards, so the loading layout
    /// matches the real grid. Each tile gets its wash color by index and a stable key. For example,
    /// 3 columns give (6+3-1)/3 = 2 rows.
    /// </summary>
    private static Element Skeleton(double width)
    {
        var columns = PageResponsiveLayout.TileColumns(
            PageResponsiveLayout.ContentWidth(width), DashboardsPresentation.BoardTileMinWidth, int.MaxValue, 12);
        var cards = Enumerable.Range(0, 6).Select(index =>
            Reactor.Factories.Border(Reactor.Factories.Empty())
                .Height(CardHeight)
                .CornerRadius(12).Background(Reactor.Core.Theme.Ref(DashboardHues.Wash(index)))
                .BorderBrush(Reactor.Core.Theme.Ref("CardStrokeColorDefaultBrush"))
                .BorderThickness(1)
                .Grid(index / columns, index % columns)
                .WithKey("skeleton" + index)).ToArray();
        return Reactor.Factories.VStack(12,
            Reactor.Factories.TextBlock(LocalizationHelper.GetString("Dashboards_Loading"))
                .FontSize(14).Foreground(Reactor.Core.Theme.Ref("TextFillColorSecondaryBrush"))
                .LiveRegion(AutomationLiveSetting.Polite),
            Reactor.Factories.Grid(
                    Enumerable.Repeat(GridSize.Star(1), columns).ToArray(),
                    Enumerable.Repeat(GridSize.Auto, (6 + columns - 1) / columns).ToArray(), cards)
                .Set(grid => { grid.ColumnSpacing = 12; grid.RowSpacing = 12; }))
            .AutomationId("DashboardsLoading");
    }
}
