/*
 * Renders the systems page as a reactive component. Subscribed effects copy the controller state,
 * the viewport's top inset and the system animation setting into local state. The page is a
 * scrolling content column with header, banners and body, overlaid by a result toast, a polite
 * live region and a dialog. Dialogs are stamped with the connection epoch they open under and are
 * not rendered once the epoch moves on. Row controls reported by the body are tracked by key, and
 * each one that becomes loaded bumps a version state to force a re-render.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using SelvaVia.Connection;
using SelvaVia.Shared.Systems;
using EvdeVio.Chat;
using EvdeVio.FunctionalUI;
using EvdeVio.Presentation;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using WinUIEx;
using static Microsoft.UI.Reactor.Factories;
using static EvdeVio.FunctionalUI.AppTheme;
using Control = Microsoft.UI.Xaml.Controls.Control;

namespace EvdeVio.Systems;

internal sealed partial class SystemsPageView : Component<SystemsPageProps>
{
    private const double SectionHeadingInset = 4d;
    private const double GroupHeadingTopMargin = 12d;

    public override Element Render()
    {
        var controller = Props.Controller;
        var actions = Props.Actions;
        var viewport = Props.Viewport;

        // Starts from the viewport's current inset; the effect resubscribes whenever a different
        // viewport object arrives and unsubscribes on cleanup.
        var (topInset, setTopInset) = UseState(viewport.TopInset);
        UseEffect(() =>
        {
            viewport.TopInsetChanged += setTopInset;
            return () => viewport.TopInsetChanged -= setTopInset;
        }, viewport);

        var (state, setState) = UseState(controller.State);
        UseEffect(() =>
        {
            EventHandler changed = (_, _) => setState(controller.State);
            controller.Changed += changed;
            return () => controller.Changed -= changed;
        }, controller);

        var (dialogState, setDialogState) = UseState<SystemsDialog?>(null);
        // Mirrors the latest dialog so the getter handed to Dialog reads the newest value instead
        // of the one captured by an older render.
        var currentDialog = UseRef<SystemsDialog?>(null);
        Action<SystemsDialog?> setDialog = dialog =>
        {
            // A newly opened dialog takes its show number and the connection epoch it opens under.
            if (dialog is { Show: 0 }) dialog = dialog with { Show = SystemsDialog.NextShow(), Epoch = controller.State.ConnectionEpoch };
            currentDialog.Current = dialog;
            setDialogState(dialog);
        };
        // Hides a stale dialog for this render only; for example, one opened at epoch 3 is passed
        // as null once state reports epoch 4, while the stored state keeps it until setDialog
        // replaces it.
        if (dialogState is not null && dialogState.Epoch != state.ConnectionEpoch)
            dialogState = null;

        var (layout, setLayout) = UseState(SystemsLayout.Default);

        // Memoized with no dependencies so the state and the ref below start from the same set
        // instance.
        var initialExpandedRows = UseMemo(() => new HashSet<string>(StringComparer.Ordinal), Array.Empty<object>());
        var (expandedRows, setExpandedRows) = UseState(initialExpandedRows);
        // Holds the newest expanded set so setRowExpanded builds on it even when several calls
        // happen before a re-render.
        var currentExpandedRows = UseRef(initialExpandedRows);
        var rowControls = UseRef(new Dictionary<string, Control>(StringComparer.Ordinal));
        // Controls are compared by identity, not by any value equality they may define.
        var readyRows = UseRef(new HashSet<Control>(ReferenceEqualityComparer.Instance));
        var rowLoadedHandlers = UseRef(new Dictionary<Control, RoutedEventHandler>(ReferenceEqualityComparer.Instance));
        var heldRows = UseRef(new HashSet<string>(StringComparer.Ordinal));
        // The counter lives in a ref and is copied into state only to trigger a re-render; the
        // state value itself is never read.
        var readyVersion = UseRef(0);
        var (_, setReadyVersion) = UseState(0);
        // On unmount, detaches every Loaded handler still waiting so no pending row can call back
        // into this component.
        UseEffect(() => () =>
        {
            foreach (var (control, handler) in rowLoadedHandlers.Current)
                control.Loaded -= handler;
            rowLoadedHandlers.Current.Clear();
        }, rowLoadedHandlers);

        void MarkReady(Control control)
        {
            // Add returns false for a control already marked, so a duplicate causes no extra
            // re-render.
            if (!readyRows.Current.Add(control)) return;
            readyVersion.Current++;
            setReadyVersion(readyVersion.Current);
        }

        // Drops a control's pending Loaded handler, if any, and its ready mark, leaving the key
        // map to the caller.
        void ReleaseRow(Control control)
        {
            if (rowLoadedHandlers.Current.Remove(control, out var handler))
                control.Loaded -= handler;
            readyRows.Current.Remove(control);
        }

        // Called by the body for each row. Re-registering the same control is a no-op; a different
        // control for the key releases the old one first; an already loaded control is ready at
        // once, otherwise a one-shot Loaded handler marks it later.
        void RegisterRow(string key, Control control)
        {
            if (rowControls.Current.TryGetValue(key, out var previous))
            {
                if (ReferenceEquals(previous, control)) return;
                ReleaseRow(previous);
            }
            rowControls.Current[key] = control;
            if (control.IsLoaded)
            {
                MarkReady(control);
                return;
            }
            // Declared before assignment so the lambda can unsubscribe itself.
            RoutedEventHandler handler = null!;
            handler = (_, _) =>
            {
                control.Loaded -= handler;
                rowLoadedHandlers.Current.Remove(control);
                MarkReady(control);
            };
            rowLoadedHandlers.Current[control] = handler;
            control.Loaded += handler;
        }

        var highContrast = UseHighContrast();
        // Created once; reduced motion is simply the inverse of AnimationsEnabled.
        var uiSettings = UseMemo(() => new UISettings(), Array.Empty<object>());
        var (reducedMotion, setReducedMotion) = UseState(!uiSettings.AnimationsEnabled);
        UseEffect(() =>
        {
            // The settings event may arrive off the UI thread, so updates are marshalled to the
            // queue captured here; with no queue the update is skipped.
            var queue = DispatcherQueue.GetForCurrentThread();
            TypedEventHandler<UISettings, UISettingsAnimationsEnabledChangedEventArgs> handler =
                (settings, _) => queue?.TryEnqueue(() => setReducedMotion(!settings.AnimationsEnabled));
            uiSettings.AnimationsEnabledChanged += handler;
            return () => uiSettings.AnimationsEnabledChanged -= handler;
        }, uiSettings);

        var (feedback, setFeedback) = UseState<string?>(null);
        var announce = UseAnnounce();
        UseEffect(() =>
        {
            if (!string.IsNullOrWhiteSpace(feedback)) announce.Announce(feedback);
            return null;
        }, feedback);
        UseEffect(() =>
        {
            if (string.IsNullOrWhiteSpace(feedback)) return null;
            // Each new message starts its own five-second timer; the cleanup stops the previous
            // timer when feedback changes or the page unmounts, so an older timer cannot clear a
            // newer message.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                setFeedback(null);
            };
            timer.Start();
            return () => timer.Stop();
        }, feedback);

        var expansionEpoch = UseRef(state.ConnectionEpoch);
        // Expanded rows reset when any part changes, for example from "4:2:a" to "4:3:a" after a
        // new selection request.
        var selectionSignature = $"{state.ConnectionEpoch}:{state.SelectionRequest}:{state.SelectedId}";
        UseEffect(() =>
        {
            expansionEpoch.Current = state.ConnectionEpoch;
            // A fresh set rather than Clear, so the state change is seen and the ref and state
            // agree on the same instance.
            var cleared = new HashSet<string>(StringComparer.Ordinal);
            currentExpandedRows.Current = cleared;
            setExpandedRows(cleared);
            return null;
        }, selectionSignature);

        // Taken once per render so every row in the body compares against the same instant.
        var now = DateTimeOffset.UtcNow;
        // System row ids and pairing request keys share one key space for registration and
        // expansion.
        var currentRows = state.Rows.Select(row => row.Id)
            .Concat(PairingRows(state).Select(request => request.Key))
            .ToHashSet(StringComparer.Ordinal);
        // ToArray snapshots the stale keys so entries can be removed while iterating; controls of
        // vanished rows lose their handlers and ready marks.
        foreach (var rowKey in rowControls.Current.Keys.Where(key => !currentRows.Contains(key)).ToArray())
        {
            ReleaseRow(rowControls.Current[rowKey]);
            rowControls.Current.Remove(rowKey);
        }
        // Filters out expansions for rows no longer present without touching the stored set.
        var visibleExpandedRows = expandedRows.Where(currentRows.Contains)
            .ToHashSet(StringComparer.Ordinal);

        Action<string, bool> setRowExpanded = (key, expanded) =>
        {
            // Copies the set so the previous state object stays unchanged.
            var next = new HashSet<string>(currentExpandedRows.Current, StringComparer.Ordinal);
            if (expanded) next.Add(key); else next.Remove(key);
            currentExpandedRows.Current = next;
            setExpandedRows(next);
        };

        // A single-cell grid stacks the scroller, toast, live region and dialog in the same cell,
        // so later children draw over earlier ones.
        return Grid([GridSize.Star()], [GridSize.Star()],
            (ScrollViewer(
                Grid([GridSize.Star()], [GridSize.Auto],
                    VStack(24,
                        Header(state, actions, layout, setDialog, highContrast, reducedMotion, () => _ = controller.RefreshAsync()),
                        Banners(state, controller, actions, layout),
                        Body(state, controller, actions, setDialog, now, layout, visibleExpandedRows, setRowExpanded,
                             rowControls.Current, RegisterRow))
                        .Width(PageResponsiveLayout.ContentWidth(layout.HostWidth)).MaxWidth(PageResponsiveLayout.ContentMaxWidth).HAlign(HorizontalAlignment.Center)
                        .AutomationId("SystemsContentColumn")
                        .Margin(layout.PagePadding, PageResponsiveLayout.PaddingTop, layout.PagePadding, PageResponsiveLayout.PaddingBottom)))
                with
                {
                    // Disabling horizontal scrolling makes the content column take the viewport
                    // width and wrap instead of overflowing sideways.
                    HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
                    HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled
                })
                .Margin(0, topInset, 0, 0)
                .AutomationId("SystemsPageScroll")
                .WithKey("scroll"),
            feedback is null ? Empty() : ResultToast(feedback).WithKey("result"),
            announce.Region.LiveRegion(AutomationLiveSetting.Polite).AutomationId("SystemsResultAnnouncements").WithKey("announcements"),
            Dialog(dialogState, setDialog, actions, () => controller.State.ConnectionEpoch, () => currentDialog.Current, setFeedback)
        ).OnSizeChanged((_, args) => setLayout(SystemsLayout.For(args.NewSize.Width, args.NewSize.Height)))
         .AutomationId("SystemsPageRoot");
    }

    /// <summary>
    /// Bottom-centred toast with a success glyph and wrapped message, lifted with a theme shadow
    /// and a Z translation of 16.
    /// </summary>
    private static Element ResultToast(string message) =>
        Border(Grid([GridSize.Auto, GridSize.Star()], [GridSize.Auto],
            Glyph("\uE73E", 18).Grid(0, 0).Margin(0, 0, GroupHeadingTopMargin, 0).VAlign(VerticalAlignment.Center).Foreground(Theme.Ref("SystemFillColorSuccessBrush")),
            TextBlock(message).AutomationId("SystemsResultMessage").Grid(0, 1).VAlign(VerticalAlignment.Center)
                .TextWrapping(Microsoft.UI.Xaml.TextWrapping.WrapWholeWords).Foreground(Theme.Ref("TextFillColorPrimaryBrush"))
        )).Padding(16, GroupHeadingTopMargin).Background(Theme.Ref("FlyoutPresenterBackground")).BorderBrush(Theme.Ref("FlyoutBorderThemeBrush")).BorderThickness(1)
            .CornerRadius(8).Set(control => control.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow()).Translation(0f, 0f, 16f)
            .MaxWidth(480).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Bottom).Margin(20)
            .AutomationId("SystemsResult");

    /// <summary>
    /// The refresh task is discarded; the button instead reflects loading through state, showing a
    /// ring and disabling itself until loading ends.
    /// </summary>
    private static Element RefreshButton(SystemsViewState state, SystemsController controller)
    {
        var loading = state.Loading;
        // The ring is raw in the accessibility tree, so assistive technology reads only the
        // button's name and not the progress control.
        Element content = loading
            ? ProgressRing().IsActive(true).Size(16, 16).AccessibilityView(AccessibilityView.Raw)
            : Glyph("\uE72C", 16);
        // Enabled only while connected, readable and not already loading, so refreshes cannot
        // overlap from this button.
        return SubtleButton(Button(content, () => _ = controller.RefreshAsync()))
            .Size(32, 32).Padding(0).VAlign(VerticalAlignment.Center)
            .IsEnabled(state.Connected && !loading && state.CanRead)
            .AutomationName(SystemsText.S("Refresh_Name"))
            .ToolTip(SystemsText.S("Refresh_Name"))
            .AutomationId("SystemsRefreshButton");
    }
}
