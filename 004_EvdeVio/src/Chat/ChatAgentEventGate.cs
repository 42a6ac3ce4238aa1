/*
 * Immutable value record saying whether to process an agent event and reload history, with drop
 * reason and lifecycle transition.
 */
using SelvaVia.Connection;

namespace EvdeVio.Chat;

internal sealed record ChatAgentEventGate(
    bool Process,
    bool ReloadHistory,
    ChatTerminalEventDropReason? DroppedTerminalReason,
    ChatOpenedLifecycleTransition OpenedLifecycle);
