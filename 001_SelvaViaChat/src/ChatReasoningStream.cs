/*
 * Represents a run's reasoning as an immutable list of timed text items, with an optional id
 * marking the active one.
 */
using System.Collections.Immutable;

namespace SelvaVia.Chat;

public sealed record ChatReasoningStreamItem(
    string ItemId,
    string Text,
    double StartedAtMs,
    string? AfterEntryId = null,
    ChatReasoningReceipt? Receipt = null);

public sealed record ChatReasoningStream(
    string RunId,
    ImmutableList<ChatReasoningStreamItem> Items,
    string? ActiveItemId = null);
