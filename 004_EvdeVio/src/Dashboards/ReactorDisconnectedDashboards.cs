/*
 * Renders the dashboards page while disconnected. It shows the gallery hero, built with the
 * initial empty snapshot and a no-op callback, above a non-closable error InfoBar. The InfoBar
 * offers a connect button only when OpenConnection is set. Layout width comes from
 * state.ViewportWidth when positive; otherwise it comes from the viewport's own size-change
 * events.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvdeVio.Helpers;
using EvdeVio.Presentation;

namespace EvdeVio.Dashboards;

internal sealed class ReactorDisconnectedDashboards : Component<DashboardsRootProps>
{
    public override Element Render()
    {
        var state = Props.State;
        // 480 is the fallback width until the first size change is measured.
        var (measuredWidth, setWidth) = UseState(480d, false);
        var width = state.ViewportWidth > 0 ? state.ViewportWidth : measuredWidth;
        var reducedMotion = UseReducedMotion();
        var highContrast = UseHighContrast();

        var info = Factories.InfoBar(
                LocalizationHelper.GetString("Dashboards_Disconnected_Title"),
                LocalizationHelper.GetString("Dashboards_Disconnected_Detail"))
            .Error()
            .IsClosable(false)
            .AutomationId("DashboardsDisconnectedInfo")
            .Set(infoBar =>
            {
                // With no OpenConnection, ActionButton is set to null, so the InfoBar shows no
                // button.
                infoBar.ActionButton = state.OpenConnection == null
                    ? null
                    : new Button { Content = LocalizationHelper.GetString("Dashboards_Disconnected_Action") };
                if (infoBar.ActionButton is Button button)
                {
                    // The delegate is read again at click time, so the current OpenConnection is
                    // used and a null value makes the click do nothing.
                    button.Click += (_, _) => state.OpenConnection?.Invoke();
                    AutomationProperties.SetAutomationId(button, "DashboardsOpenConnection");
                }
            });

        // Horizontal padding depends on the responsive tier chosen for the current width.
        var padding = PageResponsiveLayout.HorizontalPadding(PageResponsiveLayout.TierFor(width));

        return Factories.Border(
                DashboardsStates.VerticalScroll(
                    Factories.Border(
                            Factories.VStack(
                                12,
                                ReactorDashboardGallery.Hero(state, state.AgentId, DashboardGallerySnapshot.Initial, () => { }, width, highContrast, reducedMotion),
                                info))
                        .Width(PageResponsiveLayout.ContentWidth(width) + 2 * padding)
                        .MaxWidth(PageResponsiveLayout.ContentMaxWidth + 2 * padding)
                        .Padding(padding, PageResponsiveLayout.PaddingTop, padding, PageResponsiveLayout.PaddingBottom)
                        .HAlign(HorizontalAlignment.Center)))
            .Margin(0, state.TopInset, 0, 0)
            .AutomationId("DashboardsDisconnectedViewport")
            .OnSizeChanged((_, args) =>
            {
                // Measuring only matters when the state supplies no width. Comparing snapped
                // widths skips re-rendering for resizes that snap to the same value.
                if (state.ViewportWidth <= 0
                    && PageResponsiveLayout.Snap(args.NewSize.Width) != PageResponsiveLayout.Snap(measuredWidth))
                {
                    setWidth(args.NewSize.Width);
                }
            });
    }
}
