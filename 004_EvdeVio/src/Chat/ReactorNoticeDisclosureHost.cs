/*
 * Works out whether one notice entry is shown expanded and passes that flag and a toggle callback
 * to the caller's Build function. The flag comes from the timeline's shared expansion state under
 * a key built from session, timeline generation and entry id, or from local state when no shared
 * state exists.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;

namespace EvdeVio.Chat;

internal sealed record ReactorNoticeDisclosureProps(ChatTimelinePresentationContext Timeline, string EntryId, Func<bool, Action<bool>, Element> Build);

internal sealed class ReactorNoticeDisclosure : Component<ReactorNoticeDisclosureProps>
{
    public override Element Render()
    {
        var (localExpanded, setLocalExpanded) = UseState(false);
        var timeline = Props.Timeline;
        var key = "notice|" + ChatToolActivityPresentation.ToolRowKey(timeline.SessionId, timeline.TimelineGeneration, Props.EntryId);
        // When ToolExpansionState is null, only localExpanded decides; otherwise the shared state
        // answers for the current collapse version and local state is ignored.
        var expanded = timeline.ToolExpansionState?.IsExpanded(key, timeline.ToolCallsCollapseVersion) ?? localExpanded;
        Action<bool> toggle = value =>
        {
            // Writes both stores, so the choice survives in shared state if present and the local
            // fallback stays in step.
            timeline.ToolExpansionState?.SetExplicit(key, value, timeline.ToolCallsCollapseVersion);
            setLocalExpanded(value);
        };
        return Props.Build(expanded, toggle);
    }
}
