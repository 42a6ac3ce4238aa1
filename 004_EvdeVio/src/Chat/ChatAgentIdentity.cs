/*
 * Immutable record identifying a chat agent; display fields default to null.
 */
namespace EvdeVio.Chat;

public sealed record ChatAgentIdentity(
    string AgentId,
    string DisplayName = null,
    string AvatarUrl = null,
    string Emoji = null
);
