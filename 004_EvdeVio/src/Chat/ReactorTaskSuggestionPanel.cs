/*
 * Renders the suggested-task panel for one chat session. It keeps a coordinator snapshot in state,
 * narrows its cards to the current session and agent, and shows either one card with wrap-around
 * previous/next navigation or a notice that operator identity is unavailable. A presentation cache
 * sits between coordinator change events and the state setter, and it supplies per-card
 * presentation state and mount keys. Two remembered flags, each with a different threshold for
 * entering and leaving, decide from the height budget whether the panel shows at all and whether
 * the card sits in a scrolling viewport. When the panel disappears while it holds keyboard focus,
 * focus is handed outward. In the scrolling mode, handlers kept in a weak table scroll the focused
 * control into view.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using static Microsoft.UI.Reactor.Factories;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EvdeVio.Chat;

internal sealed class ReactorTaskSuggestionPanel : Component<ReactorTaskSuggestionPanelProps>
{
    /// <summary>
    /// Keyed by the scroll viewport so the table does not keep it alive; each entry stores the
    /// exact delegates so they can be unsubscribed, and the entry's presence also tells a queued
    /// scroll callback that the viewport is still observed.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, ShortageFocusHandlers> ShortageFocus = new();
    private sealed record ShortageFocusHandlers(
        RoutedEventHandler Focus,
        SizeChangedEventHandler Size);

    public override Element Render()
    {
        var props = Props;
        // The initial snapshot is read only on first render; later snapshots arrive through
        // setSnapshot from the effect below.
        var (snapshot, setSnapshot) = UseState(Props.Coordinator.Snapshot(), true);
        var (activeId, setActiveId) = UseState<string?>(null, false);
        var navigationFocus = UseRef<TaskNavigationFocus?>(null);
        var navigationGeneration = UseRef(0L);
        var drafts = UseRef(new TaskSuggestionPresentationCache());
        var compact = UseRef<bool?>(null);
        var shortage = UseRef<bool?>(null);
        var compose = this.UseElementRef<Grid>();
        // Remembers which coordinator, session and agent the cached state belongs to, so a swap
        // can be detected during render rather than waiting for the effect.
        var coordinatorIdentity = UseRef((Props.Coordinator, Props.SessionKey, Props.AgentId));
        var (coordinator, session, agent) = (Props.Coordinator, Props.SessionKey, Props.AgentId);
        // The coordinator is compared by reference, the keys by value; on any change, pending
        // focus and cached drafts are dropped and a fresh snapshot is read so this render does not
        // show the previous session's cards.
        if (!ReferenceEquals(coordinatorIdentity.Current.Coordinator, coordinator) ||
            coordinatorIdentity.Current.SessionKey != session ||
            coordinatorIdentity.Current.AgentId != agent)
        {
            navigationFocus.Current = null;
            drafts.Current.Clear();
            snapshot = Props.Coordinator.Snapshot();
            coordinatorIdentity.Current = (Props.Coordinator, Props.SessionKey, Props.AgentId);
        }

        // Re-subscribes only when the coordinator or session key changes; a change of agent alone
        // is handled by the filter below, not by a new subscription.
        UseEffect(() =>
        {
            props.Coordinator.ObserveSession(props.SessionKey);
            EventHandler changed = (_, _) =>
            {
                // The handler captured the props of the render that installed it, while Props is
                // current; if the coordinator has since been replaced, this stale handler does
                // nothing.
                if (!ReferenceEquals(Props.Coordinator, props.Coordinator))
                    return;
                var next = props.Coordinator.Snapshot();
                // The cache decides what to accept, and the callback clears any pending navigation
                // focus before storing the accepted snapshot.
                drafts.Current.Publish(next, accepted =>
                {
                    navigationFocus.Current = null;
                    setSnapshot(accepted);
                });
            };
            props.Coordinator.Changed += changed;
            // Publishing right after subscribing picks up any change made between the render's
            // snapshot and the subscription.
            drafts.Current.Publish(props.Coordinator.Snapshot(), setSnapshot);
            return () => props.Coordinator.Changed -= changed;
        }, props.Coordinator, props.SessionKey);

        snapshot = drafts.Current.Observe(snapshot);
        // A card must match the session exactly, but the agent test passes when either the card or
        // the panel has no agent id.
        var cards = snapshot.Cards
            .Where(card => card.Suggestion.SessionKey == Props.SessionKey &&
                (card.Suggestion.AgentId == null || Props.AgentId == null ||
                 card.Suggestion.AgentId == Props.AgentId))
            .ToArray();
        var identityNotice = snapshot.IdentityUnavailable &&
            snapshot.IdentityNoticeSession == Props.SessionKey;
        // With nothing to show, focus is moved out first, because the panel is about to be removed
        // while it may still hold focus.
        if (cards.Length == 0 && !identityNotice)
        {
            HandoffTaskFocus(compose.Current);
            return Empty();
        }

        // Example: viewport 400, reserved 250 gives available = max(260, 168) = 260, then min(260,
        // 400 − 250 − 20 = 130) = 130, capped at 320, so maximum = 130.
        var available = Math.Max(260, Props.ViewportHeight * 0.42);
        var maximum = Math.Min(320, Math.Max(0, Math.Min(available, Props.ViewportHeight - Props.ReservedHeight - 20)));
        // Entering and leaving use different thresholds: a shown panel stays until the budget
        // drops below 76, a hidden one needs 84 to return, and the first render uses 80, so a
        // height hovering near 80 does not make the panel flicker.
        compact.Current = compact.Current switch
        {
            true => maximum >= 76,
            false => maximum >= 84,
            null => maximum >= 80,
        };
        // Shortage starts below 260 (from unset too) and, once set, lasts until the budget reaches
        // 260; when not in shortage it re-enters only below 256. So 258 keeps whichever mode was
        // already active.
        shortage.Current = shortage.Current == false ? maximum < 256 : maximum < 260;
        if (compact.Current != true)
        {
            HandoffTaskFocus(compose.Current);
            return Empty();
        }

        var inShortage = shortage.Current == true;
        // Subtracts the 8-pixel bottom margin that the scroll viewer adds below the card.
        var shortageMaximum = maximum - 8;
        // The stacked-edge decoration under the card appears only when several cards exist and no
        // notice replaces them.
        var stack = cards.Length > 1 && !identityNotice;
        Element content;
        if (identityNotice)
        {
            // The refresh link is enabled only while the snapshot reports a connection.
            content = ChatVisuals.ThemedCorner(Factories.Border(VStack(8, new Element[]
                {
                    Factories.TextBlock(L("IdentityUnavailable", "Suggested tasks need a verified Gateway operator identity. Check your Gateway access, then retry."))
                        .Set(ChatVisuals.StyleSecondaryText)
                        .TextWrapping(TextWrapping.Wrap)
                        .LiveRegion(AutomationLiveSetting.Polite),
                    Factories.HyperlinkButton(L("Refresh", "Refresh tasks"), null, () => props.Coordinator.RefreshAsync())
                        .Padding(4, 2)
                        .MinHeight(32)
                        .Set(ReactorTaskSuggestionCard.KeepFocusInside)
                        .AutomationName(L("Refresh", "Refresh tasks"))
                        .HAlign(HorizontalAlignment.Left)
                        .IsEnabled(snapshot.Connected),
                })).Padding(16), 16)
                .BorderThickness(1)
                .Set(ReactorTaskSuggestionCard.StyleCard);
        }
        else
        {
            // A missing or removed active id falls back to the first card.
            var index = Array.FindIndex(cards, candidate => candidate.Suggestion.Id == activeId);
            if (index < 0) index = 0;
            var card = cards[index];
            // Only cards without a started key draw presentation state from the cache; started
            // cards get a fresh state.
            var presentation = card.StartedKey == null ? drafts.Current.Get(card.Suggestion.Id) : new TaskSuggestionPresentationState();

            void Navigate(int direction)
            {
                // Wraps around: with 3 cards at index 0, moving back gives (0 − 1 + 3) % 3 = 2.
                var next = (index + direction + cards.Length) % cards.Length;
                // Records the card and button to refocus after re-render; the incremented
                // generation makes repeated presses distinct requests, and the session key ties
                // the request to this session.
                navigationFocus.Current = new TaskNavigationFocus(
                    cards[next].Suggestion.Id,
                    direction < 0 ? "ChatTaskPrevious" : "ChatTaskNext",
                    ++navigationGeneration.Current,
                    props.SessionKey);
                setActiveId(cards[next].Suggestion.Id);
            }

            // The card is actionable only when connected, not busy, and either no attempt exists
            // or the attempt can be retried and belongs to the current connection epoch.
            content = Component<ReactorTaskSuggestionCard, ReactorTaskSuggestionCardProps>(
                new ReactorTaskSuggestionCardProps(
                    props.Coordinator,
                    card,
                    presentation,
                    snapshot.Connected && !card.Busy &&
                        (card.Attempt == null ||
                         (card.CanRetry && card.AttemptEpoch == snapshot.ConnectionEpoch)),
                    snapshot.CanAccept,
                    snapshot.CanDismiss,
                    snapshot.AdministratorRequired,
                    snapshot.CanHideLocally,
                    snapshot.CloudSupported,
                    snapshot.RefreshFailed,
                    inShortage,
                    inShortage ? 320 : shortageMaximum,
                    Math.Min(450,
                             Props.ViewportWidth - 2 * ChatVisuals.Gutter(Props.ViewportWidth)),
                    index,
                    cards.Length,
                    () => Navigate(-1),
                    () => Navigate(1),
                    navigationFocus.Current,
                    request =>
                    {
                        // The card claims the focus request; only the exact current request for
                        // this session succeeds, and it is cleared so it is applied once.
                        if (!ReferenceEquals(navigationFocus.Current, request) || request.SessionKey != props.SessionKey)
                            return false;
                        navigationFocus.Current = null;
                        return true;
                    }))
                .WithKey(card.StartedKey == null ? presentation.MountKey : drafts.Current.SettledKey(card.Suggestion.Id));
        }
        // In shortage the viewport has a fixed height and scrolls vertically, while the card
        // itself may reach 320; otherwise the viewport sizes to content up to the cap and never
        // scrolls.
        content = Factories.ScrollViewer(content)
            .Height(inShortage ? shortageMaximum : double.NaN)
            .MinHeight(0)
            .MaxHeight(shortageMaximum)
            .IsTabStop(false)
            .Margin(0, 0, 0, 8)
            .Set(scroll =>
            {
                scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scroll.HorizontalScrollMode = ScrollMode.Disabled;
                scroll.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                scroll.VerticalScrollBarVisibility = inShortage ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
                scroll.VerticalScrollMode = inShortage ? ScrollMode.Enabled : ScrollMode.Disabled;
                scroll.VerticalContentAlignment = VerticalAlignment.Top;
            })
            .AutomationId("ChatTaskWholeCardViewport")
            .OnMountAdd(ObserveShortageFocus)
            .OnUnmountAdd(StopObservingShortageFocus);
        // The three children share one grid cell: a shadow-casting backdrop, the stacked edge, and
        // the content on top.
        return Factories.Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Auto }, new Element[]
                {
                    ChatVisuals.ThemedCorner(Factories.Border(null).Margin(0, 0, 0, 8), 16)
                        .Set(ReactorTaskSuggestionCard.StyleCard)
                        .IsHitTestVisible(false)
                        .AccessibilityHidden()
                        .Set(border =>
                        {
                            // Lifting the backdrop 24 units on Z is what lets the theme shadow
                            // render.
                            border.Shadow = new ThemeShadow();
                            border.Translation = new System.Numerics.Vector3(0, 0, 24);
                        })
                        .AutomationId("ChatTaskElevation"),
                    ChatVisuals.ThemedCorner(Factories.Border(null).Height(18).Margin(14, 0, 14, 0).VAlign(VerticalAlignment.Bottom),
                            static () => new CornerRadius(0, 0, ChatVisuals.Corner(16), ChatVisuals.Corner(16)))
                        .BorderThickness(1)
                        .Set(ReactorTaskSuggestionCard.StyleCard)
                        .IsHitTestVisible(false)
                        .AccessibilityHidden()
                        .IsVisible(stack)
                        .AutomationId("ChatTaskStack"),
                    content,
                })
            .MaxHeight(maximum)
            .Width(Math.Min(450,
                            Props.ViewportWidth - 2 * ChatVisuals.Gutter(Props.ViewportWidth)))
            .HAlign(HorizontalAlignment.Right)
            .Margin(ChatVisuals.Gutter(Props.ViewportWidth), 8, ChatVisuals.Gutter(Props.ViewportWidth), 12)
            .AutomationId("ChatTaskSuggestions")
            .Ref(compose)
            .OnMountAdd(_ => props.EnsureComposerVisible?.Invoke())
            .OnSizeChanged((_, _) => Props.EnsureComposerVisible?.Invoke());
    }

    internal static string L(string key, string fallback) => ChatMarkdownPresentation.Localized(
        "Chat_Tasks_" + key, fallback);

    // Prefer the composer input, otherwise a task in the question panel, then
    // the composer area.
    private static void HandoffTaskFocus(FrameworkElement? panel)
    {
        // Acts only when focus is currently inside the panel; focus elsewhere is left alone.
        var xamlRoot = panel?.XamlRoot;
        if (xamlRoot is null || FocusManager.GetFocusedElement(xamlRoot) is not DependencyObject focused) return;
        DependencyObject? focusedWithinPanel = focused;
        while (focusedWithinPanel is not null && !ReferenceEquals(focusedWithinPanel, panel))
            focusedWithinPanel = VisualTreeHelper.GetParent(focusedWithinPanel);
        if (focusedWithinPanel is null) return;

        // Climbs ancestors until one contains the composer input, remembering the first that
        // contains a question panel; at the tree root the loop stops and owner is the root.
        DependencyObject owner = panel!;
        FrameworkElement? tasks = null;
        do
        {
            var parent = VisualTreeHelper.GetParent(owner);
            if (parent is null) break;
            owner = parent;
            tasks ??= ChatMotion.FindByAutomationId(owner, "ChatQuestionPanel");
        }
        while (ChatMotion.FindByAutomationId(owner, "ChatComposerInput") is null);
        if (ChatMotion.FindByAutomationId(owner, "ChatComposerInput") is Control input && TryFocus(input)) return;

        // A completely collapsed composer cannot expose its input.  A task in
        // the same host outranks the composer region so keyboard focus remains
        // in the currently reachable question/task content.
        if (tasks is not null && FocusFirst(tasks)) return;
        if (ChatMotion.FindByAutomationId(owner, "ChatComposerArea") is Control compose && FocusFallback(compose)) return;

        // Keep focus in the host that holds the composer and move it to the
        // nearest usable control before escaping outward to its ancestors.
        if (FocusFirst(owner, panel)) return;

        // Last resort: the first ancestor control that accepts programmatic focus.
        for (DependencyObject? ancestor = owner; ancestor is not null; ancestor = VisualTreeHelper.GetParent(ancestor))
            if (ancestor is Control control && FocusFallback(control)) return;
    }

    /// <summary>
    /// Unlike TryFocus, ignores IsTabStop and uses programmatic focus, so containers that are not
    /// tab stops can still take focus.
    /// </summary>
    private static bool FocusFallback(Control control)
    {
        if (!control.IsLoaded || !control.IsEnabled || control.ActualHeight <= 0) return false;
        // A collapsed element anywhere above the control makes it unreachable, even if the control
        // itself is visible.
        for (DependencyObject? node = control; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is UIElement element && element.Visibility == Visibility.Collapsed) return false;
        return control.Focus(FocusState.Programmatic);
    }

    private static bool TryFocus(Control control)
    {
        if (!control.IsLoaded || !control.IsEnabled || !control.IsTabStop || control.ActualHeight <= 0) return false;
        for (DependencyObject? node = control; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is UIElement element && element.Visibility == Visibility.Collapsed) return false;
        return control.Focus(FocusState.Keyboard);
    }

    /// <summary>
    /// Depth-first search that skips the excluded subtree (the panel being hidden) and never
    /// focuses a ScrollViewer itself, though it searches inside one.
    /// </summary>
    private static bool FocusFirst(DependencyObject root, DependencyObject? excluded = null)
    {
        if (ReferenceEquals(root, excluded)) return false;
        if (root is Control control && control is not Microsoft.UI.Xaml.Controls.ScrollViewer && TryFocus(control)) return true;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FocusFirst(VisualTreeHelper.GetChild(root, i), excluded)) return true;
        return false;
    }

    private static void ObserveShortageFocus(FrameworkElement viewport)
    {
        // Runs on focus, load and size change, but acts only when the focused element lies inside
        // the viewport; the work is queued on the dispatcher.
        RoutedEventHandler handler = (_, _) =>
        {
            if (!viewport.IsLoaded || viewport.XamlRoot is not { Content: not null } root ||
                FocusManager.GetFocusedElement(root) is not FrameworkElement focused) return;
            DependencyObject? node = focused;
            while (node is not null && !ReferenceEquals(node, viewport)) node = VisualTreeHelper.GetParent(node);
            if (node is null) return;
            viewport.DispatcherQueue.TryEnqueue(() =>
            {
                // Everything is checked again because the viewport, the root or the focus may have
                // changed before the queued work runs.
                if (!viewport.IsLoaded || !focused.IsLoaded || !ShortageFocus.TryGetValue(viewport, out _) ||
                    !ReferenceEquals(viewport.XamlRoot, root) || root.Content is null ||
                    !ReferenceEquals(FocusManager.GetFocusedElement(root), focused)) return;
                if (viewport is not ScrollViewer scroll || scroll.ViewportHeight <= 0) return;
                var top = focused.TransformToVisual(viewport).TransformPoint(new Point()).Y;
                var bottom = top + focused.ActualHeight;
                // Example: viewport height 200 and a control at top 180 with height 40 gives
                // bottom 220 and delta 20; a control at top −15 gives delta −15.
                double delta = top < 0 ? top : bottom > scroll.ViewportHeight ? bottom - scroll.ViewportHeight : 0;
                if (Math.Abs(delta) > 0.5)
                {
                    focused.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
                    // The new offset is clamped to the scrollable range and applied without
                    // animation.
                    scroll.ChangeView(null, Math.Clamp(scroll.VerticalOffset + delta, 0, scroll.ScrollableHeight), null, true);
                }
            });
        };
        // Adapts the focus handler to the SizeChanged signature so resizes re-run the same check.
        SizeChangedEventHandler sizeHandler = (_, _) => handler(viewport, new RoutedEventArgs());
        // Add throws if the viewport is already registered, so each mount must be paired with the
        // unmount removal.
        ShortageFocus.Add(viewport, new(handler, sizeHandler));
        viewport.GotFocus += handler;
        viewport.Loaded += handler;
        viewport.SizeChanged += sizeHandler;
    }

    private static void StopObservingShortageFocus(FrameworkElement viewport)
    {
        // Removes the same delegate instances that were added, then drops the entry so pending
        // queued callbacks stop acting.
        if (!ShortageFocus.TryGetValue(viewport, out var handlers)) return;
        viewport.GotFocus -= handlers.Focus;
        viewport.Loaded -= handlers.Focus;
        viewport.SizeChanged -= handlers.Size;
        ShortageFocus.Remove(viewport);
    }
}
