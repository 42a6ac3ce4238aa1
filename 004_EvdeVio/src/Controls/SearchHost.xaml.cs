/*
 * Shows a search popup that sends typed text to a shared HubSearchController, renders its results
 * as grouped list rows and navigates to the row the user picks. Begin attaches the control: it
 * detaches any earlier controller, stores the navigate and close callbacks, clears the box,
 * subscribes Render to the controller's Changed event and opens the controller with this control;
 * End undoes all of that. Typing, the end of IME composition, Enter, More and Retry all pass work
 * to the controller, and most handlers first check IsOwner(this), so a host that no longer owns
 * the controller ignores input and updates. Activate navigates at most once per Begin.
 */
namespace EvdeVio.Controls;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using System.Linq;
using global::Windows.System;
using global::Windows.UI.Core;

public sealed partial class SearchHost : UserControl
{
    /// <summary>
    /// Builds a FlyoutPresenter style based on the app resource "ThemedFlyoutPresenterStyle" when
    /// one exists, with no base style otherwise. It sets MaxWidth to infinity, so a MaxWidth from
    /// the base style cannot cap the presenter's width.
    /// </summary>
    internal static Style CreatePresenterStyle()
    {
        // If the resource exists but is not a Style, the "as" cast yields null and the style gets
        // no base.
        var style = new Style(typeof(FlyoutPresenter))
        {
            BasedOn = Application.Current.Resources.TryGetValue(
                "ThemedFlyoutPresenterStyle",
                out var value) ? value as Style : null
        };
        style.Setters.Add(new Setter(
            FrameworkElement.MaxWidthProperty,
            double.PositiveInfinity));
        return style;
    }

    private HubSearchController? _controller;
    private Action<HubSearchTarget>? _navigate;
    private Action? _close;
    /// <summary>
    /// Set by Activate and cleared only by Begin, so a second activation before the next Begin is
    /// ignored.
    /// </summary>
    private bool _executed;
    /// <summary>
    /// True during IME composition. The text, key and activation handlers ignore input while it is
    /// set.
    /// </summary>
    private bool _composing;
    /// <summary>
    /// Set only while Begin clears the box, so a TextChanged raised during that assignment is
    /// ignored.
    /// </summary>
    private bool _resetting;
    /// <summary>
    /// True only while OnMore calls ShowMore. It lets Render append rows instead of rebuilding the
    /// list.
    /// </summary>
    private bool _revealingMore;
    /// <summary>
    /// The query of the last rebuild. Null makes the next rebuild treat the query as changed, which
    /// resets selection and scroll.
    /// </summary>
    private string? _renderedQuery;
    private IReadOnlyList<HubSearchItem> _displayedItems =
        Array.Empty<HubSearchItem>();
    private SearchDisplayGroup[] _displayedGroups = Array.Empty<SearchDisplayGroup>();
    /// <summary>
    /// -1 marks that no generation has been rendered, so Render rebuilds unless the controller's
    /// Generation is also -1.
    /// </summary>
    private long _displayedGeneration = -1;

    public SearchHost()
    {
        InitializeComponent();

        SearchBox.TextCompositionStarted +=
            (_, _) => _composing = true;
        // Composition has finished, so the final text is sent here, since OnTextChanged skipped
        // it. Clearing the rendered query and generation makes the next Render a full rebuild from
        // the top.
        SearchBox.TextCompositionEnded += (_, _) =>
        {
            _composing = false;
            _renderedQuery = null;
            _displayedGeneration = -1;
            if (_controller?.IsOwner(this) == true)
            {
                _controller.SetQuery(SearchBox.Text);
            }
        };

        Loaded += (_, __) =>
        {
            if (XamlRoot is { } root)
            {
                // Width is the root width minus 48, kept between 240 and 500. A 400-wide root
                // gives 352, and a 1000-wide root gives 500. Height works the same way: a 600-high
                // root gives 380.
                Layout.Width = Math.Min(
                    500,
                    Math.Max(
                        240,
                        root.Size.Width - 48));
                ResultsList.MaxHeight = Math.Min(
                    420,
                    Math.Max(
                        120,
                        root.Size.Height - 220));
            }

            SearchBox.Focus(FocusState.Programmatic);
        };
        AutomationProperties.SetName(
            ResultsList,
            LocalizationHelper.GetString("Search_Results"));
    }

    internal void Begin(
        HubSearchController controller,
        Action<HubSearchTarget> navigate,
        Action close,
        string inputId)
    {
        // Detaches any controller from an earlier Begin first, so Render does not stay subscribed
        // to it.
        End();
        _controller = controller;
        _navigate = navigate;
        _close = close;
        _executed = false;
        _composing = false;
        _renderedQuery = null;
        AutomationProperties.SetAutomationId(SearchBox, inputId);
        _resetting = true;
        SearchBox.Text = "";
        _resetting = false;
        // Subscribes before Open, so any Changed raised while opening reaches Render.
        _controller.Changed += Render;
        _controller.Open(this);
    }

    internal void End()
    {
        // Does nothing when no controller is attached, so Begin can call it every time.
        if (_controller is null) return;
        _controller.Changed -= Render;
        _controller.Close(this);
        _controller = null;
        _navigate = null;
        _close = null;
    }

    internal void FocusInput()
    {
        if (_controller?.IsOwner(this) == true)
        {
            SearchBox.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Runs on every controller Changed. It appends rows, rebuilds the list, or leaves rows alone
    /// when the generation and item sequence are unchanged. The status text and buttons are
    /// refreshed in every case.
    /// </summary>
    private void Render()
    {
        if (_controller?.IsOwner(this) != true) return;
        var items = _controller.Results.Select(match => match.Item).ToArray();
        // Appending is allowed only while the generation shown is still current and every item's
        // group is already shown; any other case takes the rebuild branch.
        if (_revealingMore && _displayedGeneration == _controller.Generation
            && items.All(item => _displayedGroups.Any(group => group[0].Item.Group == item.Group)))
        {
            // Reveal the later items as a seamless continuation: each
            // displayed group receives the items after those it already holds.
            foreach (var group in _displayedGroups)
            {
                // Only items past the number a group already shows are added, so shown rows keep
                // their places. If a group shows 3 rows and items now holds 5 of that group, the
                // last 2 are appended.
                foreach (var item in items.Where(
                    item => item.Group == group[0].Item.Group)
                    .Skip(group.Count))
                {
                    group.Add(new SearchDisplayRow(item, _controller.Generation));
                }
            }

            _displayedItems = items;
            // Forces layout so the new rows have containers. The ids use the same SearchResult_
            // naming as OnContainerContentChanging.
            ResultsList.UpdateLayout();
            for (var i = 0; i < ResultsList.Items.Count; i++)
            {
                // only tag the containers that actually materialized
                if (ResultsList.ContainerFromIndex(i) is ListViewItem container)
                {
                    AutomationProperties.SetAutomationId(container, $"SearchResult_{i}");
                }
            }
        }
        else if (_displayedGeneration != _controller.Generation
            || !_displayedItems.SequenceEqual(items))
        {
            // Remembers the selected item's id so the same item can be selected again after the
            // rebuild.
            var selected = (ResultsList.SelectedItem as SearchDisplayRow)
                ?.Item.Id;
            // rebuilds keep scroll and focus for an unchanged query;
            // a changed query resets to the top
            var sameQuery = _renderedQuery == _controller.Query;
            var focused = XamlRoot is { } root
                ? FocusManager.GetFocusedElement(root) as DependencyObject
                : null;
            // Focus goes back to a result row only if the query and generation are unchanged and a
            // row had focus. That covers item changes within one generation.
            var restoreFocus = sameQuery
                && _displayedGeneration == _controller.Generation
                && IsResultFocused(focused);
            var restoreInput = sameQuery && ReferenceEquals(focused, SearchBox);
            var scroll = FindScrollViewer(ResultsList);
            // Scroll position is kept only for an unchanged query outside a reveal. When a reveal
            // lands here, OnMore scrolls to the new rows.
            var offset = sameQuery && !_revealingMore
                ? scroll?.VerticalOffset
                : null;
            if (!sameQuery)
            {
                selected = null;
            }
            _renderedQuery = _controller.Query;

            var rows = items.Select(item =>
                new SearchDisplayRow(item, _controller.Generation)).ToArray();
            // GroupBy keeps groups in the order they first appear and keeps item order within each
            // group. Headers come from the "Search_Group_" key for the group.
            _displayedGroups = rows.GroupBy(row => row.Item.Group).Select(
                group =>
                {
                    var display = new SearchDisplayGroup(
                        L($"Search_Group_{group.Key}"));
                    foreach (var row in group) display.Add(row);
                    return display;
                }).ToArray();
            // Each rebuild installs a new grouped view, so containers are created again.
            ResultsList.ItemsSource = new CollectionViewSource
            {
                IsSourceGrouped = true,
                Source = _displayedGroups
            }.View;
            // With no remembered id, or when the query changed, this falls back to the first row.
            // It is null when there are no rows.
            var selectedRow = rows.FirstOrDefault(row => row.Item.Id == selected);
            ResultsList.SelectedItem = selectedRow ?? rows.FirstOrDefault();
            _displayedItems = items;
            _displayedGeneration = _controller.Generation;
            // Layout is forced only when scroll or focus must be restored, so the containers exist
            // first.
            if (offset is not null || restoreFocus)
            {
                ResultsList.UpdateLayout();
                if (offset is not null)
                {
                    scroll?.ChangeView(null, offset.Value, null, disableAnimation: true);
                }
                // If the focused row is gone after the rebuild, focus goes to the search box
                // instead.
                if (restoreFocus && selectedRow is { } row)
                {
                    ResultsList.ScrollIntoView(row);
                    ResultsList.UpdateLayout();
                    if (ResultsList.ContainerFromItem(row) is ListViewItem item)
                    {
                        item.Focus(FocusState.Keyboard);
                    }
                }
                else if (restoreInput || restoreFocus)
                {
                    SearchBox.Focus(FocusState.Programmatic);
                }
            }
        }

        // One line per controller status, formatted from "Search_Status_" plus the state, with the
        // group's name.
        var statusText = string.Join(
            "\n",
            _controller.Statuses.Select(status => LocalizationHelper.Format(
                "Search_Status_" + status.State,
                L($"Search_Group_{status.Group}"))));
        // When there are no statuses and no items, the "Search_Empty" text is shown instead.
        if (statusText.Length == 0 && items.Length == 0)
        {
            statusText = L("Search_Empty");
        }
        SetInputStatus(statusText);
        MoreButton.Visibility = _controller.HasMoreResults
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Retry is shown when any status has the state "Failed".
        RetryButton.Visibility = _controller.Statuses.Any(
            status => status.State == "Failed")
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static string L(string key) => LocalizationHelper.GetString(key);

    /// <summary>
    /// Updates the search box's accessibility status text and announces
    /// a non-empty status to screen readers.
    /// </summary>
    private void SetInputStatus(string status)
    {
        // Returns early when the text is unchanged, so screen readers are not told the same status
        // again on each Render.
        if (AutomationProperties.GetItemStatus(SearchBox) == status) return;
        AutomationProperties.SetItemStatus(SearchBox, status);
        // An empty status clears the property but is not announced. MostRecent lets a newer
        // announcement replace pending ones.
        if (status.Length > 0
            && FrameworkElementAutomationPeer.FromElement(SearchBox) is { } peer)
        {
            peer.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.MostRecent,
                status,
                "NavigationSearch");
        }
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer under the parent, or null if none is
    /// found.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer scroll)
            {
                return scroll;
            }
            if (FindScrollViewer(child) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Compares the trimmed text with Query. With Query "abc", typing "abc " sends nothing.
        if (_resetting || _composing) return;
        if (_controller is { } controller
            && controller.IsOwner(this)
            && controller.Query != SearchBox.Text.Trim())
        {
            controller.SetQuery(SearchBox.Text);
        }
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_composing || _controller?.IsOwner(this) != true) return;

        // Reads key state directly, because Ctrl and Alt (Menu) decide how Enter behaves.
        bool controlHeld = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(CoreVirtualKeyStates.Down);
        bool menuHeld = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu)
            .HasFlag(CoreVirtualKeyStates.Down);

        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            _close?.Invoke();
            return;
        }

        if (e.Key == VirtualKey.Enter)
        {
            // Enter counts only when focus is in the box or on a result row, unless Ctrl is held.
            // With Ctrl, Enter is marked handled but neither submits nor activates.
            var focused = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            if (!controlHeld && !IsWithin(focused, SearchBox)
                && !IsResultFocused(focused)) return;
            e.Handled = true;
            if (!controlHeld)
            {
                // Submit the typed query synchronously instead of waiting
                // for the queued TextChanged.
                if (_controller is { } controller
                    && controller.Query != SearchBox.Text.Trim())
                {
                    controller.SetQuery(SearchBox.Text);
                }
            }
            // Activates the selected row. Alt+Enter passes dashboard=true.
            if (!controlHeld && ResultsList.SelectedItem is SearchDisplayRow row)
            {
                Activate(row, menuHeld);
            }
        }
        else if (e.Key == VirtualKey.Down
            && ReferenceEquals(
                FocusManager.GetFocusedElement(XamlRoot),
                SearchBox)
            && ResultsList.SelectedItem is SearchDisplayRow selected)
        {
            // Windows list controls move their selection on arrow keys, so
            // the container may already own focus when OnKeyDown runs —
            // handling Down then would move the list twice and capture the
            // second item. Focus only when keyboard focus is still in the box.
            ResultsList.ScrollIntoView(selected);
            // Layout after ScrollIntoView gives the row a container. Handled is true only if focus
            // actually moved, so otherwise Down passes on.
            ResultsList.UpdateLayout();
            if (ResultsList.ContainerFromItem(selected)
                is ListViewItem container)
            {
                e.Handled = container.Focus(FocusState.Keyboard);
            }
        }
    }

    /// <summary>
    /// Walks visual parents. It returns true when the element is the root or inside it, and false
    /// for null.
    /// </summary>
    private static bool IsWithin(DependencyObject? element, DependencyObject root)
    {
        while (element is not null)
        {
            if (ReferenceEquals(element, root)) return true;
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    /// <summary>
    /// Stops at ResultsList itself, so focus on the list without a row does not count.
    /// </summary>
    private bool IsResultFocused(DependencyObject? element)
    {
        // Walk up to the nearest ListViewItem and check that it belongs
        // to the results list.
        while (element is not null && !ReferenceEquals(element, ResultsList))
        {
            if (element is ListViewItem)
            {
                return IsWithin(element, ResultsList);
            }
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is SearchDisplayRow row)
        {
            Activate(row, false);
        }
    }

    /// <summary>
    /// Checks that this host owns the controller and that the controller accepts the row's
    /// generation and item before navigating.
    /// </summary>
    private void Activate(SearchDisplayRow row, bool dashboard)
    {
        // a mouse click arrives without the KeyDown composition guard
        if (_executed || _composing || _controller?.IsOwner(this) != true
            || !_controller.CanActivate(row.Generation, row.Item))
        {
            return;
        }

        // Alt activation needs a dashboard path. Without one it only reports a status and leaves
        // the popup open.
        if (dashboard && row.Item.DashboardPath is null)
        {
            SetInputStatus(L("Search_NoCounterpart"));
            return;
        }

        var target = dashboard
            ? new HubSearchTarget(HubSearchTargetKind.Dashboard, row.Item.DashboardPath, null)
            : row.Item.Target;
        // _executed is set before closing, so an activation that arrives during close is ignored.
        _executed = true;
        // Navigate is captured before _close runs, so navigation still happens if closing leads to
        // End clearing _navigate.
        var navigate = _navigate;
        _close?.Invoke();
        navigate?.Invoke(target);
    }

    private void OnMore(object sender, RoutedEventArgs e)
    {
        if (_controller?.IsOwner(this) != true) return;
        // Ids already shown, used after ShowMore to find the first new row.
        var previous = _displayedItems.Select(item => item.Id).ToHashSet();
        SearchBox.Focus(FocusState.Programmatic);
        _revealingMore = true;
        // The finally block clears the reveal flag even if ShowMore throws, so later renders do
        // not append by mistake.
        try
        {
            _controller.ShowMore();
        }
        finally
        {
            _revealingMore = false;
        }

        // Picks the first row, in list order, whose id was not shown before. If there is none,
        // nothing changes.
        var first = ResultsList.Items.OfType<SearchDisplayRow>()
            .FirstOrDefault(row => !previous.Contains(row.Item.Id));
        if (first is null) return;
        ResultsList.SelectedItem = first;
        // Low priority defers scrolling until pending work is done. The callback checks ownership,
        // generation and selection again, because any of them may have changed by then.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (_controller?.IsOwner(this) != true
                || _displayedGeneration != first.Generation
                || !ReferenceEquals(ResultsList.SelectedItem, first))
            {
                return;
            }

            ResultsList.UpdateLayout();
            ResultsList.ScrollIntoView(first, ScrollIntoViewAlignment.Leading);
            ResultsList.UpdateLayout();
            if (ResultsList.ContainerFromItem(first) is ListViewItem item)
            {
                item.Focus(FocusState.Keyboard);
                item.StartBringIntoView(
                    new BringIntoViewOptions { AnimationDesired = false });
            }
        });
    }

    private void OnRetry(object sender, RoutedEventArgs e)
    {
        // The same ownership check as elsewhere, written with ?? false.
        if (_controller?.IsOwner(this) ?? false)
        {
            _controller.Retry();
        }
    }

    private void OnContainerContentChanging(
        ListViewBase sender,
        ContainerContentChangingEventArgs args)
    {
        // Recycled containers must lose their name and id, or they would carry another row's
        // values.
        if (args.InRecycleQueue)
        {
            // recycled containers must not keep a stale name or id
            args.ItemContainer.ClearValue(AutomationProperties.NameProperty);
            args.ItemContainer.ClearValue(AutomationProperties.AutomationIdProperty);
            return;
        }
        if (args.Item is not SearchDisplayRow row) return;
        AutomationProperties.SetAutomationId(
            args.ItemContainer,
            $"SearchResult_{args.ItemIndex}");
        // The accessible name joins title, detail and badge, for example "Wi-Fi. Settings. New".
        AutomationProperties.SetName(
            args.ItemContainer,
            $"{row.Title}. {row.Detail}. {row.Badge}");
        if (args.ItemContainer.ContentTemplateRoot
            is FrameworkElement { } root
            && root.FindName("ResultTitle") is TextBlock title)
        {
            title.Inlines.Clear();
            // The first case-insensitive match of the whole query in the title is made semibold,
            // and the match keeps the title's casing. For "Network Settings" and query "set",
            // start is 8, giving "Network ", "Set" and "tings". An empty query or no match shows
            // the plain title.
            var query = _controller?.Query ?? "";
            var start = query.Length == 0
                ? -1
                : row.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                title.Inlines.Add(new Run { Text = row.Title });
                return;
            }
            title.Inlines.Add(new Run { Text = row.Title[..start] });
            title.Inlines.Add(new Run
            {
                Text = row.Title.Substring(start, query.Length),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            title.Inlines.Add(new Run
            {
                Text = row.Title[(start + query.Length)..]
            });
        }
    }
}
