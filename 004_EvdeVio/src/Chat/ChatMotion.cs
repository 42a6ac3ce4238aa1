using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using global::Windows.UI.ViewManagement;

namespace EvdeVio.Chat;

/// <summary>
/// The chat surface's motion vocabulary: entrances that rise and/or fade in, surfaces that
/// expand and collapse their height, a translation glide for content shifted by layout
/// changes, and the disclosure chevron's turn. Every motion is gated by
/// <see cref="AnimationsEnabled"/> and falls back to the element's natural state; re-applying
/// a motion supersedes whatever remains of the one before.
/// </summary>
internal static class ChatMotion
{
    /// <summary>
    /// Facade means the UIElement translation, scale, rotation or opacity was touched. Faded means
    /// opacity was forced to 0 and is owed a restore. Visual means the composition visual's
    /// translation was animated. Sized means Height is pinned.
    /// </summary>
    private sealed class MotionState
    {
        public bool Facade { get; set; }
        public bool Faded { get; set; }
        public bool Visual { get; set; }
        public bool Sized { get; set; }
        public Storyboard Storyboard { get; set; }
        public bool Gliding { get; set; }
        public string Glyph { get; set; }
        public int Generation { get; set; }
    }

    /// <summary>
    /// The measured element is kept so a cancel unhooks LayoutUpdated from the element it was
    /// attached to.
    /// </summary>
    private sealed class PendingSlide
    {
        public PendingSlide(FrameworkElement measured) => Measured = measured;
        public FrameworkElement Measured { get; }
        public EventHandler<object> Handler { get; set; }
    }

    private sealed class TokenBox
    {
        public TokenBox(object value) => Value = value;
        public object Value { get; }
    }

    private static readonly Vector2 s_easeOut1 = new(0.16f, 1f);  // cubic-bezier(0.16, 1, 0.3, 1)
    private static readonly Vector2 s_easeOut2 = new(0.3f, 1f);
    /// <summary>
    /// Weak keys let motion state, pending slides and tokens go away with their elements.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, MotionState> s_states = new();
    private static readonly ConditionalWeakTable<FrameworkElement, PendingSlide> s_pendingSlides = new();
    private static readonly ConditionalWeakTable<FrameworkElement, TokenBox> s_tokens = new();
    internal const int DisclosureRotationMilliseconds = 150;
    internal const int DisclosureRevealMilliseconds = 200;
    internal const int DisclosureCloseMilliseconds = 180;
    internal const int DisclosureCloseHoldMilliseconds = 240;
    /// <summary>
    /// A slide that has not moved a pixel after this many layout passes is dropped.
    /// </summary>
    private const int SlideLayoutPassLimit = 30;
    private const string DisclosureOpen = "open";
    private const string DisclosureClosing = "closing";
    private const string DisclosureClosed = "closed";

    /// <summary>Wraps content in a motion host element.</summary>
    internal static ChatMotionHostElement Host(Element content) => ChatMotionHostElement.ChatMotionHost(content);

    // Created lazily on first use.
    private static global::Windows.UI.ViewManagement.UISettings s_settings;

    /// <summary>Gate checked when a motion starts.</summary>
    internal static bool AnimationsEnabled => AnimationsOverride ?? (s_settings ??= new global::Windows.UI.ViewManagement.UISettings()).AnimationsEnabled;

    /// <summary>
    /// Test overrides so motion tests can exercise the animations-off and reduced-motion
    /// paths without toggling Windows settings.
    /// </summary>
    internal static bool? AnimationsOverride { get; set; }

    internal static bool? ReducedMotionOverride { get; set; }

    /// <summary>Reduced-motion preference with the test override applied.</summary>
    internal static bool IsReducedMotion(bool platformValue) => ReducedMotionOverride ?? platformValue;

    /// <summary>
    /// Runs <see cref="Enter"/> when the element mounts and clears its motion state when it
    /// unmounts.
    /// </summary>
    internal static T EnterOnMount<T>(this T element, float rise = 8, int milliseconds = DisclosureRevealMilliseconds, bool fade = false, bool enabled = true)
        where T : Element => enabled
        ? element.OnMountAdd(control => Enter(control, rise, milliseconds, fade))
            .OnUnmountAdd(control => Reset(control))
        : element.OnUnmountAdd(control => Reset(control));

    /// <summary>Mount-time rise on the element's composition visual; motion state is cleared on unmount.</summary>
    internal static T RiseWithTransition<T>(this T element, float rise, int milliseconds, bool enabled)
        where T : Element => enabled
        ? element.OnMountAdd(control => RiseVisual(control, rise, milliseconds))
            .OnUnmountAdd(control => Reset(control))
        : element.OnUnmountAdd(control => Reset(control));

    /// <summary>
    /// A surface turning visible in place: it starts at zero height and transparent, then after
    /// the first render its height animates to the measured content height while the opacity
    /// fades in over the same duration; the natural height is restored when the storyboard
    /// completes.
    /// </summary>
    internal static ChatMotionHostElement ExpandOnMount(this ChatMotionHostElement element, int milliseconds, bool enabled) => enabled
        ? element.OnMountAdd(control => Expand(control, milliseconds))
            .OnUnmountAdd(control => Reset(control))
        : element.OnUnmountAdd(control => Reset(control));

    private static void Expand(FrameworkElement control, int milliseconds)
    {
        if (!AnimationsEnabled) return;
        MotionState state = StateFor(control);
        // The running height storyboard is stopped so it no longer drives Height while this expand
        // starts from 0.
        state.Storyboard?.Stop();
        state.Storyboard = null;
        if (!TrySet(() =>
        {
            control.Height = 0;
            // The transition is cleared before zeroing so the drop to transparent is instant, not
            // animated.
            control.OpacityTransition = null;
            control.Opacity = 0;
        })) return;
        state.Facade = true;
        state.Faded = true;
        state.Sized = true;
        AfterFirstRender(control, state, () =>
        {
            TimeSpan duration = TimeSpan.FromMilliseconds(milliseconds);
            // The control itself is pinned to Height 0, so its content is measured at the current
            // width with unbounded height. The result is 0 when there is no UIElement content or
            // the width has not been laid out yet.
            double contentHeight = control is ContentControl { Content: UIElement content } && control.ActualWidth > 0
                ? Measure(content, control.ActualWidth) : 0;
            TrySet(() => control.OpacityTransition = new ScalarTransition { Duration = duration });
            control.Opacity = 1;
            // With no measurable height, the height animation is skipped and the natural height is
            // restored at once. The opacity fade still runs.
            if (contentHeight <= 0)
            {
                ReleaseSize(control, state);
                return;
            }
            DoubleAnimation animation = new()
            {
                From = 0, To = contentHeight, Duration = duration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(animation, control);
            Storyboard.SetTargetProperty(animation, "Height");
            Storyboard storyboard = new();
            storyboard.Children.Add(animation);
            int generation = state.Generation;
            storyboard.Completed += (_, _) =>
            {
                // Only the storyboard that is still current may release the height. A later Shrink
                // replaces state.Storyboard, and a reset bumps Generation, so the stale Completed
                // is ignored.
                if (state.Generation == generation && state.Storyboard == storyboard)
                    ReleaseSize(control, state);
            };
            state.Storyboard = storyboard;
            storyboard.Begin();
        });
    }

    private static double Measure(UIElement content, double width)
    {
        content.Measure(new global::Windows.Foundation.Size(width, double.PositiveInfinity));
        return content.DesiredSize.Height;
    }

    private static void ReleaseSize(FrameworkElement control, MotionState state)
    {
        TrySet(() => control.ClearValue(FrameworkElement.HeightProperty));
        state.Storyboard?.Stop();
        state.Storyboard = null;
        state.Sized = false;
    }

    /// <summary>The reverse: when <paramref name="closing"/> turns true the height shrinks from its current value to zero while the opacity fades out; when it turns false again a shrunk surface gets its natural height and full opacity back.</summary>
    internal static ChatMotionHostElement ShrinkWhen(this ChatMotionHostElement element, bool closing, int milliseconds) =>
        element.Set((ChatMotionHost control) =>
        {
            // The previous token is null the first time, so a surface that mounts already closing
            // is not shrunk. Only false followed by true shrinks.
            object previous = SwapToken(control, closing);
            if (closing && previous is false) Shrink(control, milliseconds);
            else if (!closing && previous is true && s_states.TryGetValue(control, out MotionState state) && state.Sized)
            {
                // Reopening gives back the natural height. Opacity returns to 1 through the
                // transition Shrink left armed.
                ReleaseSize(control, state);
                TrySet(() => control.Opacity = 1);
            }
        }).OnUnmountAdd(control => Reset(control));

    private static void Shrink(FrameworkElement control, int milliseconds)
    {
        // Nothing to shrink before the surface has a laid-out height.
        if (!AnimationsEnabled || control.ActualHeight <= 0) return;
        MotionState state = StateFor(control);
        state.Storyboard?.Stop();
        TimeSpan duration = TimeSpan.FromMilliseconds(milliseconds);
        DoubleAnimation animation = new()
        {
            From = control.ActualHeight, To = 0,
            Duration = duration,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(animation, control);
        Storyboard.SetTargetProperty(animation, "Height");
        Storyboard storyboard = new();
        storyboard.Children.Add(animation);
        // No Completed handler is attached. The storyboard holds Height at 0 and the state stays
        // Sized until a reopen or Reset calls ReleaseSize.
        state.Storyboard = storyboard;
        state.Sized = true;
        state.Facade = true;
        state.Faded = true;
        TrySet(() => control.OpacityTransition = new ScalarTransition { Duration = duration });
        control.Opacity = 0;
        storyboard.Begin();
    }

    /// <summary>
    /// Disclosure motion: expands a surface that opens (when <paramref name="animate"/> is set),
    /// shrinks an open surface that starts closing, and restores a shrunk surface that leaves
    /// the closing state.
    /// </summary>
    internal static ChatMotionHostElement RevealWhenShown(
        this ChatMotionHostElement element,
        bool expanded, bool closing, bool animate, int openMilliseconds, int closeMilliseconds) =>
        element.Set((ChatMotionHost control) =>
        {
            string disclosure = expanded ? DisclosureOpen : closing ? DisclosureClosing : DisclosureClosed;
            string previous = SwapToken(control, disclosure) as string;
            // The previous state is null on first render, so a surface that mounts open expands
            // when animate is set. A surface that mounts closing is never shrunk.
            if (disclosure == DisclosureOpen && previous != DisclosureOpen && animate)
                Expand(control, openMilliseconds);
            else if (disclosure == DisclosureClosing && previous == DisclosureOpen)
                Shrink(control, closeMilliseconds);
            else if (previous == DisclosureClosing && disclosure != DisclosureClosing
                && s_states.TryGetValue(control, out MotionState state) && state.Sized)
            {
                // Leaving the closing state for either open or closed restores a shrunk surface.
                ReleaseSize(control, state);
                TrySet(() => control.Opacity = 1);
            }
        }).OnUnmountAdd(control => Reset(control));

    internal static ChatMotionHostElement DeferredRevealTransitions(this ChatMotionHostElement element, int milliseconds) =>
        element.OnMountAdd(control => DeferTransitions(control, milliseconds)).OnUnmountAdd(control => Reset(control));

    /// <summary>Fades in from <paramref name="offset"/> when <paramref name="shown"/> turns true, or on the first render when <paramref name="onFirstRender"/> is set.</summary>
    internal static ChatMotionHostElement EnterWhenShown(this ChatMotionHostElement element, bool shown, Vector3 offset, int milliseconds, bool onFirstRender = false, bool animate = true) =>
        element.Set((ChatMotionHost control) =>
        {
            object previous = SwapToken(control, shown);
            // Null means this is the first render, which animates only with onFirstRender. After
            // that, only a change from false to true animates.
            if (animate && shown && (previous is false || previous is null && onFirstRender))
                EnterFrom(control, offset, milliseconds, true);
        }).OnUnmountAdd(control => Reset(control));

    /// <summary>Fades in whenever the label changes after the first mount.</summary>
    internal static ChatMotionHostElement FadeOnChange(this ChatMotionHostElement element, string label, int milliseconds) =>
        element.Set((ChatMotionHost control) =>
        {
            // The first mount returns null, so only a real label change fades.
            if (SwapToken(control, label) is string previous && previous != label)
                EnterFrom(control, Vector3.Zero, milliseconds, true);
        }).OnUnmountAdd(control => Reset(control));

    private static object SwapToken(FrameworkElement control, object token)
    {
        object previous = s_tokens.TryGetValue(control, out TokenBox box) ? box.Value : null;
        s_tokens.AddOrUpdate(control, new TokenBox(token));
        return previous;
    }

    /// <summary>
    /// Entrance at mount: the translation glides from (0,<paramref name="rise"/>) to rest,
    /// optionally while the opacity fades in over the same duration.
    /// </summary>
    internal static void Enter(FrameworkElement control, float rise, int milliseconds, bool fade) =>
        EnterFrom(control, new Vector3(0, rise, 0), milliseconds, fade);

    internal static void EnterFrom(FrameworkElement control, Vector3 offset, int milliseconds, bool fade)
    {
        if (!AnimationsEnabled) return;
        MotionState state = StateFor(control);
        bool moves = offset != Vector3.Zero;
        if (moves && !fade && offset.X == 0 && offset.Z == 0)
        {
            // A pure vertical entrance runs as a compositor glide.
            state.Facade = true;
            // The bump drops any queued first-render callback from an earlier entrance, so it
            // cannot write over this glide.
            state.Generation++;
            if (TrySet(() => PlaceAt(control, state, offset))) StartGlide(control, state, offset.Y, milliseconds, null);
            return;
        }
        if (!TrySet(() =>
        {
            if (moves) PlaceAt(control, state, offset);
            if (fade)
            {
                control.OpacityTransition = null;
                control.Opacity = 0;
            }
        })) return;
        state.Facade = true;
        // OR-ing keeps a fade that is still owed a restore. A later non-fading entrance must not
        // clear it, or Reset would leave the opacity at 0.
        state.Faded |= fade;
        AfterFirstRender(control, state, () =>
        {
            TimeSpan duration = TimeSpan.FromMilliseconds(milliseconds);
            TrySet(() =>
            {
                if (moves) control.TranslationTransition = new Vector3Transition { Duration = duration };
                if (fade) control.OpacityTransition = new ScalarTransition { Duration = duration };
            });
            if (moves) control.Translation = Vector3.Zero;
            if (fade) control.Opacity = 1;
        });
    }

    /// <summary>
    /// Glides the control from (0,<paramref name="offsetY"/>) to rest. When a glide is already
    /// in flight, the running animation is retargeted by the offset gained since
    /// <paramref name="appliedOffsetY"/> instead of restarting from the full offset.
    /// </summary>
    internal static void SlideBy(FrameworkElement control, float offsetY, int milliseconds, float appliedOffsetY = 0)
    {
        // With animations off, Reset drops any translation left by an earlier slide so the content
        // sits at rest.
        if (!AnimationsEnabled)
        {
            Reset(control);
            return;
        }
        MotionState state = StateFor(control);
        state.Facade = true;
        // The bump cancels first-render callbacks queued by earlier motions on this control.
        state.Generation++;
        // Example: a glide issued with offset 40 and applied 40 is still running when the gap
        // measures 64. The shift is 64 − 40 = 24, so the element continues from wherever it is
        // plus 24 instead of jumping back to 64.
        if (state.Gliding)
        {
            // StartAnimation copies the current values into the new animation, so re-issuing it mid-glide would snap the element back to its full-offset position
            // Instead glide to a target shifted by exactly the heights the offset gained while the previous animation ran
            // The measured gap minus the offset actually applied: the growth since that apply plus any shift the glide was re-issued with moments earlier
            // The gap alone would glide a full offset from a position still short of the previous glide's start
            StartGlide(control, state, offsetY, milliseconds, offsetY - appliedOffsetY);
            return;
        }
        if (TrySet(() => PlaceAt(control, state, new Vector3(0, offsetY, 0)))) StartGlide(control, state, offsetY, milliseconds, null);
    }

    /// <summary>Fade-only entrance: opacity glides 0→1 with the element staying in place.</summary>
    internal static void FadeIn(FrameworkElement control, int milliseconds) => Enter(control, 0, milliseconds, true);

    private static void PlaceAt(UIElement control, MotionState state, Vector3 value)
    {
        // The transition is cleared so the jump to the start offset is immediate.
        control.TranslationTransition = null;
        if (state.Gliding)
        {
            state.Gliding = false;
            // A glide sets Translation through a compositor animation, so the property can still
            // read the value about to be written. Writing a one-unit nudge first makes the final
            // write an actual change, so the new start position replaces the running glide.
            if (control.Translation == value) control.Translation = value + Vector3.UnitY;
        }
        control.Translation = value;
    }

    private static void StartGlide(UIElement control, MotionState state, float offsetY, int milliseconds, float? shift)
    {
        try
        {
            Compositor compositor = CompositionTarget.GetCompositorForCurrentThread();
            Vector3KeyFrameAnimation animation = compositor.CreateVector3KeyFrameAnimation();
            animation.Target = "Translation";
            if (shift is float value)
            {
                // Starts where the glide already is, plus the height the offset gained since
                // that glide began; the expression stays valid whatever the start value was.
                animation.SetScalarParameter("Shift", value);
                animation.InsertExpressionKeyFrame(0, "this.StartingValue + Vector3(0, Shift, 0)");
            }
            else animation.InsertKeyFrame(0, new Vector3(0, offsetY, 0));
            animation.InsertKeyFrame(1, Vector3.Zero, compositor.CreateCubicBezierEasingFunction(s_easeOut1, s_easeOut2));
            animation.Duration = TimeSpan.FromMilliseconds(milliseconds);
            control.StartAnimation(animation);
            // Gliding records that the compositor drives Translation. PlaceAt and SlideBy branch
            // on it.
            state.Gliding = true;
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or COMException)
        {
            // If the compositor animation cannot start, the element is put at rest rather than
            // left displaced at the offset.
            TrySet(() => PlaceAt(control, state, Vector3.Zero));
        }
    }

    /// <summary>Rise on the element's composition visual: its translation eases from (0,<paramref name="rise"/>) to rest over the duration.</summary>
    private static void RiseVisual(FrameworkElement control, float rise, int milliseconds)
    {
        if (!AnimationsEnabled) return;
        TrySet(() =>
        {
            Visual visual = ElementCompositionPreview.GetElementVisual(control);
            // The flag tells Reset to stop and zero the visual's translation.
            StateFor(control).Visual = true;
            Compositor compositor = visual.Compositor;
            // Translation on the composition visual can only be animated after translation is
            // enabled for the element.
            ElementCompositionPreview.SetIsTranslationEnabled(control, true);
            Vector3KeyFrameAnimation animation = compositor.CreateVector3KeyFrameAnimation();
            animation.InsertKeyFrame(0, new Vector3(0, rise, 0));
            animation.InsertKeyFrame(1, Vector3.Zero, compositor.CreateCubicBezierEasingFunction(s_easeOut1, s_easeOut2));
            animation.Duration = TimeSpan.FromMilliseconds(milliseconds);
            visual.StartAnimation("Translation", animation);
        });
    }

    /// <summary>
    /// Glides <paramref name="moved"/> from where <paramref name="measured"/> was rendered
    /// before a layout change to its new place. The position is resampled on each layout pass
    /// until it has moved by at least a pixel or the pass limit is reached; an in-flight
    /// slide's pending settle is cancelled first.
    /// </summary>
    internal static void SlideFromCurrentPosition(FrameworkElement measured, FrameworkElement moved, int milliseconds)
    {
        // A settle still pending from an in-flight slide would keep asking LayoutUpdated for a
        // second correction once this one settles and clears the facade.
        CancelPendingSlide(moved);
        if (!AnimationsEnabled || measured.XamlRoot == null || measured.ActualHeight <= 0) return;
        // This is the position relative to the window root before the layout change is applied.
        global::Windows.Foundation.Point before = measured.TransformToVisual(null).TransformPoint(default);
        PendingSlide pending = new(measured);
        int passes = 0;
        pending.Handler = (_, _) =>
        {
            // A newer slide, or a cancel, has replaced this one, so the handler only detaches
            // itself.
            if (!s_pendingSlides.TryGetValue(moved, out PendingSlide current) || !ReferenceEquals(current, pending))
            {
                measured.LayoutUpdated -= pending.Handler;
                return;
            }
            if (measured.XamlRoot == null || moved.XamlRoot == null)
            {
                CancelPendingSlide(moved);
                return;
            }
            global::Windows.Foundation.Point after = measured.TransformToVisual(null).TransformPoint(default);
            // Root-relative Y before minus after. If the measured element moved from 100 down to
            // 130, the offset is −30, so the moved element starts 30 above its new place and
            // glides down.
            float offset = (float)(before.Y - after.Y);
            // A layout change can land over several passes. Movement under a pixel counts as not
            // yet moved, and after SlideLayoutPassLimit such passes the settle is dropped.
            if (Math.Abs(offset) < 1f)
            {
                if (++passes >= SlideLayoutPassLimit) CancelPendingSlide(moved);
                return;
            }
            // Unhooking before starting the glide lets this handler act only once.
            CancelPendingSlide(moved);
            MotionState state = StateFor(moved);
            state.Facade = true;
            state.Generation++;
            if (TrySet(() => PlaceAt(moved, state, new Vector3(0, offset, 0)))) StartGlide(moved, state, offset, milliseconds, null);
        };
        s_pendingSlides.AddOrUpdate(moved, pending);
        measured.LayoutUpdated += pending.Handler;
    }

    /// <summary>Starting rotation for a turn between the two disclosure chevron glyphs; 0 when no turn applies.</summary>
    internal static float DisclosureRotationFrom(string previous, string next) => (previous, next) switch
    {
        ("\uE76C", "\uE70D") => -90,
        ("\uE70D", "\uE76C") => 90,
        _ => 0
    };

    /// <summary>
    /// Turns the disclosure icon when its glyph changes: the icon is set to the rotation the
    /// previous glyph implies around its center and then eases back to rest.
    /// </summary>
    internal static void RotateDisclosure(FrameworkElement icon, string glyph)
    {
        MotionState state = StateFor(icon);
        string previous = state.Glyph;
        // Record the glyph first so a later toggle starts from this one.
        state.Glyph = glyph;
        float from = DisclosureRotationFrom(previous, glyph);
        // Any other glyph pair has no turn. A change of glyph while tilted drops the rotation so
        // the icon does not stay turned.
        if (from == 0)
        {
            if (previous != null && previous != glyph && state.Facade) ResetFacade(icon, state);
            return;
        }
        // The center point needs a laid-out size, so an icon with zero width or height is not
        // turned.
        if (!AnimationsEnabled || icon.ActualWidth <= 0 || icon.ActualHeight <= 0) return;
        if (!TrySet(() =>
        {
            icon.RotationTransition = null;
            // The turn pivots on the icon's center, for example (8, 8) for a 16×16 icon.
            icon.CenterPoint = new Vector3((float)icon.ActualWidth / 2, (float)icon.ActualHeight / 2, 0);
            icon.Rotation = from;
        })) return;
        state.Facade = true;
        AfterFirstRender(icon, state, () =>
        {
            TrySet(() => icon.RotationTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(DisclosureRotationMilliseconds) });
            icon.Rotation = 0;
        });
    }

    /// <summary>
    /// Removes motion state from a control: cancels a pending slide, forgets its token,
    /// restores its natural height, clears transitions and restores resting and visible
    /// values, and stops a running visual translation.
    /// </summary>
    internal static void Reset(FrameworkElement control)
    {
        CancelPendingSlide(control);
        s_tokens.Remove(control);
        if (!s_states.TryGetValue(control, out MotionState state)) return;
        // The state is removed before values are restored, so any queued first-render callback
        // finds no state and does nothing.
        s_states.Remove(control);
        // A pinned or held height is released before the facade values are restored.
        if (state.Sized) ReleaseSize(control, state);
        if (state.Facade) ResetFacade(control, state);
        if (state.Visual) TrySet(() =>
        {
            Visual visual = ElementCompositionPreview.GetElementVisual(control);
            // The visual exposes Translation only after translation was enabled on it, so the stop
            // and zeroing run only when the property is there.
            if (visual.Properties.TryGetVector3("Translation", out _) == CompositionGetValueStatus.Succeeded)
            {
                visual.StopAnimation("Translation");
                visual.Properties.InsertVector3("Translation", Vector3.Zero);
            }
        });
    }

    private static void ResetFacade(FrameworkElement control, MotionState state)
    {
        TrySet(() =>
        {
            control.OpacityTransition = null;
            control.ScaleTransition = null;
            control.RotationTransition = null;
            PlaceAt(control, state, Vector3.Zero);
            control.Scale = Vector3.One;
            control.Rotation = 0;
            control.CenterPoint = Vector3.Zero;
            if (state.Faded) control.Opacity = 1;
        });
        state.Facade = false;
        state.Faded = false;
        // The bump drops first-render callbacks still queued for the motion being undone.
        state.Generation++;
    }

    /// <summary>
    /// Arms opacity, scale and translation transitions one render later, so later value
    /// changes animate while the values set on first render do not.
    /// </summary>
    private static void DeferTransitions(FrameworkElement control, int milliseconds)
    {
        MotionState state = StateFor(control);
        state.Facade = true;
        // Facade is recorded before the gate, so unmount always restores resting translation,
        // scale and rotation.
        if (!AnimationsEnabled) return;
        AfterFirstRender(control, state, () =>
        {
            TimeSpan duration = TimeSpan.FromMilliseconds(milliseconds);
            control.OpacityTransition = new ScalarTransition { Duration = duration };
            control.ScaleTransition = new Vector3Transition { Duration = duration };
            control.TranslationTransition = new Vector3Transition { Duration = duration };
        });
    }

    private static void AfterFirstRender(FrameworkElement control, MotionState state, Action apply)
    {
        int generation = state.Generation;
        // Low priority queues this behind the pending layout and render. The start values written
        // synchronously are shown first, and only then are transitions armed and the resting
        // values set.
        control.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // Every later motion, facade reset or slide bumps Generation, and Reset removes the
            // state. A queued callback from a superseded or unmounted motion therefore does
            // nothing.
            if (state.Generation == generation && s_states.TryGetValue(control, out MotionState current) && current == state)
                TrySet(apply);
        });
    }

    /// <summary>
    /// Only UnauthorizedAccessException and COMException are swallowed. Callers read false as "the
    /// setup write failed" and skip the rest of the motion.
    /// </summary>
    private static bool TrySet(Action apply)
    {
        try
        {
            apply();
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// The state lives as long as the element does. Weak keys keep this table from holding elements
    /// alive.
    /// </summary>
    private static MotionState StateFor(UIElement control) => s_states.GetOrCreateValue(control);

    /// <summary>The first descendant, depth first, with the automation id.</summary>
    internal static FrameworkElement FindByAutomationId(DependencyObject root, string automationId)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement element && AutomationProperties.GetAutomationId(element) == automationId) return element;
            FrameworkElement nested = FindByAutomationId(child, automationId);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>Cancels a still-pending <see cref="SlideFromCurrentPosition"/> settle, removing its LayoutUpdated hook.</summary>
    private static void CancelPendingSlide(FrameworkElement moved)
    {
        if (!s_pendingSlides.TryGetValue(moved, out PendingSlide pending)) return;
        s_pendingSlides.Remove(moved);
        if (pending.Handler is EventHandler<object> handler) pending.Measured.LayoutUpdated -= handler;
    }
}
