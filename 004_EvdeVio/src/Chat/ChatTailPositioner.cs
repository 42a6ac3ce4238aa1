using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvdeVio.Chat;

/// <summary>
/// Keeps the transcript's ItemsView on its tail: lands on the requested tail item, follows new
/// tail items and content reflow while the reader is at the bottom, and reports when the tail
/// leaves or re-enters view. Its history bar navigation jumps to a message's row.
/// </summary>
internal sealed class ChatTailPositioner : IDisposable
{
    private readonly ItemsView _itemsView;
    private readonly TailNavigationQueue _queue = new();
    private readonly TailReflowCorrection _reflow = new();
    private ScrollView? _scrollView;
    private int _version;
    private int _tailIndex = -1;
    private int _itemCount;
    private string? _displayedTailKey;
    private bool _following = true;
    private bool _tailVisible = true;
    private bool _disposed;

    public ChatTailPositioner(ItemsView itemsView)
    {
        _itemsView = itemsView;
        HistoryNavigation = new ChatHistoryNavigation(itemsView, anchor =>
        {
            // A jump into history leaves the tail; the reader owns the position until it returns.
            _following = false;
            itemsView.StartBringItemIntoView(anchor.RowIndex, new BringIntoViewOptions { VerticalAlignmentRatio = 0 });
        });
        itemsView.Loaded += OnLoaded;
        itemsView.SizeChanged += OnSizeChanged;
        AttachScrollView();
    }

    internal ChatHistoryNavigation HistoryNavigation { get; }

    internal Action<bool>? TailVisibilityChanged { get; set; }

    /// <summary>A new tail request: lands on its item, and follows the tail from then on when asked to reveal it.</summary>
    internal void Request(int tailIndex, int itemCount, string? requestKey, string? displayedTailKey, bool revealLatest)
    {
        _version++;
        if (revealLatest || requestKey is not null)
            _following = true;
        Navigate(tailIndex, itemCount, displayedTailKey);
    }

    /// <summary>A sent message always brings the tail back into view.</summary>
    internal void FollowSend(int tailIndex, int itemCount, string? requestKey, string? displayedTailKey)
    {
        _version++;
        _following = true;
        Navigate(tailIndex, itemCount, displayedTailKey);
    }

    internal void UpdateTail(int tailIndex, int itemCount, string? displayedTailKey)
    {
        var changed = tailIndex != _tailIndex || !string.Equals(displayedTailKey, _displayedTailKey, StringComparison.Ordinal);
        _tailIndex = tailIndex;
        _itemCount = itemCount;
        _displayedTailKey = displayedTailKey;
        if (changed && TailNavigationPolicy.CanFollowTail(_following, initialPending: false))
            Navigate(tailIndex, itemCount, displayedTailKey);
    }

    internal void UpdateContentRevision(object? revision)
    {
        _reflow.ContentChanged(revision);
        _reflow.ArmForExtentGrowth(_following, IsAtBottom(), initialPending: _queue.IsScheduled, readerOwnsAnchor: !_following);
        SnapIfArmed();
    }

    private void Navigate(int tailIndex, int itemCount, string? displayedTailKey)
    {
        _tailIndex = tailIndex;
        _itemCount = itemCount;
        _displayedTailKey = displayedTailKey;
        if (!TailNavigationPolicy.TryCapture(tailIndex, displayedTailKey, itemCount, out var request) ||
            !_queue.Enqueue(_version, request))
            return;
        var version = _version;
        if (_itemsView.DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () => Drain(version)) != true)
            _queue.SchedulingFailed();
    }

    private void Drain(int version)
    {
        if (_disposed || !_queue.TryDequeue(version, out var request) ||
            !TailNavigationPolicy.CanExecute(request, _tailIndex, _displayedTailKey, _itemCount))
            return;
        _itemsView.StartBringItemIntoView(request.Index, new BringIntoViewOptions { VerticalAlignmentRatio = 1 });
        _reflow.Arm();
    }

    private void SnapIfArmed()
    {
        if (_reflow.TryConsume(_following, IsAtBottom(), initialPending: _queue.IsScheduled))
            Navigate(_tailIndex, _itemCount, _displayedTailKey);
    }

    private bool IsAtBottom() =>
        _scrollView is null || TailNavigationPolicy.IsAtBottom(_scrollView.VerticalOffset, _scrollView.ScrollableHeight);

    private void AttachScrollView()
    {
        if (_scrollView is not null || _itemsView.ScrollView is not { } scrollView)
            return;
        _scrollView = scrollView;
        scrollView.ViewChanged += OnViewChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs args) => AttachScrollView();

    private void OnSizeChanged(object sender, SizeChangedEventArgs args)
    {
        _reflow.ViewportResized();
        SnapIfArmed();
    }

    private void OnViewChanged(ScrollView sender, object args)
    {
        var atBottom = IsAtBottom();
        // Only a settled view decides: a reader who scrolled away stops following, one who came
        // back to the bottom follows again.
        if (sender.State == ScrollingInteractionState.Idle && !_queue.IsScheduled)
        {
            _following = atBottom;
            if (_reflow.ArmAfterLanding(_following, atBottom))
                SnapIfArmed();
        }
        if (atBottom == _tailVisible)
            return;
        _tailVisible = atBottom;
        TailVisibilityChanged?.Invoke(atBottom);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _queue.Clear();
        _reflow.Clear();
        _itemsView.Loaded -= OnLoaded;
        _itemsView.SizeChanged -= OnSizeChanged;
        if (_scrollView is not null)
            _scrollView.ViewChanged -= OnViewChanged;
        HistoryNavigation.Dispose();
        TailVisibilityChanged = null;
    }
}
