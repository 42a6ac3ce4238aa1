/*
 * Shows a small animated "working" indicator for chat: a row of parts placed into the template's
 * "ClawRoot" presenter, pulsing one after another while active. Callers toggle it with Update, and
 * every change goes through Sync, which also runs on Loaded and whenever the chat theme watcher
 * fires. Sync builds a single repeating storyboard and keeps it until the indicator becomes
 * inactive, motion is turned off, high contrast changes or the control unloads. In high contrast
 * the parts stay fully opaque and move up instead of fading.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using EvdeVio.Controls;

namespace EvdeVio.Chat;

internal abstract class NativeWorkingPulse : Microsoft.UI.Xaml.Controls.Control
{
    private static readonly TimeSpan Cycle = TimeSpan.FromMilliseconds(1200);
    private const double RestingOpacity = 0.45;
    private readonly FrameworkElement[] _parts;
    private readonly Microsoft.UI.Xaml.Controls.StackPanel _root = new()
    {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
        Spacing = 3,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        IsHitTestVisible = false
    };
    private Storyboard? _pulse;
    private bool _active;
    private bool _highContrast;

    protected NativeWorkingPulse(params FrameworkElement[] parts)
    {
        _parts = parts;
        IsTabStop = false;
        Template = (Microsoft.UI.Xaml.Controls.ControlTemplate)Application.Current.Resources["ChatWorkingClawTemplate"];
        foreach (var part in parts)
        {
            part.Opacity = RestingOpacity;
            // Each part gets its own TranslateTransform so the high-contrast animation has a Y
            // property to target.
            part.RenderTransform = new TranslateTransform();
            _root.Children.Add(part);
        }
        Loaded += (_, _) => { ChatThemeChanges.Watch(this, Sync); Sync(); };
        Unloaded += (_, _) => { ChatThemeChanges.Unwatch(this); Stop(); };
    }

    internal bool IsPulsing => _pulse != null;
    internal IReadOnlyList<FrameworkElement> Parts => _parts;

    /// <summary>
    /// Throws if the template has no ContentPresenter named "ClawRoot", since the cast result is
    /// used directly.
    /// </summary>
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ((Microsoft.UI.Xaml.Controls.ContentPresenter)GetTemplateChild("ClawRoot")).Content = _root;
    }

    /// <summary>
    /// Before load the state is only stored, and the Loaded handler applies it.
    /// </summary>
    internal void Update(bool active)
    {
        _active = active;
        if (IsLoaded)
        {
            Sync();
        }
    }

    private void Sync()
    {
        var highContrast = ChatThemeChanges.IsHighContrast();
        var animate = ChatMotion.AnimationsEnabled;
        // The running storyboard targets the other mode's property, so it is dropped and rebuilt
        // below.
        if (highContrast != _highContrast)
        {
            Stop();
            _highContrast = highContrast;
        }

        foreach (var part in _parts)
        {
            // Parts stay fully visible when they won't fade, either in high contrast or with
            // animations off.
            part.Opacity = highContrast || !animate ? 1 : RestingOpacity;
        }

        if (!_active || !animate)
        {
            Stop();
            return;
        }

        // Keeps the running pulse, so repeated Update(true) calls don't restart it.
        if (_pulse != null)
        {
            return;
        }

        var property = highContrast ? "(UIElement.RenderTransform).(TranslateTransform.Y)" : "Opacity";
        var rest = highContrast ? 0d : RestingOpacity;
        var peak = highContrast ? -2d : 1d;
        _pulse = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        for (var index = 0; index < _parts.Length; index++)
        {
            var animation = new DoubleAnimationUsingKeyFrames { Duration = Cycle };
            // Parts are staggered by 160 ms: index 2 rests until 320 ms, peaks at 560 ms, is back
            // at rest by 800 ms, then waits until the 1200 ms cycle repeats.
            var offset = TimeSpan.FromMilliseconds(index * 160);
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = rest });
            animation.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = offset, Value = rest });
            animation.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = offset + TimeSpan.FromMilliseconds(240), Value = peak });
            animation.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = offset + TimeSpan.FromMilliseconds(480), Value = rest });
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, _parts[index]);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, property);
            _pulse.Children.Add(animation);
        }
        _pulse.Begin();
    }

    private void Stop()
    {
        _pulse?.Stop();
        _pulse = null;
    }
}

internal sealed class NativeWorkingDots : NativeWorkingPulse
{
    /// <summary>
    /// Three 4×4 ellipses styled by the app resource "ChatWorkingDotStyle".
    /// </summary>
    public NativeWorkingDots() : base(Enumerable.Range(0, 3).Select(_ => (FrameworkElement)new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 4, Height = 4, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["ChatWorkingDotStyle"] }).ToArray()) { }
}

internal sealed class NativeWorkingBrand : NativeWorkingPulse
{
    /// <summary>
    /// A single part, so the pulse has no stagger.
    /// </summary>
    public NativeWorkingBrand() : base(new BrandMark { MarkSize = 16 }) { }
}
