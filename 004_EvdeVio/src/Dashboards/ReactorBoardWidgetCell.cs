/*
 * Renders one dashboard widget cell: a 40 px header with the widget label and an optional
 * granted-capabilities pill, above a body picked by the props' body kind. Frame bodies host a web
 * control whose last reported status is held in component state and drives both a loading, slow or
 * error overlay and the control's opacity. A retry counter, also in state, goes into every host
 * request, and the retry buttons raise it. Host status and content height changes are passed up
 * through the props' callbacks, while the other body kinds render chart, progress, markdown or
 * notice elements.
 */
using System;
using System.Collections.Immutable;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Helpers;
using UiAutomation = Microsoft.UI.Xaml.Automation;

namespace EvdeVio.Dashboards;

/// <summary>
/// Stateless apart from the two hooks in Render, so each render rebuilds the whole element tree
/// from Props plus the host status and retry counter.
/// </summary>
internal sealed class ReactorBoardWidgetCell : Component<BoardWidgetCellProps>
{
    public override Element Render()
    {
        var widget = Props.Widget;
        // The host status starts as null, which the Frame overlay treats like Loading, and the
        // retry counter starts at 0.
        var (host, setHost) = UseState<BoardWidgetWebHostState?>(null, true); var (reload, setReload) = UseState(0, false); var open = Props.OpenWebDashboards;
        // Any body kind not listed here falls through to a generic content-unavailable error.
        Element content = Props.Body switch
        {
            BoardWidgetBodyKind.Frame => Frame(Props, host, setHost, reload, setReload),
            BoardWidgetBodyKind.Chart => ReactorBoardWidgets.Report(widget).Margin(16, 4, 16, 16),
            BoardWidgetBodyKind.Progress => ReactorBoardWidgets.Progress(widget, Props.Progress, () => Props.OnRetryProgress?.Invoke(widget.Name)),
            BoardWidgetBodyKind.Markdown => ReactorBoardWidgets.Website(widget),
            BoardWidgetBodyKind.NeedsApproval => ReactorBoardWidgets.NeedsApproval(widget, open),
            BoardWidgetBodyKind.Rejected => ReactorBoardWidgets.Notice("BoardWidgetRejected", DashboardsArt.GlyphBadge("\uEA18", "SystemFillColorCriticalBrush", "SystemFillColorCriticalBackgroundBrush"), LocalizationHelper.GetString("Dashboards_Widget_Rejected"), LocalizationHelper.GetString("Dashboards_Widget_RejectedDetail"), ReactorBoardWidgets.BrowserAction(widget, open)),
            BoardWidgetBodyKind.McpApp => ReactorBoardWidgets.Notice("BoardWidgetMcpApp", DashboardsArt.HueBadge("\uECA5", DashboardHues.Pumpkin), LocalizationHelper.GetString("Dashboards_Widget_McpAppTitle"), LocalizationHelper.GetString("Dashboards_Widget_McpAppDetail"), ReactorBoardWidgets.BrowserAction(widget, open)),
            BoardWidgetBodyKind.DisabledPlugin => ReactorBoardWidgets.Notice("BoardWidgetDisabledPlugin", DashboardsArt.GlyphBadge("\uEA86", "TextFillColorSecondaryBrush", "SubtleFillColorSecondaryBrush"), LocalizationHelper.Format("Dashboards_Widget_DisabledPluginFormat", widget.PluginId)),
            BoardWidgetBodyKind.Unsupported => ReactorBoardWidgets.Notice("BoardWidgetUnsupported", DashboardsArt.HueBadge(DashboardsGlyphsExtra.ForKind(widget), DashboardHues.ForKind(widget)), LocalizationHelper.GetString("Dashboards_Widget_UnsupportedTitle"), LocalizationHelper.Format("Dashboards_Widget_UnsupportedFormat", Props.KindLabel), ReactorBoardWidgets.BrowserAction(widget, open)),
            _ => ReactorBoardWidgets.Error(LocalizationHelper.GetString("Dashboards_Widget_ContentUnavailable"))
        };
        // The 12 px padding below is only applied to Frame bodies, so this flag matters only when
        // a Frame widget uses the Default presentation.
        bool padBody = widget.Presentation == BoardWidgetPresentation.Default || Props.Body != BoardWidgetBodyKind.Frame;
        // Row 0 holds the header and row 1 the body. A Chart body sizes to its content, and an
        // allocated height leaves the body that height minus the 40 px header and 2 px of border,
        // clamped at 0 (for example 300 gives 258 px). Without an allocated height the body takes
        // the remaining space.
        var frame = Factories.Grid([GridSize.Star(1)], [GridSize.Auto, Props.Body == BoardWidgetBodyKind.Chart ? GridSize.Auto : (Props.AllocatedHeight is { } h ? GridSize.Px(Math.Max(0, h - 40 - 2)) : GridSize.Star(1))],
            Header(widget).Grid(0, 0), Factories.Border(content).Padding(padBody && Props.Body == BoardWidgetBodyKind.Frame ? 12 : 0).Grid(1, 0));
        // The cell stretches vertically only when no height was allocated and the body is not a
        // chart; otherwise it hugs the top. Card-presented Frame widgets get a transparent fill so
        // the hosted page supplies its own background.
        return Factories.Border(frame.VAlign(Props.AllocatedHeight is null && Props.Body != BoardWidgetBodyKind.Chart ? VerticalAlignment.Stretch : VerticalAlignment.Top))
            .Background(Theme.Ref(widget.Presentation == BoardWidgetPresentation.Card
            && Props.Body == BoardWidgetBodyKind.Frame ? "SubtleFillColorTransparentBrush" : "CardBackgroundFillColorDefaultBrush"))
            .BorderBrush(Theme.Ref("CardStrokeColorDefaultBrush")).BorderThickness(1).CornerRadius(10)
            .Semantics("group").AccessibilityView(UiAutomation.Peers.AccessibilityView.Content)
            .AutomationName(LocalizationHelper.Format("Dashboards_Widget_CellFormat", widget.Label) + ", " + Props.KindLabel).AutomationId("BoardWidget_" + widget.Name)
            .Enter(Props.ReducedMotion);
    }

    /// <summary>
    /// Builds the header row, with the trimmed label on the left and the grant pill in an
    /// auto-width column on the right.
    /// </summary>
    private static Element Header(BoardWidget widget)
    {
        var capabilities = DashboardsPresentation.CapabilityLines(widget);
        // The pill appears only when the grant is Granted and at least one capability line exists.
        // Its tooltip lists the capabilities one per line, while its automation name joins them
        // with commas.
        Element granted = widget.GrantState == BoardWidgetGrantState.Granted && capabilities.Length > 0
            ? Factories.Border(Factories.HStack(4, DashboardsStates.Glyph("\uE73E", 10, "SystemFillColorSuccessBrush").VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(LocalizationHelper.GetString("Dashboards_Widget_Granted")).FontSize(11).SemiBold().Foreground(Theme.Ref("TextFillColorPrimaryBrush")).VAlign(VerticalAlignment.Center)))
                .Padding(7, 2, 8, 3).CornerRadius(999).Background(Theme.Ref("SystemFillColorSuccessBackgroundBrush"))
                .ToolTip(LocalizationHelper.GetString("Dashboards_Widget_ActiveCapabilities") + "\n" + string.Join("\n", capabilities))
                .AutomationName(LocalizationHelper.GetString("Dashboards_Widget_ActiveCapabilities") + ": " + string.Join(", ", capabilities))
                .AutomationId("BoardWidgetGranted_" + widget.Name)
            : Factories.Empty();
        // The fixed Height(40) here is the 40 that Render subtracts from the allocated height.
        return Factories.Border(Factories.Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
            Factories.TextBlock(widget.Label).FontSize(14).SemiBold().TextTrimming(TextTrimming.CharacterEllipsis)
                .ToolTip(widget.Label).VAlign(VerticalAlignment.Center).Grid(0, 0),
            granted.Margin(8, 0, 0, 0).VAlign(VerticalAlignment.Center).Grid(0, 1))).Padding(14, 8, 10, 4).Height(40);
    }

    /// <summary>
    /// Builds a Frame body: an error when there is no gateway origin or a ticket failure, otherwise
    /// the web host with a status overlay stacked in the same grid cell.
    /// </summary>
    private static Element Frame(BoardWidgetCellProps props, BoardWidgetWebHostState? state,
        System.Action<BoardWidgetWebHostState?> setState, int retryToken, System.Action<int> setRetryToken)
    {
        var widget = props.Widget;
        // Without a gateway origin no sandbox URL can be resolved, so the error has no retry
        // action.
        if (props.GatewayOrigin is not { } origin)
            return ReactorBoardWidgets.Error(LocalizationHelper.GetString("Dashboards_Widget_ContentUnavailable"));
        // FrameUnavailable always shows content-unavailable. Other failures show the
        // sandbox-origin hint only when the sandbox URL resolves and the policy says that URL
        // needs a sandbox origin; otherwise they show an authorization failure. Retry hands the
        // widget name to the parent.
        if (props.TicketFailure is { } ticketFailure)
            return ReactorBoardWidgets.Error(LocalizationHelper.GetString(ticketFailure == BoardWidgetTicketFailure.FrameUnavailable
                    ? "Dashboards_Widget_ContentUnavailable"
                    : BoardWidgetUrlPolicy.TryResolveSandboxUrl(widget.SandboxUrl, widget.SandboxPort, widget.SandboxOrigin, origin, BoardWidgetHostPage.PageUri, out var resolved)
                      && BoardWidgetUrlPolicy.SandboxOriginRequired(widget, resolved)
                    ? "Dashboards_Widget_SandboxOriginRequired" : "Dashboards_Widget_AuthorizationFailed"),
                onRetry: () => props.OnRetryAuthorization(widget.Name));
        var host = BoardWidgetWebHostElement.BoardWidgetWebHost().Set(control =>
        {
            // The handler stores the new status first so the overlay re-renders, then reports
            // Unauthorized or Ready to the parent by widget name.
            control.StateChanged = next =>
            {
                setState(next);
                if (next.Status == BoardWidgetWebHostStatus.Unauthorized) props.OnUnauthorized(widget.Name);
                else if (next.Status == BoardWidgetWebHostStatus.Ready) props.OnReady(widget.Name);
            };
            control.ContentHeightChanged = height => props.OnContentHeight(widget.Name, height);
            // The request carries the retry counter, so raising it through a retry button gives
            // the control a request that differs from the last one.
            control.Update(new BoardWidgetWebHostRequest(widget, origin, retryToken,
                props.ConnectionOwner, props.ConnectionRevision, props.DocumentCurrent, props.IsOwnerCurrent));
        }).AutomationName(widget.Label).AutomationId("BoardWidgetContent_" + widget.Name);
        // Loading and Unauthorized both show the spinner. Failed and SandboxUnreachable show
        // errors on an opaque card background, and their retry raises the counter by one. Ready
        // and any other status show no overlay.
        Element overlay = state?.Status switch
        {
            null or BoardWidgetWebHostStatus.Loading or BoardWidgetWebHostStatus.Unauthorized => Factories.ProgressRing().IsActive(true).Size(24, 24).Center()
                .AutomationName(LocalizationHelper.GetString("Dashboards_Widget_Loading")),
            BoardWidgetWebHostStatus.Slow => Factories.VStack(8,
                Factories.ProgressRing().IsActive(true).Size(24, 24).HAlign(HorizontalAlignment.Center),
                Factories.TextBlock(LocalizationHelper.GetString("Dashboards_Widget_Slow")).FontSize(12).Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                    .TextWrapping(TextWrapping.WrapWholeWords).TextAlignment(TextAlignment.Center))
                .Center().Margin(16).LiveRegion(UiAutomation.Peers.AutomationLiveSetting.Polite).AutomationId("BoardWidgetSlow_" + widget.Name),
            BoardWidgetWebHostStatus.Failed =>
                Factories.Border(ReactorBoardWidgets.Error(LocalizationHelper.GetString("Dashboards_Widget_ErrorDetail"), state.Detail, () => setRetryToken(retryToken + 1)))
                    .Background(Theme.Ref("CardBackgroundFillColorDefaultBrush")),
            BoardWidgetWebHostStatus.SandboxUnreachable =>
                Factories.Border(ReactorBoardWidgets.Error(LocalizationHelper.GetString(
                    BoardWidgetUrlPolicy.TryResolveSandboxUrl(widget.SandboxUrl, widget.SandboxPort, widget.SandboxOrigin, origin, BoardWidgetHostPage.PageUri, out var resolved)
                    && BoardWidgetUrlPolicy.SandboxOriginRequired(widget, resolved)
                        ? "Dashboards_Widget_SandboxUnreachableHint"
                        : "Dashboards_Widget_SandboxUnavailable"), onRetry: () => setRetryToken(retryToken + 1)))
                    .Background(Theme.Ref("CardBackgroundFillColorDefaultBrush")),
            _ => Factories.Empty()
        };
        // The host stays in the tree underneath the overlay but is fully transparent until Ready,
        // then fades in through the opacity transition.
        return Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)], host.Opacity(state?.Status == BoardWidgetWebHostStatus.Ready ? 1 : 0).OpacityTransition().Grid(0, 0), overlay.Grid(0, 0));
    }
}
