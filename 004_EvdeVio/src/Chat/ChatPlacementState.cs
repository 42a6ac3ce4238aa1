/*
 * Holds chat placement data as one immutable value: an optional catalog, selection and workspace
 * directory, progress flags, an error and a draft status message.
 */
namespace EvdeVio.Chat;

/// <summary>
/// Every parameter has a default, so `new ChatPlacementState()` gives the empty state; as a record
/// it compares by value and changes through `with` copies.
/// </summary>
internal sealed record ChatPlacementState(
    SelvaVia.Shared.ChatPlacementCatalog? Catalog = null,
    SelvaVia.Shared.ChatPlacementSelection? Selection = null,
    bool Loading = false,
    bool Preparing = false,
    ChatPlacementError? Error = null,
    bool Browsing = false,
    bool BrowsingLoading = false,
    SelvaVia.Shared.ChatWorkspaceDirectory? Directory = null,
    bool SelectionIsKnown = false,
    bool GatewayDefaultOnly = false,
    string? DraftStatusMessage = null);
