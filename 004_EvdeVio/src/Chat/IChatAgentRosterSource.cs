/*
 * Agent lookup by id with a roster-change event, plus a presentation record that converts to an
 * identity.
 */
using System;

namespace EvdeVio.Chat;

public interface IChatAgentRosterSource
{
    event EventHandler AgentRosterChanged;

    ChatAgentPresentation FindAgent(string agentId);

    bool AgentsListUnsupported => false;
}

public sealed record ChatAgentPresentation(
    string AgentId,
    string Name,
    string AvatarUrl = null,
    string Emoji = null,
    long Revision = 0)
{
    /// <summary>
    /// Revision is dropped; Name becomes the identity's DisplayName.
    /// </summary>
    internal ChatAgentIdentity ToChatAgentIdentity() => new(AgentId, Name, AvatarUrl, Emoji);
}
