/*
 * Positional ChatEvent record holding an optional RunId, compared by value.
 */
namespace SelvaVia.Chat;

public record ChatAssistantStreamRetireEvent(string? RunId) : ChatEvent;
