/*
 * Top-level dashboards component that re-renders whenever the shared page state raises Changed.
 * When there is no client or no connection, it shows the disconnected view. Otherwise it shows the
 * gallery, or a board when OpenTarget is set. Over that content it layers a copy-result notice and
 * an announcement region, which speaks the result of copying a session key. The effects use a
 * local current flag so callbacks posted after cleanup do nothing.
 */
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Helpers;

namespace EvdeVio.Dashboards;

/// <summary>
/// Props carry only the shared page state object, which the child components also receive.
/// </summary>
internal sealed record DashboardsRootProps(DashboardsPageState State);

internal sealed class ReactorDashboardsRoot : Component<DashboardsRootProps>
{
    public override Element Render()
    {
        var state = Props.State;
        // The state value itself is never read; the setter exists only to force a re-render.
        var (_, setVersion) = UseState(0, true);
        // The counter gives each change notification a new, distinct value to store, so successive
        // notifications never pass an unchanged value.
        var version = UseRef(0);

        UseEffect(() =>
        {
            var current = true;

            // Updates are deferred through state.Post, and the current flag drops any callback
            // that runs after this effect was cleaned up.
            void OnChanged() => state.Post(() =>
            {
                if (current)
                {
                    setVersion(++version.Current);
                }
            });

            state.Changed += OnChanged;
            // The immediate call picks up changes made before the handler was attached.
            OnChanged();
            return () =>
            {
                current = false;
                state.Changed -= OnChanged;
            };
        }, state);

        var announce = UseAnnounce();

        UseEffect(() =>
        {
            var current = true;
            // A null CopySucceeded means there is no copy result, so nothing is announced; nothing
            // is announced while disconnected either.
            if (state.Connected && state.CopySucceeded is bool copied)
            {
                var message = LocalizationHelper.GetString(copied ? "Dashboards_CopiedSessionKey" : "Dashboards_CopyFailed");
                state.Post(() =>
                {
                    if (current)
                    {
                        // The second argument is true only for a failed copy.
                        announce.Announce(message, !copied);
                    }
                });
            }

            return () => current = false;
        }, state.CopyNoticeRevision, state.Connected);

        var client = state.Client;
        if (client is null || !state.Connected)
        {
            // Distinct keys make switching between the disconnected, gallery and board views mount
            // a fresh component instead of reusing the previous one's state.
            return Factories.Component<ReactorDisconnectedDashboards, DashboardsRootProps>(Props).WithKey("disconnected");
        }

        var target = state.OpenTarget;
        Element content;
        if (target is null)
        {
            content = Factories.Component<ReactorDashboardGallery, DashboardGalleryProps>(
                    new DashboardGalleryProps(state, client, state.AgentId, state.ConnectionRevision, state.ViewportWidth, state.TopInset))
                .WithKey("gallery");
        }
        else
        {
            content = Factories.Component<ReactorBoardView, BoardViewProps>(
                    new BoardViewProps(state, client, target, state.ConnectionRevision, state.ViewportWidth, state.TopInset, false))
                .WithKey("board:" + target.AgentId + "\0" + target.SessionKey);
        }

        // An empty element keeps the notice slot present when there is no copy result.
        Element notice = Factories.Empty();
        if (state.CopySucceeded is bool succeeded)
        {
            // The theme is set explicitly from state.DarkTheme. The shadow plus a 16 z-translation
            // lifts the notice above the content.
            notice = Factories.Border(
                    Factories.Grid(
                        new[] { GridSize.Auto, GridSize.Star(1) },
                        new[] { GridSize.Auto },
                        DashboardsStates.Glyph(
                                succeeded ? "\uE73E" : "\uE783",
                                18,
                                succeeded ? "SystemFillColorSuccessBrush" : "SystemFillColorCriticalBrush")
                            .VAlign(VerticalAlignment.Center)
                            .Margin(0, 0, 12, 0)
                            .Grid(0, 0, 1, 1),
                        Factories.TextBlock(LocalizationHelper.GetString(succeeded ? "Dashboards_CopiedSessionKey" : "Dashboards_CopyFailed"))
                            .Foreground(Theme.Ref("TextFillColorPrimaryBrush"))
                            .TextWrapping(TextWrapping.WrapWholeWords)
                            .AutomationId("DashboardCopyNoticeMessage")
                            .Grid(0, 1, 1, 1)))
                .Set(control => control.RequestedTheme = state.DarkTheme ? ElementTheme.Dark : ElementTheme.Light)
                .Padding(16, 12)
                .CornerRadius(8)
                .Background(Theme.Ref("FlyoutPresenterBackground"))
                .BorderBrush(Theme.Ref("FlyoutBorderThemeBrush"))
                .BorderThickness(1)
                .Set(control => control.Shadow = new ThemeShadow())
                .Translation(0f, 0f, 16f)
                .AutomationId("DashboardCopyNotice")
                .MaxWidth(480)
                .Margin(20)
                .HAlign(HorizontalAlignment.Center)
                .VAlign(VerticalAlignment.Bottom);
        }

        // The single-cell grid stacks content, the bottom-aligned notice and the announcement
        // region in the same space.
        return Factories.Grid(
            new[] { GridSize.Star(1) },
            new[] { GridSize.Star(1) },
            content,
            notice.WithKey("copy-notice"),
            announce.Region
                .LiveRegion(state.CopySucceeded == false ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite)
                .AutomationId("DashboardResultAnnouncements")
                .WithKey("announcements"));
    }
}
