/*
 * ChatEvent record carrying one Intent string, with value-based record equality.
 */
namespace SelvaVia.Chat;

public record ChatIntentEvent(string Intent) : ChatEvent;
