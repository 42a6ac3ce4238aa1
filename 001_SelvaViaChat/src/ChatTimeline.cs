/*
 * Defines the chat timeline events (user messages, thinking text and progress notes), all deriving
 * from the abstract ChatEvent.
 */
using SelvaVia.Shared;

namespace SelvaVia.Chat;

public abstract record ChatEvent;
public record ChatUserMessageEvent(string Text, string Nonce = null) : ChatEvent;
public record ChatThinkingEvent(string Text, string RunId = null) : ChatEvent;
public record ChatProgressEvent(string Text, long? RetryAtMs = null) : ChatEvent;
