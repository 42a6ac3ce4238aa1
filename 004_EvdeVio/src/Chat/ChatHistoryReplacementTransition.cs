/*
 * Pairs a chat data snapshot with a history commit token; record equality compares both.
 */
using SelvaVia.Chat;

namespace EvdeVio.Chat;

internal sealed record ChatHistoryReplacementTransition(
    ChatDataSnapshot Snapshot,
    ChatHistoryCommitToken Token);
