/*
 * Immutable record pairing an action kind with an optional agent id (null by default) and a flag
 * (false by default).
 */
namespace EvdeVio.Chat;

public sealed record AskSelvaViaPendingAction(
    AskSelvaViaActionKind Kind,
    string? AgentId = null,
    bool HatchDraft = false);
