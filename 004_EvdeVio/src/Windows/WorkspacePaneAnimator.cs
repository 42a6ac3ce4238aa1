/*
 * Moves a pane width from one value to another over a fixed 220 ms, passing each eased value to
 * the supplied callback on every render frame. Run starts or restarts a transition and subscribes
 * to the frame event. Each frame derives progress from a stopwatch and, once it is complete,
 * unsubscribes and fires the completion callback once. Cancel stops without firing it.
 */
using System;

namespace EvdeVio.Windows;

/// <summary>
/// 面板宽度的低开销滑入。独占的 ColumnDefinition.Animation 会实例化完整的
/// Composition 图，并在 VM/RDP 中逐帧重绘整块画布；这里只应用一个
/// double，动态分辨率也就只跟随真实布局变化。
/// </summary>
internal sealed class WorkspacePaneAnimator
{
    internal const int DurationMilliseconds = 220;

    private readonly Action<double> _apply;
    private readonly System.Diagnostics.Stopwatch _clock = new();
    private double _from;
    private double _to;
    private Action? _completed;
    private bool _attached;

    internal WorkspacePaneAnimator(Action<double> apply) => _apply = apply;

    internal bool IsRunning => _attached;

    internal double Current { get; private set; }

    /// <summary>从起点开始逐帧过渡到终点；结束后调用回调。</summary>
    internal void Run(double from, double to, Action onCompleted)
    {
        _from = from;
        _to = to;
        _completed = onCompleted;
        Current = from;
        _apply(from);
        _clock.Restart();
        // A restart during a transition reuses the existing subscription rather than adding a
        // second handler.
        if (!_attached)
        {
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnRendering;
            _attached = true;
        }
    }

    internal void Cancel()
    {
        Detach();
        _completed = null;
    }

    private void OnRendering(object? sender, object args)
    {
        var progress = _clock.Elapsed.TotalMilliseconds / DurationMilliseconds;
        Current = _from + (_to - _from) * Ease(progress);
        _apply(Current);
        // Ease clamps progress above 1, so the final frame applies exactly the target.
        if (progress < 1) return;
        Detach();
        // Cleared before invoking, so a callback that calls Run again keeps its new completion.
        var done = _completed;
        _completed = null;
        done?.Invoke();
    }

    private void Detach()
    {
        if (!_attached) return;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRendering;
        _attached = false;
        _clock.Stop();
    }

    /// <summary>easeInOutCubic：两端柔和，过渡时间固定不走弹簧回弹。</summary>
    internal static double Ease(double progress)
    {
        var x = System.Math.Clamp(progress, 0, 1);
        // Example: progress 0.25 gives 4·0.25³ = 0.0625, and 0.75 gives 1 − 0.5³/2 = 0.9375.
        return x < 0.5 ? 4 * x * x * x : 1 - System.Math.Pow(-2 * x + 2, 3) / 2;
    }
}
