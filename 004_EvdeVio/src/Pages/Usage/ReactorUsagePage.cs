/*
 * Renders the Usage page from a `UsagePageController` and viewport source passed in props. It
 * keeps local copies of the controller's state and of the viewport width and top inset, and
 * effects refresh those copies whenever either source raises `Changed`. Each render derives a
 * `UsagePageLayout` from the width and stacks the header, the banners and the body into a centred
 * column inside a vertically scrolling grid. The root grid layers the export toast, the export
 * dialog and an announcement live region over that scroll area. The banners and body are lazy
 * sequences whose items are chosen by availability, load phase, report and dashboard state.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Handlers;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Reactor.Wrappers.Expanders;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Usage;
using EvdeVio.Presentation.Usage;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Pages.Usage;

/// <summary>
/// Reactor-rendered Usage settings page backed by <see cref="UsagePageController"/>.
/// </summary>
internal sealed class ReactorUsagePage : Component<UsagePageProps>
{
    /// <inheritdoc />
    public override Element Render()
    {
        // The state is seeded from the controller and the viewport on first render. Later values
        // arrive only through the subscription effects below, which call these setters.
        UsagePageProps props = Props;
        UsagePageController controller = props.Controller;
        (UsagePageState state, Action<UsagePageState> setState) =
            UseState(controller.State, compare: false);
        (double width, Action<double> setWidth) = UseState(props.Viewport.Width, compare: false);
        (double topInset, Action<double> setTopInset) = UseState(props.Viewport.TopInset, compare: false);
        // The handle's `Region` is placed in the root grid further down, and `Announce` writes
        // into it from the export effect.
        AnnounceHandle announce = UseAnnounce();

        UseEffect(() =>
        {
            bool cancelled = false;
            if (state.ExportNotice is { } notice)
            {
                controller.PostUi(() => announce.Announce(
                    notice.Succeeded
                        ? UsageUi.F(
                            "Usage_Export_Success_AnnouncementFormat",
                            Path.GetFileName(notice.Path))
                        : UsageExportPresenter.Message(notice.Error!.Value)));
            }

            return () => cancelled = true;
        }, state.ExportNotice);

        // The subscription is keyed on the controller instance, so a new controller unsubscribes
        // the old handler through the returned cleanup and subscribes again.
        UseEffect(() =>
        {
            void PageChanged() => setState(controller.State);

            controller.Changed += PageChanged;
            // Re-reads the state right after subscribing. This catches any change made between the
            // initial `UseState` seed and the moment the handler was attached.
            setState(controller.State);
            return () => controller.Changed -= PageChanged;
        }, controller);

        // Mirrors the controller effect for the viewport. `ViewportChanged` is called once
        // immediately so the width and inset match the current viewport object.
        UseEffect(() =>
        {
            void ViewportChanged()
            {
                setWidth(props.Viewport.Width);
                setTopInset(props.Viewport.TopInset);
            }

            props.Viewport.Changed += ViewportChanged;
            ViewportChanged();
            return () => props.Viewport.Changed -= ViewportChanged;
        }, props.Viewport);

        // The layout is derived from the width state, so every viewport change recomputes the
        // column sizes on the next render.
        var layout = new UsagePageLayout(width);
        Element header = UsageHeader.Render(state, props, layout, UseHighContrast());

        Element body = VStack(16, [.. Banners(state, props), .. Body(state, props, layout)])
            .HAlign(HorizontalAlignment.Stretch)
            .AutomationId("UsageBody");

        Element content = VStack(16, header, body)
            .Padding(layout.Padding, 4, layout.Padding, 32)
            .Width(layout.ColumnWidth)
            .HAlign(HorizontalAlignment.Center)
            .AutomationId("UsageContentColumn");

        // The inner grid takes the full viewport width and is left-aligned, while the content
        // column inside it centres itself at `layout.ColumnWidth`.
        ScrollViewerElement scroll = PageScroll(
            Factories.Grid(
                    [GridSize.Star(1)],
                    [GridSize.Auto],
                    content.Grid(0, 0).WithKey("content"))
                .Width(width)
                .HAlign(HorizontalAlignment.Left))
            .AutomationId("UsagePageRoot");

        // A single-cell root grid draws its children in order, so the toast, dialog and
        // announcements sit above the scroll area. The toast and dialog entries are null when
        // there is nothing to show. The live region is assertive only while the current export
        // notice carries an error.
        return Factories.Grid(
            [GridSize.Star(1)],
            [GridSize.Star(1)],
            scroll.Margin(0, topInset, 0, 0).WithKey("scroll"),
            UsageExportFeedback.Toast(state, props)?.WithKey("export-toast"),
            UsageExportFeedback.Dialog(state, controller, props.Viewport)?.WithKey("export-dialog"),
            announce.Region
                .LiveRegion(state.ExportNotice?.Error is not null
                    ? AutomationLiveSetting.Assertive
                    : AutomationLiveSetting.Polite)
                .AutomationId("UsageResultAnnouncements")
                .WithKey("announcements"))
            .AutomationId("UsageSurface");
    }

    /// <summary>
    /// The `with` expression yields a copy of the scroll viewer element with horizontal scrolling
    /// and the horizontal bar both disabled.
    /// </summary>
    private static ScrollViewerElement PageScroll(Element? child) => Factories.ScrollViewer(child) with
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        HorizontalScrollMode = ScrollMode.Disabled
    };

    /// <summary>
    /// Yields banners in a fixed order, each with a stable key. The disconnected, access and
    /// load-error items depend only on state, and the remaining banners appear only when a report
    /// exists and the gateway is connected.
    /// </summary>
    private static IEnumerable<Element> Banners(UsagePageState state, UsagePageProps props)
    {
        UsagePageController controller = props.Controller;
        if (state.Availability == UsageAvailability.Disconnected)
        {
            yield return UsageUi.Banner(
                    UsageUi.S("UsagePage_GatewayDisconnected.Title"),
                    UsageUi.S("UsagePage_GatewayDisconnected.Message"),
                    InfoBarSeverity.Error,
                    "UsageDisconnectedBanner",
                    UsageUi.S("UsagePage_OpenConnection.Content"),
                    props.OpenConnection)
                .WithKey("disconnected");
        }

        // Forbidden and Unsupported share one card and differ only in automation ID. Forbidden
        // also suppresses the whole body.
        if (state.Availability is UsageAvailability.Forbidden or UsageAvailability.Unsupported)
        {
            yield return UsageUi.Card(
                    HStack(16,
                        UsageUi.IconBadge(
                            "\uE72E",
                            ThemeState.AttentionAccent,
                            40),
                        Factories.Button(UsageUi.S("UsagePage_OpenConnection.Content"), props.OpenConnection)
                            .AutomationName(UsageUi.S(
                                "UsagePage_OpenConnection.Content"))
                            .AutomationId("UsageAccessOpenConnection")),
                    state.Availability == UsageAvailability.Forbidden
                        ? "UsageForbiddenPanel"
                        : "UsageUnsupportedPanel")
                .MaxWidth(520)
                .HAlign(HorizontalAlignment.Left)
                .WithKey("access");
        }

        if (state.ShowLoadError)
        {
            // Severity is Error when no report is available at all, and Warning when an older
            // report is still shown. The error text is inserted only when it is non-empty.
            yield return UsageUi.Banner(
                    UsageUi.S("Usage_Error_Title"),
                    state.Error is { Length: > 0 } error
                        ? UsageUi.F("Usage_Error_MessageFormat", error)
                        : UsageUi.S("Usage_Error_Message"),
                    state.Report is null ? InfoBarSeverity.Error : InfoBarSeverity.Warning,
                    "UsageErrorBanner",
                    UsageUi.S("Usage_Retry"),
                    controller.Refresh)
                .WithKey("error");
        }

        // Stops the sequence here, so the partial, cache and query-warning banners need a report
        // and a Connected availability.
        if (state.Report is not { } report || state.Availability != UsageAvailability.Connected)
        {
            yield break;
        }

        if (report.Partial is { } partial)
        {
            yield return UsageUi.Banner(
                    UsageUi.S("Usage_Partial_Title"),
                    string.IsNullOrWhiteSpace(partial.Message) ? UsageUi.S("Usage_Partial_Message") : partial.Message,
                    InfoBarSeverity.Warning,
                    "UsagePartialBanner")
                .WithKey("partial");
        }

        // Shows the banner when the cache is marked incomplete or any session is computing. With 3
        // computing sessions the title is the formatted count. With none, meaning the cache is
        // incomplete, it falls back to the generic cache title. The message reflects whether
        // auto-refresh is paused.
        if ((report.CacheStatus?.IsIncomplete ?? false) ||
            report.Sessions.Any(session => session.Computing))
        {
            int count = report.Sessions.Count(session => session.Computing);
            yield return UsageUi.Banner(
                    count > 0 ? UsageUi.F("Usage_ComputingFormat", UsageUi.Count(count)) : UsageUi.S("Usage_Cache_Title"),
                    state.AutoRefreshPaused
                        ? UsageUi.S("Usage_Cache_Paused")
                        : UsageUi.S("Usage_Cache_Checking"),
                    InfoBarSeverity.Informational,
                    "UsageCacheBanner",
                    UsageUi.S("Usage_Refresh"),
                    controller.Refresh)
                .WithKey("cache");
        }

        // All query warnings are joined with single spaces into one banner message.
        if (state.Dashboard is { QueryWarnings: { Count: > 0 } })
        {
            yield return UsageUi.Banner(
                    UsageUi.S("Usage_QueryWarnings_Title"),
                    string.Join(" ", state.Dashboard.QueryWarnings),
                    InfoBarSeverity.Informational,
                    "UsageQueryWarningsBanner")
                .WithKey("query-warnings");
        }
    }

    private static IEnumerable<Element> Body(
        UsagePageState state,
        UsagePageProps props,
        UsagePageLayout layout)
    {
        // Forbidden access renders no body at all, only the banners.
        if (state.Availability == UsageAvailability.Forbidden)
        {
            yield break;
        }

        var dashboard = state.Dashboard;
        // Before any dashboard exists, a loading placeholder appears while loading. The providers
        // section appears once provider loading has left Idle or has produced a value.
        if (dashboard is null)
        {
            if (state.Phase == UsageLoadPhase.Loading)
            {
                yield return Loading().WithKey("loading");
            }

            if (state.Providers.Phase != UsageLoadPhase.Idle ||
                state.Providers.Value is not null)
            {
                yield return UsageSections.Providers(state, props.Controller).WithKey("providers");
            }

            yield break;
        }

        // An empty dashboard shows the empty-state card only when no filter query is active. With
        // a query, execution falls through to the normal sections.
        if (dashboard.IsEmpty && !state.Filters.HasQuery)
        {
            yield return EmptyState(props).WithKey("empty");
            yield return UsageSections.Providers(state, props.Controller).WithKey("providers");
            yield break;
        }

        // In two-column mode the first column is `DailyWidth` + 16 px, so a daily width of 600
        // gives a 616 px column with a 16 px gap before providers at cell (0,1). In single-column
        // mode there are two auto rows, and providers move to (1,0) with a 16 px top margin.
        yield return Factories.Grid(
                [.. layout.TwoColumns ? new[] { GridSize.Px(layout.DailyWidth + 16), GridSize.Star(1) } : new[] { GridSize.Star(1) }],
                [.. layout.TwoColumns ? new[] { GridSize.Auto } : new[] { GridSize.Auto, GridSize.Auto }],
                UsageSections.Daily(state, dashboard, props, layout.DailyWidth).VAlign(VerticalAlignment.Top)
                    .Width(layout.TwoColumns ? layout.DailyWidth : layout.ContentWidth)
                    .HAlign(HorizontalAlignment.Left)
                    .Grid(0, 0).WithKey("daily"),
                UsageSections.Providers(state, props.Controller).VAlign(VerticalAlignment.Top)
                    .Margin(0, layout.TwoColumns ? 0 : 16, 0, 0)
                    .Grid(layout.TwoColumns ? 0 : 1, layout.TwoColumns ? 1 : 0)
                    .WithKey("providers"))
            .AutomationId("UsageStage")
            .WithKey("stage");

        // Contributors and sessions always follow the stage when a non-empty or filtered dashboard
        // is present.
        yield return UsageSections.Contributors(state, dashboard, props, layout)
            .WithKey("contributors");
        yield return UsageSessionsSection.Render(state, dashboard, props, layout)
            .WithKey("sessions");
    }

    /// <summary>
    /// A skeleton card with a spinner, a 180 px block and three 72 px tiles. The tile margins (8
    /// right; 4 and 4; 8 left) leave a 12 px gap between neighbouring tiles.
    /// </summary>
    private static Element Loading() => UsageUi.Card(
            VStack(16,
                    HStack(12,
                        Factories.ProgressRing().Size(20, 20),
                        Factories.TextBlock(UsageUi.S("Usage_Loading")).Foreground(UsageUi.SecondaryText)
                            .VAlign(VerticalAlignment.Center)),
                    Factories.Border(null)
                        .Height(180)
                        .Background(UsageUi.Track)
                        .CornerRadius(6),
                    Factories.Grid(
                        [GridSize.Star(1), GridSize.Star(1), GridSize.Star(1)],
                        [GridSize.Px(72)],
                        Factories.Border(null)
                            .Background(UsageUi.Track)
                            .CornerRadius(6)
                            .Margin(0, 0, 8, 0)
                            .Grid(0, 0),
                        Factories.Border(null)
                            .Background(UsageUi.Track)
                            .CornerRadius(6)
                            .Margin(4, 0, 4, 0)
                            .Grid(0, 1),
                        Factories.Border(null)
                            .Background(UsageUi.Track)
                            .CornerRadius(6)
                            .Margin(8, 0, 0, 0)
                            .Grid(0, 2)))
                .AutomationName(UsageUi.S("Usage_Loading")),
            "UsageLoading");

    /// <summary>
    /// Shown for an empty, unfiltered dashboard. Its only action invokes `props.OpenChat`.
    /// </summary>
    private static Element EmptyState(UsagePageProps props) => UsageUi.Card(
            VStack(8,
                    Factories.TextBlock(UsageUi.S("Usage_Empty_Title")).FontSize(18)
                        .FontWeight(Microsoft.UI.Text.FontWeights.SemiBold).HAlign(HorizontalAlignment.Center)
                        .Margin(0, 8, 0, 0),
                    Factories.TextBlock(UsageUi.S("Usage_Empty_Message")).Foreground(UsageUi.SecondaryText)
                        .TextWrapping(TextWrapping.Wrap).MaxWidth(420).TextAlignment(TextAlignment.Center)
                        .HAlign(HorizontalAlignment.Center),
                    Factories.Button(UsageUi.S("Usage_OpenChat"), props.OpenChat)
                        .HAlign(HorizontalAlignment.Center).Margin(0, 8, 0, 0)
                        .AutomationName(UsageUi.S("Usage_OpenChat")).AutomationId("UsageEmptyChat"))
                .Padding(0, 28, 0, 28),
            "UsageEmptyState");
}
