/*
 * Turns chat timeline rows into jump anchors and keeps an AnnotatedScrollBar's labels, hover
 * styling, tooltip preview and screen-reader status in step with them. Project builds the anchors,
 * Update stores them and calls Refresh, and Refresh works out how many labels fit before spreading
 * evenly sampled ticks over the bar. Styling runs at most once per frame through
 * CompositionTarget.Rendering. Clicks, drags and keys each resolve to an anchor and go through
 * Request, which records the selection and then sends the navigate callback to the dispatcher.
 * SetScrollBar must attach a bar before anything shows, and Dispose detaches it.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Chat;
using WinRT.Interop;

namespace EvdeVio.Chat;
/// <summary>
/// Maps conversation anchors to the labels of an AnnotatedScrollBar so the user can jump
/// to a message by pointer or keyboard, with previews and screen-reader status.
/// </summary>
internal sealed class ChatHistoryNavigation : IDisposable
{
    private ItemsView itemsView;
    private Action<ChatHistoryAnchor> _navigate;
    private AnnotatedScrollBar? _bar;
    private Grid? _labelsGrid;
    private IReadOnlyList<ChatHistoryAnchor> _anchors;
    private IReadOnlyList<ChatHistoryAnchor> _ticks;
    /// <summary>
    /// Raised by each Request, by each bar change and by Dispose; a queued navigation runs only if
    /// the value it captured is still current, so only the latest request moves the view.
    /// </summary>
    private int _navigationVersion;
    private string? _selectedKey;

    // Transient WinUI preview state, not a committed transcript selection.
    private string? _hoveredKey;
    /// <summary>
    /// Item indices of realized repeater children that overlap the viewport, rebuilt by
    /// CollectVisibleRows and compared against anchor RowIndex values.
    /// </summary>
    private readonly HashSet<int> _visibleRows;
    /// <summary>
    /// True while OnRendering is subscribed, which keeps at most one Rendering subscription at a
    /// time.
    /// </summary>
    private bool _visualUpdateQueued;
    /// <summary>
    /// Label-grid height and rasterization scale seen by the last Refresh; OnLayoutUpdated compares
    /// against them to spot a resize.
    /// </summary>
    private double _labelHeight;
    private double _scale;
    /// <summary>
    /// Child count and first child of the labels grid after the last complete styling pass; -1
    /// means unknown, so the next layout pass queues a restyle.
    /// </summary>
    private int _presenterCount;
    private UIElement? _firstPresenter;
    /// <summary>
    /// Cached so that RemoveHandler gets the same delegate instance that AddHandler registered.
    /// </summary>
    private PointerEventHandler? _pointerPositionChanged;

    public ChatHistoryNavigation(ItemsView itemsView, Action<ChatHistoryAnchor> navigate)
    {
        this.itemsView = itemsView;
        _navigate = navigate;
        _anchors = [];
        _ticks = [];
        _visibleRows = [];
        // Starting at -1 makes the first layout pass see a mismatch and style the labels.
        _presenterCount = -1;
    }

    /// <summary>
    /// Keeps only user and assistant entries, but each anchor keeps its row's position in the full
    /// list as RowIndex.
    /// </summary>
    internal static IReadOnlyList<ChatHistoryAnchor> Project(IReadOnlyList<ReactorTimelineRow> rows) => rows
        .Select((row, index) => (Row: row, Index: index))
        .Where(static item => item.Row.Entry?.Kind is ChatTimelineItemKind.User or ChatTimelineItemKind.Assistant)
        .Select(static item =>
        {
            var (row, index) = item;
            var user = row.Entry.Kind == ChatTimelineItemKind.User;
            string raw = row.Entry.Text;
            // Previews are capped at 240 UTF-16 units.
            int length = Math.Min(raw.Length, 240);
            // If the cut falls right after a high surrogate, that unit is dropped so a surrogate
            // pair is not split; for example, a 300-unit text with a high surrogate at index 239
            // yields a 239-unit preview.
            if (length < raw.Length && length > 0 && char.IsHighSurrogate(raw[length - 1]))
            {
                length--;
            }
            string key = row.Key;
            string sender = user
                ? row.Props.Timeline.UserSenderLabel
                : row.Props.AssistantIdentity?.DisplayName ?? row.Props.Timeline.AssistantSenderLabel;
            // An entry with empty text shows a localized media-attachment label instead of a blank
            // preview.
            string preview = length == 0
                ? ChatMarkdownPresentation.Localized("Chat_AssistantMedia_MediaAttachment", "Media attachment")
                : raw[..length];
            return new ChatHistoryAnchor(index, key, sender, preview);
        })
        .ToArray();

    public void SetScrollBar(AnnotatedScrollBar? bar)
    {
        // Passing the bar that is already attached does nothing, so handlers are never registered
        // twice.
        if (_bar == bar)
        {
            return;
        }
        _pointerPositionChanged ??= OnPointerPositionChanged;
        // Invalidates any navigation still queued for the previous bar.
        _navigationVersion++;
        CancelVisualUpdate();
        if (_bar is not null)
        {
            _bar.Scrolling -= OnScrolling;
            _bar.DetailLabelRequested -= OnDetailLabelRequested;
            _bar.KeyDown -= OnKeyDown;
            _bar.PointerExited -= OnPointerExited;
            _bar.LayoutUpdated -= OnLayoutUpdated;
            _bar.Loaded -= OnLoaded;
            _bar.Unloaded -= OnUnloaded;
            _bar.RemoveHandler(UIElement.PointerEnteredEvent, _pointerPositionChanged);
            _bar.RemoveHandler(UIElement.PointerMovedEvent, _pointerPositionChanged);
            _bar.RemoveHandler(UIElement.PointerPressedEvent, _pointerPositionChanged);
            // Labels belong to the old bar and are cleared before it is released.
            _bar.Labels.Clear();
        }
        _bar = bar;
        _labelsGrid = null;
        _presenterCount = -1;
        _firstPresenter = null;
        _hoveredKey = null;
        if (_bar is not null)
        {
            // Gives the controller a 0 to 1 range, the same normalized offsets that AnchorAt maps
            // to ticks.
            _bar.ScrollController.SetValues(0, 1, 0, 0);
            _bar.ScrollController.SetIsScrollable(true);
            _bar.Scrolling += OnScrolling;
            _bar.DetailLabelRequested += OnDetailLabelRequested;
            _bar.KeyDown += OnKeyDown;
            _bar.PointerExited += OnPointerExited;
            _bar.LayoutUpdated += OnLayoutUpdated;
            _bar.Loaded += OnLoaded;
            _bar.Unloaded += OnUnloaded;
            // handledEventsToo lets pointer moves reach the preview even when the bar's template
            // has already handled them.
            _bar.AddHandler(UIElement.PointerEnteredEvent, _pointerPositionChanged, handledEventsToo: true);
            _bar.AddHandler(UIElement.PointerMovedEvent, _pointerPositionChanged, handledEventsToo: true);
            _bar.AddHandler(UIElement.PointerPressedEvent, _pointerPositionChanged, handledEventsToo: true);
            Refresh(force: true);
        }
    }

    public void Update(IReadOnlyList<ChatHistoryAnchor> anchors)
    {
        // A changed transcript forces the labels to be rebuilt and the preview and status text to
        // be refreshed.
        bool transcriptChanged = !_anchors.SequenceEqual(anchors);
        _anchors = anchors;

        // Hover and selection keys whose anchor has gone are cleared, and a cleared selection also
        // empties the status text.
        if (_hoveredKey is not null && !anchors.Any(anchor => anchor.Key == _hoveredKey))
        {
            _hoveredKey = null;
        }
        if (_selectedKey is not null && !anchors.Any(anchor => anchor.Key == _selectedKey))
        {
            _selectedKey = null;
            if (_bar is not null)
            {
                AutomationProperties.SetItemStatus(_bar, "");
            }
        }

        Refresh(force: transcriptChanged);
        if (transcriptChanged)
        {
            UpdatePreviewContent();
            // Rewrites the status text from the updated anchor so its sender and preview stay
            // current.
            string? selectedKey = _selectedKey;
            if (selectedKey is not null && _bar is not null)
            {
                ChatHistoryAnchor? currentSelection = anchors.FirstOrDefault(anchor => anchor.Key == selectedKey);
                if (currentSelection is not null)
                {
                    AutomationProperties.SetItemStatus(_bar, $"{currentSelection.Sender}: {currentSelection.Preview}");
                }
            }
        }
    }

    public void Refresh(bool force = false)
    {
        double scale = _bar?.XamlRoot?.RasterizationScale ?? 1;
        double currentLabelHeight = GetLabelsGrid()?.ActualHeight ?? 0;
        _labelHeight = currentLabelHeight;
        _scale = scale;
        // A label is taken as 2 DIPs tall rounded to whole physical pixels, and the tick pitch
        // adds a 4-DIP gap rounded up.
        double estimatedLabelHeight = Math.Round(2 * scale, MidpointRounding.AwayFromZero);
        double tickPitch = estimatedLabelHeight + Math.Ceiling(4 * scale);
        // At scale 1 with a 100-pixel grid, the label height is 2 and the pitch is 6, so 1 +
        // floor(98 / 6) = 17 labels fit; a grid shorter than one label fits none.
        int visibleCount = currentLabelHeight * scale < estimatedLabelHeight
            ? 0
            : 1 + (int)Math.Floor((Math.Floor(currentLabelHeight * scale) - estimatedLabelHeight) / tickPitch);
        int count = Math.Min(_anchors.Count, visibleCount);
        // When nothing is forced and the count is unchanged, only the styling is redone.
        if (!force && _ticks.Count == count)
        {
            QueueVisualUpdate();
            return;
        }
        // Without a bar, _ticks is left as it was, so the next Refresh still sees a difference.
        if (_bar is null)
        {
            return;
        }

        var ticks = new ChatHistoryAnchor[count];
        bool itemUpdateRequired = _ticks.Count != count || _bar.Labels.Count != count;
        for (var index = 0; index < count; index++)
        {
            // Samples evenly and always includes the first and last anchor; 10 anchors over 4
            // ticks pick 0, 3, 6 and 9. A single tick uses the newest anchor.
            var sourceIndex = count == 1
                ? _anchors.Count - 1
                : (int)Math.Round((double)index * (_anchors.Count - 1) / (count - 1));
            ticks[index] = _anchors[sourceIndex];
            // Labels are rebuilt only if a tick's count, key or row changed, which avoids
            // recreating presenters on every refresh.
            itemUpdateRequired |= index >= _ticks.Count ||
                ticks[index].Key != _ticks[index].Key ||
                ticks[index].RowIndex != _ticks[index].RowIndex;
        }
        _ticks = ticks;

        if (itemUpdateRequired)
        {
            _bar.Labels.Clear();
            for (var index = 0; index < count; index++)
            {
                // Labels sit at index / (count - 1) along the bar; a lone label sits at the
                // midpoint.
                _bar.Labels.Add(new AnnotatedScrollBarLabel(
                    ticks[index],
                    count == 1 ? 0.5 : (double)index / (count - 1)));
            }
        }

        QueueVisualUpdate();
    }

    internal ChatHistoryAnchor? AnchorAt(double offset)
    {
        if (_ticks.Count == 0 || !double.IsFinite(offset))
        {
            return null;
        }
        // The offset is clamped to 0 to 1 and rounded to the nearest tick; with 5 ticks, 0.6 gives
        // round(2.4) = 2. NaN or infinite offsets return null.
        var index = (int)Math.Round(Math.Clamp(offset, 0, 1) * (_ticks.Count - 1));
        return _ticks[index];
    }

    internal bool IsCurrent(int rowIndex, string key) =>
        _anchors.Any(anchor => anchor.RowIndex == rowIndex && anchor.Key == key);

    internal ChatHistoryAnchor? AnchorAtPointer(double verticalPosition)
    {
        // The travel range is the labels grid height minus the thumb height; positions past it are
        // clamped by AnchorAt.
        var range = (GetLabelsGrid()?.ActualHeight ?? 0) - (GetTemplatePart<FrameworkElement>("PART_VerticalThumb")?.ActualHeight ?? 0);
        // Written as !(range > 0) so that a NaN range also returns null.
        if (!(range > 0))
        {
            return null;
        }
        return AnchorAt(verticalPosition / range);
    }

    private void OnPointerPositionChanged(object sender, PointerRoutedEventArgs args)
    {
        if (GetLabelsGrid() is not { } grid)
        {
            return;
        }

        // The position is taken relative to the labels grid, so it matches the range used in
        // AnchorAtPointer.
        UpdatePointerPreview(args.GetCurrentPoint(grid).Position.Y);
    }

    internal void UpdatePointerPreview(double verticalPosition)
    {
        _hoveredKey = AnchorAtPointer(verticalPosition)?.Key;
        UpdatePreviewContent();
        QueueVisualUpdate();
    }

    private void UpdatePreviewContent()
    {
        if (GetTemplatePart<ContentPresenter>("PART_TooltipContentPresenter") is { } content)
        {
            // Shows the hovered anchor in the tooltip, or null when nothing is hovered.
            content.Content = _anchors.FirstOrDefault(anchor => anchor.Key == _hoveredKey);
        }
    }

    private void OnDetailLabelRequested(AnnotatedScrollBar sender, AnnotatedScrollBarDetailLabelRequestedEventArgs args)
    {
        var anchor = AnchorAt(args.ScrollOffset);
        args.Content = anchor;

        // Hover state is updated only when it changes, which avoids queueing a restyle on every
        // request.
        if (_hoveredKey != anchor?.Key)
        {
            _hoveredKey = anchor?.Key;
            QueueVisualUpdate();
        }
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs args)
    {
        _hoveredKey = null;
        QueueVisualUpdate();
    }

    private void OnLoaded(object sender, RoutedEventArgs args) => Refresh(force: true);
    /// <summary>
    /// Cached template parts are dropped because the template may be applied again on reload; -1
    /// forces a restyle.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        CancelVisualUpdate();
        _labelsGrid = null;
        _presenterCount = -1;
        _firstPresenter = null;
    }

    private void OnLayoutUpdated(object? sender, object? args)
    {
        var grid = GetLabelsGrid();
        // A new size or scale can change how many labels fit, so it calls for a full Refresh;
        // replaced presenters need only a restyle.
        bool sizeChanged = (grid?.ActualHeight ?? 0) != _labelHeight || (_bar?.XamlRoot?.RasterizationScale ?? 1) != _scale;
        if (sizeChanged)
        {
            Refresh();
        }
        else if (grid is not null && (grid.Children.Count != _presenterCount
            || (_presenterCount > 0 && grid.Children[0] != _firstPresenter)))
        {
            QueueVisualUpdate();
        }
    }

    private void QueueVisualUpdate()
    {
        // Does nothing while a pass is already pending or the bar is not loaded.
        if (_visualUpdateQueued || _bar is not { IsLoaded: true })
        {
            return;
        }
        _visualUpdateQueued = true;
        CompositionTarget.Rendering += OnRendering;
    }

    private void OnRendering(object? sender, object? args)
    {
        // Unsubscribes first, so each queued request produces only one styling pass.
        CancelVisualUpdate();
        UpdateVisuals();
    }

    private void CancelVisualUpdate()
    {
        if (_visualUpdateQueued)
        {
            CompositionTarget.Rendering -= OnRendering;
        }
        _visualUpdateQueued = false;
    }

    /// <summary>
    /// Reuses the cached grid only while it is still loaded; otherwise it looks the grid up again
    /// in the template.
    /// </summary>
    private Grid? GetLabelsGrid() =>
        _labelsGrid is { IsLoaded: true } grid ? grid : _labelsGrid = GetTemplatePart<Grid>("PART_LabelsGrid");

    /// <summary>
    /// Searches by name from the template root, the bar's first visual child, and returns null
    /// until a template is applied.
    /// </summary>
    private T? GetTemplatePart<T>(string name) where T : FrameworkElement =>
        _bar is null || VisualTreeHelper.GetChildrenCount(_bar) == 0
        || VisualTreeHelper.GetChild(_bar, 0) is not FrameworkElement element
            ? null
            : element.FindName(name) as T;

    private void CollectVisibleRows()
    {
        _visibleRows.Clear();
        if (itemsView.ScrollView is not { } scrollView
            || scrollView.Content is not ItemsRepeater repeater)
        {
            return;
        }

        // Each realized element's bounds are mapped into scroll-view coordinates and kept if they
        // overlap the range 0 to viewport height.
        var repeaterToScrollView = repeater.TransformToVisual(scrollView);
        var viewportHeight = scrollView.ViewportHeight;
        var childCount = VisualTreeHelper.GetChildrenCount(repeater);
        for (var child = 0; child < childCount; child++)
        {
            // Skips children that are not loaded, have no height, or are not repeater items.
            if (VisualTreeHelper.GetChild(repeater, child) is not FrameworkElement element
                || !element.IsLoaded
                || element.ActualHeight <= 0)
            {
                continue;
            }

            var index = repeater.GetElementIndex(element);
            if (index < 0)
            {
                continue;
            }

            var offset = element.ActualOffset;
            var bounds = repeaterToScrollView.TransformBounds(
                new global::Windows.Foundation.Rect(offset.X, offset.Y, element.ActualWidth, element.ActualHeight));
            if (bounds.Bottom > 0 && bounds.Top < viewportHeight)
            {
                _visibleRows.Add(index);
            }
        }
    }

    private void UpdateVisuals()
    {
        if (_bar is null || GetLabelsGrid() is not { } grid)
        {
            return;
        }

        CollectVisibleRows();
        var hoveredOrdinal = -1;
        var allPresentersExpected = true;
        // Finds which label position holds the hovered anchor so that the other labels can be
        // styled by their distance from it.
        for (var child = 0; child < grid.Children.Count; child++)
        {
            if (grid.Children[child] is ContentPresenter { Content: AnnotatedScrollBarLabel { Content: ChatHistoryAnchor anchor } } &&
                anchor.Key == _hoveredKey)
            {
                hoveredOrdinal = child;
                break;
            }
        }

        for (var child = 0; child < grid.Children.Count; child++)
        {
            if (grid.Children[child] is not ContentPresenter presenter ||
                presenter.Content is not AnnotatedScrollBarLabel { Content: ChatHistoryAnchor anchor } ||
                VisualTreeHelper.GetChildrenCount(presenter) == 0 ||
                VisualTreeHelper.GetChild(presenter, 0) is not Control label)
            {
                allPresentersExpected = false;
                continue;
            }
            label.MaxWidth = Math.Max(0, _bar.ActualWidth - 8);
            // Distance from the hovered label picks the state; hovered at 5 and child at 7 gives
            // HoverNear, and no hover gives Normal.
            var adjacency = hoveredOrdinal < 0 ? -1 : Math.Abs(child - hoveredOrdinal);
            var interactionState = adjacency switch
            {
                0 => "PointerOver",
                1 => "HoverAdjacent",
                2 => "HoverNear",
                3 => "HoverFar",
                _ => "Normal"
            };
            VisualStateManager.GoToState(label, interactionState, useTransitions: false);
            // In the second state group, the hovered label is Highlighted, a label whose row is on
            // screen is Visible, and the rest are Quiet.
            VisualStateManager.GoToState(
                label,
                adjacency == 0 ? "Highlighted" : _visibleRows.Contains(anchor.RowIndex) ? "Visible" : "Quiet",
                useTransitions: false);
        }
        // The presenter snapshot is recorded only when every child had the expected shape;
        // otherwise -1 makes the next layout pass try again.
        _presenterCount = allPresentersExpected ? grid.Children.Count : -1;
        _firstPresenter = allPresentersExpected && _presenterCount > 0 ? grid.Children[0] : null;
    }

    private void OnScrolling(AnnotatedScrollBar sender, AnnotatedScrollBarScrollingEventArgs args)
    {
        // Only clicks and drags are used; cancelling them keeps the bar from scrolling itself and
        // navigates to the anchor instead.
        if (args.ScrollingEventKind is not AnnotatedScrollBarScrollingEventKind.Click
            and not AnnotatedScrollBarScrollingEventKind.Drag)
        {
            return;
        }
        args.Cancel = true;
        if (AnchorAt(args.ScrollOffset) is { } anchor)
        {
            _hoveredKey = anchor.Key;
            QueueVisualUpdate();
            Request(anchor);
        }
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (_anchors.Count == 0)
        {
            return;
        }

        // Visible rows are refreshed first so that a key pressed with no selection starts from
        // what is on screen.
        CollectVisibleRows();
        var index = KeyboardIndex(args.Key, _anchors, _selectedKey, _visibleRows);
        if (index < 0)
        {
            return;
        }
        // The key is marked handled only when it maps to an anchor.
        args.Handled = true;
        Request(_anchors[index]);
    }

    internal static int KeyboardIndex(
        global::Windows.System.VirtualKey key,
        IReadOnlyList<ChatHistoryAnchor> anchors,
        string? selectedKey,
        IReadOnlySet<int> visibleRows)
    {
        if (anchors.Count == 0)
        {
            return -1;
        }

        int selectedIndex = -1;
        int firstVisibleIndex = -1;
        for (var index = 0; index < anchors.Count; index++)
        {
            // If keys repeat, the last match wins because the loop keeps going.
            if (anchors[index].Key == selectedKey)
            {
                selectedIndex = index;
            }
            if (firstVisibleIndex < 0 && visibleRows.Contains(anchors[index].RowIndex))
            {
                firstVisibleIndex = index;
            }
        }
        // When there is no current selection, start from the first visible row, else the last anchor.
        if (selectedIndex < 0)
        {
            selectedIndex = firstVisibleIndex >= 0 ? firstVisibleIndex : anchors.Count - 1;
        }
        // With 5 anchors, no selection and the first visible row at anchor 2, Up gives 1; Up and
        // Down are clamped to the ends, and keys with no mapping return -1.
        return key switch
        {
            global::Windows.System.VirtualKey.Home => 0,
            global::Windows.System.VirtualKey.End => anchors.Count - 1,
            global::Windows.System.VirtualKey.Up => Math.Max(0, selectedIndex - 1),
            global::Windows.System.VirtualKey.Down => Math.Min(anchors.Count - 1, selectedIndex + 1),
            global::Windows.System.VirtualKey.Enter or global::Windows.System.VirtualKey.Space => selectedIndex,
            _ => -1
        };
    }

    internal void ResetSelection()
    {
        _selectedKey = null;
        if (_bar is not null)
        {
            AutomationProperties.SetItemStatus(_bar, "");
        }
    }

    private void Request(ChatHistoryAnchor anchor)
    {
        // Selection and status text change at once, but navigation waits for the dispatcher.
        _selectedKey = anchor.Key;
        if (_bar is not null)
        {
            AutomationProperties.SetItemStatus(_bar, $"{anchor.Sender}: {anchor.Preview}");
        }

        int version = ++_navigationVersion;
        if (!itemsView.DispatcherQueue.TryEnqueue(() =>
        {
            // Runs only if no newer request, bar change or Dispose came first, and it passes the
            // current copy of the anchor so an updated RowIndex is used.
            if (version == _navigationVersion && itemsView.IsLoaded && _bar is not null &&
                _anchors.FirstOrDefault(candidate => candidate.Key == anchor.Key) is { } current)
            {
                _navigate(current);
            }
        }))
        {
            // A failed enqueue is only logged; the selection stays recorded.
            Services.Logger.Warn("Chat history navigation could not be dispatched.");
        }
    }

    public void Dispose()
    {
        // Cancels any queued navigation before the bar is detached and its labels cleared.
        _navigationVersion++;
        SetScrollBar(null);
        _anchors = [];
        _ticks = [];
    }
}
