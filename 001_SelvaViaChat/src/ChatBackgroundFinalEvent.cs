/*
 * ChatEvent record holding a single non-nullable Text string, compared by value.
 */
namespace SelvaVia.Chat;

public record ChatBackgroundFinalEvent(string Text) : ChatEvent;
