/*
 * Renders one tool-activity row of a chat timeline as a Reactor component and hands the visual
 * build to ToolCallCardRenderer.BuildActivityCore. Most per-row state lives in refs, and a counter
 * state is bumped whenever a ref change must show on screen. When the session, timeline generation
 * or activity key changes, the refs are reset and pending close timers are cancelled. A headline
 * state picks the tool text to show for the active run and may ask for a delayed re-render through
 * a one-shot dispatcher timer.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Chat;
using Windows.Foundation;

namespace EvdeVio.Chat;

internal sealed class ToolActivityCard : Component<ToolActivityCardProps>
{
    public override Element Render()
    {
        bool reducedMotion = ChatMotion.IsReducedMotion(UseReducedMotion());
        var (hovered, setHovered) = UseState(false);
        var (focused, setFocused) = UseState(false);
        // The value is discarded; calling the setter only forces a re-render after refs have been
        // mutated.
        var (_, setRenderVersion) = UseState(0);
        var renderVersion = UseRef(0);
        var revealDetails = UseRef(false);
        var closing = UseRef(false);
        var closeVersion = UseRef(0);
        var closeTimers = UseRef(new ChatDisclosureCloseTimerSet());
        var identity = (
            Props.Timeline.SessionId,
            Props.Timeline.TimelineGeneration,
            Props.Activity.Key);
        var identityRef = UseRef(identity);
        // Tuple value equality. On a mismatch, closeVersion is bumped so a close callback already
        // queued for the old row sees a different version and exits.
        if (identityRef.Current != identity)
        {
            closeTimers.Current.CancelAll();
            closing.Current = false;
            revealDetails.Current = false;
            closeVersion.Current++;
            identityRef.Current = identity;
        }
        // The cleanup cancels pending close timers on unmount or on an identity change. A null
        // SessionId becomes an empty string in the dependency list.
        UseEffect(
            () => () => closeTimers.Current.CancelAll(),
            Props.Timeline.SessionId ?? string.Empty,
            Props.Timeline.TimelineGeneration,
            Props.Activity.Key);

        if (Props.Activity.Summary is null)
            throw new ArgumentException("An activity row requires a summary.", nameof(Props));

        bool expanded = Props.ExpansionState.IsExpanded(
            Props.Activity.Key,
            Props.Timeline.ToolCallsCollapseVersion);
        var headlineState = UseRef(new ChatToolActivityHeadlineState()).Current;
        bool activeRun = Props.Timeline.ShowThinkingIndicator ||
            Props.Timeline.RunProgress?.Active == true;
        // With no ActiveToolActivityKey set, every row counts as active during a run; otherwise
        // only the matching row does.
        bool isActiveRow = activeRun &&
            (Props.Timeline.ActiveToolActivityKey is null ||
                Props.Timeline.ActiveToolActivityKey == Props.Activity.Key);
        string? activeRunKey = isActiveRow
            ? Props.Timeline.RunProgress?.RunId ?? Props.Timeline.Session?.LastRunId
            : null;
        string headlineKey = $"{Props.Activity.Key}|run:{activeRunKey}";
        // Only an active, unfinished row passes its tools. Other rows pass an empty array, so no
        // live tool is selected for them.
        var selected = headlineState.Update(
            headlineKey,
            isActiveRow && !Props.Activity.IsCompletedWork
                ? Props.Activity.Tools
                : Array.Empty<ChatTimelineItem>(),
            activeRunKey,
            Environment.TickCount64,
            tool => ToolCallCardRenderer.RowText(
                ChatToolRowPresentation.Resolve(tool, Props.Timeline.ChildThreads)));
        UseEffect(() =>
        {
            // A non-positive delay means no timed refresh is needed, so the cleanup is a no-op.
            if (selected.DelayMilliseconds <= 0)
            {
                return () => { };
            }

            // A one-shot timer re-renders after the delay so the headline can be re-selected. It
            // restarts when the key, selected tool id or delay changes.
            var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            timer.IsRepeating = false;
            timer.Interval = TimeSpan.FromMilliseconds(selected.DelayMilliseconds);
            TypedEventHandler<DispatcherQueueTimer, object> tick = delegate
            {
                setRenderVersion(++renderVersion.Current);
            };
            timer.Tick += tick;
            timer.Start();
            return () =>
            {
                timer.Stop();
                timer.Tick -= tick;
            };
        }, headlineKey, selected.Value?.Tool.Id, selected.DelayMilliseconds);

        return ToolCallCardRenderer.BuildActivityCore(
            Props.Timeline,
            Props.Activity,
            expanded,
            expandedValue =>
            {
                Props.ExpansionState.SetExplicit(
                    Props.Activity.Key,
                    expandedValue,
                    Props.Timeline.ToolCallsCollapseVersion);
                revealDetails.Current = true;
                int version = ++renderVersion.Current;
                int nextCloseVersion = ++closeVersion.Current;
                // Closing is held only when collapsing with animations enabled and reduced motion
                // off.
                closing.Current = !expandedValue &&
                    !reducedMotion && ChatMotion.AnimationsEnabled;
                // Cancel any earlier close first, so rapid toggles never leave two pending.
                closeTimers.Current.Cancel("activity");
                if (closing.Current)
                {
                    closeTimers.Current.Schedule(
                        "activity",
                        TimeSpan.FromMilliseconds(ChatMotion.DisclosureCloseHoldMilliseconds),
                        () =>
                        {
                            // A later toggle or identity change has moved closeVersion, so this
                            // stale callback must not clear the flag.
                            if (closeVersion.Current != nextCloseVersion)
                            {
                                return;
                            }

                            closing.Current = false;
                            setRenderVersion(++renderVersion.Current);
                        });
                }
                setRenderVersion(version);
            },
            Props.BuildWorkEntry,
            Props.AnimateEntrance,
            reducedMotion,
            hovered || focused,
            value => setHovered(value),
            value => setFocused(value),
            revealDetails.Current && !reducedMotion,
            closing.Current,
            selected.Value,
            showDisclosureIcon: true);
    }
}
