/*
 * Draws a small animated lobster from two XAML path shapes (body and jaw) plus a spark glyph, and
 * sets their transforms from the samples that ChatWorkingClawMotion.At returns. Update stores the
 * active flag and key, picks a surprise index, applies one frame and starts the animation if the
 * control is loaded. While active with system animations enabled, Render reapplies the sample on
 * every composition frame. Otherwise Start unsubscribes and draws one still frame. Loaded and
 * Unloaded attach and detach the per-frame handler.
 */
using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Reactor.Wrappers;
using UiControl = Microsoft.UI.Xaml.Controls.Control;
using UiMarkup = Microsoft.UI.Xaml.Markup.XamlReader;

namespace EvdeVio.Chat;

/// <summary>
/// WinUI-only wrapper around the native animated Claw lobster.
/// </summary>
[GenerateReactorWrapper(typeof(NativeWorkingClaw), AutoDiscover = false, RegisterAssembly = false)]
internal partial record NativeWorkingClawElement
{
}

internal sealed class NativeWorkingClaw : UiControl
{
    // Per-process salt so the surprise selection varies between launches.
    private static readonly uint Salt = unchecked((uint)Random.Shared.NextInt64(0, uint.MaxValue));

    /// <summary>
    /// _root carries the horizontal flip and the spark; _body carries the art, the flex transform
    /// and, when needed, the 3D projection.
    /// </summary>
    private readonly Grid _root, _body;
    private readonly RotateTransform _jaw;
    private readonly CompositeTransform _flex;
    private readonly ScaleTransform _flip;
    private readonly ScaleTransform _sparkScale;
    private readonly TextBlock _spark;
    private readonly global::Windows.UI.ViewManagement.UISettings _settings = new();
    private readonly System.Diagnostics.Stopwatch _clock = new();
    /// <summary>
    /// Created the first time a nonzero Y rotation appears, then reused for later frames.
    /// </summary>
    private Matrix3DProjection? _projection;
    /// <summary>
    /// _subscribed stops Render from being attached to CompositionTarget.Rendering more than once.
    /// </summary>
    private bool _active, _subscribed;
    private string? _key;
    /// <summary>
    /// Stays -1 until Update first selects a surprise, and is passed unchanged to the motion
    /// sampler.
    /// </summary>
    private int _surprise = -1;

    public NativeWorkingClaw()
    {
        _root = new Grid { Width = 18, Height = 18, IsHitTestVisible = false };
        _body = new Grid { Width = 18, Height = 18 };
        _jaw = new RotateTransform { CenterX = 8.6, CenterY = 11 };
        // Centre 9,9 is the middle of the 18×18 body, so rotation and scale pivot in place.
        _flex = new CompositeTransform { CenterX = 9, CenterY = 9 };
        _flip = new ScaleTransform { CenterX = 9, CenterY = 9 };
        _sparkScale = new ScaleTransform { CenterX = 5.5, CenterY = 5.5 };
        _spark = new TextBlock
        {
            Text = "✦",
            FontSize = 11,
            Width = 11,
            Height = 14,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(21, -2, -14, 0),
        };
        IsTabStop = false;
        // The template must contain a ContentPresenter named ClawRoot; OnApplyTemplate puts _root
        // into it.
        Template = (ControlTemplate)Application.Current.Resources["ChatWorkingClawTemplate"];

        var body = Shape("M8.2 10 A5.2 5.2 0 1 0 8.2 20.4 A5.2 5.2 0 0 0 8.2 10 Z M10.2 20 C14.5 20.8 19 18.6 22.3 13.2 C21 12.9 19.7 12.7 18.4 12.8 L17.5 14.6 L16 12.9 L14.3 14.5 L13.5 13 L11.5 14.2 Z");
        var jaw = Shape("M5.6 12.2 C5.2 5.6 10.4 1.4 15.6 2 C19.4 2.6 21.8 5.2 22.6 8.2 C20.9 7.7 19.2 7.6 17.6 7.9 L16.9 6.3 L15.2 8.5 C13.6 9.4 12.2 10.9 11.6 12.4 L6.8 13 Z");
        jaw.RenderTransform = _jaw;
        var art = new Grid { Width = 24, Height = 24 };
        art.Children.Add(body);
        art.Children.Add(jaw);
        // The Viewbox scales the 24×24 path coordinates down to the 18-pixel size.
        _body.Children.Add(new Viewbox { Width = 18, Height = 18, Child = art });
        _body.RenderTransform = _flex;
        _root.RenderTransform = _flip;
        _spark.RenderTransform = _sparkScale;
        _spark.Style = (Style)Application.Current.Resources["ChatClawSparkStyle"];
        _root.Children.Add(_body);
        _root.Children.Add(_spark);
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ((ContentPresenter)GetTemplateChild("ClawRoot")).Content = _root;
    }

    internal void Update(bool active, bool waiting, string key)
    {
        // The clock restarts only when the key or active flag changes, so repeated updates with
        // the same values keep the animation phase.
        if (_key != key || active != _active) { _clock.Restart(); _key = key; }
        _active = active;
        // Recomputed on every call, with the inverse of waiting as the third argument.
        _surprise = ChatWorkingClawMotion.SelectSurprise(key, Salt, !waiting);
        Apply();
        // When the control is not loaded yet, the Loaded handler calls Start later.
        if (IsLoaded) Start();
    }

    private static Microsoft.UI.Xaml.Shapes.Path Shape(string data)
    {
        // Parsing markup turns the path-data string into a Path with its geometry.
        var path = (Microsoft.UI.Xaml.Shapes.Path)UiMarkup.Load(
            "<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"" + data + "\"/>");
        path.Style = (Style)Application.Current.Resources["ChatClawShapeStyle"];
        return path;
    }

    private void Start()
    {
        // The clock stays stopped, so the single frame Apply draws here is sampled at the elapsed
        // time where the animation stopped.
        if (!_active || !_settings.AnimationsEnabled) { Stop(); Apply(); return; }
        if (_subscribed) return;
        _clock.Start();
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += Render;
        _subscribed = true;
    }

    private void Stop()
    {
        if (_subscribed) Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= Render;
        _subscribed = false;
        _clock.Stop();
    }

    private void Render(object sender, object args)
    {
        Apply();
        // Checked after each frame, so switching animations off in settings ends the loop after
        // one frame drawn with the reduced-motion flag.
        if (!_settings.AnimationsEnabled) Stop();
    }

    private void Apply()
    {
        var sample = ChatWorkingClawMotion.At(_clock.Elapsed.TotalSeconds, _active, !_settings.AnimationsEnabled, _surprise);
        _jaw.Angle = sample.Jaw;
        _flex.Rotation = sample.Body.Rotation;
        _flex.TranslateX = sample.Body.X;
        _flex.TranslateY = sample.Body.Y;
        _flex.ScaleX = _flex.ScaleY = sample.Body.Scale;
        _flip.ScaleX = sample.Flip;
        _spark.Opacity = sample.SparkOpacity;
        _sparkScale.ScaleX = _sparkScale.ScaleY = sample.SparkScale;
        if (sample.Body.RotationY == 0)
        {
            // A zero Y rotation clears the projection, so the 3D step is skipped.
            _body.Projection = null;
            return;
        }
        var perspective = Matrix4x4.Identity;
        // M34 = -1/60 adds perspective with a viewing distance of 60 units.
        perspective.M34 = -1f / 60f;
        var toCenter = Matrix4x4.CreateTranslation(-9, -9, 0);
        // System.Numerics uses row vectors, so the product runs from left to right: move the
        // centre (9,9) to the origin, rotate, apply perspective, move back. At 180°, point (0,9)
        // maps to (-9,0), then (9,0), then (18,9), which mirrors the body.
        var flipTransform = toCenter * Matrix4x4.CreateRotationY((float)(sample.Body.RotationY * Math.PI / 180)) *
            perspective * Matrix4x4.CreateTranslation(9, 9, 0);
        (_projection ??= new Matrix3DProjection()).ProjectionMatrix = new(
            flipTransform.M11, flipTransform.M12, flipTransform.M13, flipTransform.M14,
            flipTransform.M21, flipTransform.M22, flipTransform.M23, flipTransform.M24,
            flipTransform.M31, flipTransform.M32, flipTransform.M33, flipTransform.M34,
            flipTransform.M41, flipTransform.M42, flipTransform.M43, flipTransform.M44);
        _body.Projection = _projection;
    }
}
