/*
 * Immutable records describe chat task suggestions for display: each card wraps one suggestion
 * with its own status flags, and a snapshot groups the cards with connection and permission state.
 */
using SelvaVia.Shared;
using System.Collections.Generic;

namespace EvdeVio.Chat;

/// <summary>
/// Optional parameters let a card be built from a suggestion alone; CanRetry then starts true,
/// while every other flag starts false or null.
/// </summary>
internal sealed record ChatTaskCard(
    GatewayTaskSuggestion Suggestion,
    bool Busy = false,
    GatewayTaskAcceptance? Attempt = null,
    long? AttemptEpoch = null,
    bool Unconfirmed = false,
    string? StartedKey = null,
    bool RepositoryRequired = false,
    bool CloudProfileRequired = false,
    bool DismissFailed = false,
    bool CanRetry = true);

/// <summary>
/// Record equality compares Cards by list reference, not by the cards it holds.
/// </summary>
internal sealed record ChatTaskSnapshot(
    IReadOnlyList<ChatTaskCard> Cards,
    bool Connected,
    bool CanAccept,
    bool CanDismiss,
    bool RefreshFailed,
    long? ConnectionEpoch,
    bool AdministratorRequired,
    bool CanHideLocally,
    bool IdentityUnavailable = false,
    string? IdentityNoticeSession = null,
    bool CloudSupported = false,
    long PresentationRevision = 0,
    long SnapshotRevision = 0);
