using System;
using SelvaVia.Shared;
namespace EvdeVio.Chat;

/// <summary>
/// Immutable surface-adapter input snapshot for the Reactor timeline renderer.
/// WinUI adapters create these snapshots and capture behavior callbacks at their
/// boundary; the row view does not retain host controls or raw UI events.
/// </summary>
public sealed record ReactorChatTimelineProps(
    ReactorChatTimelineMode Mode,
    ChatTimelinePresentationContext Timeline,
    ChatAgentIdentity AssistantIdentity = null,
    long HistoryRevision = 0,
    double ViewportWidth = 800,
    Func<string, bool> TryCopyText = null,
    bool HistoryFailed = false,
    Action OnRetryHistory = null,
    string AssistantAgentId = null,
    ChatPlacementCatalog AssistantCatalog = null,
    IChatAgentAvatarImageSource AssistantAvatarImageSource = null,
    ChatAgentPresentation AssistantRosterAgent = null,
    bool ReducedMotion = false,
    bool AdmitInitialEntrances = false,
    (string Namespace, long Revision) HistoryNavigationScope = default);
