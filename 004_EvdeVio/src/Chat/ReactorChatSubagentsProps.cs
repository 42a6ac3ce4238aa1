/*
 * Holds the child chat threads and the shared conversation panel state passed to the subagents
 * view.
 */
using SelvaVia.Chat;

namespace EvdeVio.Chat;

internal sealed record ReactorChatSubagentsProps(IReadOnlyList<ChatThread> Children, ChatConversationPanelState Panels);
