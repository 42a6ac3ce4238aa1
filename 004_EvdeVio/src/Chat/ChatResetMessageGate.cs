namespace EvdeVio.Chat;

using SelvaVia.Shared;

/// <summary>
/// What to do when a conversation's reset/backdated message is delivered to an open tab.
///
/// Drop: true when the message is a duplicate that has already been received.
/// ConsumeEchoText: the body of the exact message, for removing it from the local timeline.
/// RequestRemoteBackfill: true when the remote history should be fetched again.
/// OpenedLifecycleStart: set only when this delivery opened the run's lifecycle.
/// </summary>
internal sealed record ChatResetMessageGate(bool Drop, string? ConsumeEchoText, bool RequestRemoteBackfill, AgentEventInfo? OpenedLifecycleStart);
