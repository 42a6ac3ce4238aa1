/*
 * Identifies one gateway connection by its id and the exact client object, and builds it only when
 * manager and registry agree that gateway is connected, active and eligible.
 */
using SelvaVia.Connection;

namespace EvdeVio.Services;

internal sealed record ProfileCompletionContext(string GatewayId, SelvaVia.Shared.IOperatorGatewayClient Client)
{
    public bool Matches(ProfileCompletionContext? other) =>
        other is not null &&
        ReferenceEquals(Client, other.Client) &&
        string.Equals(GatewayId, other.GatewayId, StringComparison.Ordinal);

    public static ProfileCompletionContext? Capture(IGatewayConnectionManager? manager, GatewayRegistry? registry)
    {
        var snapshot = manager?.CurrentSnapshot;
        var client = manager?.OperatorClient;
        var record = registry?.GetActive();
        return snapshot is { OperatorState: RoleConnectionState.Connected } &&
               snapshot.GatewayId is { } gatewayId &&
               client?.IsConnectedToGateway == true &&
               string.Equals(record?.Id, gatewayId, StringComparison.Ordinal) &&
               ProfileCompletionEligibility.IsEligible(record) &&
               string.Equals(registry?.ActiveGatewayId, gatewayId, StringComparison.Ordinal) &&
               ReferenceEquals(snapshot, manager?.CurrentSnapshot) &&
               ReferenceEquals(client, manager?.OperatorClient)
            ? new(gatewayId, client)
            : null;
    }
}
