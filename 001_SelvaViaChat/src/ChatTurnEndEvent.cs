/*
 * ChatEvent record with one flag, RetainToolCorrelations, which is true when omitted.
 */
namespace SelvaVia.Chat;

public record ChatTurnEndEvent(bool RetainToolCorrelations = true) : ChatEvent;
