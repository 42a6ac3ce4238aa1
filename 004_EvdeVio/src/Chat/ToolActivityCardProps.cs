/*
 * Carries the inputs for rendering one tool activity row: timeline context, the row, its expansion
 * state, an optional builder for nested work entries, and an entrance-animation flag.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Reactor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Reactor.Wrappers.TextBlocks;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Chat;
using EvdeVio.Helpers;

namespace EvdeVio.Chat;

internal sealed record ToolActivityCardProps(
    ChatTimelinePresentationContext Timeline,
    ChatToolActivityRow Activity,
    ChatToolActivityExpansionState ExpansionState,
    Func<ChatTimelineItem, Element>? BuildWorkEntry = null,
    bool AnimateEntrance = false);
