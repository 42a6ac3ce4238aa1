using SelvaVia.Shared.Dashboards;

namespace EvdeVio.Dashboards;

/// <summary>
/// Read state of one progress card: its status, the last card read (kept while a reload runs) and
/// whether that card is stale after a failed reload.
/// </summary>
internal sealed record BoardProgressViewState(
    BoardProgressLoadStatus Status,
    BoardProgressCard? Card = null,
    bool Stale = false);
