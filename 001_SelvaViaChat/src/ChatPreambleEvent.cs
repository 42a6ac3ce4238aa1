/*
 * ChatEvent record with nullable RunId, ItemId, Text, an integer Sequence and a Complete flag.
 */
namespace SelvaVia.Chat;

public record ChatPreambleEvent(
    string? RunId,
    string ItemId,
    string Text,
    int Sequence,
    bool Complete) : ChatEvent;
