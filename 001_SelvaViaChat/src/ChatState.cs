/*
 * Two chat event records: one for a changed working directory with an optional Git branch, one for
 * a status message with a tone.
 */
namespace SelvaVia.Chat;

public record ChatContextChangedEvent(string Cwd, string? GitBranch) : ChatEvent;

public record ChatStatusEvent(string Text, ChatTone Tone) : ChatEvent;
