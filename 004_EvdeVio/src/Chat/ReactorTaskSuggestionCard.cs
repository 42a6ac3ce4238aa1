/*
 * Renders one suggested task as a card: a header with copy, previous/next and dismiss actions, a
 * title over a height-limited summary, an instructions section that opens and closes, notices, and
 * a footer whose launch controls depend on the card's start state. Each toggle or text field
 * writes its value to props.Draft as well as to component state, and that state is seeded from the
 * draft. Launch, dismiss, refresh and local hide go through props.Coordinator. The summary
 * ScrollViewer gets a SummaryViewportObserver on mount, kept in a weak table keyed by the control
 * and disposed on unmount. The observer reruns ConfigureSummaryViewport on the dispatcher whenever
 * sizes, content or the text scale change.
 */
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using MenuFlyoutItemBase = Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase;
using DispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;
using SelvaVia.Shared;
using EvdeVio.Helpers;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using global::Windows.ApplicationModel.DataTransfer;
using global::Windows.UI.ViewManagement;
using Factories = Microsoft.UI.Reactor.Factories;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace EvdeVio.Chat;

/// <summary>
/// Reactor component for a single card; Props carries the card, its draft, the coordinator,
/// position in the list and layout limits such as Width and MaximumHeight.
/// </summary>
internal sealed class ReactorTaskSuggestionCard : Microsoft.UI.Reactor.Core.Component<ReactorTaskSuggestionCardProps>
{
    /// <summary>
    /// Links each mounted summary viewport to its observer so the unmount callback can find and
    /// dispose it; weak keys mean the entry does not keep the control alive.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, SummaryViewportObserver> SummaryObservers = new();

    // Keeps the summary viewport sized to whole lines while the viewport, its
    // content, or the system text scale changes.
    private sealed class SummaryViewportObserver : IDisposable
    {
        /// <summary>
        /// The observed viewport; every subscription made here is removed from it in Dispose.
        /// </summary>
        private readonly ScrollViewer _scroll;
        /// <summary>
        /// A delegate rather than a value, so each refresh reads the latest MaximumHeight from the
        /// component's current Props.
        /// </summary>
        private readonly Func<double> _maximumHeight;
        /// <summary>
        /// Owned instance, so the text-scale subscription can be removed from the same object in
        /// Dispose.
        /// </summary>
        private readonly UISettings _settings = new();
        /// <summary>
        /// The TextBlock currently hosted by the viewport, tracked so its SizeChanged handler can
        /// be moved when the content changes.
        /// </summary>
        private TextBlock? _summary;
        private bool _disposed;
        /// <summary>
        /// True while a refresh is waiting on the dispatcher, so a burst of size events produces
        /// one refresh.
        /// </summary>
        private bool _queued;

        /// <summary>
        /// Subscribes first, then refreshes at once, so the viewport is configured before its first
        /// Loaded or SizeChanged event arrives.
        /// </summary>
        public SummaryViewportObserver(ScrollViewer scroll, Func<double> maximumHeight)
        {
            _scroll = scroll;
            _maximumHeight = maximumHeight;
            scroll.Loaded += OnLoaded;
            scroll.SizeChanged += OnSizeChanged;
            scroll.ViewChanged += OnViewChanged;
            _settings.TextScaleFactorChanged += OnTextScaleChanged;
            Refresh();
        }

        public void Refresh()
        {
            if (_disposed) return;
            // Resubscribes only when Content is a different object; the old TextBlock is unhooked
            // first so no handler is attached twice, and non-TextBlock content leaves _summary
            // null.
            if (!ReferenceEquals(_summary, _scroll.Content as TextBlock))
            {
                if (_summary is not null) _summary.SizeChanged -= OnSizeChanged;
                _summary = _scroll.Content as TextBlock;
                if (_summary is not null) _summary.SizeChanged += OnSizeChanged;
            }
            // Because ConfigureSummaryViewport assigns only values that differ, a repeat refresh
            // with unchanged inputs writes nothing and so raises no new SizeChanged.
            ConfigureSummaryViewport(_scroll, _maximumHeight());
        }

        private void QueueRefresh()
        {
            // Skips after disposal and when a refresh is already pending; events in between are
            // covered by that pending refresh.
            if (_disposed || _queued) return;
            _queued = true;
            // The flag is cleared before Refresh runs, so size changes caused by the refresh can
            // queue one more; if TryEnqueue fails, the flag is reset so later events can try
            // again.
            if (!_scroll.DispatcherQueue.TryEnqueue(() => { _queued = false; if (!_disposed) Refresh(); }))
                _queued = false;
        }

        private void OnLoaded(object sender, RoutedEventArgs args) => QueueRefresh();
        private void OnSizeChanged(object sender, SizeChangedEventArgs args) => QueueRefresh();
        /// <summary>
        /// Scrolling changes neither line height nor maximum height, so only the tab-stop state is
        /// updated here.
        /// </summary>
        private void OnViewChanged(object sender, ScrollViewerViewChangedEventArgs args)
        {
            if (!_disposed) UpdateSummaryTabStop(_scroll);
        }
        /// <summary>
        /// Moves to the viewport's dispatcher before calling QueueRefresh, so _queued is only read
        /// and written on the thread that runs the other handlers.
        /// </summary>
        private void OnTextScaleChanged(UISettings sender, object args) =>
            _scroll.DispatcherQueue.TryEnqueue((DispatcherQueueHandler)QueueRefresh);

        /// <summary>
        /// Safe to call more than once; callbacks already queued check _disposed and do nothing
        /// after this.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _settings.TextScaleFactorChanged -= OnTextScaleChanged;
            _scroll.Loaded -= OnLoaded;
            _scroll.SizeChanged -= OnSizeChanged;
            _scroll.ViewChanged -= OnViewChanged;
            if (_summary is not null) _summary.SizeChanged -= OnSizeChanged;
            _summary = null;
        }
    }

    public override Element Render()
    {
        var props = Props;
        var card = props.Card;
        var task = card.Suggestion;
        // Each state starts from the draft, so a remount that gets the same Draft object resumes
        // with the last values written to it.
        var (instructions, updateInstructions) = UseState(props.Draft.Instructions);
        var (repositoryOpen, updateRepositoryOpen) = UseState(props.Draft.RepositoryOpen);
        var (cloudOpen, updateCloudOpen) = UseState(props.Draft.CloudOpen);
        var (cwd, updateCwd) = UseState(props.Draft.Cwd);
        var (profile, updateProfile) = UseState(props.Draft.Profile);
        var (copied, updateCopied) = UseState(props.Draft.Copied);
        var (copyFailed, updateCopyFailed) = UseState(props.Draft.CopyFailed);
        // These setters write the draft before the state, keeping both in step; the instructions
        // toggle, repository path and profile fields do the same inline below.
        void SetRepositoryOpen(bool value) { props.Draft.RepositoryOpen = value; updateRepositoryOpen(value); }
        void SetCloudOpen(bool value) { props.Draft.CloudOpen = value; updateCloudOpen(value); }
        void SetCopied(bool value) { props.Draft.Copied = value; updateCopied(value); }
        void SetCopyFailed(bool value) { props.Draft.CopyFailed = value; updateCopyFailed(value); }
        // Lets the viewport's Set callback on later renders reach the observer created in the
        // mount callback.
        var summaryObserver = UseRef<SummaryViewportObserver?>(null);
        // Holds the options button that the launch menu is attached to; cleared in the unmount
        // cleanup.
        var anchor = UseRef<Button?>(null);
        // The click handlers read Props when clicked, not this render's props, so a flyout kept
        // across renders still checks the current enablement and card.
        var menu = UseMemo(() =>
        {
            var flyout = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };
            ChatVisuals.StylePicker(flyout);
            void Add(string mode, string label)
            {
                var item = new MenuFlyoutItem { Text = label };
                AutomationProperties.SetAutomationId(item, "ChatTaskMode_" + mode);
                item.Click += (_, _) =>
                {
                    var currentProps = Props;
                    // Repeats the IsEnabled rule applied below, because a flyout that is already
                    // open can be clicked after the card becomes disabled or an attempt starts.
                    if (!currentProps.Enabled || !currentProps.CanAccept ||
                        currentProps.Card.Attempt is not null) return;
                    // Cloud only opens the profile form; every other mode is accepted at once with
                    // its mode string.
                    if (mode == "cloud")
                    {
                        if (currentProps.CloudSupported) SetCloudOpen(true);
                    }
                    else
                    {
                        currentProps.Coordinator.AcceptAsync(new GatewayTaskAcceptance(
                            currentProps.Card.Suggestion.Id, mode));
                    }
                };
                flyout.Items.Add(item);
            }
            Add("local", L("Local", "Start in a new session"));
            Add("worktree", L("Worktree", "Start in a new worktree"));
            Add("session", L("Session", "Start in this session"));
            Add("cloud", L("Cloud", "Start in cloud"));
            return flyout;
        });
        // The effect returns only a cleanup, which hides the menu and drops the anchor button.
        UseEffect(() => () =>
        {
            menu.Hide();
            anchor.Current = null;
        });
        // Opens the cloud form each time the card's CloudProfileRequired value changes to true.
        UseEffect(() => { if (card.CloudProfileRequired) SetCloudOpen(true); }, card.CloudProfileRequired);
        // The menu items persist between renders, so their enablement and the cloud item's
        // visibility are reapplied on every render; unsupported cloud is hidden, not just
        // disabled.
        foreach (MenuFlyoutItemBase item in menu.Items)
        {
            item.IsEnabled = props.Enabled && props.CanAccept && card.Attempt is null;
            if (AutomationProperties.GetAutomationId(item) == "ChatTaskMode_cloud")
                item.Visibility = props.CloudSupported ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        // Closes a menu that is already open once the card is disabled or an attempt is in
        // progress.
        if (!props.Enabled || card.Attempt is not null) menu.Hide();

        // The label and icon switch to the copied form once a copy has succeeded.
        string copyLabel = copied ? L("Copied", "Instructions copied") : L("Copy", "Copy instructions");
        var headerActions = new List<Element>();
        headerActions.Add(IconButton(copied ? "\uE73E" : "\uE8C8", copyLabel, "ChatTaskCopy", () =>
        {
            // Copy the original Gateway instructions without changing their
            // bytes. A clipboard refusal is reported without marking success.
            try
            {
                var data = new DataPackage();
                data.SetText(task.Prompt);
                Clipboard.SetContent(data);
                SetCopied(true);
                // A later success clears the failure notice left by an earlier refusal.
                SetCopyFailed(false);
            }
            catch
            {
                SetCopyFailed(true);
            }
        }));
        // Navigation appears only with two or more suggestions; each button can take focus on
        // mount when a navigation request targets this card.
        if (props.Count > 1)
        {
            headerActions.Add(IconButton("\uE76B", L("Previous", "Previous suggested task"), "ChatTaskPrevious",
                props.Previous).OnMountAdd(control => RestoreNavigationFocus((Button)control, "ChatTaskPrevious")));
            headerActions.Add(IconButton("\uE76C", L("Next", "Next suggested task"), "ChatTaskNext",
                props.Next).OnMountAdd(control => RestoreNavigationFocus((Button)control, "ChatTaskNext")));
        }
        // Dismiss is offered only before any attempt or start; it stays visible but disabled while
        // the card is not enabled.
        if (props.CanDismiss && card.Attempt is null && card.StartedKey is null)
        {
            headerActions.Add(IconButton("\uE711", string.Format(L("DismissTitle", "Dismiss {0}"), task.Title), "ChatTaskDismiss",
                () => props.Coordinator.DismissAsync(task.Id)).IsEnabled(props.Enabled));
        }

        // Trims trailing separators of either kind, then keeps the last segment; for example
        // "/home/u/proj/" gives "proj" and "C:\repo\app" gives "app".
        var path = task.Cwd.TrimEnd('\\', '/').Split(['\\', '/']).LastOrDefault() ?? task.Cwd;
        var eyebrow = string.Format(L("Eyebrow", "Suggested task · in {0}"), path);
        // Uppercased with the UI language's culture for display, while the original casing stays
        // as the automation name.
        var eyebrowLabel = eyebrow.ToUpper(EffectiveUiCulture());
        // The eyebrow's MaxWidth is Width minus 240 with navigation or 148 without, never below
        // 48; a 400-wide card with three tasks allows 160. The badge shows Index + 1, so index 0
        // of 3 reads "1 / 3".
        var header = Factories.Grid(
            [GridSize.Star(1), GridSize.Auto],
            [GridSize.Auto],
            Factories.HStack(6,
                Factories.TextBlock(eyebrowLabel).Set(text => text.Style = (Style)Application.Current.Resources["ChatTaskEyebrowStyle"])
                    .AutomationId("ChatTaskEyebrow").AutomationName(eyebrow).ToolTip(task.Cwd).TextTrimming(TextTrimming.CharacterEllipsis)
                    .MaxWidth(Math.Max(48, props.Width - (props.Count > 1 ? 240 : 148))),
                Factories.Border(
                        Factories.TextBlock($"{props.Index + 1} / {props.Count}").FontSize(11).Set(ChatVisuals.StyleSecondaryText))
                    .Padding(6, 2).ThemedCorner(4).Background(Theme.Ref("ChatTaskPathBrush"))
                    .IsVisible(props.Count > 1).AutomationId("ChatTaskPosition"))
                .ToolTip(task.Cwd).VAlign(VerticalAlignment.Center),
            Factories.HStack(0, headerActions.ToArray()).Grid(0, 1, 1, 1));
        // The title wraps to at most two lines; the summary sits in its own viewport, sized by
        // ConfigureSummaryViewport on every render and kept up to date by the observer.
        var headline = Factories.VStack(4,
            Factories.TextBlock(task.Title).Set(ChatVisuals.StyleFlyoutHeading)
                .AutomationName(task.Title).ToolTip(task.Title).TextWrapping(TextWrapping.Wrap).MaxLines(2)
                .TextTrimming(TextTrimming.CharacterEllipsis).AutomationId("ChatTaskTitle"),
            Factories.ScrollViewer(
                    Factories.TextBlock(task.Tldr).Set(text => text.Style = (Style)Application.Current.Resources["ChatTaskSummaryStyle"])
                        .TextWrapping(TextWrapping.Wrap).IsTextSelectionEnabled(true).AutomationId("ChatTaskSummary")
                        .Margin(0, 0, 12, 0))
                .AutomationName(L("Summary", "Suggested task summary")).AutomationId("ChatTaskSummaryViewport")
                .Set(scroll =>
                {
                    ConfigureSummaryViewport(scroll, props.MaximumHeight);
                    // Also refreshes through the observer, so its summary subscription follows
                    // content that a render has replaced.
                    summaryObserver.Current?.Refresh();
                })
                .OnMountAdd(control =>
                {
                    var scroll = (ScrollViewer)control;
                    // The delegate reads Props when called, so a later change to MaximumHeight
                    // reaches refreshes started by events.
                    var observer = new SummaryViewportObserver(scroll, () => Props.MaximumHeight);
                    SummaryObservers.Add(control, observer);
                    summaryObserver.Current = observer;
                })
                .OnUnmountAdd(control =>
                {
                    // With no registered observer there is nothing to dispose or clear.
                    if (!SummaryObservers.TryGetValue(control, out var observer)) return;
                    observer.Dispose();
                    SummaryObservers.Remove(control);
                    // Clears the ref only if it still points at this observer, so an observer from
                    // a newer mount is not dropped.
                    if (ReferenceEquals(summaryObserver.Current, observer))
                        summaryObserver.Current = null;
                }));
        // The label and glyph follow the open state, and the same label is used for the automation
        // name and for width measurement.
        var instructionLabel = instructions ? L("HideInstructions", "Hide instructions") : L("Instructions", "Show instructions");
        var disclosure = Factories.ToggleButton(
                Factories.HStack(6,
                    Glyph(instructions ? "\uE70D" : "\uE76C", 12),
                    Factories.TextBlock(instructionLabel).FontSize(12).FontWeight(Microsoft.UI.Text.FontWeights.Normal)),
                instructions, value => { props.Draft.Instructions = value; updateInstructions(value); })
            .AutomationId("ChatTaskInstructions").AutomationName(instructionLabel)
            .Set(toggle =>
            {
                // Use the same text metrics as the rendered label so localized
                // labels cannot overflow the disclosure.
                toggle.Style = (Style)Application.Current.Resources["ChatTaskDisclosureStyle"];
                KeepFocusInside(toggle);
                // Sets MinWidth from the current label on each render, so switching between show
                // and hide labels resizes the button.
                SizeDisclosure(toggle, instructionLabel);
            })
            .ThemedCorner(4)
            .HAlign(HorizontalAlignment.Left)
            .WithKey("task-instructions-toggle");

        // The path strip and the prompt box are shown only while instructions are open; the path
        // has rounded top corners only, and the prompt's -4 top margin tucks it under the path.
        // The prompt scrolls beyond 144.
        var body = new List<Element>
        {
            Factories.Border(
                    Factories.ScrollViewer(
                            Factories.TextBlock(task.Cwd).FontFamily(ChatVisuals.CodeFontFamily).Set(ChatVisuals.ApplyCodeFont).FollowCodeFont()
                                .FontSize(11).FontWeight(Microsoft.UI.Text.FontWeights.Normal).IsTextSelectionEnabled(true)
                                .TextWrapping(TextWrapping.NoWrap).Set(ChatVisuals.StylePrimaryText).Padding(10, 7))
                        .Set(scroll =>
                        {
                            // Keep the path on one line; it scrolls horizontally.
                            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                            scroll.HorizontalScrollMode = ScrollMode.Enabled;
                            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                        }))
                .ThemedCorner(() => new Microsoft.UI.Xaml.CornerRadius(ChatVisuals.Corner(9), ChatVisuals.Corner(9), 0, 0))
                .Background(Theme.Ref("ChatTaskPathBrush"))
                .IsVisible(instructions).AutomationId("ChatTaskInstructionPath"),
            Factories.Border(
                    Factories.ScrollViewer(
                            Factories.TextBlock(task.Prompt).Set(ChatVisuals.StylePrimaryText).FontFamily(ChatVisuals.CodeFontFamily)
                                .Set(ChatVisuals.ApplyCodeFont).FollowCodeFont().FontSize(11).FontWeight(Microsoft.UI.Text.FontWeights.Normal)
                                .TextWrapping(TextWrapping.Wrap).IsTextSelectionEnabled(true).IsVisible(instructions).Padding(12))
                        .MaxHeight(144).Set(scroll => scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled))
                .ThemedCorner(8).Background(Theme.Ref("ChatTaskPromptBrush"))
                .Margin(0, -4, 0, 0).IsVisible(instructions),
        };
        // Each notice is added to the body as an assertive live region, so the order of the calls
        // below sets their order on screen.
        void ErrorNotice(string text) => body.Add(Factories.Border(
                Factories.TextBlock(text).Set(ChatVisuals.StylePrimaryText).TextWrapping(TextWrapping.Wrap)
                    .LiveRegion(AutomationLiveSetting.Assertive))
            .Padding(8).ThemedCorner(8).Background(Theme.Ref("InfoBarErrorSeverityBackgroundBrush")));
        if (copyFailed) ErrorNotice(L("CopyFailed", "Instructions could not be copied."));
        if (card.DismissFailed) ErrorNotice(L("DismissFailed", "The task could not be dismissed. Try again."));
        // While the cloud form is open, the same notice comes from the cloud branch of the footer
        // chain instead.
        if (card.CloudProfileRequired && !cloudOpen)
        {
            ErrorNotice(L("CloudProfileRequired", "Choose a configured cloud profile. The task has not started."));
        }
        // Offers a retry link that calls RefreshAsync on the coordinator.
        if (props.RefreshFailed)
        {
            body.Add(Factories.VStack(4,
                Factories.TextBlock(L("RefreshFailed", "Suggested tasks could not be refreshed.")).Set(ChatVisuals.StyleSecondaryText).TextWrapping(TextWrapping.Wrap),
                Factories.HyperlinkButton(L("Refresh", "Refresh tasks"), onClick: () => props.Coordinator.RefreshAsync())
                    .Padding(4, 2, 4, 2).MinHeight(32).AutomationName(L("Refresh", "Refresh tasks")).Set(KeepFocusInside)
                    .HAlign(HorizontalAlignment.Left)));
        }

        // Exactly one branch below sets the footer, checked in order: started, starting,
        // unconfirmed attempt, repository needed, cloud form, default launch; a card with both
        // StartedKey and an Attempt shows only the started text.
        Element? footer;
        if (card.StartedKey is not null)
        {
            footer = Factories.TextBlock(L("Started", "Task started. Find it in Sessions.")).Set(ChatVisuals.StylePrimaryText)
                .TextWrapping(TextWrapping.Wrap).LiveRegion(AutomationLiveSetting.Polite);
        }
        else if (card.Busy && card.Attempt is not null)
        {
            footer = Factories.TextBlock(L("Starting", "Starting task...")).Set(ChatVisuals.StylePrimaryText)
                .TextWrapping(TextWrapping.Wrap).AutomationId("ChatTaskStarting")
                .AutomationName(L("Starting", "Starting task..."))
                .LiveRegion(AutomationLiveSetting.Polite);
        }
        else if (card.Attempt is not null && !card.Busy)
        {
            // Retry resubmits the stored Attempt object itself, which is why the text says it
            // checks the same task.
            ErrorNotice(L("Unconfirmed", "The task start was not confirmed. Retrying checks the same task, not a new task. After reconnecting, check Sessions or web chat."));
            body.Add(Factories.TextBlock(L("HideHelp", "Hide this notice locally. The task outcome remains unknown.")).Set(ChatVisuals.StyleSecondaryText).TextWrapping(TextWrapping.Wrap));
            footer = Factories.HStack(6,
                Factories.Button(L("Hide", "Hide locally"), () => props.Coordinator.HideLocally(task.Id))
                    .SubtleButton().Set(KeepFocusInside).IsEnabled(props.CanHideLocally),
                Primary(L("Retry", "Retry same task"), () => props.Coordinator.AcceptAsync(card.Attempt)).IsEnabled(props.Enabled && props.CanAccept));
        }
        else if (card.RepositoryRequired)
        {
            // The first press opens the path form; the next press launches a worktree with the
            // trimmed path and stays disabled while the path is blank or whitespace.
            ErrorNotice(L("RepositoryRequired", "Enter an absolute repository path on the Gateway with a commit. The task has not started."));
            if (repositoryOpen)
            {
                body.Add(Factories.VStack(6,
                    Factories.TextBox(cwd, value => { props.Draft.Cwd = value; updateCwd(value); }).Header(L("Repository", "Repository path on Gateway"))
                        .AutomationName(L("Repository", "Repository path on Gateway")).MaxLength(4096),
                    Factories.Button(L("Cancel", "Cancel"), () => SetRepositoryOpen(false)).SubtleButton().Set(KeepFocusInside).HAlign(HorizontalAlignment.Left)));
            }
            footer = repositoryOpen
                ? Primary(L("Worktree", "Start in a new worktree"), () => props.Coordinator.AcceptAsync(new GatewayTaskAcceptance(task.Id, "worktree", Cwd: cwd.Trim())))
                    .IsEnabled(props.Enabled && props.CanAccept && !string.IsNullOrWhiteSpace(cwd))
                : Primary(L("ChooseRepository", "Choose repository"), () => SetRepositoryOpen(true)).IsEnabled(props.Enabled && props.CanAccept);
        }
        else if (cloudOpen)
        {
            // Repeats the profile notice above the form, since the earlier check shows it only
            // while the form is closed.
            if (card.CloudProfileRequired)
                ErrorNotice(L("CloudProfileRequired", "Choose a configured cloud profile. The task has not started."));
            body.Add(Factories.VStack(6,
                Factories.TextBox(profile, value => { props.Draft.Profile = value; updateProfile(value); }).Header(L("CloudProfile", "Configured cloud profile ID"))
                    .AutomationName(L("CloudProfile", "Configured cloud profile ID")).MaxLength(128),
                Factories.Button(L("Cancel", "Cancel"), () => SetCloudOpen(false)).SubtleButton().Set(KeepFocusInside).HAlign(HorizontalAlignment.Left)));
            // The trimmed profile is passed as the third positional argument; launch also requires
            // cloud support and a non-blank profile.
            footer = Primary(L("Cloud", "Start in cloud"), () => props.Coordinator.AcceptAsync(new GatewayTaskAcceptance(task.Id, "cloud", profile.Trim())))
                .IsEnabled(props.Enabled && props.CanAccept && props.CloudSupported && !string.IsNullOrWhiteSpace(profile));
        }
        else
        {
            // The reason text is shown in the body only when accepting is not allowed, and it is
            // also the launch tooltip in that case.
            var reason = props.AdministratorRequired
                ? L("AdministratorRequired", "Administrator access to the Gateway is required to start suggested tasks.")
                : L("Compatibility", "Update the Gateway or use web chat to launch this task.");
            if (!props.CanAccept)
                body.Add(Factories.TextBlock(reason).Set(ChatVisuals.StyleSecondaryText).TextWrapping(TextWrapping.Wrap));
            // With commands unavailable, still disable the visual default.
            // The unavailable policy is explained by the body notice above
            // and the tooltip, not by the accessibility name.
            var localLaunch = Primary(L("Local", "Start in a new session"), () => props.Coordinator.AcceptAsync(new GatewayTaskAcceptance(task.Id, "local")), true, props.Enabled && props.CanAccept)
                .ThemedCorner(() => new Microsoft.UI.Xaml.CornerRadius(ChatVisuals.Corner(10), 0, 0, ChatVisuals.Corner(10)))
                .IsEnabled(props.Enabled && props.CanAccept)
                .Set(button => SetLaunchTooltip(button, props.CanAccept, reason));
            // Right half of the split button: it has no click action of its own and opens the
            // shared mode menu assigned to its Flyout.
            var launchOptions = PrimaryGlyph("\uE70D", L("Options", "Choose where to start the task"), "ChatTaskLaunchOptions",
                props.Enabled && props.CanAccept)
                .ThemedCorner(() => new Microsoft.UI.Xaml.CornerRadius(0, ChatVisuals.Corner(10), ChatVisuals.Corner(10), 0)).Width(32)
                .IsEnabled(props.Enabled && props.CanAccept)
                .Set(button => button.Flyout = menu)
                .Set(button => SetLaunchTooltip(button, props.CanAccept, reason))
                .OnMountAdd(control => anchor.Current = (Button)control);
            footer = Factories.HStack(0, localLaunch, launchOptions);
        }

        // Every branch above assigns footer, so it is set here; it is aligned to the right edge.
        var footerHost = footer.HAlign(HorizontalAlignment.Right);
        // With WholeCardScroll the body does not scroll itself and its row is Auto, leaving
        // scrolling to the card's container; otherwise the row is Star and the body scrolls inside
        // a card capped at MaximumHeight - 30, never below 80 (300 gives 270, 90 gives 80).
        var content = Factories.ScrollViewer(
                Factories.VStack(6, body.ToArray()).Margin(0, 0, 12, 0))
            .Set(scroll =>
            {
                scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scroll.VerticalScrollBarVisibility = props.WholeCardScroll
                    ? ScrollBarVisibility.Disabled
                    : ScrollBarVisibility.Auto;
                scroll.VerticalScrollMode = props.WholeCardScroll
                    ? ScrollMode.Disabled
                    : ScrollMode.Enabled;
            });

        // The root automation id ends with the task id; UpdateSummaryTabStop finds the card's root
        // by this id's prefix.
        return Factories.Border(Factories.Grid([GridSize.Star(1)],
            [GridSize.Auto, GridSize.Auto, GridSize.Auto, props.WholeCardScroll ? GridSize.Auto : GridSize.Star(1), GridSize.Auto],
            header.Grid(0, 0, 1, 1),
            Microsoft.UI.Reactor.GridExtensions.Grid(headline.Margin(0, 6, 0, 2), 1, 0, 1, 1),
            Microsoft.UI.Reactor.GridExtensions.Grid(disclosure, 2, 0, 1, 1),
            Microsoft.UI.Reactor.GridExtensions.Grid(content.Margin(0, 2, 0, 6).AutomationId("ChatTaskBody"), 3, 0, 1, 1),
            Microsoft.UI.Reactor.GridExtensions.Grid(footerHost, 4, 0, 1, 1))
            .MaxHeight(props.WholeCardScroll
                ? double.PositiveInfinity
                : Math.Max(80, props.MaximumHeight - 30)))
            .Padding(16, 14, 16, 14).ThemedCorner(16).BorderThickness(1).Set(StyleCard)
            .AutomationId("ChatTaskSuggestion_" + task.Id);
    }

    /// <summary>
    /// Acts only when the pending request names this button's direction and targets this card.
    /// </summary>
    private void RestoreNavigationFocus(Microsoft.UI.Xaml.Controls.Button button, string id)
    {
        var request = Props.NavigationFocus;
        if (request is null || request.Direction != id || request.TargetTaskId != Props.Card.Suggestion.Id) return;
        void Restore()
        {
            // Rechecks on the dispatcher that the button is still loaded, the card still shows the
            // target task, the request generation is unchanged and the props accept consuming it;
            // only then does focus move.
            button.DispatcherQueue.TryEnqueue(() =>
            {
                var currentProps = Props;
                if (!button.IsLoaded ||
                    currentProps.Card.Suggestion.Id != request.TargetTaskId ||
                    currentProps.NavigationFocus?.Generation != request.Generation ||
                    !currentProps.ConsumeNavigationFocus(request)) return;
                button.Focus(FocusState.Programmatic);
            });
        }

        if (button.IsLoaded)
        {
            Restore();
        }
        else
        {
            // The handler removes itself first, so it runs on the first Loaded only.
            button.Loaded += OnLoaded;

            void OnLoaded(object sender, RoutedEventArgs args)
            {
                button.Loaded -= OnLoaded;
                Restore();
            }
        }
    }

    /// <summary>
    /// Icon glyphs are hidden from accessibility; the buttons that contain them carry their own
    /// names.
    /// </summary>
    private static Element Glyph(string glyph, double size = 14)
        => Factories.TextBlock(glyph).FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
            .FontSize(size).AccessibilityHidden();

    /// <summary>
    /// A square 32 by 32 subtle button whose label serves as both its automation name and its
    /// tooltip.
    /// </summary>
    private static Microsoft.UI.Reactor.Core.ButtonElement IconButton(string glyph, string label, string id, System.Action click)
        => Factories.Button(Glyph(glyph), click).SubtleButton()
            .Width(32).Height(32).Padding(0).ThemedCorner(8)
            .AutomationId(id).AutomationName(label).Set(KeepFocusInside).ToolTip(label);

    /// <summary>
    /// With play set, a glyph comes before the label; accent picks the accent or default button
    /// style.
    /// </summary>
    private static Microsoft.UI.Reactor.Core.ButtonElement Primary(
        string label, System.Action click, bool play = false, bool accent = true)
    {
        Element content = play
            ? Factories.HStack(5, Glyph("\uE768", 12).VAlign(VerticalAlignment.Center),
                Factories.TextBlock(label).VAlign(VerticalAlignment.Center))
            : Factories.TextBlock(label);
        return Factories.Button(content, click).AutomationName(label).MinHeight(34).Padding(12, 0, 12, 0)
            .Set(button => StylePrimary(button, accent)).Set(KeepFocusInside);
    }

    /// <summary>
    /// Passes no click action; it relies on a Flyout the caller assigns.
    /// </summary>
    private static Microsoft.UI.Reactor.Core.ButtonElement PrimaryGlyph(
        string glyph, string label, string id, bool accent)
        => Factories.Button(Glyph(glyph, 12), null).AutomationId(id).AutomationName(label)
            .MinHeight(34).Padding(0)
            .Set(button => StylePrimary(button, accent)).Set(KeepFocusInside);

    /// <summary>
    /// MinWidth is the label's rounded-up width plus 30; a label measuring 90.2 gives 121.
    /// </summary>
    private static void SizeDisclosure(
        Microsoft.UI.Xaml.Controls.Primitives.ToggleButton control, string label)
    {
        // One unbounded plain measurement plus the button padding and arrow
        // sizing makes short and long localized labels both fit.
        var measurement = new TextBlock
        {
            Text = label,
            FontFamily = control.FontFamily,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.Normal
        };
        measurement.Measure(new global::Windows.Foundation.Size(
            double.PositiveInfinity, double.PositiveInfinity));
        control.MinWidth = Math.Ceiling(measurement.DesiredSize.Width) + 12 + 6 + 12;
    }

    // Limit the summary viewport to whole text lines, at most five.
    private static void ConfigureSummaryViewport(ScrollViewer scroll, double maximumHeight)
    {
        scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        scroll.VerticalScrollMode = ScrollMode.Enabled;
        // Content other than a TextBlock gets only the scroll settings above.
        if (scroll.Content is not TextBlock text) return;
        // Measures one line of sample text with the summary's font settings to find the height of
        // a single line.
        var lineProvider = new TextBlock
        {
            Text = "Mg",
            Style = text.Style,
            FontFamily = text.FontFamily,
            FontSize = text.FontSize,
            FontWeight = text.FontWeight,
            CharacterSpacing = text.CharacterSpacing,
            TextWrapping = TextWrapping.NoWrap,
            LineStackingStrategy = LineStackingStrategy.MaxHeight,
            IsTextScaleFactorEnabled = text.IsTextScaleFactorEnabled,
            Language = text.Language
        };
        lineProvider.Measure(new global::Windows.Foundation.Size(
            double.PositiveInfinity, double.PositiveInfinity));
        // At least 1, so the division below never divides by zero.
        var lineHeight = Math.Max(1, Math.Ceiling(lineProvider.DesiredSize.Height));
        // A fixed line height with BlockLineHeight stacking makes every line the same height, so a
        // cap that is a whole number of lines cuts off no line partway.
        if (text.LineHeight != lineHeight) text.LineHeight = lineHeight;
        if (text.LineStackingStrategy != LineStackingStrategy.BlockLineHeight)
            text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        // At 290 or more a quarter of the maximum height is used, below it a tenth. With line
        // height 20: 400 gives floor(100/20) = 5 lines = 100; 200 gives 1 line = 20; 100 gives 0,
        // raised to 1 line.
        var summaryFraction = maximumHeight >= 290 ? 0.25 : 0.1;
        var visibleLimit = Math.Clamp(
            Math.Floor(maximumHeight * summaryFraction / lineHeight), 1, 5) * lineHeight;
        // Assigning only on a change avoids raising SizeChanged, which would queue yet another
        // observer refresh.
        if (scroll.MaxHeight != visibleLimit) scroll.MaxHeight = visibleLimit;
        UpdateSummaryTabStop(scroll);
        KeepFocusInside(scroll);
    }

    /// <summary>
    /// Uses the app's chosen language when it names a known culture, and otherwise falls back to
    /// the thread's UI culture.
    /// </summary>
    private static CultureInfo EffectiveUiCulture()
    {
        try { return CultureInfo.GetCultureInfo(LocalizationHelper.CurrentLanguage); }
        catch (CultureNotFoundException) { return CultureInfo.CurrentUICulture; }
    }

    private static void UpdateSummaryTabStop(ScrollViewer scroll)
    {
        // The viewport is a tab stop only when more than half a pixel can be scrolled, so keyboard
        // users can reach and scroll an overflowing summary.
        var scrollable = scroll.ScrollableHeight > .5;
        if (scroll.IsTabStop == scrollable) return;
        scroll.IsTabStop = scrollable;
        // A focused viewport that stops being a tab stop hands focus to the
        // instructions disclosure of the same card.
        if (!scrollable && scroll.XamlRoot is { } root &&
            FocusManager.GetFocusedElement(root) == scroll)
        {
            // Walks up the visual tree to the card root, identified by the automation id prefix
            // set in Render.
            DependencyObject? current = scroll;
            while (current is not null &&
                   !AutomationProperties.GetAutomationId(current)
                       .StartsWith("ChatTaskSuggestion_", StringComparison.Ordinal))
            {
                current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
            }
            // If no card root or disclosure is found, focus is left alone.
            if (current is FrameworkElement card &&
                ChatMotion.FindByAutomationId(card, "ChatTaskInstructions") is Microsoft.UI.Xaml.Controls.Control instructions)
            {
                instructions.Focus(FocusState.Programmatic);
            }
        }
    }

    private static void SetLaunchTooltip(Microsoft.UI.Xaml.Controls.Button button, bool canAccept, string reason)
    {
        // Use an absent tooltip when there is no unavailable reason to show.
        if (canAccept) button.ClearValue(Microsoft.UI.Xaml.Controls.ToolTipService.ToolTipProperty);
        else Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, reason);
    }

    // Accent actions use the accent button style; others use the default one.
    private static void StylePrimary(Microsoft.UI.Xaml.Controls.Button button, bool accent)
    {
        button.Style = (Style)Application.Current.Resources[accent ? "AccentButtonStyle" : "DefaultButtonStyle"];
    }

    /// <summary>
    /// Styles the outer card border from the app resource of that name.
    /// </summary>
    internal static void StyleCard(Microsoft.UI.Xaml.Controls.Border border)
    {
        border.Style = (Style)Application.Current.Resources["ChatTaskCardStyle"];
    }

    /// <summary>
    /// A zero focus-visual margin keeps the focus rectangle on the control's bounds.
    /// </summary>
    internal static void KeepFocusInside(Microsoft.UI.Xaml.Controls.Control control)
    {
        control.FocusVisualMargin = new Thickness(0);
    }

    /// <summary>
    /// Looks up a localized string by key through the panel, with the given fallback text.
    /// </summary>
    private static string L(string key, string fallback) => ReactorTaskSuggestionPanel.L(key, fallback);
}
