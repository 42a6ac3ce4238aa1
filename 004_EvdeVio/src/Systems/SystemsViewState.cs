/*
 * Immutable snapshot of what the systems view shows: connection and load flags, inventory errors,
 * rows, selection, pending approvals and permissions. Because its properties are init-only,
 * changes mean making a new copy.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using Reactor = Microsoft.UI.Reactor;

namespace EvdeVio.Systems;

internal sealed record SystemsViewState
{
    public bool Connected { get; init; }
    public bool Loading { get; init; }
    public bool HasLoaded { get; init; }
    public string? InventoryError { get; init; }
    public bool InventoryTimedOut { get; init; }
    public SystemsPartialErrors PartialErrors { get; init; } = new(null, null);
    public IReadOnlyList<SystemRow> Rows { get; init; } = Array.Empty<SystemRow>();
    public string? SelectedId { get; init; }
    public int SelectionRequest { get; init; }
    public IReadOnlyList<PendingApproval> PendingApprovals { get; init; } = Array.Empty<PendingApproval>();
    public bool CanRead { get; init; }
    public bool CanManageNodes { get; init; }
    public bool HasWebSystemsPage { get; init; }
    public string? LocalNodeId { get; init; }
    public string? GatewayName { get; init; }
    public DateTimeOffset? LastRefreshedAt { get; init; }
    public int ConnectionEpoch { get; init; } = 1;
    public TimeSpan GatewayClockOffset { get; init; }
    public DateTimeOffset? PresentedAt { get; init; }

    /// <summary>
    /// Scans Rows on each access for the row whose Id matches SelectedId, giving null when nothing
    /// is selected or no row matches.
    /// </summary>
    public SystemRow? Selected => SelectedId is null ? null : Rows.FirstOrDefault(row => row.Id == SelectedId);
    /// <summary>
    /// Needs HasLoaded, so before any load an unmatched id does not count as missing.
    /// </summary>
    public bool SelectionMissing => SelectedId is not null && Selected is null && HasLoaded;
    public bool OwnNodePending { get; init; }
    /// <summary>
    /// The local node adds one when OwnNodePending is set, e.g. 2 approvals plus own node gives 3.
    /// </summary>
    public int PendingPairingCount => PendingApprovals.Count + (OwnNodePending ? 1 : 0);
}
