/*
 * Hosts the settings area as a navigation pane beside a content frame, turning tags into pages and
 * reporting to its owner through delegate properties. ShowSection activates the view and
 * NavigateInternal resolves a tag to a page type. OnContentFrameNavigated then records the tag and
 * agent, initializes the page, applies the top inset and arms a readiness source.
 * WaitForCurrentContentReadyAsync and the accessibility page-ready signal both read that source.
 * App-state and notification-service events are queued onto the dispatcher and drive gateway nav
 * visibility, the agent sub-items and an info bar. Dispose detaches those handlers, and
 * Deactivate, which Dispose also calls, releases the hosted page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Dispatching;
using NavigationViewItem = Microsoft.UI.Xaml.Controls.NavigationViewItem;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using EvdeVio.Presentation;
using EvdeVio.Helpers;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using EvdeVio.Pages;
using EvdeVio.Services;

namespace EvdeVio.Controls;

/// <summary>
/// SettingsShellView — one-window settings shell.
/// </summary>
internal sealed partial class SettingsShellView : UserControl
{
    /// <summary>
    /// The cast runs on every read and throws if the current application is not an App.
    /// </summary>
    private static App CurrentApp => (App)Microsoft.UI.Xaml.Application.Current;

    // ---- Fields ----

    private string _currentAgentId = "main";
    private AppState? _appModel;
    private AppNotificationService? _appNotificationService;
    /// <summary>
    /// Kept so that a user closing the info bar can hand the last rendered snapshot to the
    /// presenter's HideActiveNotifications.
    /// </summary>
    private AppNotificationSnapshot? _lastAppNotificationSnapshot;
    private readonly AppNotificationInfoBarPresenter _appNotificationInfoBarPresenter = new();
    /// <summary>
    /// Keeps the agent rows under the Agents group keyed by id across rebuilds;
    /// RebuildAgentNavItems is its only user.
    /// </summary>
    private readonly KeyedMenuRows _agentNavRows = new(false);
    /// <summary>
    /// Starts as Hidden and returns to Hidden whenever the bar is hidden. Its notification id is
    /// passed back into the next Present call.
    /// </summary>
    private AppNotificationInfoBarPresentation _currentAppNotificationPresentation = AppNotificationInfoBarPresentation.Hidden;
    /// <summary>
    /// Raised only while HideAppNotificationInfoBar closes the bar itself, so the Closed handler
    /// does not treat that close as a user dismissal.
    /// </summary>
    private bool _suppressAppNotificationClosed;
    /// <summary>
    /// Readiness of the hosted page. It starts completed, so a wait before any navigation returns
    /// at once. Each real navigation swaps in a fresh pending source, and completion callbacks
    /// compare by reference to ignore sources that have been replaced.
    /// </summary>
    private TaskCompletionSource<bool> _contentReady = CreateCompletedContentReady();
    private bool _disposed;
    /// <summary>
    /// True from ShowSection until Deactivate. The readiness poll, search reveals and the back
    /// button all refuse to act while it is false.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Used by UpdatePageAllocation only while ContentOnly is true; set through
    /// SetHostContentTopInset.
    /// </summary>
    private double _hostContentTopInset;
    /// <summary>
    /// Created on the first scheduled hide and reused afterwards. It is stopped on every show or
    /// hide decision and on Dispose.
    /// </summary>
    private DispatcherQueueTimer? _gatewayNavHideTimer;
    /// <summary>
    /// Shows, cancels or defers the command search flyout; assigned in the constructor.
    /// </summary>
    private readonly FlyoutShowRequest _commandSearchShow;
    private readonly string _backToAppToolTip;

    /// <summary>
    /// Inner grid of the NavigationView template, found by name once the view loads. While it is
    /// null, ApplyContentSurface does nothing.
    /// </summary>
    private Grid? _navContentGrid;
    /// <summary>
    /// Records whether the surface brushes are currently cleared. ApplyContentSurface acts only
    /// when this differs from ContentOnly.
    /// </summary>
    private bool _contentSurfaceRemoved;

    private static readonly TimeSpan AccessibilityReadyPollInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Assigned once in the static constructor from the environment.
    /// </summary>
    private static readonly TimeSpan AccessibilityReadySettleTimeout;
    /// <summary>
    /// The single live readiness poll; each PublishAccessibilityReadyWhenSettled call stops and
    /// replaces it.
    /// </summary>
    private DispatcherQueueTimer? _accessibilityReadyTimer;

    // ---- Page navigation ----

    private string? _currentNavTag;
    /// <summary>
    /// Makes NavView_SelectionChanged ignore a selection that SyncNavSelection sets in code, so
    /// that selection does not start a second navigation.
    /// </summary>
    private bool _syncingNavSelection;

    static SettingsShellView()
    {
        const string SettleMillisecondsVariable = "SELVAVIA_ACCESSIBILITY_READY_SETTLE_MS";
        // A missing, non-numeric, zero or negative value falls back to 5 seconds. For example,
        // "1500" gives 1.5 s and "0" gives 5 s.
        AccessibilityReadySettleTimeout = int.TryParse(
            Environment.GetEnvironmentVariable(SettleMillisecondsVariable),
            out var configuredMilliseconds) && configuredMilliseconds > 0
            ? TimeSpan.FromMilliseconds(configuredMilliseconds)
            : TimeSpan.FromSeconds(5);
    }

    public string? CurrentAgentId => _currentAgentId;
    internal AppState? AppModel { get => _appModel; set => _appModel = value; }
    internal HubSearchController? SearchController { get; set; }
    internal Action<HubSearchTarget>? SearchNavigation { get; set; }
    internal WorkspacePaneFooter Footer => PaneFooterControl;
    /// <summary>
    /// Anchor for the command search flyout: the search button while the pane is open, otherwise
    /// the pane toggle button.
    /// </summary>
    private FrameworkElement SearchAnchor => NavView.IsPaneOpen ? SettingsSearchButton : NavPaneToggleButton;

    /// <summary>
    /// Raised by editor surfaces after they persist settings.
    /// </summary>
    public event EventHandler? SettingsSaved;

    /// <summary>Raised by any editor surface that persists. See <see cref="SettingsSaved"/>.</summary>
    public void RaiseSettingsSaved() => SettingsSaved?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Owner callbacks, each wired by the owner after construction. Most are null-checked at the
    /// call site, so an unset one makes its action a no-op.
    /// </summary>
    internal Action<string>? NavigateRequested { get; set; }
    internal Action? PageNavigationChanged { get; set; }
    internal Action? PageContentChanged { get; set; }
    internal Action<string>? WorkspaceRouteRequested { get; set; }
    /// <summary>
    /// When unset, OnBackToAppClick falls back to NavigateTo("chat").
    /// </summary>
    internal Action? ExitRequested { get; set; }
    /// <summary>
    /// Takes a predicate naming the tags to drop and a fallback tag. Callers pass "settings",
    /// "connection", or a fallback supplied by PruneUnavailableGatewayEntries.
    /// </summary>
    internal Action<Func<string, bool>, string?>? PruneRequested { get; set; }
    /// <summary>
    /// When unset, the flyout relay calls OpenCommandCenter instead.
    /// </summary>
    internal Action? CommandCenterRequested { get; set; }

    // ---- Constructor ----

    public SettingsShellView()
    {
        InitializeComponent();

        CommandSearchFlyout.FlyoutPresenterStyle = SearchHost.CreatePresenterStyle();

        // Stop the navigation journal; surfaces always snapshot their state.
        ContentFrame.IsNavigationStackEnabled = false;

        // Localize the title-bar search button.
        var searchLabel = LocalizationHelper.GetString("TitleSearchBox.PlaceholderText");
        // The same localized string serves as both the accessible name and the tooltip of the
        // search button.
        AutomationProperties.SetName(SettingsSearchButton, searchLabel);
        ToolTipService.SetToolTip(SettingsSearchButton, searchLabel);

        var backLabel = LocalizationHelper.GetString("SettingsShell_BackToApp");
        var altZHint = LocalizationHelper.GetString("SettingsShell_BackToAppKeyHint");
        BackToAppLabel.Text = backLabel;
        BackToAppKeyHintText.Text = altZHint;
        AutomationProperties.SetName(BackToAppButton, backLabel);
        AutomationProperties.SetAcceleratorKey(BackToAppButton, altZHint);
        // Combined as "label (hint)". UpdatePaneChrome shows this tooltip only while the pane is
        // collapsed and the label is hidden.
        _backToAppToolTip = $"{backLabel} ({altZHint})";

        // Localize custom header bar
        SettingsTitle.Text = LocalizationHelper.GetString("SettingsShell_Title");

        // Keep the pane chrome in step with the pane's open state.
        NavView.RegisterPropertyChangedCallback(NavigationView.IsPaneOpenProperty, (_, _) => UpdatePaneChrome());
        // Called once so the chrome matches the initial pane state before any change callback
        // fires.
        UpdatePaneChrome();
        // PruneRequested is still unset during construction, so only the diagnostics item's
        // visibility takes effect here.
        RefreshDiagnosticsNavVisibility();

        // On a high-contrast theme the image icons are swapped for font glyphs
        // (the ThemeDictionaries key is the contract).
        ApplyHighContrastFallbackIfNeeded();

        // The pane width follows the root grid's width; see OnRootGridSizeChanged.
        RootGrid.SizeChanged += OnRootGridSizeChanged;

        // Assigned here rather than declared at the field so the relay can
        // name a method of this class.
        _commandSearchShow = new FlyoutShowRequest(CommandSearchFlyout, () => (CommandCenterRequested ?? OpenCommandCenter)());
    }

    public void RefreshDiagnosticsNavVisibility()
    {
        // When DiagnosticsGate is visible, the item shows and nothing is pruned.
        var visible = DiagnosticsGate.IsVisible;
        NavDiagnostics.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible) return;

        // Asks the owner to drop exact "debug" entries, with "settings" as the fallback
        // destination.
        PruneRequested?.Invoke(tag => string.Equals(tag, "debug", StringComparison.Ordinal), "settings");
    }

    // ---- App state binding ----

    internal void BindToAppState()
    {
        if (_appModel is null) return;
        // Removing the handler before adding it keeps exactly one subscription when BindToAppState
        // runs more than once.
        _appModel.PropertyChanged -= OnAppModelChanged;
        _appModel.PropertyChanged += OnAppModelChanged;

        // Passes debounceDisconnected: false, so the initial status is applied without the delayed
        // hide that later status changes can get.
        ScheduleGatewayNavVisibilityForStatus(_appModel.Status, debounceDisconnected: false);

        // Build agents nav items from Gateway data.
        if (_appModel.AgentsList is { } agentsData)
            RebuildAgentNavItems(agentsData);
    }

    internal void BindAppNotifications(AppNotificationService service)
    {
        // Moves the Changed subscription off any earlier service before taking the new one. The
        // current snapshot is then rendered at once.
        if (_appNotificationService is not null)
            _appNotificationService.Changed -= OnAppNotificationChanged;

        _appNotificationService = service;
        _appNotificationService.Changed += OnAppNotificationChanged;
        RenderAppNotification(service.Snapshot);
    }

    // ---- Dispose ----

    internal void Dispose()
    {
        // Idempotent; a second call returns immediately.
        if (_disposed) return;
        _disposed = true;
        // The owner callbacks are cleared so no later path reaches the owner.
        PageNavigationChanged = null;
        PageContentChanged = null;
        // Deactivate first so the hosted page is released before teardown.
        Deactivate();
        // Also releases waiters when Deactivate returned early because nothing was shown.
        _contentReady.TrySetResult(true);
        // Stops a pending delayed hide so its tick cannot run against a disposed view.
        _gatewayNavHideTimer?.Stop();
        if (_appNotificationService is not null)
            _appNotificationService.Changed -= OnAppNotificationChanged;
        if (_appModel is not null)
            _appModel.PropertyChanged -= OnAppModelChanged;
        _appNotificationService = null;
    }

    private void OnAppNotificationChanged(object? sender, AppNotificationChangedEventArgs args)
    {
        // Changes are rendered on this view's dispatcher. If there is no queue, nothing renders,
        // and a render queued before Dispose is dropped.
        DispatcherQueue?.TryEnqueue(() =>
        {
            if (_disposed) return;
            RenderAppNotification(args.Snapshot);
        });
    }

    private void RenderAppNotification(AppNotificationSnapshot snapshot)
    {
        // Stored before presenting so that a later user close can hide what this snapshot shows.
        _lastAppNotificationSnapshot = snapshot;
        // The presenter receives the snapshot, the id on screen, whether the bar is open, the
        // current tag and the localized show-more label. It returns the presentation to display.
        _currentAppNotificationPresentation = _appNotificationInfoBarPresenter.Present(
            snapshot,
            _currentAppNotificationPresentation.Notification?.Id,
            AppNotificationInfoBar.IsOpen,
            _currentNavTag,
            LocalizationHelper.GetString("AppNotification_ShowMore"));
        if (!_currentAppNotificationPresentation.IsVisible)
        {
            HideAppNotificationInfoBar();
            return;
        }

        // A visible presentation carries a notification, so the non-null assertion holds on this
        // path.
        var notification = _currentAppNotificationPresentation.Notification!;

        AppNotificationInfoBar.Visibility = Visibility.Visible;
        AppNotificationInfoBar.Severity = ToInfoBarSeverity(_currentAppNotificationPresentation.Severity);
        AppNotificationInfoBar.Title = notification.Title;
        AppNotificationInfoBar.Message = notification.Message;

        var action = _currentAppNotificationPresentation.Action;
        // The button shows only for an action kind other than None, with the label and enabled
        // state the presenter chose.
        if (action.Kind != AppNotificationInfoBarActionKind.None)
        {
            AppNotificationActionButton.Content = action.Label;
            AppNotificationActionButton.Visibility = Visibility.Visible;
            AppNotificationActionButton.IsEnabled = action.IsEnabled;
        }
        else
        {
            AppNotificationActionButton.Visibility = Visibility.Collapsed;
            // Re-enabled while collapsed so the next presentation starts from an enabled button.
            AppNotificationActionButton.IsEnabled = true;
        }

        AppNotificationInfoBar.IsOpen = true;
    }

    private void HideAppNotificationInfoBar()
    {
        // The flag brackets the IsOpen change so OnAppNotificationInfoBarClosed returns early
        // instead of hiding the active notifications.
        _suppressAppNotificationClosed = true;
        AppNotificationInfoBar.IsOpen = false;
        AppNotificationInfoBar.Visibility = Visibility.Collapsed;
        AppNotificationInfoBar.Title = string.Empty;
        AppNotificationInfoBar.Message = string.Empty;
        AppNotificationActionButton.Visibility = Visibility.Collapsed;
        _currentAppNotificationPresentation = AppNotificationInfoBarPresentation.Hidden;
        _suppressAppNotificationClosed = false;
        // The button is left enabled, matching the collapsed state RenderAppNotification uses.
        AppNotificationActionButton.IsEnabled = true;
    }

    private void UpdateAppNotificationActionEnabledState()
    {
        // Recomputes only the action's enabled state for the new tag and leaves the rest of the
        // presentation as it is. It runs after navigation and after Deactivate.
        _currentAppNotificationPresentation = _appNotificationInfoBarPresenter.UpdateCurrentTag(_currentAppNotificationPresentation, _currentNavTag);
        AppNotificationActionButton.IsEnabled = _currentAppNotificationPresentation.Action.IsEnabled;
    }

    /// <summary>
    /// Any severity not listed, including future ones, maps to Informational.
    /// </summary>
    private static InfoBarSeverity ToInfoBarSeverity(AppNotificationInfoBarSeverity severity) => severity switch
    {
        AppNotificationInfoBarSeverity.Success => InfoBarSeverity.Success,
        AppNotificationInfoBarSeverity.Warning => InfoBarSeverity.Warning,
        AppNotificationInfoBarSeverity.Error => InfoBarSeverity.Error,
        _ => InfoBarSeverity.Informational,
    };

    private void OnAppNotificationInfoBarClosed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        // Ignores closes this class makes itself.
        if (_suppressAppNotificationClosed) return;

        // A user close tells the presenter to hide the notifications active in the last snapshot,
        // then clears the bar.
        if (_lastAppNotificationSnapshot is not null)
            _appNotificationInfoBarPresenter.HideActiveNotifications(_lastAppNotificationSnapshot);
        HideAppNotificationInfoBar();
    }

    private void OnAppNotificationActionButtonClick(object sender, RoutedEventArgs args)
    {
        // ShowMore opens the notifications section through the normal NavigateTo routing.
        if (_currentAppNotificationPresentation.Action.Kind == AppNotificationInfoBarActionKind.ShowMore)
        {
            NavigateTo("notifications");
            return;
        }

        // A route action needs a non-empty route to proceed. The service then receives the
        // notification id together with the app's TryNavigateAsync.
        if (_currentAppNotificationPresentation.Action is { Kind: AppNotificationInfoBarActionKind.NotificationRoute } action &&
            action.Route is { Length: > 0 } route)
        {
            // Copied to a local so the queued async call uses the service bound at click time.
            var notifications = _appNotificationService;
            if (notifications is not null)
            {
                var notificationId = _currentAppNotificationPresentation.Notification!.Id;
                // The click handler cannot await, so the async call runs under
                // AsyncEventHandlerGuard with a logger and the handler's name.
                SelvaVia.Shared.AsyncEventHandlerGuard.Run(() => notifications.NavigateActionAsync(notificationId, ((IAppCommands)CurrentApp).TryNavigateAsync), new AppLogger(), nameof(OnAppNotificationActionButtonClick));
            }
        }
    }

    private void OnAppModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events after disposal or before a model is bound are ignored.
        if (_disposed || _appModel is null) return;
        try
        {
            // Only Status and AgentsList are handled; other property names fall through.
            switch (e.PropertyName)
            {
                case "Status":
                    // The search results are refreshed first. Nav visibility is then queued again
                    // at low priority so it reads the model's updated Status, with the disconnect
                    // delay allowed.
                    DispatcherQueue?.TryEnqueue(() =>
                    {
                        if (_disposed) return;
                        SearchController?.Refresh();

                        // Re-resolve the next tick so the nav items see _appModel.Status already
                        // updated.
                        DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () =>
                        {
                            if (_disposed) return;
                            ScheduleGatewayNavVisibilityForStatus(_appModel.Status, debounceDisconnected: true);
                        });
                    });
                    break;

                case "AgentsList":
                    // The agent rows are rebuilt on the dispatcher from the model's current
                    // AgentsList, not from anything carried by the event.
                    DispatcherQueue?.TryEnqueue(() =>
                    {
                        if (_disposed) return;
                        if (_appModel.AgentsList is { } data)
                            RebuildAgentNavItems(data);
                    });
                    break;
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and rethrown, not swallowed.
            Logger.Warn($"[SettingsShellView] OnAppModelChanged({e.PropertyName}) failed: {ex.Message}");
            throw;
        }
    }

    internal void ApplyNavPaneState(SettingsManager settings)
    {
        // Copies the saved open state onto the pane.
        if (NavView != null)
            NavView.IsPaneOpen = settings.HubNavPaneOpen;
    }

    private void OnRootGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A quarter of the width, clamped to 200–260. For example, 800 wide gives 200, 1000 gives
        // 250, and 1200 gives 300, clamped to 260.
        var widthFourth = e.NewSize.Width * 0.25;
        NavView.OpenPaneLength = Math.Clamp(widthFourth, 200, 260);
    }

    private void OnNavContentHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip always matches the host's new size, so content cannot draw past the host's
        // bounds.
        NavContentClip.Rect = new global::Windows.Foundation.Rect(
            0,
            0,
            e.NewSize.Width,
            e.NewSize.Height);
    }

    private void OnNavPaneToggleButtonClick(object sender, RoutedEventArgs e)
    {
        NavView.IsPaneOpen = !NavView.IsPaneOpen;
        // The new pane state is persisted right after the toggle.
        PersistNavPaneState(NavView.IsPaneOpen);
    }

    private static void PersistNavPaneState(bool isOpen)
    {
        var app = CurrentApp;
        var settings = app.Settings;
        // Nothing is written when settings are absent or the value is unchanged.
        if (settings is null || settings.HubNavPaneOpen == isOpen) return;

        settings.HubNavPaneOpen = isOpen;
        // A failed save is swallowed; the setting keeps its new in-memory value.
        try { settings.Save(); } catch { /* in-memory state remains consistent */ }
    }

    private void UpdatePaneChrome()
    {
        var isOpen = NavView.IsPaneOpen;
        // The navigation actions, back label, key hint and title all show only while the pane is
        // open.
        SettingsNavigationActions.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;

        var exitVisibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
        BackToAppLabel.Visibility = exitVisibility;
        BackToAppKeyHint.Visibility = exitVisibility;
        SettingsTitle.Visibility = exitVisibility;

        // Keep one touch-sized target when collapsed, but anchor that target to the
        // leading edge; Stretch would center it over the whole navigation icon lane.
        BackToAppButton.Width = isOpen ? double.NaN : 40;
        BackToAppButton.HorizontalAlignment = isOpen ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        // The tooltip appears only in the collapsed state, where the label text is hidden.
        ToolTipService.SetToolTip(BackToAppButton, isOpen ? null : _backToAppToolTip);
        // The page top inset depends on whether the pane is open, so it is recomputed here.
        UpdatePageAllocation();

        // Footer flyouts are hidden only when the layout actually switches between Wide and Rail.
        if (PaneFooterControl.Layout != (NavView.IsPaneOpen ? WorkspacePaneFooterLayout.Wide : WorkspacePaneFooterLayout.Rail))
            PaneFooterControl.HideFlyouts();
        PaneFooterControl.Layout = NavView.IsPaneOpen
            ? WorkspacePaneFooterLayout.Wide
            : WorkspacePaneFooterLayout.Rail;
    }

    /// <summary>
    /// Both members act only when the frame holds a DashboardsPage; otherwise they return false.
    /// </summary>
    internal bool HasOpenDashboard => ContentFrame.Content is DashboardsPage page && page.HasOpenBoard;

    internal bool TryReturnToDashboardGallery() =>
        ContentFrame.Content is DashboardsPage page && page.TryReturnToGallery();

    /// <summary>
    /// Ask the owner to re-synchronize host chrome from the current page;
    /// ignored after disposal.
    /// </summary>
    internal void RefreshPageNavigation()
    {
        // The owner is not called after disposal.
        if (!_disposed)
            PageNavigationChanged?.Invoke();
    }

    internal bool ContentOnly
    {
        // Derived from the pane's visibility; there is no backing field.
        get => !NavView.IsPaneVisible;
        set
        {
            // Captured before the change so the exit from content-only mode can be detected.
            var wasContentOnly = ContentOnly;
            // Hide the navigation pane and the toolbar above it.
            NavView.IsPaneVisible = !value;
            SettingsNavigationToolbar.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            // Leaving content-only mode restores the saved pane open state from settings.
            if (wasContentOnly && !value)
            {
                var settings = CurrentApp.Settings;
                if (settings is not null)
                    ApplyNavPaneState(settings);
            }

            // The surface brushes and the top inset both depend on ContentOnly, so both are
            // reapplied after every set.
            ApplyContentSurface();
            UpdatePageAllocation();
        }
    }

    private void OnNavViewLoaded(object sender, RoutedEventArgs e)
    {
        // The template grid is searched only once; later loads reuse the found grid.
        _navContentGrid ??= FindNamedGrid(NavView, "ContentGrid");
        ApplyContentSurface();
    }

    private void ApplyContentSurface()
    {
        var contentGrid = _navContentGrid;
        // Does nothing before the template grid is found or when the brushes already match the
        // mode.
        if (contentGrid is null || _contentSurfaceRemoved == ContentOnly)
            return;

        if (ContentOnly)
        {
            // In content-only mode the grid's own background and border are cleared.
            contentGrid.Background = null;
            contentGrid.BorderBrush = null;
        }
        else
        {
            // Otherwise both are bound to ContentSurfaceSource again, so they follow that source's
            // values.
            contentGrid.SetBinding(Panel.BackgroundProperty, SurfaceBinding("Background"));
            contentGrid.SetBinding(Grid.BorderBrushProperty, SurfaceBinding("BorderBrush"));
        }

        _contentSurfaceRemoved = ContentOnly;
    }

    private Binding SurfaceBinding(string path) => new()
    {
        Source = ContentSurfaceSource,
        Path = new PropertyPath(path),
    };

    /// <summary>
    /// Depth-first, pre-order search. It returns the first Grid with the given name, or null when
    /// none exists.
    /// </summary>
    private static Grid? FindNamedGrid(DependencyObject parent, string name)
    {
        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is Grid grid && grid.Name == name)
                return grid;

            var found = FindNamedGrid(child, name);
            if (found is not null)
                return found;
        }
        return null;
    }

    private void UpdatePageAllocation()
    {
        // Content-only mode uses the host's inset; otherwise WorkspaceSettingsLayout computes it
        // from the pane state.
        var topInset = ContentOnly
            ? _hostContentTopInset
            : WorkspaceSettingsLayout.PageTopInset(isCompanionSurface: false, NavView.IsPaneOpen);
        // The notification overlay is pushed down by the same inset as the page.
        AppNotificationOverlay.Margin = new global::Microsoft.UI.Xaml.Thickness(
            0,
            topInset,
            0,
            0);

        // A page that applies the inset itself gets no frame padding, so the
        // inset is not counted twice.
        var self = ContentFrame.Content as ISettingsPageContentInset;
        // For example, with an inset of 48, a plain page gets frame padding 48. A page
        // implementing ISettingsPageContentInset gets padding 0 and ApplyTopInset(48).
        ContentFrame.Padding = new global::Microsoft.UI.Xaml.Thickness(0, self is null ? topInset : 0, 0, 0);
        self?.ApplyTopInset(topInset);
    }

    /// <summary>
    /// Top inset the host asks for while the shell shows content only.
    /// </summary>
    internal void SetHostContentTopInset(double inset)
    {
        // NaN, infinite and negative insets throw; zero is accepted.
        if (!double.IsFinite(inset) || inset < 0)
            throw new ArgumentOutOfRangeException(nameof(inset));

        _hostContentTopInset = inset;
        UpdatePageAllocation();
    }

    // ---- Accessor ----

    public object? CurrentPage => ContentFrame?.Content;

    /// <summary>True while the content frame is live for exactly <paramref name="tag"/>.</summary>
    internal bool IsSectionShown(string tag) =>
        !_disposed && _active && ContentFrame.Content is not null && _currentNavTag == tag;

    /// <summary>The tag last routed onto the content frame, or null while inactive.</summary>
    internal string? CurrentSectionTag => _currentNavTag;

    // ---- Event handlers ----

    public void NavigateTo(string tag)
    {
        // The first and third handlers ignore their argument and forward the original tag to
        // WorkspaceRouteRequested. The second routes through NavigateCompanion.
        WorkspaceNavigation.Dispatch(tag,
            destination => WorkspaceRouteRequested?.Invoke(tag),
            NavigateCompanion,
            settingsTag => WorkspaceRouteRequested?.Invoke(tag));
    }

    /// <summary>
    /// Hands a destination to the owner, normalized against the current agent.
    /// </summary>
    private void NavigateCompanion(string tag)
    {
        // The tag is normalized against the current agent before it reaches the owner.
        NavigateRequested?.Invoke(WorkspaceNavigation.NormalizeSettingsTag(tag, _currentAgentId));
    }

    internal void ShowSection(string tag)
    {
        if (_disposed) return;
        // Marked active before navigating so the readiness checks and search reveals made during
        // navigation see the view as live.
        _active = true;
        NavigateInternal(tag);
    }

    internal void Deactivate()
    {
        // Returns early when the view is already inactive and showing nothing.
        if (!_active && ContentFrame.Content is null) return;
        _active = false;
        HideTransientSurfaces();
        // Cleared before the page is released, so the later action-state update sees no current
        // tag.
        _currentNavTag = null;
        // Release pages that hold live resources before clearing the frame.
        (ContentFrame.Content as DebugPage)?.Deactivate();
        (ContentFrame.Content as SystemsPage)?.Dispose();
        // The frame is emptied only after the DebugPage and SystemsPage hooks have run.
        ContentFrame.Content = null;

        // A failed reset is logged, not thrown, so readiness below still completes.
        try { CurrentApp.PageActivator?.Reset(); }
        catch (Exception resetError) { Logger.Warn($"[SettingsShellView] Navigation scope reset failed: {resetError.Message}"); }
        // Releases anyone waiting on a navigation that will no longer finish.
        _contentReady.TrySetResult(true);
        UpdateAppNotificationActionEnabledState();
    }

    /// <summary>
    /// Close the in-shell command center.
    /// </summary>
    private void HideTransientSurfaces()
    {
        // Cancel a pending show, then close the flyout itself.
        _commandSearchShow.Cancel();
        // The pending show is cancelled first so it cannot reopen the flyout after this hide.
        CommandSearchFlyout.Hide();
    }

    internal void OpenCommandCenter()
    {
        // The flyout needs a loaded anchor.
        if (_disposed || !IsLoaded) return;
        // Opens at the current anchor, which depends on the pane state.
        _commandSearchShow.ShowAt(SearchAnchor);
    }

    /// <summary>
    /// Let a sibling title-bar surface finish closing before the command center
    /// appears.
    /// </summary>
    internal bool DeferCommandSearchUntilClosed() => _commandSearchShow.DeferUntilClosed();

    /// <summary>
    /// Resolves the tag to a page type. Unknown tags and same-page, same-tag requests avoid frame
    /// navigation. Any other request sets a pending readiness source that OnContentFrameNavigated
    /// or CompleteContentReady completes.
    /// </summary>
    private void NavigateInternal(string tag)
    {
        // Diagnostics may have been hidden after the tag was captured.
        if (tag == "debug" && !DiagnosticsGate.IsVisible)
            tag = "settings";

        // A tag the registry cannot resolve navigates nowhere. Readiness is republished for
        // whichever page is current, using the existing source.
        var pageType = HubPageRegistry.ResolvePageType(tag);
        if (pageType is null)
        {
            PublishAccessibilityReadyWhenSettled(_contentReady, CurrentPage?.GetType().Name ?? nameof(SettingsShellView));
            return;
        }

        // The same page type and tag already shown means the frame does not navigate at all.
        if (ContentFrame.Content is not null && ContentFrame.SourcePageType == pageType && _currentNavTag == tag)
        {
            // Same page and tag: no frame navigation happens, so Dashboards
            // is re-initialized in place.
            if (ContentFrame.Content is DashboardsPage alreadyOpenDashboards)
                alreadyOpenDashboards.Initialize(this, tag);
            // A fresh completed source takes over, so any poll bound to the previous source stops,
            // and the new one is published.
            _contentReady = CreateCompletedContentReady();
            PublishAccessibilityReadyWhenSettled(_contentReady, pageType.Name);
            return;
        }

        // The selection is synced before Navigate; OnContentFrameNavigated syncs again with the
        // tag the frame reports.
        SyncNavSelection(tag);
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside
        // TrySetResult on the UI thread.
        var navigationReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _contentReady = navigationReady;
        // If Navigate returns false, no Navigated event follows, so readiness is completed here
        // instead.
        if (!ContentFrame.Navigate(pageType, tag))
            CompleteContentReady(navigationReady, null);
    }

    /// <summary>
    /// Mark the pane item a tag lands on as the selected item. URI
    /// searches and shared shell paths can target a page without a click.
    /// </summary>
    private void SyncNavSelection(string? tag)
    {
        if (tag is null) return;
        // The tag is mapped to its pane tag, then looked up in the main items before the footer
        // items.
        tag = HubPageRegistry.NavigationTag(tag);
        var navItem = FindNavItemForTag(NavView.MenuItems, tag)
            ?? FindNavItemForTag(NavView.FooterMenuItems, tag);
        // Selection changes only when it differs. The guard flag is reset in finally, even if the
        // assignment throws.
        if (navItem is not null && !ReferenceEquals(NavView.SelectedItem, navItem))
        {
            _syncingNavSelection = true;
            try { NavView.SelectedItem = navItem; }
            finally { _syncingNavSelection = false; }
        }
        else if (navItem is null && NavView.SelectedItem is not null)
        {
            _syncingNavSelection = true;
            try { NavView.SelectedItem = null; }
            finally { _syncingNavSelection = false; }
        }
    }

    /// <summary>
    /// Waits up to one second for the current page to be ready; after that the
    /// pending readiness is completed.
    /// </summary>
    public async Task WaitForCurrentContentReadyAsync()
    {
        // The source is captured when the call starts. On timeout it is forced complete, so later
        // waiters on the same source return at once.
        var ready = _contentReady;
        if (await Task.WhenAny(ready.Task, Task.Delay(TimeSpan.FromSeconds(1))) == ready.Task)
            await ready.Task;
        else
            ready.TrySetResult(true);
    }

    /// <summary>
    /// A depth-first search. Each ancestor of a match is expanded as the recursion unwinds, so a
    /// selected child is never hidden in a collapsed group.
    /// </summary>
    private static NavigationViewItem? FindNavItemForTag(IList<object> items, string tag)
    {
        foreach (var item in items)
        {
            if (item is not NavigationViewItem navItem) continue;
            if (navItem.Tag as string == tag)
                return navItem;

            if (navItem.MenuItems.Count > 0)
            {
                var child = FindNavItemForTag(navItem.MenuItems, tag);
                if (child is not null)
                {
                    navItem.IsExpanded = true;
                    return child;
                }
            }
        }
        return null;
    }

    private void OnContentFrameNavigated(object sender, NavigationEventArgs e)
    {
        // The navigation parameter is either a SetupNativeNavigationRequest, which supplies the
        // tag and the verified agent id, or a plain string tag.
        var request = e.Parameter as SetupNativeNavigationRequest;
        var tag = request?.PageTag ?? e.Parameter as string;
        _currentNavTag = tag;
        if (request is not null)
        {
            _currentAgentId = request.Completion.Verification.AgentId;
            SearchController?.Refresh();
        }

        // An "agent:" tag switches the current agent; search refreshes only when the id actually
        // changes.
        if (tag?.StartsWith("agent:") == true)
        {
            var agentId = HubPageRegistry.ParseAgentId(tag);
            if (agentId != _currentAgentId)
            {
                _currentAgentId = agentId;
                SearchController?.Refresh();
            }
        }
        SyncNavSelection(tag);

        // Order matters: the page is initialized before the owner is told, then the inset is
        // applied, then the action state and readiness follow.
        InitializeCurrentPage();
        PageContentChanged?.Invoke();
        UpdatePageAllocation();
        UpdateAppNotificationActionEnabledState();
        // Readiness is armed against the newly shown content, using the source NavigateInternal
        // installed.
        ArmContentReady(e.Content as FrameworkElement, e.Content?.GetType().Name);
        if (e.Content is { } page)
        {
            // Activation failures are logged so the rest of navigation still completes.
            try { CurrentApp.PageActivator?.OnNavigatedTo(page, tag); }
            catch (Exception ex) { Logger.Error($"[SettingsShellView] Page activation failed: {ex}"); }
        }
    }

    /// <summary>
    /// A failed navigation releases waiters without publishing the accessibility signal.
    /// </summary>
    private void OnContentFrameNavigationFailed(object sender, NavigationFailedEventArgs e) => _contentReady.TrySetResult(true);

    private void ArmContentReady(FrameworkElement? element, string? pageName)
    {
        // The source is captured now, so a later navigation's source is never completed by this
        // page's load.
        var ready = _contentReady;
        // Content that is missing, not a FrameworkElement, or already loaded completes at once.
        if (element is null || element.IsLoaded)
        {
            CompleteContentReady(ready, pageName);
            return;
        }

        RoutedEventHandler? loaded = null;
        // A one-shot Loaded handler that removes itself before completing readiness.
        loaded = (_, _) =>
        {
            element.Loaded -= loaded;
            CompleteContentReady(ready, pageName);
        };
        element.Loaded += loaded;
    }

    private void CompleteContentReady(TaskCompletionSource<bool> ready, string? pageName)
    {
        // Let the page finish its own queued work before signalling readiness.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // The reference check drops completions from a navigation that has been superseded.
            // TrySetResult returns true only once, so the signal is published at most once per
            // source.
            if (ReferenceEquals(_contentReady, ready) && ready.TrySetResult(true))
                PublishAccessibilityReadyWhenSettled(ready, pageName);
        });
    }

    /// <summary>
    /// Publish the accessibility page-ready signal once the hosted page is
    /// loaded and no expander in it is animating, polling on a timer until the
    /// settle timeout runs out.
    /// </summary>
    private void PublishAccessibilityReadyWhenSettled(TaskCompletionSource<bool> ready, string? pageName)
    {
        // Any earlier poll is stopped, even when the signal is disabled.
        _accessibilityReadyTimer?.Stop();
        _accessibilityReadyTimer = null;
        if (!AccessibilityNavigationSignal.IsEnabled) return;

        // The page at call time; if the frame content changes, the poll ends without publishing.
        var content = ContentFrame.Content;
        var started = Stopwatch.StartNew();
        var deferredPolls = 0;

        // Returns true to stop polling, whether it published, gave up, or found the state had
        // moved on.
        bool CheckAccessibilityReady()
        {
            // Stops silently after disposal, deactivation, a newer readiness source, or a content
            // change.
            if (_disposed || !_active || !ReferenceEquals(_contentReady, ready) || !ReferenceEquals(ContentFrame.Content, content))
                return true;

            // Content that is not a FrameworkElement counts as loaded; only running expand
            // animations delay it.
            if (content is not FrameworkElement framework || framework.IsLoaded)
            {
                if (ExpandTransitionsIdle(content as DependencyObject))
                {
                    if (deferredPolls > 0)
                        Logger.Info($"[SettingsShellView] {pageName} accessibility readiness waited {deferredPolls} poll(s) for expand transitions.");
                    AccessibilityNavigationSignal.WritePageReady(pageName);
                    return true;
                }
            }

            deferredPolls++;
            // For example, the default 5 s timeout at a 50 ms interval allows roughly 100 polls
            // before giving up without publishing.
            if (started.Elapsed < AccessibilityReadySettleTimeout)
                return false;

            Logger.Warn($"[SettingsShellView] {pageName} expand transitions did not settle; accessibility readiness not published.");
            return true;
        }

        // The first check runs synchronously; a timer starts only if the page is not settled yet.
        if (CheckAccessibilityReady()) return;

        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = AccessibilityReadyPollInterval;
        timer.Tick += (sender, _) =>
        {
            if (!CheckAccessibilityReady()) return;
            sender.Stop();
            // The field is cleared only if no newer call has replaced this timer.
            if (ReferenceEquals(_accessibilityReadyTimer, sender)) _accessibilityReadyTimer = null;
        };
        _accessibilityReadyTimer = timer;
        timer.Start();
    }

    /// <summary>
    /// True when no Expander under <paramref name="element"/> is running its
    /// ExpandStates storyboard.
    /// </summary>
    private static bool ExpandTransitionsIdle(DependencyObject? element)
    {
        if (element is null) return true;

        // An Expander counts as animating when its first visual child has an ExpandStates group
        // whose current state's storyboard is Active.
        if (element is Expander { } expander && VisualTreeHelper.GetChildrenCount(expander) > 0 &&
            VisualTreeHelper.GetChild(expander, 0) is FrameworkElement root &&
            VisualStateManager.GetVisualStateGroups(root).FirstOrDefault(group => group.Name == "ExpandStates") is { } states &&
            states.CurrentState?.Storyboard?.GetCurrentState() == ClockState.Active)
        {
            return false;
        }

        // Every descendant is checked; one active expander anywhere makes the tree not idle.
        var childCount = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < childCount; i++)
        {
            if (!ExpandTransitionsIdle(VisualTreeHelper.GetChild(element, i)))
                return false;
        }
        return true;
    }

    private static TaskCompletionSource<bool> CreateCompletedContentReady()
    {
        // Used for every state where there is nothing to wait for.
        var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult(true);
        return source;
    }

    /// <summary>
    /// initialize the currently displayed page.
    /// </summary>
    private void InitializeCurrentPage()
    {
        // Each known page type gets its own initialization; other content is left untouched.
        switch (ContentFrame.Content)
        {
            // Sessions receives the current agent only for "agent:" tags, and null otherwise.
            case SessionsPage sp:          sp.Initialize(_currentNavTag?.StartsWith("agent:", StringComparison.Ordinal) == true ? _currentAgentId : null); break;
            case ConnectionPage cp:        cp.Initialize(); break;
            case UsagePage up:             up.Initialize(); break;
            // Cron follows the agent the shell is showing.
            case CronPage crp:             crp.AgentId = _currentAgentId; crp.Initialize(); break;
            case ConfigPage cfp:
                // Only ConfigPage's initialization failure is caught and logged; failures from the
                // other pages propagate.
                try { cfp.Initialize(); }
                catch (Exception configError)
                {
                    Logger.Error($"[SettingsShellView] ConfigPage seed failed: {configError}");
                }
                break;
            case SystemsPage ip:           ip.Initialize(); break;
            // Dashboards receives this view and the current tag.
            case DashboardsPage dp:        dp.Initialize(this, _currentNavTag); break;
            case SandboxPage sbp:          sbp.Initialize(); break;
            case VoiceSettingsPage vsp:    vsp.Initialize(CurrentApp.VoiceService); break;
            case WorkspacePage wp:         wp.AgentId = _currentAgentId; wp.Initialize(); break;
            case SettingsPage sep:         sep.Initialize(); break;
            case AboutPage ap:             ap.Initialize(); break;
            case NotificationsPage np:     np.Initialize(CurrentApp.InboxFeed, null); break;
            case DebugPage dgp:            dgp.Initialize(); break;
        }
    }

    public void SetActivityFilter(string? filter) { }

    // ---- Search ----

    private void OnCommandSearchOpening(object? sender, object e)
    {
        // A search session starts only when both the controller and the navigation callback are
        // set. The host receives a callback that hides the flyout.
        if (SearchController is { } controller && SearchNavigation is { } navigation)
        {
            SettingsSearchHost.Begin(controller, navigation,
                () => CommandSearchFlyout.Hide(), "SettingsSearchBox");
        }
    }

    private void OnCommandSearchClosed(object? sender, object e) => SettingsSearchHost.End();

    private void OnCommandSearchOpened(object? sender, object e)
    {
        // Input focus is set once the flyout has opened.
        SettingsSearchHost.FocusInput();
    }

    /// <summary>
    /// Settings pages load their collapsed editors lazily, so the page is told
    /// to reveal the target once it has loaded.
    /// </summary>
    internal void RevealSearchTarget(HubSearchTarget target)
    {
        // Does nothing when there is no hosted element or the target has no focus path.
        if (ContentFrame.Content is not FrameworkElement page || target.Focus is null)
            return;

        // The client, its handshake generation and the search generation are captured now so
        // SatisfySearchTarget can detect staleness later.
        var client = CurrentApp.GatewayClient;
        var epoch = client?.ServerHandshakeGeneration;
        var searchGeneration = SearchController?.Generation;
        // A loaded page is handed the target at once; otherwise a one-shot Loaded handler does it.
        if (page.IsLoaded)
        {
            SatisfySearchTarget(page, target, client, epoch, searchGeneration);
            return;
        }

        RoutedEventHandler? loaded = null;
        loaded = (_, _) =>
        {
            page.Loaded -= loaded;
            SatisfySearchTarget(page, target, client, epoch, searchGeneration);
        };
        page.Loaded += loaded;
    }

    /// <summary>
    /// Hands the target to the page unless the page, the gateway connection or
    /// the search has moved on since the request.
    /// </summary>
    private void SatisfySearchTarget(FrameworkElement page, HubSearchTarget target, SelvaVia.Shared.IOperatorGatewayClient? client, long? epoch, long? searchGeneration)
    {
        // Skips when inactive, when the page was replaced, when the gateway client or its
        // handshake changed, or when another host owns search or its generation advanced.
        if (!_active || !ReferenceEquals(ContentFrame.Content, page) || !ReferenceEquals(client, CurrentApp.GatewayClient) || epoch != client?.ServerHandshakeGeneration ||
            SearchController is { } searchController && (!searchController.IsOwner(SettingsSearchHost) || searchGeneration != searchController.Generation) ||
            target.Focus is null)
            return;
        // Only the Permissions, Config and Cron pages can reveal a target; other pages ignore it.
        switch (page)
        {
            case PermissionsPage permissions:
                permissions.RevealSearchSetting(target.Focus); break;
            case ConfigPage config:
                config.RevealSearchPath(target.Focus); break;
            case CronPage cron:
                cron.RevealSearchJob(target.Focus); break;
        }
    }

    #region Icon Font Glyphs

    // Glyph key → high-contrast font glyph. The ThemeDictionaries keys hold
    // ImageIcon sources that are invalid as font glyphs; on a high-contrast
    // theme the keys swap to these entries instead.
    private static readonly Dictionary<string, string> s_highContrastGlyphFallback = new()
    {
        ["connection"] = "\uE839",
        ["sessions"]   = "\uE8F2",
        ["systems"]    = "\uE977",
        ["config"]     = "\uE90F",
        ["usage"]      = "\uE9D9",
        ["cron"]       = "\uE787",
        ["model"]      = "\uE8F1",
        ["voice"]      = "\uE720",
        ["settings"]   = "\uE713",
        ["permissions"]= "\uEA18",
        ["sandbox"]    = "\uE72E",
        ["activity"]   = "\uEA95",
        ["notifications"] = "\uE7F4",
        ["debug"]      = "\uEBE8",
        ["about"]      = "\uE946",
    };

    /// <summary>
    /// Set once in the constructor from the app resources.
    /// </summary>
    private bool _isHighContrast;
    /// <summary>
    /// Used for the Agents group and every agent row when high contrast is on.
    /// </summary>
    private const string AgentsGroupGlyph = "\uE99A"; // Agents group header

    private void ApplyHighContrastFallbackIfNeeded()
    {
        // True only when the resource key exists and holds the boolean true.
        _isHighContrast = Microsoft.UI.Xaml.Application.Current.Resources.ContainsKey("HubNavigationUseHighContrastIcons")
            && Microsoft.UI.Xaml.Application.Current.Resources["HubNavigationUseHighContrastIcons"] is bool v && v;
        if (!_isHighContrast) return;
        SwapToFontIcons(NavView.MenuItems);
        SwapToFontIcons(NavView.FooterMenuItems);
    }

    /// <summary>
    /// Recurses into child items so nested entries are swapped too.
    /// </summary>
    private void SwapToFontIcons(IList<object> items)
    {
        foreach (var item in items)
        {
            if (item is not NavigationViewItem nvi) continue;
            nvi.Icon = ResolveHighContrastIcon(nvi);
            if (nvi.MenuItems.Count > 0) SwapToFontIcons(nvi.MenuItems);
        }
    }

    /// <summary>
    /// Lookup order: the tag table, then the "agent:" prefix, then the Agents group item itself,
    /// then a default glyph.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.IconElement ResolveHighContrastIcon(NavigationViewItem item)
    {
        if (item.Tag is string tag)
        {
            if (s_highContrastGlyphFallback.TryGetValue(tag, out var glyph))
                return FluentIconCatalog.Build(glyph, 20);
            if (tag.StartsWith("agent:", StringComparison.Ordinal))
                return FluentIconCatalog.Build(AgentsGroupGlyph, 20);
        }
        if (item == AgentsNavItem) return FluentIconCatalog.Build(AgentsGroupGlyph, 20);
        return FluentIconCatalog.Build("\uE700", 20);          // default
    }

    private Microsoft.UI.Xaml.Controls.IconElement BuildAgentItemIcon()
    {
        // High-contrast: system-color ImageIcon is invisible, so use glyph.
        if (_isHighContrast) return FluentIconCatalog.Build(AgentsGroupGlyph, 20);
        // Outside high contrast, agent rows use the image in NavView's "Agents_Icon" resource.
        return new ImageIcon { Source = (Microsoft.UI.Xaml.Media.ImageSource)NavView.Resources["Agents_Icon"] };
    }
    #endregion Icon Font Glyphs

    // ---- Gateway disconnect debounce ----

    private void ScheduleGatewayNavVisibilityForStatus(SelvaVia.Shared.ConnectionStatus status, bool debounceDisconnected)
    {
        // GatewayNavVisibilityDebouncePolicy decides between showing now, hiding now and hiding
        // after a delay. Any other decision changes nothing.
        switch (GatewayNavVisibilityDebouncePolicy.GetDecision(status, debounceDisconnected))
        {
            case GatewayNavVisibilityDecision.ShowNow:
                // An immediate decision cancels any pending delayed hide.
                _gatewayNavHideTimer?.Stop();
                UpdateGatewayNavVisibility(true);
                break;

            case GatewayNavVisibilityDecision.HideNow:
                _gatewayNavHideTimer?.Stop();
                UpdateGatewayNavVisibility(false);
                break;

            case GatewayNavVisibilityDecision.ScheduleHide:
                ScheduleGatewayNavHide();
                break;
        }
    }

    private void ScheduleGatewayNavHide()
    {
        // Without a dispatcher no timer can run, so the entries are hidden immediately.
        if (DispatcherQueue is null)
        {
            UpdateGatewayNavVisibility(false);
            return;
        }

        _gatewayNavHideTimer ??= DispatcherQueue.CreateTimer();
        _gatewayNavHideTimer.Interval = GatewayNavVisibilityDebouncePolicy.DisconnectHideDelay;
        // Removing the handler before adding it keeps one handler on the reused timer.
        _gatewayNavHideTimer.Tick -= OnGatewayNavHideTimerTick;
        _gatewayNavHideTimer.Tick += OnGatewayNavHideTimerTick;
        _gatewayNavHideTimer.Stop(); // reset even if already running — always interpreted as a fresh hide countdown
        _gatewayNavHideTimer.Start();
    }

    private void OnGatewayNavHideTimerTick(DispatcherQueueTimer sender, object? args)
    {
        // One-shot: the timer stops on its first tick.
        sender.Stop();
        if (_disposed || _appModel is null) return;

        // Status is read again at tick time, so a reconnect during the delay keeps the entries
        // visible.
        if (GatewayNavVisibilityDebouncePolicy.ShouldHideAfterDelay(_appModel.Status))
            UpdateGatewayNavVisibility(false);
    }

    /// <summary>
    /// Sets gateway entry visibility. While disconnected, entries stay when the current page can
    /// stay usable; otherwise the owner is asked to prune gateway pages.
    /// </summary>
    private void UpdateGatewayNavVisibility(bool connected)
    {
        try
        {
            var vis = connected ? Visibility.Visible : Visibility.Collapsed;

            // A page that stays usable while disconnected keeps its entries
            // visible; otherwise gateway entries are pruned.
            var currentTag = _currentNavTag
                ?? (NavView?.SelectedItem as NavigationViewItem)?.Tag as string;
            // Only ever true when disconnected.
            var keepDuringDisconnect =
                !connected && HubPageRegistry.ShouldKeepCurrentPageVisibleDuringDisconnect(currentTag);

            NavSessions.Visibility = vis;
            // Instances stays visible only when the current page is kept and is a systems page.
            NavInstances.Visibility = keepDuringDisconnect && HubPageRegistry.IsSystemsTag(currentTag)
                ? Visibility.Visible
                : vis;
            NavCron.Visibility = vis;
            // Agents, Usage and Config stay visible for any kept page, not only systems.
            var vOnly = keepDuringDisconnect ? Visibility.Visible : vis;
            AgentsNavItem.Visibility = vOnly;
            NavUsage.Visibility = vOnly;
            NavConfig.Visibility = vOnly;

            if (!connected)
            {
                // A kept page skips pruning entirely.
                if (keepDuringDisconnect)
                    return;

                PruneUnavailableGatewayEntries();
                // When the current page is a gateway page, the owner gets a prune request with
                // "connection" as the fallback.
                if (HubPageRegistry.IsGatewayPageTag(currentTag))
                    PruneRequested?.Invoke(HubPageRegistry.IsGatewayPageTag, "connection");
            }
        }
        catch (Exception ex) { Logger.Warn($"[SettingsShellView] UpdateGatewayNavVisibility failed: {ex.Message}"); throw; }
    }

    internal void PruneUnavailableGatewayEntries(string? fallbackTag = null)
    {
        // Pruning never happens while connected.
        if (_appModel?.Status == SelvaVia.Shared.ConnectionStatus.Connected)
            return;
        PruneRequested?.Invoke(HubPageRegistry.IsGatewayPageTag, fallbackTag);
    }

    // ---- Page interface ----

    public SelvaVia.Shared.GatewaySelfInfo? LastGatewaySelf => _appModel?.GatewaySelf;

    private void RebuildAgentNavItems(JsonElement data)
    {
        // Data without an "agents" array leaves the rows unchanged.
        if (!data.TryGetProperty("agents", out var agents) || agents.ValueKind != JsonValueKind.Array)
            return;

        var namesById = new Dictionary<string, string>(StringComparer.Ordinal);
        var ids = new List<string>();
        foreach (var agent in agents.EnumerateArray())
        {
            var id = agent.TryGetProperty("id", out var idProp) ? (idProp.GetString() ?? "") : "";
            // Empty ids and repeated ids are skipped, so the first entry for an id wins.
            if (string.IsNullOrEmpty(id) || namesById.ContainsKey(id)) continue;
            var name = agent.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
            // The name falls back to the id. For example,
            // [{id:"a",name:"Alpha"},{id:"a"},{id:"b"}] gives rows a and b labelled "Alpha" and
            // "b".
            namesById[id] = name ?? id;
            ids.Add(id);
        }

        // The id "main" is tied to the DefaultAgentNavItem row.
        _agentNavRows.Adopt("main", DefaultAgentNavItem);
        // Synced from index 0 of the Agents group. New rows get an "agent:" tag and the current
        // icon; the code reads the result in step with ids.
        var created = _agentNavRows.Sync(
            AgentsNavItem.MenuItems,
            0,
            ids,
            id => new NavigationViewItem { Tag = "agent:" + id, Icon = BuildAgentItemIcon() },
            null,
            null);
        for (var i = 0; i < ids.Count; i++)
        {
            var item = (NavigationViewItem)created[i];
            // Content is assigned only when it differs from the new name.
            if (!Equals(item.Content, namesById[ids[i]]))
                item.Content = namesById[ids[i]];
        }
    }

    /// <summary>
    /// Without a model the list is ["main"].
    /// </summary>
    public List<string> GetAgentIds() => _appModel?.GetAgentIds() ?? ["main"];

    public JsonElement? LastAgentsData => _appModel?.AgentsList;

    // ---- Event handlers ----

    private void OnBackToAppClick(object sender, RoutedEventArgs e)
    {
        // Ignored after disposal or while no section is shown.
        if (_disposed || !_active) return;
        var exit = ExitRequested;
        if (exit is not null)
            exit();
        else
            NavigateTo("chat");
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Code-driven selection is ignored; a user selection routes through NavigateCompanion.
        if (_syncingNavSelection) return;
        if (args.SelectedItem is NavigationViewItem { Tag: string tag })
            NavigateCompanion(tag);
    }

}
