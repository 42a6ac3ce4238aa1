namespace EvdeVio.Chat;

/// <summary>Counts the chat runtime's restarts, so a transition can tell which runtime it was made for.</summary>
internal readonly record struct ChatRuntimeGeneration(long Value);

/// <summary>How a queued message is sent: not at all, now, or once the running turn ends.</summary>
internal enum ChatQueuedSendDispatch
{
    None,
    Immediate,
    AfterTurn,
}

/// <summary>Why a terminal agent event (end or error) was dropped instead of ending the turn.</summary>
internal enum ChatTerminalEventDropReason
{
    /// <summary>The event is for a run other than the one in progress.</summary>
    OtherRun,
    /// <summary>The run had already ended, so the event came late.</summary>
    RunAlreadyEnded,
}
