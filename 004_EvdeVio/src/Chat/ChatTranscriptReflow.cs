/*
 * Animates tracked transcript rows from where they sat before a list change to where layout now
 * puts them. CaptureAll snapshots each registered instance's row positions relative to its root,
 * keyed by string, so a replaced row with the same key still matches. Every rendered frame then
 * re-measures, turns each snapshot into an offset through PlanOffsets, and starts or retargets a
 * slide through ChatMotion. Snapshots are captured in Capture and cleared in Cancel, which runs
 * when the window ends, on wheel or press input, or when animations are off. Attach must come
 * before CaptureAll can reach an instance.
 */
namespace EvdeVio.Chat;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using global::Windows.Foundation;

/// <summary>One-shot reflow tween for transcript rows whose position changed.</summary>
internal sealed class ChatTranscriptReflow
{
    /// <summary>
    /// Duration passed to ChatMotion.SlideBy for each slide, in milliseconds.
    /// </summary>
    internal const int SlideMilliseconds = 220;

    /// <summary>
    /// Hard limit on how long one capture keeps following layout, measured from the capture.
    /// </summary>
    private const long CaptureLifetimeMilliseconds = 600;
    /// <summary>
    /// Quiet period after the last retarget before per-frame tracking stops, capped at the capture
    /// lifetime.
    /// </summary>
    private const long SettleMilliseconds = 220;
    /// <summary>
    /// Offset changes under this many pixels leave the running slide alone, so small per-frame
    /// layout noise does not restart it.
    /// </summary>
    private const float ReadjustThreshold = 1.5f;

    /// <summary>
    /// Weak references let CaptureAll reach every attached instance without keeping a detached one
    /// alive.
    /// </summary>
    private static readonly List<WeakReference<ChatTranscriptReflow>> s_active = [];
    /// <summary>
    /// Row to key; keys are compared with snapshot keys, so distinct rows should use distinct keys.
    /// </summary>
    private readonly Dictionary<FrameworkElement, string> _rows = [];
    /// <summary>
    /// Null when no capture is active; it also serves as the capture-in-progress flag.
    /// </summary>
    private Dictionary<string, double>? _before;
    /// <summary>
    /// Offset last handed to ChatMotion per row, which becomes the starting value for the next
    /// retarget.
    /// </summary>
    private readonly Dictionary<FrameworkElement, float> _applied = [];
    private readonly Func<long> _getTimestamp;
    private FrameworkElement? _root;
    private long _deadline;
    private long _expiresAt;
    /// <summary>
    /// One cached delegate, so RemoveHandler receives the same instance that AddHandler registered.
    /// </summary>
    private static PointerEventHandler? s_cancelOnInput;

    internal ChatTranscriptReflow(Func<long>? getTimestamp = null)
    {
        // Injectable clock in milliseconds, so deadlines can be driven without real time.
        _getTimestamp = getTimestamp ?? ReadTimestamp;
    }

    private static long ReadTimestamp() => Environment.TickCount64;

    internal void Attach(FrameworkElement root)
    {
        _root = root;
        // Also drops an earlier entry for this instance, so attaching twice leaves one reference.
        s_active.RemoveAll(reference => !reference.TryGetTarget(out var target) || target == this);
        s_active.Add(new(this));
    }

    internal void Detach()
    {
        // Resets rows that are mid-slide before the root and rows are forgotten.
        Cancel(stopMotion: true);
        _root = null;
        _rows.Clear();
        s_active.RemoveAll(reference => !reference.TryGetTarget(out var target) || target == this);
    }

    internal void Track(FrameworkElement row, string key)
    {
        _rows[row] = key;
    }

    internal void Untrack(FrameworkElement row)
    {
        _rows.Remove(row);
        _applied.Remove(row);
        // Clears any offset left on the row so it does not stay displaced after leaving tracking.
        ChatMotion.Reset(row);
    }

    internal static void CaptureAll()
    {
        // Copied because a Capture can indirectly change the list being walked.
        foreach (var reference in s_active.ToArray())
        {
            if (reference.TryGetTarget(out var target))
            {
                target.Capture();
            }
        }
    }

    private void Capture()
    {
        if (!ChatMotion.AnimationsEnabled)
        {
            Cancel(stopMotion: true);
            return;
        }
        // Positions can only be read on the UI thread while the root is in a live tree.
        if (_root is not { XamlRoot: not null } root || _rows.Count == 0 || !root.DispatcherQueue.HasThreadAccess)
        {
            return;
        }
        // A capture requested while one is still running keeps the first snapshot, so rows keep
        // sliding from their original places.
        if (_before is not null && _getTimestamp() <= _deadline)
        {
            return;
        }

        // Leaves current slides running but clears applied offsets, so the new capture starts from
        // zero.
        Cancel();
        var before = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (row, key) in _rows)
        {
            if (Position(row, root) is { } y)
            {
                before[key] = y;
            }
        }
        if (before.Count == 0)
        {
            return;
        }
        _before = before;
        // With TickCount 10000, both become 10600; retargets may only pull _deadline earlier than
        // or up to _expiresAt.
        _expiresAt = _deadline = _getTimestamp() + CaptureLifetimeMilliseconds;
        CompositionTarget.Rendering += OnRendering;
        // The true argument also receives events that the list already handled, so any scroll or
        // press stops the motion.
        root.AddHandler(UIElement.PointerWheelChangedEvent, s_cancelOnInput ??= CancelOnInput, true);
        root.AddHandler(UIElement.PointerPressedEvent, s_cancelOnInput, true);
    }

    private static void CancelOnInput(object sender, PointerRoutedEventArgs args)
    {
        foreach (var reference in s_active.ToArray())
        {
            // One shared handler serves every instance, so the sender picks which ones to cancel.
            if (reference.TryGetTarget(out var target) && target._root == sender)
            {
                target.CancelForReaderInput();
            }
        }
    }

    private void OnRendering(object? sender, object args)
    {
        if (!ChatMotion.AnimationsEnabled)
        {
            Cancel(stopMotion: true);
            return;
        }
        if (_root is not { } root || _before is not { } before)
        {
            Cancel(stopMotion: true);
            return;
        }
        var now = _getTimestamp();
        if (now > _deadline)
        {
            // The window ended normally, so running slides finish rather than being reset.
            Cancel();
            return;
        }

        var (rows, offsets) = Measure(root, before);
        var retargeted = false;
        for (var index = 0; index < rows.Count; index++)
        {
            if (offsets[index] is not { } target)
            {
                continue;
            }
            var row = rows[index].Row;
            var current = _applied.TryGetValue(row, out var value) ? value : 0;
            // Example: applied -40 and new target -39.2 differ by 0.8, so no retarget happens.
            if (Math.Abs(target - current) < ReadjustThreshold)
            {
                continue;
            }
            _applied[row] = target;
            ChatMotion.SlideBy(row, target, SlideMilliseconds, current);
            retargeted = true;
        }
        if (retargeted)
        {
            // At now 10300 the deadline becomes min(10600, 10520) = 10520.
            _deadline = Math.Min(_expiresAt, now + SettleMilliseconds);
        }
    }

    private (List<(FrameworkElement Row, double Current, double? Before)> Rows, float?[] Offsets) Measure(
        FrameworkElement root,
        Dictionary<string, double> before)
    {
        var rows = new List<(FrameworkElement Row, double Current, double? Before)>();
        // Copied so Untrack can run while this loop is measuring.
        foreach (var (row, key) in _rows.ToArray())
        {
            if (Position(row, root) is not { } y)
            {
                continue;
            }
            rows.Add((row, y, before.TryGetValue(key, out var previous) ? (double?)previous : null));
        }
        var offsets = PlanOffsets(rows.Select(item => (item.Current, item.Before)).ToList());
        return (rows, offsets);
    }

    /// <summary>
    /// Pure half of the per-frame pass: <c>before − current</c> for each row that both
    /// exists now and has a captured position.
    /// </summary>
    internal static float?[] PlanOffsets(IReadOnlyList<(double Current, double? Before)> rows)
    {
        var offsets = new float?[rows.Count];
        for (var index = 0; index < rows.Count; index++)
        {
            if (rows[index].Before is { } value)
            {
                // Before 100 and current 140 give -40, the shift that puts the row back at its old
                // spot.
                offsets[index] = (float)(value - rows[index].Current);
            }
        }
        return offsets;
    }

    private static double? Position(FrameworkElement row, FrameworkElement root)
    {
        // The row's parent container is measured when it is a FrameworkElement, otherwise the row
        // itself.
        var target = VisualTreeHelper.GetParent(row) as FrameworkElement ?? row;
        if (target.XamlRoot is null || !row.IsLoaded || row.Visibility != Visibility.Visible)
        {
            return null;
        }
        try
        {
            var top = target.TransformToVisual(root).TransformPoint(new(0, 0)).Y;
            var bounds = root.ActualHeight;
            // With a root height of 800, rows ending above -800 or starting below 1600 are
            // skipped.
            return top + target.ActualHeight < -bounds || top > 2 * bounds
                ? null
                : top;
        }
        catch (ArgumentException)
        {
            // Thrown when the target and root share no visual tree.
            return null;
        }
    }

    internal void CancelForReaderInput()
    {
        Cancel(stopMotion: true);
    }

    private void Cancel(bool stopMotion = false)
    {
        // Safe to run when not subscribed, so Cancel can always be called.
        CompositionTarget.Rendering -= OnRendering;
        if (_root is { } root && s_cancelOnInput is { } handler)
        {
            root.RemoveHandler(UIElement.PointerWheelChangedEvent, handler);
            root.RemoveHandler(UIElement.PointerPressedEvent, handler);
        }
        if (stopMotion)
        {
            foreach (var row in _applied.Keys)
            {
                ChatMotion.Reset(row);
            }
        }
        _before = null;
        _deadline = 0;
        _expiresAt = 0;
        _applied.Clear();
    }
}
