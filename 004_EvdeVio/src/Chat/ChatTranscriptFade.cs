/*
 * Fades the bottom 64 pixels of a chat transcript by hiding that strip of the content and
 * redrawing it through a gradient mask. The host Border must hold a Border "clipper", whose child
 * is the scrolling content. A per-host State lives in a weak table, and Attach, Loaded, Unloaded
 * and Detach switch it on and off. Size, layout and theme changes all go through Refresh, which
 * rebuilds or resizes the Band of composition objects. Refresh also moves a bring-into-view
 * handler onto the current scroll content so that focused items stop above the faded strip.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CompositionColorGradientStop = global::Microsoft.UI.Composition.CompositionColorGradientStop;
using CompositionSurfaceBrush = global::Microsoft.UI.Composition.CompositionSurfaceBrush;
using CompositionVisualSurface = global::Microsoft.UI.Composition.CompositionVisualSurface;
using ElementCompositionPreview = global::Microsoft.UI.Xaml.Hosting.ElementCompositionPreview;
using InsetClip = global::Microsoft.UI.Composition.InsetClip;
using SpriteVisual = global::Microsoft.UI.Composition.SpriteVisual;
using VisualCollection = global::Microsoft.UI.Composition.VisualCollection;

namespace EvdeVio.Chat;

internal static class ChatTranscriptFade
{
    /// <summary>
    /// Number of gradient intervals; the loop in Initialize creates FadeStopCount + 1 stops, at
    /// offsets 0, 1/12, …, 1.
    /// </summary>
    private const int FadeStopCount = 12;

    /// <summary>
    /// Inverse smoothstep mapped to a byte: offset 0 gives 255, 0.5 gives 128 (127.5 rounds to
    /// even), and 1 gives 0. Out-of-range offsets are clamped first.
    /// </summary>
    internal static byte FadeAlpha(float offset)
    {
        var clamped = Math.Clamp(offset, 0f, 1f);
        return (byte)Math.Round(255f * (1f - (clamped * clamped * (3f - 2f * clamped))));
    }

    internal static void Attach(Border host)
    {
        // Clears any earlier handlers and state, so attaching twice never leaves duplicate
        // subscriptions or two bands.
        Detach(host);
        var state = new State();
        s_states.Add(host, state);
        // Refreshes only when the visual tree under the host no longer matches what State
        // recorded: a new clipper, new content, or a different scroll content while a band is
        // active.
        state.LayoutChanged = (_, _) =>
        {
            if (host.Child != state.Clipper ||
                state.Clipper?.Child != state.Content ||
                state.Band is not null && ScrollContent(state.Content) != state.BringTarget)
                Refresh(host);
        };
        host.SizeChanged += OnHostSizeChanged;
        host.Loaded += OnLoaded;
        host.Unloaded += OnUnloaded;
        Activate(host, state);
    }

    internal static void Detach(Border host)
    {
        host.SizeChanged -= OnHostSizeChanged;
        host.Loaded -= OnLoaded;
        host.Unloaded -= OnUnloaded;
        ChatThemeChanges.Unwatch(host);
        // Event handlers are removed even when no state exists, so Detach is harmless on a host
        // that was never attached.
        if (!s_states.TryGetValue(host, out var state)) return;
        host.LayoutUpdated -= state.LayoutChanged;
        Release(host, state);
        s_states.Remove(host);
    }

    private static void OnLoaded(object sender, RoutedEventArgs args)
    {
        var host = (Border)sender;
        if (s_states.TryGetValue(host, out var state))
            Activate(host, state);
    }

    private static void Activate(Border host, State state)
    {
        state.Active = true;
        // Removing before adding keeps one LayoutUpdated subscription when Attach and a later
        // Loaded both activate the same host.
        host.LayoutUpdated -= state.LayoutChanged;
        host.LayoutUpdated += state.LayoutChanged;
        ChatThemeChanges.Watch(host, () => Refresh(host));
        Refresh(host);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs args)
    {
        var host = (Border)sender;
        ChatThemeChanges.Unwatch(host);
        if (!s_states.TryGetValue(host, out var state)) return;
        state.Active = false;
        host.LayoutUpdated -= state.LayoutChanged;
        Release(host, state);
    }

    private static void OnHostSizeChanged(object sender, SizeChangedEventArgs args)
        => Refresh((Border)sender);

    private static void Refresh(Border host)
    {
        // Refresh does nothing for unknown hosts or while unloaded, so size and theme events
        // arriving after Unloaded are ignored.
        if (!s_states.TryGetValue(host, out var state) || !state.Active) return;
        // A different clipper means the old band clips and samples the wrong element, so it is
        // torn down before the new child is recorded.
        if (state.Clipper != host.Child)
        {
            Release(host, state);
            state.Clipper = host.Child as Border;
        }
        state.Content = state.Clipper?.Child;
        var clipper = state.Clipper;
        // High contrast mode shows no fade, and a missing clipper or content leaves nothing to
        // fade.
        if (clipper is null ||
            clipper.Child is not { } content ||
            ChatThemeChanges.IsHighContrast())
        {
            Release(host, state);
            return;
        }
        // A band is tied to one content visual, so it is rebuilt whenever the content element
        // changes. If Initialize throws, the half-built band is disposed before the exception
        // continues.
        if (state.Band is null || !ReferenceEquals(state.Band.Content, content))
        {
            Release(host, state);
            var band = new Band(clipper, content);
            try { band.Initialize(host); }
            catch { band.Dispose(); throw; }
            state.Band = band;
        }
        state.Band.Update();
        // Only ItemsView, ScrollView and ScrollViewer yield scroll content; any other content gets
        // no bring-into-view padding.
        var scrollContent = ScrollContent(content);
        if (!ReferenceEquals(scrollContent, state.BringTarget))
        {
            if (state.BringTarget is { } oldTarget)
                oldTarget.BringIntoViewRequested -= s_keepBringAboveBand;
            state.BringTarget = scrollContent;
            if (scrollContent is not null)
                scrollContent.BringIntoViewRequested += s_keepBringAboveBand;
        }
    }

    private static UIElement? ScrollContent(UIElement? content) => content switch
    {
        ItemsView itemsView => itemsView.ScrollView?.Content,
        ScrollView scrollView => scrollView.Content,
        ScrollViewer scrollViewer => scrollViewer.Content as UIElement,
        _ => null,
    };

    private static void Release(Border host, State state)
    {
        // The bring handler is unhooked even when no band exists, because Refresh may have
        // subscribed it to a target.
        if (state.BringTarget is { } oldTarget)
            oldTarget.BringIntoViewRequested -= s_keepBringAboveBand;
        state.BringTarget = null;
        if (state.Band is null) return;
        // Removing the host's child visual before disposal keeps the disposed sprite out of the
        // composition tree.
        ElementCompositionPreview.SetElementChildVisual(host, null);
        state.Band.Dispose();
        state.Band = null;
    }

    // Pads bring-into-view targets so they come to rest above the faded band.
    private static readonly global::Windows.Foundation.TypedEventHandler<UIElement, BringIntoViewRequestedEventArgs> s_keepBringAboveBand =
        (_, args) =>
        {
            // Another handler has already settled the request, so the padding is not added twice.
            if (args.Handled) return;
            var rect = args.TargetRect;
            // An empty or zero-size rect falls back to the target element's full bounds; without a
            // FrameworkElement there is no size to pad.
            if (rect.IsEmpty || rect.Width == 0 && rect.Height == 0)
            {
                if (args.TargetElement is not FrameworkElement target) return;
                rect = new global::Windows.Foundation.Rect(0, 0, target.ActualWidth, target.ActualHeight);
            }
            // Extends the rect 64 pixels below the target, the same height as the band, so
            // scrolling brings the target fully above the fade.
            args.TargetRect = new global::Windows.Foundation.Rect(rect.X, rect.Y, rect.Width, rect.Height + 64);
        };

    /// <summary>
    /// Keyed weakly on the host, so a host that is dropped without Detach does not keep its State
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Border, State> s_states = new();

    private sealed class State
    {
        public Border? Clipper { get; set; }
        public UIElement? Content { get; set; }
        public bool Active { get; set; }
        public EventHandler<object>? LayoutChanged { get; set; }
        public Band? Band { get; set; }
        public UIElement? BringTarget { get; set; }
    }

    /// <summary>
    /// Owns every composition object used for one fade: an inset clip that hides the clipper's
    /// bottom strip, and a sprite that redraws that strip through the gradient mask.
    /// </summary>
    private sealed class Band : IDisposable
    {
        private Border _clipper;
        private readonly Microsoft.UI.Composition.Visual _clipperVisual;
        private readonly Microsoft.UI.Composition.CompositionClip _originalClip;
        private readonly InsetClip _clip;
        private readonly CompositionVisualSurface _surface;
        private CompositionSurfaceBrush? _source;
        private global::Microsoft.UI.Composition.CompositionLinearGradientBrush? _gradient;
        private readonly List<CompositionColorGradientStop> _stops = [];
        private global::Microsoft.UI.Composition.CompositionMaskBrush? _mask;

        public Band(Border clipper, UIElement content)
        {
            _clipper = clipper;
            _clipperVisual = ElementCompositionPreview.GetElementVisual(_clipper);
            // The clipper's existing clip is kept so Dispose can put it back after the inset clip
            // replaces it.
            _originalClip = ElementCompositionPreview.GetElementVisual(_clipper).Clip;
            _clip = ElementCompositionPreview.GetElementVisual(_clipper).Compositor.CreateInsetClip();
            _surface = ElementCompositionPreview.GetElementVisual(content).Compositor.CreateVisualSurface();
            Content = content;
            Sprite = ElementCompositionPreview.GetElementVisual(content).Compositor.CreateSpriteVisual();
        }

        public UIElement Content { get; }
        public SpriteVisual Sprite { get; }

        public void Initialize(Border host)
        {
            var contentVisual = ElementCompositionPreview.GetElementVisual(Content);
            var compositor = contentVisual.Compositor;
            _surface.SourceVisual = contentVisual;
            _source = compositor.CreateSurfaceBrush(_surface);
            // No stretch and top-left alignment draw the captured surface 1:1, lining the sprite
            // up with the pixels it replaces.
            _source.Stretch = global::Microsoft.UI.Composition.CompositionStretch.None;
            _source.HorizontalAlignmentRatio = 0;
            _source.VerticalAlignmentRatio = 0;

            _gradient = compositor.CreateLinearGradientBrush();
            _gradient.StartPoint = Vector2.Zero;
            // Runs top to bottom, so the strip is opaque at its top edge and fully transparent at
            // the bottom.
            _gradient.EndPoint = Vector2.UnitY;
            for (var stop = 0; stop <= FadeStopCount; stop++)
            {
                var offset = stop / (float)FadeStopCount;
                var gradientStop = compositor.CreateColorGradientStop(
                    offset,
                    global::Windows.UI.Color.FromArgb(FadeAlpha(offset), 255, 255, 255));
                // Stops are also kept in _stops because Dispose has to release each one
                // separately.
                _stops.Add(gradientStop);
                _gradient.ColorStops.Add(gradientStop);
            }

            _mask = compositor.CreateMaskBrush();
            _mask.Source = _source;
            _mask.Mask = _gradient;
            Sprite.Brush = _mask;
            // Sizes are set before the clip and sprite go live, so no frame shows an unsized band.
            Update();
            _clipperVisual.Clip = _clip;
            ElementCompositionPreview.SetElementChildVisual(host, Sprite);
        }

        public void Update()
        {
            var width = (float)_clipper.ActualWidth;
            var height = (float)_clipper.ActualHeight;
            // Worked example: a 300×500 clipper gives inset 64, so the bottom 64 pixels are
            // clipped and the sprite covers 300×64 at y = 436. A 40-pixel-tall clipper gives inset
            // 40, and the whole clipper fades.
            var inset = Math.Min(64f, height);
            _clip.BottomInset = inset;
            _surface.SourceOffset = new Vector2(0, height - inset);
            _surface.SourceSize = new Vector2(width, inset);
            Sprite.Size = new Vector2(width, inset);
            Sprite.Offset = new Vector3(0, height - inset, 0);
        }

        public void Dispose()
        {
            // Puts back the original clip and detaches the brush and source before disposing, so
            // no live visual points at a disposed object.
            _clipperVisual.Clip = _originalClip;
            Sprite.Brush = null;
            _surface.SourceVisual = null;
            Sprite.Dispose();
            _mask?.Dispose();
            _source?.Dispose();
            _gradient?.Dispose();
            foreach (var stop in _stops) stop.Dispose();
            _stops.Clear();
            _surface.Dispose();
            _clip.Dispose();
        }
    }
}
