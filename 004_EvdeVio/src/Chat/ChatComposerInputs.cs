using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// What the chat root hands the composer on each render: the thread it writes to and, for a new
/// chat not yet on the gateway, the draft whose placement is still to be chosen.
/// </summary>
internal sealed record ChatComposerInputs(
    ChatThread CurrentThread,
    string ConnectionState,
    bool IsVisible = true,
    bool CanChangeSessionOptions = false,
    ChatDraft? PlacementDraft = null,
    bool ShowPlacementPickers = false,
    bool PlacementTargetIsNew = false,
    bool PlacementTargetIsEmpty = false,
    bool PlacementHistoryReady = false,
    bool PlacementRequiresCreation = false)
{
    internal long Revision { get; init; }
}
