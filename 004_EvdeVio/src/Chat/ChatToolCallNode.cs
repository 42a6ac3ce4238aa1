/*
 * Immutable tree node pairing one tool timeline item with its nested child calls.
 */
using System.Collections.Generic;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

public sealed record ChatToolCallNode(
    ChatTimelineItem Tool,
    IReadOnlyList<ChatToolCallNode> Children);
