/*
 * Reasons a chat placement can fail, from pending history to failed persistence.
 */
namespace EvdeVio.Chat;

internal enum ChatPlacementError
{
    GatewayDefaultOnly,
    HistoryPending,
    DiscoveryFailed,
    BrowseFailed,
    Interrupted,
    DraftCreationUncertain,
    PreparationPending,
    NotReady,
    NoLongerEmpty,
    PreparationOutcomeUnknown,
    PersistenceFailed,
    DraftOptionsFailed,
}
