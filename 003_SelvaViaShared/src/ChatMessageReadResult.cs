/*
 * Pairs a read status with the message, which defaults to null.
 */
namespace SelvaVia.Shared;

public sealed record ChatMessageReadResult(
    ChatMessageReadStatus Status,
    ChatMessageInfo? Message = null);
