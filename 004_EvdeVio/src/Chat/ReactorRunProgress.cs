/*
 * Renders a chat run's progress row: a working-indicator glyph in the left column and, in a
 * clipped slot beside it, a status line built from the localized run label, elapsed time, output
 * token count and an optional working phrase. Render rebuilds this text on every pass. It runs a
 * one-second clock while ChatRunProgressProjection reports that the timing needs one, and it
 * follows the theme's working-indicator setting through ThemeBrandingState.Changed. When the
 * status key changes, refs that persist across renders record the previous text and a pending
 * flag. An effect keyed on that status then slides the new line in over the old one with
 * composition animations, or retargets a swap that is still running. A storyboard springs the row
 * in on mount, and unmount stops it and resets the slot's clip, translations and opacity.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Facades;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media.Animation;
using SelvaVia.Shared.Themes;
using EvdeVio.Theming;

namespace EvdeVio.Chat;

/// <summary>
/// A working-indicator glyph beside a one-line activity row. When the status
/// changes, the new line slides in over the previous one inside a clipped slot.
/// </summary>
internal sealed class ReactorRunProgress : Component<ReactorRunProgressProps>
{
    /// <summary>
    /// Duration, in milliseconds, of both the translation and the opacity animation that each
    /// status line runs during a swap.
    /// </summary>
    private const int StatusSwapMilliseconds = 220;

    public override Element Render()
    {
        var progress = Props.Progress;
        // Entrance animation, started once when the row mounts.
        var entrance = UseRef<Storyboard>(null);
        var reduceMotion = ChatMotion.IsReducedMotion(UseReducedMotion());

        // The stored time is discarded; setNow only forces a re-render, so each tick recomputes
        // `now` from the current clock below.
        var (_, setNow) = UseState(DateTimeOffset.UtcNow);
        var now = DateTimeOffset.UtcNow;
        // NeedsClock is the dependency of the timer effect, so the one-second timer starts when
        // this becomes true and is torn down when it becomes false.
        var ticking = ChatRunProgressProjection.NeedsClock(progress, now);
        // Follow the working-indicator preference as it changes.
        var (indicator, setIndicator) = UseState(ThemeBrandingState.Current.WorkingIndicator);
        UseEffect(() =>
        {
            // The handler reads ThemeBrandingState.Current again instead of using event data, so
            // the glyph and margin follow the latest working-indicator setting.
            EventHandler changed = (_, _) =>
                setIndicator(ThemeBrandingState.Current.WorkingIndicator);
            ThemeBrandingState.Changed += changed;
            // A change between the initial read and the subscription is
            // dropped otherwise; re-read once now that we are subscribed.
            setIndicator(ThemeBrandingState.Current.WorkingIndicator);
            // Unsubscribing in the cleanup keeps a static event from holding this component's
            // setter after it goes away.
            return () => ThemeBrandingState.Changed -= changed;
        });
        UseEffect(() =>
        {
            // With no clock needed, no timer is created; the empty cleanup leaves nothing to undo.
            if (!ticking) return () => { };
            var queue = DispatcherQueue.GetForCurrentThread();
            var timer = queue.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            // Each tick stores a fresh UtcNow, which triggers the re-render that refreshes elapsed
            // time, the retry text and the phrase.
            global::Windows.Foundation.TypedEventHandler<DispatcherQueueTimer, object> tick = (_, _) => setNow(DateTimeOffset.UtcNow);
            timer.Tick += tick;
            timer.Start();
            // Stopping and detaching on cleanup prevents an old timer from calling setNow after
            // ticking turns off or the row unmounts.
            return () => { timer.Stop(); timer.Tick -= tick; };
        }, ticking);

        // Approval waits show no elapsed time; waiting runs count up to now.
        var elapsed = progress.Label == "Waiting for approval"
            ? ""
            : ChatRunProgressProjection.Elapsed(
                progress.StartedAt,
                progress.Waiting
                    ? now
                    : progress.EndedAt ?? (progress.Active ? now : progress.StartedAt ?? now));
        // The retry label is built by the projection from the progress and the current time with
        // the same localizer; every other label goes through LocalizedLabel.
        var primary = progress.Label == "Retrying the model request"
            ? ChatRunProgressProjection.RetryLabelText(progress, now, ReactorQuestionPanel.L)
            : LocalizedLabel(progress.Label);
        // With no indicator glyph the label is always shown, so the row never shrinks to bare
        // timing; otherwise the projection decides.
        var showStatus = indicator == ThemeWorkingIndicator.None || ChatRunProgressProjection.ShowStatus(progress);

        // Elapsed ends at now while waiting, else at EndedAt, else at now for an active run, else
        // at StartedAt, which gives a zero span for an ended run with no end time.
        var timing = elapsed;
        // With OutputTokens 1 this gives "1 output token"; with more, the CompactTokens text fills
        // "{0} output tokens". The elapsed time is appended after " · " only when it is non-empty.
        if (progress.OutputTokens is long outputTokens)
        {
            timing = (outputTokens == 1
                ? ReactorQuestionPanel.L("Chat_Run_OutputTokenOne", "1 output token")
                : string.Format(ReactorQuestionPanel.L("Chat_Run_OutputTokens", "{0} output tokens"), ChatRunProgressProjection.CompactTokens(outputTokens)))
                + (elapsed.Length > 0 ? " · " + elapsed : "");
        }
        // The phrase key is localized under "Chat_Run_Phrase_" plus the key, falls back to the key
        // itself, and gets an ellipsis appended.
        var friendlyPhrase = ChatRunProgressProjection.WorkingPhraseKey(progress, Props.SessionKey, now);
        if (friendlyPhrase != null)
        {
            timing += " · " + ReactorQuestionPanel.L("Chat_Run_Phrase_" + friendlyPhrase, friendlyPhrase) + "…";
        }

        // With the status shown and timing "t", this gives "primary · t"; with the status hidden,
        // only the timing. This text becomes the outgoing line at the next swap.
        var readable = showStatus && timing.Length > 0 ? primary + " · " + timing
            : showStatus ? primary : timing;
        // Automation reads the status and timing as one sentence.
        var automationProgress = timing.Length > 0 ? primary + " · " + timing : primary;
        // Both refs are filled once the elements mount and are read only by the swap effect, which
        // runs after layout has created them.
        ElementRef<Microsoft.UI.Xaml.Controls.Grid> incomingRef = this.UseElementRef<Microsoft.UI.Xaml.Controls.Grid>();
        ElementRef<Microsoft.UI.Xaml.Controls.TextBlock> outgoingRef = this.UseElementRef<Microsoft.UI.Xaml.Controls.TextBlock>();
        // Holds the swap key and readable text from the previous render; it is null on the first
        // render, so mounting never triggers a swap.
        var status = UseRef(((string, string)?)null);
        // Text of the outgoing line. It keeps its value between swaps and is replaced only when a
        // fresh swap starts.
        var displayed = UseRef("");
        // Set during render and consumed by the effect below, so an animation starts only after
        // the new text has mounted.
        var swapPending = UseRef(false);
        // True when the new swap should retarget a running animation instead of starting over.
        var swapContinues = UseRef(false);
        // Environment.TickCount64 in milliseconds when the last swap started, or null before any
        // swap.
        var swapStartedAt = UseRef((long?)null);
        // Keying on the label alone means changes in timing, token counts or phrases never trigger
        // a swap, and while the status is hidden the key stays empty, so label changes do not
        // either.
        var swapKey = showStatus ? progress.Label : "";
        // With reduced motion no swap is prepared, and the text simply changes in place.
        if (status.Current is { } previousStatus &&
            previousStatus.Item1 != swapKey && !reduceMotion)
        {
            // While the previous swap is still running, keep the outgoing text
            // and retarget the incoming line instead of restarting from scratch.
            var continuing = ChatRunProgressProjection.IsStatusSwapInFlight(
                swapStartedAt.Current, Environment.TickCount64);
            // A continuing swap keeps the text already sliding out; only a fresh swap replaces it
            // with the previous render's text.
            if (!continuing) displayed.Current = previousStatus.Item2;
            swapContinues.Current = continuing;
            swapPending.Current = true;
        }
        // Recorded on every render, so the outgoing text is the latest readable line, timing
        // included, before the key changed.
        status.Current = (swapKey, readable);
        // Keyed on swapKey, so this runs once for each status change after the new elements mount
        // and are reachable through the refs.
        UseEffect(() =>
        {
            if (swapPending.Current &&
                incomingRef.Current is { } incoming &&
                outgoingRef.Current is { } outgoing)
            {
                if (swapContinues.Current)
                {
                    // Aim the running animation at the just-mounted new text.
                    ContinueStatusSwap(incoming);
                }
                else
                {
                    AnimateStatusSwap(incoming, outgoing);
                }
                // The start time is reset after continued swaps as well, so a burst of quick
                // changes measures "in flight" from the newest one.
                swapStartedAt.Current = Environment.TickCount64;
            }
            // Cleared even when a ref is missing, so a stale flag cannot animate a later run of
            // this effect.
            swapPending.Current = false;
            return () => { };
        }, swapKey);

        // The outer grid has an Auto column for the glyph and a star column for the clipped status
        // slot; both share one Auto row.
        return Factories.Grid(
                [GridSize.Auto, GridSize.Star(1)],
                [GridSize.Auto],
                [
                    WorkingGlyph(indicator, progress),
                    Factories.Grid(
                        [GridSize.Star(1)],
                        [GridSize.Auto],
                        [
                            // The incoming line: the status label and its timing.
                            Factories.Grid(
                                [GridSize.Star(1), GridSize.Auto],
                                [GridSize.Auto],
                                [
                                    ChatVisuals.ActivityText(
                                        primary,
                                        progress.Active && !progress.Waiting)
                                        .IsVisible(showStatus)
                                        .AutomationId("ChatRunProgressStatus")
                                        .Grid(0, 0, 1, 1),
                                    Factories.TextBlock(timing.Length > 0 ? (showStatus ? " · " : "") + timing : "")
                                        .FontSize(12)
                                        .Set(ChatVisuals.StyleSecondaryText)
                                        .TextWrapping(TextWrapping.NoWrap)
                                        .AutomationName(automationProgress)
                                        .AutomationId("ChatRunProgressText")
                                        .Grid(0, 1, 1, 1),
                                ])
                                .HAlign(HorizontalAlignment.Left)
                                .Ref(incomingRef),
                            // The outgoing line: the previous text, hidden from
                            // automation and shown only while it slides away.
                            Factories.TextBlock(displayed.Current)
                                .FontSize(12)
                                .Set(ChatVisuals.StyleSecondaryText)
                                .TextWrapping(TextWrapping.NoWrap)
                                .TextTrimming(TextTrimming.CharacterEllipsis)
                                .IsHitTestVisible(false)
                                .AccessibilityView(AccessibilityView.Raw)
                                .OnMount(element => ElementCompositionPreview.GetElementVisual(element).Opacity = 0)
                                .Ref(outgoingRef),
                        ])
                        .Set(ClipToBounds)
                        .OnUnmount(ResetStatusSwap)
                        .Grid(0, 1, 1, 1)
                        .Margin(indicator == ThemeWorkingIndicator.None ? 0 : 8, 0, 0, 0)
                        .VAlign(VerticalAlignment.Center),
                ])
            .MinHeight(28)
            .Margin(0, 4, 0, 2)
            .Opacity(1)
            .AutomationId("ChatRunProgress")
            .AutomationName(automationProgress)
            .OnMount(row =>
            {
                // Spring the row in once, only while a run is in progress and
                // the system has animations enabled.
                if (entrance.Current == null && progress.IsInProgress &&
                    new global::Windows.UI.ViewManagement.UISettings()
                        .AnimationsEnabled)
                {
                    // Storing the storyboard lets the null check above stop a second entrance on a
                    // repeated mount, and lets unmount stop it.
                    entrance.Current = AnimateEntrance(row);
                }
            })
            .OnUnmount(_ => entrance.Current?.Stop())
            .LiveRegion(AutomationLiveSetting.Off);
    }

    /// <summary>
    /// The indicator glyph for the chosen working-indicator preference.
    /// </summary>
    private static Element WorkingGlyph(ThemeWorkingIndicator indicator, ChatRunProgressPresentation progress)
    {
        // No indicator: an empty slot.
        if (indicator == ThemeWorkingIndicator.None)
        {
            // A zero-size border still fills column 0. With an Auto width the column collapses,
            // and the status slot's margin drops to 0 to match.
            return Factories.Border((Element)null)
                .Size(0, 0)
                .Grid(0, 0, 1, 1)
                .AccessibilityView(AccessibilityView.Raw);
        }
        (Element element, string name) = indicator switch
        {
            ThemeWorkingIndicator.Dots => (
                (Element)NativeWorkingDotsElement.NativeWorkingDots().Set(dots => dots.Update(progress.IsInProgress)).Size(18, 18),
                "ChatRunProgressDots"),
            ThemeWorkingIndicator.Brand => (
                NativeWorkingBrandElement.NativeWorkingBrand().Set(brand =>
                    brand.Update(progress.IsInProgress)).Size(18, 18),
                "ChatRunProgressBrand"),
            // The claw's animation key comes from the run's start or the
            // subagent handoff, so re-renders of the same run don't restart it.
            _ => (
                NativeWorkingClawElement.NativeWorkingClaw().Set(claw =>
                {
                    // Without a subagent wait, the key is StartedAt in round-trip "O" format, or
                    // "idle" when there is no start time. During a wait it combines the run id and
                    // the handoff start timestamp.
                    var subagentWait = progress.SubagentWait;
                    claw.Update(
                        progress.IsInProgress,
                        progress.Waiting,
                        subagentWait is null
                            ? progress.StartedAt?.ToString("O") ?? "idle"
                            : $"handoff:{subagentWait.RunId}:{subagentWait.HandoffStartTimestampMs}");
                }).Size(18, 18).Opacity(1),
                "ChatRunProgressClaw"),
        };
        // Each glyph is wrapped in an 18 by 18 cell in column 0, kept out of the automation
        // content view and tagged with an id for its indicator kind.
        return Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)], [element])
            .Size(18, 18)
            .Grid(0, 0, 1, 1)
            .VAlign(VerticalAlignment.Center)
            .AccessibilityView(AccessibilityView.Raw)
            .AutomationId(name);
    }

    /// <summary>
    /// Clips the status slot to its bounds so the sliding lines stay inside it.
    /// </summary>
    private static void ClipToBounds(FrameworkElement host)
    {
        var visual = ElementCompositionPreview.GetElementVisual(host);
        // The clip is created only once per visual, so repeated style application reuses it. An
        // inset clip with default zero insets clips to the visual's own size.
        if (visual.Clip is null)
        {
            visual.Clip = visual.Compositor.CreateInsetClip();
        }
    }

    /// <summary>
    /// Removes the clip and returns every child to a neutral translation and
    /// full opacity when the slot unmounts.
    /// </summary>
    private static void ResetStatusSwap(FrameworkElement host)
    {
        ElementCompositionPreview.GetElementVisual(host).Clip = null;
        // Only a panel has children to reset; the status slot is a Grid, so this holds for it.
        if (host is not Microsoft.UI.Xaml.Controls.Panel panel) return;
        foreach (var child in panel.Children)
        {
            var visual = ElementCompositionPreview.GetElementVisual(child);
            // Translation is reset only where it has already been set as a property, so visuals
            // that never animated are left untouched.
            if (visual.Properties.TryGetVector3("Translation", out _) ==
                Microsoft.UI.Composition.CompositionGetValueStatus.Succeeded)
            {
                visual.StopAnimation("Translation");
                visual.Properties.InsertVector3("Translation", System.Numerics.Vector3.Zero);
            }
            // Opacity is restored to 1 on every child. This includes the outgoing line, which its
            // mount handler had hidden at 0.
            visual.StopAnimation("Opacity");
            visual.Opacity = 1;
        }
    }

    /// <summary>
    /// Slides the incoming line up into place and the outgoing line up and out,
    /// fading each across the swap.
    /// </summary>
    private static void AnimateStatusSwap(
        FrameworkElement incoming, FrameworkElement outgoing)
    {
        // For a 20-pixel line, the incoming line rises from 20 to 0 and the outgoing line from 0
        // to -20. The 16 minimum covers a line not yet measured, whose ActualHeight is 0.
        var travel = (float)Math.Max(incoming.ActualHeight, 16);
        AnimateStatusLine(incoming, travel, 0, 0, 1);
        AnimateStatusLine(outgoing, 0, -travel, 1, 0);
    }

    /// <summary>
    /// Replace an in-flight incoming animation without jumping it to a midpoint:
    /// start from the visual's present translation and opacity and drive it
    /// back to neutral.
    /// </summary>
    private static void ContinueStatusSwap(FrameworkElement incoming) =>
        AnimateStatusLine(incoming, null, 0, null, 1);

    /// <summary>
    /// A null start value makes the keyframe begin from the property's current value, so a
    /// retargeted animation continues without a jump.
    /// </summary>
    private static void AnimateStatusLine(
        FrameworkElement element, float? fromY, float toY,
        float? fromOpacity, float toOpacity)
    {
        // Translation has to be enabled on the element before its visual's "Translation" property
        // can be animated.
        ElementCompositionPreview.SetIsTranslationEnabled(element, true);
        var visual = ElementCompositionPreview.GetElementVisual(element);
        var compositor = visual.Compositor;

        // One ease-out curve and one duration are shared by movement and fade, so the two stay in
        // step.
        var ease = compositor.CreateCubicBezierEasingFunction(
            new System.Numerics.Vector2(0.215f, 0.61f),
            new System.Numerics.Vector2(0.355f, 1f));

        var y = compositor.CreateVector3KeyFrameAnimation();
        if (fromY is { } start)
        {
            y.InsertKeyFrame(0, new System.Numerics.Vector3(0, start, 0));
        }
        else
        {
            // Continue from wherever the running animation currently is.
            y.InsertExpressionKeyFrame(0, "this.StartingValue");
        }
        y.InsertKeyFrame(1, new System.Numerics.Vector3(0, toY, 0), ease);
        y.Duration = TimeSpan.FromMilliseconds(StatusSwapMilliseconds);

        var opacity = compositor.CreateScalarKeyFrameAnimation();
        if (fromOpacity is { } startOpacity)
        {
            opacity.InsertKeyFrame(0, startOpacity);
        }
        else
        {
            opacity.InsertExpressionKeyFrame(0, "this.StartingValue");
        }
        opacity.InsertKeyFrame(1, toOpacity, ease);
        opacity.Duration = y.Duration;

        // Starting an animation on a property that is already animating replaces the running one,
        // and ContinueStatusSwap relies on this to retarget.
        visual.StartAnimation("Translation", y);
        visual.StartAnimation("Opacity", opacity);
    }

    private static Storyboard AnimateEntrance(FrameworkElement row)
    {
        var transform = new Microsoft.UI.Xaml.Media.CompositeTransform();
        // A new CompositeTransform, centered by the origin below, replaces the row's render
        // transform, so scaling grows from the middle.
        row.RenderTransform = transform;
        row.RenderTransformOrigin = new global::Windows.Foundation.Point(0.5, 0.5);
        var storyboard = new Storyboard();
        // 4px rise and a slight scale overshoot, then settle.
        Spring(transform, "TranslateY", 4, -1, 0);
        Spring(transform, "ScaleX", 0.96, 1.01, 1);
        Spring(transform, "ScaleY", 0.96, 1.01, 1);
        storyboard.Begin();
        return storyboard;

        void Spring(DependencyObject target, string property, double initial, double peak, double final)
        {
            var animation = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = true };
            // A discrete keyframe at zero applies the initial value at once, so the row never
            // shows its resting state first.
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame
            {
                KeyTime = TimeSpan.Zero,
                Value = initial,
            });
            animation.KeyFrames.Add(new SplineDoubleKeyFrame
            {
                KeyTime = TimeSpan.FromMilliseconds(144),
                Value = peak,
                KeySpline = new KeySpline
                {
                    ControlPoint1 = new global::Windows.Foundation.Point(0.22, 1),
                    ControlPoint2 = new global::Windows.Foundation.Point(0.36, 1),
                },
            });
            animation.KeyFrames.Add(new SplineDoubleKeyFrame
            {
                KeyTime = TimeSpan.FromMilliseconds(200),
                Value = final,
                KeySpline = new KeySpline
                {
                    ControlPoint1 = new global::Windows.Foundation.Point(0.22, 1),
                    ControlPoint2 = new global::Windows.Foundation.Point(0.36, 1),
                },
            });
            // The animation targets the transform object itself, not the row, so the property
            // names are plain CompositeTransform properties.
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            storyboard.Children.Add(animation);
        }
    }

    /// <summary>
    /// Run labels arrive in English. Known labels and "Running …" tool labels
    /// are shown in the active interface language, falling back to the English
    /// text; anything else is shown as it is.
    /// </summary>
    private static string LocalizedLabel(string label)
    {
        // Only these exact English labels have resource keys. For example, "Waiting for approval"
        // becomes "Chat_Run_Approval" and falls back to the English label.
        if (label is "Finished" or "Waiting for approval" or "Waiting for your answer" or "Waiting for subagents"
            or "Compacting context" or "Retrying after context compaction" or "Retrying the model request"
            or "Thinking" or "Responding" or "Working")
        {
            return ReactorQuestionPanel.L("Chat_Run_" + label switch
            {
                "Finished" => "Finished",
                "Waiting for approval" => "Approval",
                "Waiting for your answer" => "Answer",
                "Waiting for subagents" => "Subagents",
                "Compacting context" => "Compacting",
                "Retrying after context compaction" => "CompactionRetry",
                "Retrying the model request" => "Retry",
                "Thinking" => "Thinking",
                "Responding" => "Responding",
                _ => "Working",
            }, label);
        }
        // "Running search" yields label[8..] = "search", which is placed into the localized
        // "Running {0}"; 8 is the length of "Running ".
        return label.StartsWith("Running ", StringComparison.Ordinal)
            ? string.Format(ReactorQuestionPanel.L("Chat_Run_Tool", "Running {0}"), label[8..])
            : label;
    }
}
