/*
 * ChatEvent record pairing Text with an optional presentation that defaults to null.
 */
using SelvaVia.Shared;

namespace SelvaVia.Chat;

public record ChatMessageDeltaEvent(
    string Text,
    ChatMessagePresentation? Presentation = null) : ChatEvent;
