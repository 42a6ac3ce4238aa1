/*
 * Abstracts three async gateway reads: the inventory, a timestamped system-info sample that may be
 * null, and the node list.
 */
namespace SelvaVia.Shared.Systems;

public interface ISystemsGateway
{
    Task<SystemsInventorySnapshot> LoadInventoryAsync(CancellationToken cancellationToken);
    Task<(GatewaySystemInfo Info, DateTimeOffset SampledAt)?> ReadSystemInfoAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<GatewayNodeInfo>> ReadNodesAsync(CancellationToken cancellationToken);
}
