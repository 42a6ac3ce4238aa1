/*
 * Renders a tool result either as panel details or as a standalone card, and loads the full output
 * on request when a truncated result is shown in a panel. A ChatToolOutputOperation kept across
 * renders owns the loading. Its Changed event bumps state to force a re-render, and effects
 * retarget, start or close it as the request, loader, active flag and collapse version change.
 * Each render snapshots the operation to pick a localized recovery status plus a Cancel, Load or
 * Retry button. Standalone cards also track hover, focus and a disclosure close state. Delayed
 * closes run on timers, which are reset when the session, generation, entry or panel flag changes.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

internal sealed record ToolResultCardProps(
    ChatTimelinePresentationContext Timeline,
    ChatTimelineItem Entry,
    bool IsNested,
    IReadOnlyList<ChatToolCallNode>? Children = null,
    bool IsPanel = false,
    bool IsActive = true);

internal sealed class ToolResultCard : Component<ToolResultCardProps>
{
    public override Element Render()
    {
        var operationState = UseRef(new ChatToolOutputOperation());
        var operation = operationState.Current;
        var (_, setVersion) = UseState(0);
        // Counts up on every Changed event, so each call hands setVersion a new value and triggers
        // a re-render.
        var version = UseRef(0);
        UseEffect(() =>
        {
            void OnChanged() => setVersion(++version.Current);
            operation.Changed += OnChanged;
            return () =>
            {
                operation.Changed -= OnChanged;
                operation.Dispose();
            };
        });

        var timeline = Props.Timeline;
        var entry = Props.Entry;
        var resultReference = entry.ToolResultReference;
        var sessionId = timeline.SessionId;
        var toolDetailsProfileState = timeline.ReadToolDetailsProfileState?.Invoke() ?? default;
        // A request is built only for panels with a truncated result, non-empty message, session
        // and call ids, a session id, a connection epoch, and a profile state that is available
        // and equals the timeline's current one. Any missing piece yields null, which shows the
        // Missing status.
        ChatToolOutputRequest? request = Props.IsPanel && resultReference is
        {
            MessageId: { Length: > 0 } messageId,
            SessionId: { Length: > 0 } requestedSessionId,
            IsTruncated: true
        } && toolDetailsProfileState.IsAvailable
          && toolDetailsProfileState == timeline.ToolDetailsProfileState &&
          sessionId is { } stableSessionId &&
          timeline.ToolOutputConnectionEpoch is { } connectionEpoch &&
          resultReference.CallId is { Length: > 0 } callId
            ? new ChatToolOutputRequest(
                stableSessionId,
                timeline.TimelineGeneration,
                timeline.HistoryRevision,
                connectionEpoch,
                entry.Id,
                entry.ToolRunId,
                callId,
                requestedSessionId,
                messageId,
                timeline.ToolDetailsProfileState)
            : null;
        var loader = timeline.LoadToolOutputAsync;

        UseEffect(() => operation.SetTarget(request, loader), request, loader);
        UseEffect(() =>
        {
            // Collapsing tool calls bumps ToolCallsCollapseVersion; standalone cards then close
            // any running load, while panels keep theirs.
            if (!Props.IsPanel)
                operation.Close();
        }, timeline.ToolCallsCollapseVersion);
        UseEffect(() =>
        {
            if (!Props.IsActive)
            {
                operation.Close();
                return;
            }
            // The returned task is discarded; progress reaches the UI through the Changed event.
            if (request is not null && loader is not null)
                _ = operation.LoadAsync(request, loader);
        }, request, loader, Props.IsActive);
        var (loaderRetained, output) = operation.Snapshot(
            request,
            loader,
            toolDetailsProfileState);

        Element fullOutputAction = Microsoft.UI.Reactor.Factories.Empty();
        if (Props.IsPanel && resultReference?.IsTruncated == true)
        {
            // For example, with no load running and an output whose status is Error, the key is
            // Chat_ToolRecovery_Error. With no output but both a request and a loader, it is
            // Chat_ToolRecovery_Preview.
            var stateKey = loaderRetained
                ? "Loading"
                : output?.Status.ToString()
                    ?? (request is null || loader is null ? "Missing" : "Preview");
            List<Element> actions = [
                Microsoft.UI.Reactor.Factories.TextBlock(EvdeVio.Helpers.LocalizationHelper.GetString($"Chat_ToolRecovery_{stateKey}"))
                    .FontSize(12)
                    .TextWrapping(TextWrapping.Wrap)
                    .AutomationId("ChatToolOutputRecoveryStatus")];
            if (loaderRetained)
            {
                var cancel = EvdeVio.Helpers.LocalizationHelper.GetString("Chat_ToolRecovery_Cancel");
                actions.Add(Microsoft.UI.Reactor.Factories.Button(cancel, operation.Close)
                    .AutomationName(cancel)
                    .AutomationId("ChatToolOutputCancel"));
            }
            else if (request is not null && loader is not null
                && (output is null || output.Status == ChatToolOutputStatus.Error))
            {
                var load = EvdeVio.Helpers.LocalizationHelper.GetString(
                    output is null ? "Chat_ToolRecovery_Load" : "Chat_ToolRecovery_Retry");
                actions.Add(Microsoft.UI.Reactor.Factories.Button(load, async () => await operation.LoadAsync(request, loader))
                    .AutomationName(load)
                    .AutomationId("ChatToolOutputLoad"));
            }
            fullOutputAction = Microsoft.UI.Reactor.Factories.VStack(spacing: 4, children: actions.ToArray())
                .WithKey("full-output-action");
        }
        var (hovered, setHovered) = UseState(false);
        var (focused, setFocused) = UseState(false);
        var (_, setExpansionVersion) = UseState(0);
        var revealDetails = UseRef(false);
        var closeState = UseRef(new ChatToolDetailsCloseState());
        var closingKeys = UseRef(closeState.Current.Snapshot());
        var toggledKey = UseRef<string?>(null);
        var closeTimers = UseRef(new ChatDisclosureCloseTimerSet());
        var reducedMotion = ChatMotion.IsReducedMotion(UseReducedMotion());
        var disclosureIdentity = (timeline.SessionId, timeline.TimelineGeneration, entry.Id, Props.IsPanel);
        var disclosureIdentityState = UseRef(disclosureIdentity);
        var disclosureIdentityVersion = UseRef(0);
        // When the session, generation, entry or panel flag differs from the last render, all
        // disclosure state is reset during render. The identity version is bumped so that timers
        // scheduled earlier are ignored.
        if (disclosureIdentityState.Current != disclosureIdentity)
        {
            closeTimers.Current.CancelAll();
            closeState.Current = new ChatToolDetailsCloseState();
            closingKeys.Current = closeState.Current.Snapshot();
            revealDetails.Current = false;
            toggledKey.Current = null;
            disclosureIdentityVersion.Current++;
            disclosureIdentityState.Current = disclosureIdentity;
        }
        // The cleanup cancels pending close timers whenever any part of the disclosure identity
        // changes.
        UseEffect(() => () => closeTimers.Current.CancelAll(), timeline.SessionId ?? string.Empty, timeline.TimelineGeneration, entry.Id, Props.IsPanel);

        if (Props.IsPanel)
        {
            return ToolCallCardRenderer.BuildPanelDetailsCore(entry, output, fullOutputAction);
        }

        return ToolCallCardRenderer.BuildStandaloneCore(
            timeline,
            entry,
            Props.IsNested,
            output,
            fullOutputAction,
            operation.Close,
            hovered || focused,
            value => setHovered(value),
            value => setFocused(value),
            (key, expanded) =>
            {
                revealDetails.Current = true;
                toggledKey.Current = key;
                // Only a collapse can animate, and only when reduced motion is off and animations
                // are enabled.
                var animate = !expanded && !reducedMotion
                    && ChatMotion.AnimationsEnabled;
                closeTimers.Current.Cancel(key);
                var state = closeState.Current;
                // The timer hands this version back to CompleteClose, which decides whether the
                // delayed close still applies.
                var version = state.SetClosing(key, animate);
                var scheduledIdentityVersion = disclosureIdentityVersion.Current;
                closingKeys.Current = state.Snapshot();
                if (animate)
                    closeTimers.Current.Schedule(key, TimeSpan.FromMilliseconds(ChatMotion.DisclosureCloseHoldMilliseconds), () =>
                    {
                        // Bails out if the disclosure identity changed after scheduling or if
                        // CompleteClose rejects this key and version.
                        if (disclosureIdentityVersion.Current != scheduledIdentityVersion
                            || !state.CompleteClose(key, version)) return;
                        closingKeys.Current = state.Snapshot();
                        setExpansionVersion(state.Revision);
                    });
                // Re-renders at once with the new closing snapshot; a scheduled timer triggers a
                // second render when the hold ends.
                setExpansionVersion(state.Revision);
            },
            Props.Children,
            revealDetails.Current && !reducedMotion,
            closingKeys.Current,
            toggledKey.Current);
    }
}
