/*
 * Sizes a window's custom title bar row and reserves room in it for app actions, a session title
 * and, optionally, a conversation panel's tab strip. Update converts the system caption inset and
 * height from physical pixels to DIPs, applies them, hands the resulting geometry to the panel,
 * then refreshes drag regions. The XamlRoot and the tab strip's inner tab list are watched through
 * event subscriptions whose handlers end by calling the invalidate callback, so the owner re-runs
 * Update. A passthrough element is placed on a canvas over the tab list's bounds. Dispose removes
 * the subscriptions.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvdeVio.Chat;
using System;

namespace EvdeVio.Windows;

/// <summary>Workspace-owned title row reservations.</summary>
internal sealed class WorkspaceTitleRow : IDisposable
{
    const double ActionGap = 8;
    const double SessionTitleInset = 16;
    const string TabListPartName = "TabListView";
    readonly AppWindow _window;
    readonly TitleBar _titleBar;
    readonly FrameworkElement _actions;
    readonly FrameworkElement _sessionTitle;
    readonly Canvas _passthroughCanvas;
    readonly FrameworkElement _tabsPassthrough;
    readonly Action _invalidate;
    /// <summary>
    /// Tab strip currently tracked; null when the panel does not join the title row.
    /// </summary>
    FrameworkElement _tabStrip;
    /// <summary>
    /// Named tab list part inside the strip, which may only be found after a later layout pass.
    /// </summary>
    FrameworkElement _tabList;
    /// <summary>
    /// XamlRoot whose Changed event is currently subscribed.
    /// </summary>
    XamlRoot _root;

    internal WorkspaceTitleRow(AppWindow window, TitleBar titleBar, FrameworkElement actions, FrameworkElement sessionTitle,
        Canvas passthroughCanvas, FrameworkElement tabsPassthrough, Action invalidate)
    {
        _window = window;
        _titleBar = titleBar;
        _actions = actions;
        _sessionTitle = sessionTitle;
        _passthroughCanvas = passthroughCanvas;
        _tabsPassthrough = tabsPassthrough;
        _invalidate = invalidate;
    }

    internal void Update(ChatConversationPanelState panel, bool offer, double startInset)
    {
        XamlRoot root = _titleBar.XamlRoot;
        // Skips the pass while detached or before a positive scale exists, which also keeps the
        // divisions below from using zero.
        if (root == null || root.RasterizationScale <= 0) return;
        WatchScale(root);
        double scale = root.RasterizationScale;
        // AppWindow title bar values are physical pixels, so dividing by scale gives DIPs; for
        // example, a RightInset of 276 at scale 1.5 gives 184.
        double reservation = _window.TitleBar.RightInset / scale;
        double titleDip = _window.TitleBar.Height / scale;
        // A zero height leaves the previous element heights in place.
        if (titleDip > 0)
        {
            _actions.Height = titleDip;
            _sessionTitle.Height = titleDip;
        }
        _sessionTitle.Margin = new Thickness(startInset + SessionTitleInset, 0, ActionGap, 0);
        // With startInset 40 and a visible title, ownedStart is 56 + title width + 8; otherwise it
        // is just startInset.
        double ownedStart = _sessionTitle.Visibility == Visibility.Visible
            ? _sessionTitle.Margin.Left + _sessionTitle.ActualWidth + _sessionTitle.Margin.Right
            : startInset;
        if (VisualTreeHelper.GetChildrenCount(_titleBar) > 0 &&
            VisualTreeHelper.GetChild(_titleBar, 0) is Grid grid &&
            grid.ColumnDefinitions is { Count: >= 2 } columns)
        {
            var definitions = grid.ColumnDefinitions;
            double tail = definitions[definitions.Count - 1].ActualWidth +
                definitions[definitions.Count - 2].ActualWidth;
            // Width of the last two columns beyond the caption reservation; for example, a tail of
            // 200 against 184 gives a grant of 16 and a right margin of -16.
            double grant = Math.Max(0, tail - reservation);
            // Inverse margin: caption lands at the window's right edge (+grant).
            if (Math.Abs(_titleBar.Margin.Right + grant) >= 0.5)
                _titleBar.Margin = new Thickness(0, 0, -grant, 0);
        }
        // Height 0 is passed when the title row is not offered; the trailing width covers the
        // actions, the caption reservation and the gap.
        panel?.SetTitleRow(offer ? _titleBar.ActualHeight : 0,
            _actions.ActualWidth + reservation + ActionGap, ownedStart, titleDip);
        // Passing null drops any tracked strip and its handlers.
        Track(offer && panel != null && panel.JoinsTitleRow ? panel.TabStrip as FrameworkElement : null);
        PlaceTabsPassthrough();
        _titleBar.RecomputeDragRegions();
    }

    void WatchScale(XamlRoot root)
    {
        // Same root: the existing subscription stays, so no handler is added twice.
        if (root == _root) return;
        if (_root != null) _root.Changed -= OnRootChanged;
        _root = root;
        root.Changed += OnRootChanged;
    }

    void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => _invalidate();

    void Track(FrameworkElement tabStrip)
    {
        // Unchanged strip keeps its current subscriptions.
        if (tabStrip == _tabStrip) return;
        if (_tabStrip != null) _tabStrip.LayoutUpdated -= FindTabListAfterLayout;
        TrackTabList(null);
        _tabStrip = tabStrip;
        if (tabStrip == null) return;
        // If the template part is not in the visual tree yet, the search is retried after each
        // layout pass.
        FrameworkElement tabs = FindPart(tabStrip);
        if (tabs != null) TrackTabList(tabs);
        else tabStrip.LayoutUpdated += FindTabListAfterLayout;
    }

    void FindTabListAfterLayout(object sender, object args)
    {
        FrameworkElement strip = _tabStrip;
        // Keeps waiting while the strip is cleared or not loaded.
        if (strip is null or { IsLoaded: false }) return;
        FrameworkElement tabs = FindPart(strip);
        if (tabs == null) return;
        // Unsubscribes once found so the tree search stops running on every layout pass.
        strip.LayoutUpdated -= FindTabListAfterLayout;
        TrackTabList(tabs);
        _invalidate();
    }

    void TrackTabList(FrameworkElement tabs)
    {
        // Detaches from the previous list first, so only one list raises these handlers.
        if (_tabList != null)
        {
            _tabList.SizeChanged -= OnTabListSizeChanged;
            _tabList.EffectiveViewportChanged -= OnTabListViewportChanged;
            _tabList.Unloaded -= OnTabListUnloaded;
        }
        _tabList = tabs;
        if (tabs == null) return;
        tabs.SizeChanged += OnTabListSizeChanged;
        tabs.EffectiveViewportChanged += OnTabListViewportChanged;
        tabs.Unloaded += OnTabListUnloaded;
    }

    void OnTabListUnloaded(object sender, RoutedEventArgs args)
    {
        TrackTabList(null);
        // Re-arms the search so a reloaded template's list is picked up again.
        if (_tabStrip != null) _tabStrip.LayoutUpdated += FindTabListAfterLayout;
        _invalidate();
    }

    void PlaceTabsPassthrough()
    {
        if (TabBounds() is not global::Windows.Foundation.Rect bounds)
        {
            _tabsPassthrough.Visibility = Visibility.Collapsed;
            return;
        }
        Canvas.SetLeft(_tabsPassthrough, bounds.X);
        Canvas.SetTop(_tabsPassthrough, bounds.Y);
        _tabsPassthrough.Width = bounds.Width;
        _tabsPassthrough.Height = bounds.Height;
        _tabsPassthrough.Visibility = Visibility.Visible;
    }

    global::Windows.Foundation.Rect? TabBounds()
    {
        FrameworkElement tabs = _tabList;
        // No bounds for a missing, unloaded or zero-sized list, which collapses the passthrough.
        if (tabs == null || !tabs.IsLoaded || tabs.ActualWidth <= 0 || tabs.ActualHeight <= 0)
            return null;
        try
        {
            var origin = tabs.TransformToVisual(_passthroughCanvas)
                .TransformPoint(new global::Windows.Foundation.Point(0, 0));
            return new global::Windows.Foundation.Rect(origin.X, origin.Y, tabs.ActualWidth, tabs.ActualHeight);
        }
        catch (ArgumentException)
        {
            // A failed transform to the canvas is treated as having no bounds.
            return null;
        }
    }

    void OnTabListViewportChanged(FrameworkElement sender, EffectiveViewportChangedEventArgs args) => _invalidate();
    void OnTabListSizeChanged(object sender, SizeChangedEventArgs args) => _invalidate();

    static FrameworkElement FindPart(DependencyObject parent)
    {
        // Depth-first search: each child is checked, then its subtree, before the next sibling.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement element && element.Name == TabListPartName)
                return element;
            FrameworkElement found = FindPart(child);
            if (found != null) return found;
        }
        return null;
    }

    public void Dispose()
    {
        // Removes the LayoutUpdated and tab list handlers.
        Track(null);
        if (_root != null) _root.Changed -= OnRootChanged;
        _root = null;
    }
}
