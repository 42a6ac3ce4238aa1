/*
 * Models the rows of a chat timeline and renders one collapsible reasoning entry. Factory methods
 * on the row record give each row kind its key, either from the timeline's key helpers or from a
 * constant, along with its flags. The reasoning disclosure prefers a shared expansion state and
 * falls back to local state when none exists. When an entry collapses with animation enabled, the
 * disclosure holds a closing flag for a timer period, and a version counter discards stale timer
 * callbacks.
 */
using System;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Wrappers;

namespace EvdeVio.Chat;

internal sealed record ReactorTimelineRow(
    string Key,
    ReactorTimelineRowKind Kind,
    ReactorChatTimelineProps Props,
    SelvaVia.Chat.ChatTimelineItem? Entry,
    ChatToolActivityRow? Activity = null,
    bool IsLatestAssistant = false,
    bool IsAssistantRunStart = false,
    bool IsAssistantRunEnd = false)
{
    public bool IsWorkEntry { get; init; }

    /// <summary>
    /// Defaults to 1, so a row that is never marked as a repeat counts as a single notice.
    /// </summary>
    public int NoticeRepeatCount { get; init; } = 1;

    /// <summary>
    /// The key comes from the entry through the timeline's row-key helper, and the run position is
    /// split into separate start and end flags.
    /// </summary>
    public static ReactorTimelineRow FromEntry(
        ReactorChatTimelineProps props,
        SelvaVia.Chat.ChatTimelineItem entry,
        bool isLatestAssistant,
        ChatAssistantRunPosition assistantRunPosition) => new(
            ReactorChatTimeline.RowKey(props.Timeline, entry),
            ReactorTimelineRowKind.Entry,
            props,
            entry,
            IsLatestAssistant: isLatestAssistant,
            IsAssistantRunStart: assistantRunPosition.IsStart,
            IsAssistantRunEnd: assistantRunPosition.IsEnd);

    /// <summary>
    /// The activity's own key is used as the row key, so two activities with equal keys would
    /// produce equal row keys.
    /// </summary>
    public static ReactorTimelineRow FromActivity(
        ReactorChatTimelineProps props,
        ChatToolActivityRow activity,
        ChatAssistantRunPosition assistantRunPosition = default) => new(
            activity.Key,
            ReactorTimelineRowKind.Activity,
            props,
            null,
            activity,
            IsAssistantRunStart: assistantRunPosition.IsStart,
            IsAssistantRunEnd: assistantRunPosition.IsEnd);

    /// <summary>
    /// Built from a fixed name and the stream kind, so every thinking row in the same timeline gets
    /// the same key.
    /// </summary>
    public static ReactorTimelineRow Thinking(ReactorChatTimelineProps props) => new(
        ReactorChatTimeline.SyntheticRowKey(
            props.Timeline,
            "__thinking__",
            SelvaVia.Chat.ChatTimelineItemKind.Stream),
        ReactorTimelineRowKind.Thinking,
        props,
        null);

    public static ReactorTimelineRow LoadEarlier(ReactorChatTimelineProps props) => new(
        ReactorChatTimeline.SyntheticRowKey(
            props.Timeline,
            "__load-earlier__",
            SelvaVia.Chat.ChatTimelineItemKind.LoadEarlier),
        ReactorTimelineRowKind.LoadEarlier,
        props,
        null);

    /// <summary>
    /// Uses a constant key that does not depend on the timeline.
    /// </summary>
    public static ReactorTimelineRow Loading(ReactorChatTimelineProps props) => new(
        "timeline:loading",
        ReactorTimelineRowKind.Loading,
        props,
        null);

    public static ReactorTimelineRow HistoryUnavailable(ReactorChatTimelineProps props) => new(
        "timeline:history-unavailable",
        ReactorTimelineRowKind.HistoryUnavailable,
        props,
        null);
}

internal sealed record ReactorReasoningDisclosureProps(
    ChatTimelinePresentationContext Timeline,
    SelvaVia.Chat.ChatTimelineItem Entry,
    bool Active);

internal sealed class ReactorReasoningDisclosure
    : Component<ReactorReasoningDisclosureProps>
{
    public override Element Render()
    {
        var (localExpanded, setLocalExpanded) = UseState(false);
        // Only the setter is used, to force a re-render. The ref below holds the counter so each
        // increment builds on the latest value rather than a captured one.
        var (_, setRenderVersion) = UseState(0);
        var renderVersion = UseRef(0);
        var revealDetails = UseRef(false);
        var closing = UseRef(false);
        var closeVersion = UseRef(0);
        var reducedMotion = ChatMotion.IsReducedMotion(UseReducedMotion());
        var timeline = Props.Timeline;
        var key = "reasoning|" + ChatToolActivityPresentation.ToolRowKey(
            timeline.SessionId,
            timeline.TimelineGeneration,
            Props.Entry.Id);
        var closeTimers = UseRef(new ChatDisclosureCloseTimerSet());
        var scope = (timeline.SessionId, timeline.TimelineGeneration, Key: key);
        var mountedScope = UseRef(scope);
        // When the session, generation or key changes, the disclosure drops pending timers and
        // transient flags. Bumping closeVersion makes any callback that is already queued fail its
        // version check.
        if (mountedScope.Current.SessionId != scope.SessionId
            || mountedScope.Current.TimelineGeneration != scope.TimelineGeneration
            || mountedScope.Current.Key != scope.Key)
        {
            closeTimers.Current.CancelAll();
            closing.Current = false;
            revealDetails.Current = false;
            closeVersion.Current++;
            mountedScope.Current = scope;
        }
        // The cleanup cancels timers when the component unmounts or when any of the three
        // dependencies change.
        UseEffect(
            () => () => closeTimers.Current.CancelAll(),
            timeline.SessionId ?? string.Empty,
            timeline.TimelineGeneration,
            key);
        // Shared expansion state wins when it is present; otherwise the local state is used.
        var expanded = timeline.ToolExpansionState?.IsExpanded(
            key,
            timeline.ToolCallsCollapseVersion) ?? localExpanded;
        return ReactorChatTimeline.BuildReasoning(
            Props.Entry,
            Props.Active,
            expanded,
            value =>
            {
                revealDetails.Current = true;
                timeline.ToolExpansionState?.SetExplicit(
                    key,
                    value,
                    timeline.ToolCallsCollapseVersion);
                // Example: expanding moves the version from 0 to 1. Collapsing moves it to 2 and
                // schedules a timer that captures 2. Re-expanding before the hold ends moves it to
                // 3, so a late callback sees 3 ≠ 2 and does nothing.
                var version = ++closeVersion.Current;
                // The closing hold applies only when collapsing and only when motion is allowed.
                closing.Current = !value && !reducedMotion && ChatMotion.AnimationsEnabled;
                // Cancelling first leaves at most one close timer pending.
                closeTimers.Current.Cancel("reasoning");
                if (closing.Current)
                {
                    closeTimers.Current.Schedule("reasoning", TimeSpan.FromMilliseconds(ChatMotion.DisclosureCloseHoldMilliseconds), () =>
                    {
                        if (closeVersion.Current != version)
                        {
                            return;
                        }
                        closing.Current = false;
                        // Clears the hold and forces a re-render so the collapsed state can
                        // finish.
                        setRenderVersion(++renderVersion.Current);
                    });
                }
                setLocalExpanded(value);
                setRenderVersion(++renderVersion.Current);
            },
            revealDetails.Current && !reducedMotion,
            closing.Current);
    }
}

[GenerateReactorWrapper(
    typeof(NativeChatWelcomeAvatar),
    AutoDiscover = false,
    RegisterAssembly = false)]
internal partial record NativeChatWelcomeAvatarElement;
