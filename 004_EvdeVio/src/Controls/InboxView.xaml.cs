using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using SelvaVia.Shared;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Services;
using EvdeVio.ViewModels;

namespace EvdeVio.Controls;

public sealed partial class InboxView : UserControl
{
    private const string PageMarkerAutomationId = "NotificationsPageMarker";

    private readonly ObservableCollection<InboxItemViewModel> _items = new();
    private readonly DispatcherQueueTimer _clock;

    private InboxFeed? _feed;
    private InboxViewCommands? _commands;
    private InboxTab _tab = InboxTab.All;
    private InboxSnapshot _snapshot = InboxSnapshot.Empty;

    private static readonly TimeSpan CountdownInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan AgeInterval = TimeSpan.FromSeconds(30);

    public InboxView()
    {
        _clock = DispatcherQueue.CreateTimer();
        _clock.IsRepeating = true;
        _clock.Tick += (_, _) => RefreshClock();
        InitializeComponent();

        ItemsList.ItemsSource = _items;
    }

    /// <summary>
    /// Makes this view fill a page. <see cref="InboxView"/> ships dimensioned for the tray flyout
    /// (a fixed width, a bounded height), which clips it inside a full-size navigation frame — and
    /// otherwise inherits the dashboard window's margins, double title and step timeline.
    /// </summary>
    internal void UsePageLayout()
    {
        // NaN lets the grid size to the page instead of the fixed flyout width, and an infinite
        // MaxHeight lifts the flyout's height cap.
        RootGrid.Width = double.NaN;
        RootGrid.MaxHeight = double.PositiveInfinity;

        TitleGlyph.Visibility = Visibility.Collapsed;
        HeaderRow.Margin = new Thickness(0);
        // With the glyph collapsed, the title moves to column 0 and spans both columns so it
        // starts at the left edge.
        Grid.SetColumn(TitleText, 0);
        Grid.SetColumnSpan(TitleText, 2);
        TitleText.Style = (Style)Application.Current.Resources["TitleTextBlockStyle"];
        // This automation id marks that the page layout is in effect.
        AutomationProperties.SetAutomationId(TitleText, PageMarkerAutomationId);

        FooterRow.Visibility = Visibility.Collapsed;
        // ClearValue drops the flyout's local margin and padding so the defaults apply again,
        // rather than forcing zero.
        TabsBar.ClearValue(FrameworkElement.MarginProperty);
        TabsBar.ClearValue(Control.PaddingProperty);
    }

    /// <param name="feed">
    /// Passed in rather than resolved: this control is created by WinUI's XAML loader, a construction path
    /// no DI registration can reach. Taking a ready instance also keeps unit tests off any static singleton.
    /// </param>
    internal void Initialize(InboxFeed feed, InboxViewCommands commands)
    {
        // Unbinding first means a second Initialize never leaves the old feed subscribed or the
        // handler attached twice.
        Unbind();

        _feed = feed;
        _commands = commands;
        feed.Changed += OnFeedChanged;

        Render(feed.Snapshot);
    }

    internal void Unbind()
    {
        _clock.Stop();

        if (_feed is not null)
        {
            _feed.Changed -= OnFeedChanged;
        }

        _feed = null;
        _commands = null;
    }

    private void OnFeedChanged(object? sender, EventArgs args)
    {
        // Changed may be raised off the UI thread, so rendering is marshalled here. The sender
        // check drops a queued event from a feed that was unbound or replaced before it ran.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_feed is { } feed && ReferenceEquals(sender, feed))
            {
                Render(feed.Snapshot);
            }
        });
    }

    // ------------------------------------------------------------------ render

    /// <summary>
    /// Re-binds the list in place. Resetting it would throw away every row's hover and focus state on
    /// each refresh, and the overflow flyouts the row actions open.
    /// </summary>
    private void Render(InboxSnapshot snapshot)
    {
        _snapshot = snapshot;
        ApplyTabLabels();

        // The tab labels above always show counts for the whole snapshot, whichever tab is
        // selected.
        SyncInboxItems(_snapshot.For(_tab), DateTimeOffset.UtcNow);
        ApplyChrome();
    }

    private void RefreshClock()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var item in _items)
        {
            item.RefreshClock(now);
        }
    }

    /// <summary>
    /// Ticking the whole list is the cheap way to keep countdowns live. The timer stops while the list
    /// is empty, and once nothing on it counts down it falls back to the slower cadence that only ages
    /// "now" stamps.
    /// </summary>
    private void UpdateClock()
    {
        if (_feed is null || _items.Count == 0)
        {
            // An unbound or empty view never ticks. Initialize restarts the clock through its
            // first Render.
            _clock.Stop();
            return;
        }

        // If any row has a countdown the clock ticks every second; otherwise it ticks every 30
        // seconds, just to age the timestamps.
        var interval = _items.Any(item => item.HasCountdown) ? CountdownInterval : AgeInterval;
        if (_clock.Interval != interval)
        {
            _clock.Interval = interval;
        }

        if (!_clock.IsRunning)
        {
            _clock.Start();
        }
    }

    private void ApplyTabLabels()
    {
        SetTabText(AllTab, "Inbox_TabAll", InboxTab.All);
        SetTabText(ApprovalsTab, "Inbox_TabApprovals", InboxTab.Approvals);
        SetTabText(MentionsTab, "Inbox_TabMentions", InboxTab.Mentions);
        SetTabText(AutomationsTab, "Inbox_TabAutomations", InboxTab.Automations);
        SetTabText(SystemTab, "Inbox_TabSystem", InboxTab.System);
    }

    private void SetTabText(SelectorBarItem item, string labelKey, InboxTab tab)
    {
        var label = LocalizationHelper.GetString(labelKey);
        var count = _snapshot.Count(tab);
        item.Text = count > 0
            ? LocalizationHelper.Format("Inbox_TabCountFormat", label, count)
            : label;

        AutomationProperties.SetName(item, item.Text);
    }

    /// <summary>
    /// Converges the live collection on <paramref name="entries"/> while keeping the same view models
    /// alive wherever the row survived. Replacing them would tear every visual tree down per refresh —
    /// and because <see cref="InboxItemViewModel.UpdateFrom"/> raises no change notifications when a
    /// refresh is unchanged, steady-state reconciles are pure data assignments with no layout passes.
    /// </summary>
    private void SyncInboxItems(IReadOnlyList<InboxEntry> entries, DateTimeOffset now)
    {
        // Stale rows are removed back to front so each RemoveAt leaves the indexes still to visit
        // unchanged.
        var ids = entries.Select(entry => entry.Id).ToHashSet(StringComparer.Ordinal);
        for (var index = _items.Count - 1; index >= 0; index--)
        {
            if (!ids.Contains(_items[index].Id))
            {
                _items.RemoveAt(index);
            }
        }

        for (var target = 0; target < entries.Count; target++)
        {
            var entry = entries[target];
            var existing = -1;
            // Rows before target are already in place, so the scan starts at target. A duplicate
            // id in entries therefore gets a second, new row. Example: rows [A,B,C] and entries
            // [C,A] become [A,C] after removal, then C moves to index 0, giving [C,A].
            for (var scan = target; scan < _items.Count; scan++)
            {
                if (string.Equals(_items[scan].Id, entry.Id, StringComparison.Ordinal))
                {
                    existing = scan;
                    break;
                }
            }

            if (existing < 0)
            {
                _items.Insert(target, InboxItemViewModel.From(entry, now));
                continue;
            }

            if (existing != target)
            {
                _items.Move(existing, target);
            }

            _items[target].UpdateFrom(entry, now);
        }
    }

    private void ApplyChrome()
    {
        var hasItems = _items.Count > 0;
        ItemsList.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;

        // This is based on the dismissible ids for the selected tab, not on the row count, so rows
        // that cannot be dismissed do not show the button.
        DismissShownButton.Visibility = InboxProjection.DismissibleIds(_snapshot, _tab).Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The footer counts every entry in the snapshot, not only the rows of the selected tab.
        var total = _snapshot.Entries.Count;
        CountText.Text = total > 0 ? LocalizationHelper.Format("Inbox_CountFormat", total) : string.Empty;

        UpdateClock();
    }

    private void OnTabSelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Each tab's Tag in the markup must match an InboxTab name exactly. An unknown tag leaves
        // the current tab unchanged.
        if (sender.SelectedItem is not { Tag: string tag } || !Enum.TryParse(tag, out InboxTab tab))
        {
            return;
        }

        _tab = tab;
        SyncInboxItems(_snapshot.For(_tab), DateTimeOffset.UtcNow);
        ApplyChrome();
    }

    private void OnDismissShownClick(object sender, RoutedEventArgs e)
    {
        if (_feed is not { } feed)
        {
            return;
        }

        // Renders are queued on this same thread, so _snapshot cannot change while this loop
        // dismisses the ids.
        foreach (var id in InboxProjection.DismissibleIds(_snapshot, _tab))
        {
            feed.Dismiss(id);
        }
    }

    private void OnDismissClick(object sender, RoutedEventArgs e)
    {
        // The dismiss button is bound to the row's Id string, while the other row buttons are
        // bound to the whole view model.
        if (sender is not FrameworkElement { Tag: string id })
        {
            return;
        }

        var item = _items.FirstOrDefault(row => string.Equals(row.Id, id, StringComparison.Ordinal));
        // The id must still match a shown row that allows dismissal. A stale or unknown id does
        // nothing.
        if (item is { CanDismiss: true })
        {
            _feed?.Dismiss(id);
        }
    }

    private void OnActionClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: InboxItemViewModel item } || _commands is not { } commands)
        {
            return;
        }

        if (InboxGatewayItems.IsGatewayItemId(item.Id))
        {
            // Gateway rows have no inbox entry to dismiss: "Review" goes to the evaluated recommendation,
            // while the breach's own action opens the dashboard fallback it was evaluated against.
            item.OpenAction(commands.OpenGatewayRoute, commands.OpenDashboard);
            return;
        }

        // Dismissal follows navigation and is keyed by the id the item was built from, so there is no
        // feed refresh — and so no second handler — between reading the item and dismissing it.
        // The guard mirrors the tray's other DismissAsync sites: a faulted store must not escape the
        // synchronous button-click path and tear the window down.
        if (_feed is { } feed)
        {
            AsyncEventHandlerGuard.Run(
                () => feed.NavigateNotificationAsync(item.Id, commands.TryNavigateAsync),
                new AppLogger(),
                nameof(OnActionClick),
                null);
        }
    }

    private void OnSecondaryActionClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: InboxItemViewModel { SecondaryActionRoute: { Length: > 0 } route } item }
            || !InboxGatewayItems.IsGatewayItemId(item.Id))
        {
            // Entries never carry a secondary route, so this only ever ran for gateway rows; the id
            // check keeps that true even if a future entry type starts passing one through.
            return;
        }

        _commands?.OpenGatewayRoute(route);
    }

    private void OnAskClick(object sender, RoutedEventArgs e)
    {
        // An empty or missing question, or no AskSelvaVia handler, makes the click a no-op.
        if (sender is FrameworkElement { Tag: InboxItemViewModel { AskQuestion: { Length: > 0 } question } })
        {
            _commands?.AskSelvaVia?.Invoke(question);
        }
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => _commands?.OpenSettings();

    private void OnOpenPageClick(object sender, RoutedEventArgs e) => _commands?.OpenPage?.Invoke();
}
