namespace EvdeVio.Chat;

using SelvaVia.Chat;

// Pure runtime state transitions, separated from the mutable store and WinUI-observable
// collection so correctness tests can run on a cross-platform TFM.
internal sealed record ChatRemoteUserBackfillTransition(
    ChatDataSnapshot Snapshot,
    ChatOpenedLifecycleTransition OpenedLifecycle,
    ChatRuntimeGeneration RuntimeGeneration);

/// <summary>
/// Being a record, equal flags and snapshots compare equal, so tests can assert on whole results.
/// </summary>
internal sealed record ChatLocalEchoTransition(bool Consumed, ChatDataSnapshot Snapshot);

/// <summary>
/// Either run id may be null in a given transition.
/// </summary>
internal sealed record ChatAssistantTransition(
    bool Rendered,
    bool SuppressNotification,
    ChatDataSnapshot Snapshot,
    string? ActiveRunId,
    string? CompletedRunId,
    bool TurnComplete);
