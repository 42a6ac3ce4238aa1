/*
 * Renders the sessions hub page from the controller's current state snapshot, and re-reads that
 * snapshot and the presentation's top inset whenever either object raises Changed. Alongside that
 * state it keeps local view state: the measured width, the set of collapsed group ids, and a
 * reduced-motion flag that follows the system UISettings. Each render packs these into a
 * SessionsHubViewContext and passes it to the active tab view, the header, the banners, the notice
 * toast and the dialog. Every event subscription is made inside an effect and removed by that
 * effect's cleanup, so a disposed view tree leaves no handlers on the longer-lived controller.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using SelvaVia.Shared.Sessions;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using Windows.UI.ViewManagement;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.GridExtensions;
using static Microsoft.UI.Reactor.ElementExtensions;

namespace EvdeVio.Sessions;

/// <summary>Reactor root for the sessions page. The controller remains authoritative and outlives this disposable view tree.</summary>
internal sealed class SessionsHubRoot : Component<SessionsHubRootProps>
{
    /// <summary>
    /// Forwards to SessionsHubPresentation.T so the static helpers below can look up localized
    /// strings by key.
    /// </summary>
    internal static string T(string key) => SessionsHubPresentation.T(key);
    /// <summary>
    /// Serves as the shared initial collapsed set. The toggle callback below always copies into a
    /// new ordinal HashSet instead of mutating it.
    /// </summary>
    static readonly IReadOnlySet<string> NoCollapsedGroups = new HashSet<string>(StringComparer.Ordinal);

    public override Element Render()
    {
        var controller = Props.Controller;
        var presentation = Props.Presentation;
        // Seeds from the controller snapshot. The controller effect below then keeps it in sync.
        var (state, setState) = UseState(controller.State, true);
        // Starts at 1200 until the first SizeChanged reports the real width.
        var (width, setWidth) = UseState(1200d, false);
        var (topInset, setTopInset) = UseState(presentation.TopInset, true);
        var (collapsed, setCollapsed) = UseState(NoCollapsedGroups, false);
        // Mirrors the collapsed set outside render so the toggle callback reads the newest set
        // even when it runs twice before a re-render. Collapsing A and then B in that window would
        // otherwise copy a stale set for B and drop A.
        var latestCollapsed = UseRef(NoCollapsedGroups);
        var highContrast = UseHighContrast();
        // Memoized so one UISettings instance persists across renders and the effect keyed on it
        // subscribes only once.
        var uiSettings = UseMemo(() => new UISettings());
        var (reducedMotion, setReducedMotion) = UseState(!uiSettings.AnimationsEnabled, true);
        var announce = UseAnnounce();

        UseEffect(() =>
        {
            void OnAnimationsChanged(UISettings sender, object args) =>
                setReducedMotion(!sender.AnimationsEnabled);
            uiSettings.AnimationsEnabledChanged += OnAnimationsChanged;
            // Re-reads the setting right after subscribing so a change made between the initial
            // UseState and the subscription is not lost.
            setReducedMotion(!uiSettings.AnimationsEnabled);
            return () => uiSettings.AnimationsEnabledChanged -= OnAnimationsChanged;
        }, uiSettings);

        UseEffect(() =>
        {
            // Runs each time the Notice value changes and announces the same text the toast shows,
            // passing true for error severity.
            if (state.Notice is { } notice)
            {
                announce.Announce(NoticeMessage(notice),
                    notice.Severity == InfoBarSeverity.Error);
            }
        }, state.Notice);

        UseEffect(() =>
        {
            // The controller outlives this disposable view tree.
            void Changed() => setState(controller.State);
            controller.Changed += Changed;
            // Syncs once after subscribing to pick up any controller change made between render
            // and subscription.
            setState(controller.State);
            return () => controller.Changed -= Changed;
        }, controller);
        UseEffect(() =>
        {
            void Changed() => setTopInset(presentation.TopInset);
            presentation.Changed += Changed;
            setTopInset(presentation.TopInset);
            return () => presentation.Changed -= Changed;
        }, presentation);
        // Rebuilt on every render with the current time, width and collapsed set. The last
        // argument is the toggle callback that the views call with a group id and its desired
        // collapsed state.
        var context = new SessionsHubViewContext(controller, state, width, DateTime.UtcNow, collapsed,
            (id, isCollapsed) =>
            {
                // Skips the update when membership already matches, for example collapsing a group
                // that is already collapsed.
                if (latestCollapsed.Current.Contains(id) == isCollapsed) return;
                var next = new HashSet<string>(latestCollapsed.Current, StringComparer.Ordinal);
                if (isCollapsed) next.Add(id); else next.Remove(id);
                latestCollapsed.Current = next;
                setCollapsed(next);
            }, reducedMotion);
        // Depends on collapsed and width as well as the controller because the handler captures
        // this render's context. Re-running the effect rebinds RevealDetails to a context built
        // from current values.
        UseEffect(() =>
        {
            void RevealRestored(string key) => SessionsHubSessionsView.RevealDetails(context, key, focus: true);
            controller.ArchiveRestored += RevealRestored;
            return () => controller.ArchiveRestored -= RevealRestored;
        }, controller, collapsed, width);

        // The Worktrees tab gets the worktrees view, and every other tab value falls back to the
        // sessions view.
        var root = state.Tab == SessionsHubTab.Worktrees
            ? SessionsHubWorktreesView.Render(context)
            : SessionsHubSessionsView.Render(context);
        var header = Factories.Border(Header(context, highContrast))
            .WithMotion(reducedMotion)
            .Width(context.ContentWidth)
            .Padding(0, 24, 0, 0)
            .Margin(0, 0, 0, 16)
            .HAlign(HorizontalAlignment.Center)
            .AutomationId("SessionsHubContentColumn")
            .WithKey("header");
        var banners = Factories.Border(Banners(context).WithKey("banners"))
            .Width(context.ContentWidth)
            .HAlign(HorizontalAlignment.Center)
            .WithKey("banner-host");
        // Each tab page owns bounded internal surfaces and scrolling; the shell keeps only mast,
        // connection/loading banners, notices, and the provider-owned confirmation dialog.
        var body = Factories.Border(root.WithKey("body"))
            .WithMotion(reducedMotion)
            .Width(context.ContentWidth)
            .Padding(0, 0, 0, 12)
            .HAlign(HorizontalAlignment.Center)
            .WithKey("body-host");
        // Use the full hub root height. Keep the mast, loading/banner rows and body in one scroll surface so
        // their internal sizing cannot clip the list at the window edge on narrower screens.
        var pageScroll = Factories.ScrollView(Factories.VStack(0, header, banners, body))
            .AutomationId("SessionsHubPageScroll")
            .HAlign(HorizontalAlignment.Stretch)
            .Margin(0, topInset, 0, 0);
        // All children share the single star cell. Later children are layered above earlier ones,
        // so the toast and dialog float over the scrolling page.
        return Factories.Grid(
            new[] { GridSize.Star() },
            new[] { GridSize.Star() },
            pageScroll.Grid(0, 0, 1, 1),
            // These surfaces intentionally overflow the header/banner row: status remains announced
            // while the toast floats above the page content instead of reserving a permanent row.
            Toast(context).Grid(0, 0, 1, 1).WithKey("notice-toast"),
            SessionsHubDialogView.Render(context).WithKey("dialog"),
            announce.Region
                .LiveRegion(state.Notice?.Severity == InfoBarSeverity.Error
                    ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite)
                .AutomationId("SessionsHubAnnouncements")
                .WithKey("announcements"))
            .AutomationId("SessionsHubRoot")
            .HAlign(HorizontalAlignment.Stretch)
            .OnSizeChanged((_, args) =>
            {
                // Ignores changes of one pixel or less to avoid re-renders from sub-pixel jitter.
                // For example, 1200 to 1200.6 is ignored, but 1200 to 1202 updates the width.
                if (Math.Abs(args.NewSize.Width - width) > 1) setWidth(args.NewSize.Width);
            });
    }

    static Element Header(SessionsHubViewContext context, bool highContrast)
    {
        var state = context.State;
        var controller = context.Controller;
        var (line, detail) = SessionsHubPresentation.MastCopy(state);
        // Item index 0 maps to Sessions and index 1 maps to Worktrees, both for the selected index
        // and for the callback.
        var tabs = SelectorBar(
            new[] { SelectorBarItem(T("TabSessions"), (string?)null), SelectorBarItem(T("TabWorktrees"), (string?)null) },
            state.Tab == SessionsHubTab.Worktrees ? 1 : 0,
            index =>
            {
                // Only indices 0 and 1 change the tab, so any other index, such as -1 on
                // deselection, is ignored.
                if (index is 0 or 1) controller.SetTab(index == 1 ? SessionsHubTab.Worktrees : SessionsHubTab.Sessions);
            }).Set(bar => SessionsHubView.TagItems(bar, "SessionsHubTab", ["Sessions", "Worktrees"])).HAlign(HorizontalAlignment.Left)
            .AutomationName(T("TabsLabel")).AutomationId("SessionsHubTabs");
        // Refresh reloads whichever tab is showing and discards the returned task. The button is
        // enabled only while connected.
        var refresh = SessionsHubView.IconButton("\uE72C", T("Refresh"),
            () =>
            {
                if (state.Tab == SessionsHubTab.Worktrees) _ = controller.LoadWorktreesAsync();
                else _ = controller.ReloadAsync();
            },
            state.IsConnected, "SessionsPageRefresh");
        var web = SessionsHubView.CommandButton("\uE8A7", T("OpenGatewayWeb"),
            controller.OpenDashboard, state.IsConnected, "SessionsHubOpenGatewayWeb");
        // Shows the ring while reloading, while sessions load with rows already present, or while
        // worktrees load on the Worktrees tab.
        var actions = Factories.HStack(8,
            Factories.When((state.IsReloading || (state.Load == SessionsHubLoad.Loading && state.Rows.Count > 0) ||
                (state.Tab == SessionsHubTab.Worktrees && state.Worktrees.Load == SessionsHubLoad.Loading)), () =>
                    Factories.ProgressRing()
                        .IsActive(true)
                    .Size(16, 16)
                    .AutomationName(T("Loading"))).WithKey("loading"),
            web.WithKey("web"),
            refresh.WithKey("refresh"))
            .AutomationId("SessionsHubMastActions");
        // Emphasizes the gateway name only on the Worktrees tab and only when the name is not
        // blank.
        var gateway = state.Tab == SessionsHubTab.Worktrees && !string.IsNullOrWhiteSpace(state.GatewayName)
            ? state.GatewayName : null;
        var headline = EmphasizedLine(line, gateway)
            .FontSize(14)
            .Foreground(Theme.SecondaryText)
            .TextWrapping(TextWrapping.WrapWholeWords)
            .MaxLines(2)
            .AutomationId("SessionsHubMastHeadline");
        // A blank detail string leaves out the subtitle element.
        var subtitle = string.IsNullOrWhiteSpace(detail) ? null : Factories.TextBlock(detail)
            .FontSize(12).Foreground(Theme.SecondaryText)
            .TextWrapping(TextWrapping.WrapWholeWords)
            .MaxLines(3)
            .AutomationId("SessionsHubMastSubtitle");
        var hero = PageHero.Header("SessionsHubMast", "\uE8BD", T("Title"),
            "SessionsPageMarker",
            headline,
            subtitle,
            actions,
            context.IsNarrow, context.ReducedMotion, highContrast, null,
            null, "sessions", false);
        // Stacks the hero above the tab selector with 16 units between them.
        return Factories.VStack(16, hero, tabs)
            .WithMotion(context.ReducedMotion)
            .AutomationId("SessionsHubHeader");
    }

    /// <summary>Bolds the gateway-name fragment of the mast headline.</summary>
    static TextBlockElement EmphasizedLine(string line, string? emphasis) =>
        Factories.TextBlock(line).Set(native =>
        {
            // Drops the content created from line so the runs below are not added after a
            // duplicate of the text.
            native.Inlines.Clear();
            // Uses the first ordinal match. For "Connected to alpha" with emphasis "alpha", the
            // index is 13, giving the runs "Connected to ", a bold "alpha", and an empty tail.
            var index = emphasis is null ? -1 : line.IndexOf(emphasis, StringComparison.Ordinal);
            // A null emphasis or a missing match leaves the whole line as one plain run.
            if (index < 0)
            {
                native.Inlines.Add(new Run { Text = line });
                return;
            }
            native.Inlines.Add(new Run { Text = line[..index] });
            // The primary text color is resolved against the element's ActualTheme when the setter
            // runs.
            native.Inlines.Add(new Run { Text = emphasis!, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                EvdeVio.FunctionalUI.Core.Theme.ResolveColor("TextFillColorPrimary", native.ActualTheme)) });
            native.Inlines.Add(new Run { Text = line[(index + emphasis!.Length)..] });
        });

    /// <summary>
    /// The chain of else-if checks shows at most one access banner, and a disconnected gateway
    /// outranks the read-only and write-only banners. Reload-failure banners are added
    /// independently, but only for the active tab.
    /// </summary>
    static Element Banners(SessionsHubViewContext context)
    {
        var state = context.State;
        var controller = context.Controller;
        var banners = new List<Element>();
        if (!state.IsConnected)
        {
            banners.Add(
                (Factories.InfoBar(LocalizationHelper.GetString("SessionsPage_GatewayDisconnected.Title"),
                    LocalizationHelper.GetString("SessionsPage_GatewayDisconnected.Message")) with
                {
                    IsOpen = true,
                    ActionButtonContent = LocalizationHelper.GetString("SessionsPage_OpenConnection.Content"),
                    OnActionButtonClick = controller.OpenConnection
                })
                .Severity(InfoBarSeverity.Warning)
                .IsClosable(false)
                .AutomationId("SessionsPageDisconnected")
                .WithKey("disconnected"));
        }
        else if (state.Tab == SessionsHubTab.Sessions && !state.Permissions.CanWrite)
        {
            banners.Add(
                (Factories.InfoBar(T("ReadOnlyTitle"), T("ReadOnlyBody")) with
                { IsOpen = true })
                .Severity(InfoBarSeverity.Informational)
                .IsClosable(false)
                .AutomationId("SessionsHubReadOnly")
                .WithKey("readonly"));
        }
        else if (state.Tab == SessionsHubTab.Sessions && state.Permissions.CanWrite && !state.Permissions.IsAdmin)
        {
            banners.Add(
                (Factories.InfoBar(T("WriteOnlyTitle"), T("WriteOnlyBody")) with
                { IsOpen = true })
                .Severity(InfoBarSeverity.Informational)
                .IsClosable(false)
                .AutomationId("SessionsHubWriteOnly")
                .WithKey("write-only"));
        }

        // Shows a retry banner only when a failed reload still has previously loaded rows to
        // display.
        if (state.Tab == SessionsHubTab.Sessions &&
            state.Load == SessionsHubLoad.Failed &&
            state.Rows.Count > 0)
        {
            banners.Add(
                (Factories.InfoBar(T("LoadFailedTitle"), state.LoadError) with
                {
                    IsOpen = true,
                    ActionButtonContent = T("Retry"),
                    OnActionButtonClick = () => _ = controller.ReloadAsync()
                })
                .Severity(InfoBarSeverity.Error)
                .IsClosable(false)
                .LiveRegion(AutomationLiveSetting.Polite)
                .AutomationId("SessionsHubReloadFailed")
                .WithKey("reload-failed"));
        }
        if (state.Tab == SessionsHubTab.Worktrees &&
            state.Worktrees.Load == SessionsHubLoad.Failed &&
            state.Worktrees.Rows is { Count: > 0 })
        {
            banners.Add(
                (Factories.InfoBar(T("WorktreesFailed"), state.Worktrees.Error) with
                {
                    IsOpen = true,
                    ActionButtonContent = T("Retry"),
                    OnActionButtonClick = () => _ = controller.LoadWorktreesAsync()
                })
                .Severity(InfoBarSeverity.Error)
                .IsClosable(false)
                .LiveRegion(AutomationLiveSetting.Polite)
                .AutomationId("SessionsHubWorktreesReloadFailed")
                .WithKey("worktrees-reload-failed"));
        }
        // Adds the bottom gap only when at least one banner exists, so an empty host takes no
        // space.
        return Factories.VStack(8, banners.ToArray())
            .Margin(0, 0, 0, banners.Count > 0 ? 8 : 0);
    }

    static Element Toast(SessionsHubViewContext context)
    {
        var notice = context.State.Notice;
        // With no notice, the toast renders as an empty element.
        if (notice is null) return Factories.Empty();
        // Each severity gets its own glyph and color. Any other severity reuses the success glyph
        // in blue.
        var (glyph, color) = notice.Severity switch
        {
            InfoBarSeverity.Error => ("\uEA39", "red"),
            InfoBarSeverity.Warning => ("\uE7BA", "yellow"),
            InfoBarSeverity.Success => ("\uE73E", "green"),
            _ => ("\uE73E", "blue")
        };
        var message = NoticeMessage(notice);
        return Factories.Border(Factories.Grid(
            new[] { GridSize.Auto, GridSize.Star(), GridSize.Auto, GridSize.Auto },
            new[] { GridSize.Auto },
            SessionsHubView.Glyph(glyph, 18, SessionsHubView.Strong(color)).AccessibilityHidden().VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
            Factories.TextBlock(message).TextWrapping(TextWrapping.Wrap)
                .VAlign(VerticalAlignment.Center)
                .Margin(10, 0)
                .Grid(0, 1, 1, 1),
            !string.IsNullOrEmpty(notice.ActionLabel) && notice.Action is { } action
                ? Factories.Button(notice.ActionLabel, () =>
                {
                    action();
                    context.Controller.DismissNotice(notice);
                })
                    .SubtleButton()
                    .AutomationName(notice.ActionLabel)
                    .AutomationId("SessionsHubNoticeAction")
                    .Grid(0, 2, 1, 1)
                : Factories.Empty(),
            SessionsHubView.IconButton("\uE711", T("DismissNotice"),
                () => context.Controller.DismissNotice(notice), true, "SessionsHubNoticeDismiss").Grid(0, 3, 1, 1)))
            .Background(Theme.Ref("FlyoutPresenterBackground"))
            .WithBorder(Theme.Ref("FlyoutBorderThemeBrush"), 1)
            .CornerRadius(8)
            .Padding(14, 10)
            .MaxWidth(480)
            .HAlign(HorizontalAlignment.Center)
            .VAlign(VerticalAlignment.Bottom)
            .Margin(20)
            .Set(border =>
            {
                // The ThemeShadow together with the Z translation of 16 gives the toast its raised
                // look. The theme is taken from the controller so the toast matches the page.
                border.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
                border.RequestedTheme = context.Controller.ActualTheme;
            })
            .Translation(0, 0, 16)
            .LiveRegion(notice.Severity == InfoBarSeverity.Error
                ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite)
            .AutomationId("SessionsHubNotice")
            .WithKey("notice");
    }

    /// <summary>
    /// Prefixes the title when it is not blank. A title of "Saved" and a message of "Session
    /// renamed" give "Saved: Session renamed", and a blank title gives the message alone.
    /// </summary>
    static string NoticeMessage(SessionsHubNotice notice) =>
        string.IsNullOrWhiteSpace(notice.Title) ? notice.Message : $"{notice.Title}: {notice.Message}";
}
