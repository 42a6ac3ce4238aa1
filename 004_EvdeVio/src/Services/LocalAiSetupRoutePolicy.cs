/*
 * Chooses the local AI setup route from the gateway owners and flags about the local gateway and
 * distro: Recovery of a single app-owned loopback gateway, NewInstall when no earlier setup is
 * found, and Blocked otherwise.
 */
using SelvaVia.Connection;

namespace EvdeVio.Services;

internal static class LocalAiSetupRoutePolicy
{
    public static LocalAiSetupResolution Decide(
        IReadOnlyList<GatewayRecord> owners,
        bool hasLocalGateway,
        string? localGatewayId,
        bool hasDistro,
        bool hasDistroDataDirectory,
        bool distroIsAppOwned,
        string? installedModelCatalogId = null,
        int? installedRequestedLocalAiPort = null)
    {
        if (owners.Count == 1)
        {
            var gateway = owners[0];
            // The only owner must be the local gateway (ordinal id match), with an app-owned
            // distro and an absolute URL.
            if (hasLocalGateway &&
                string.Equals(localGatewayId, owners[0].Id, StringComparison.Ordinal) &&
                hasDistro &&
                distroIsAppOwned &&
                Uri.TryCreate(gateway.Url, UriKind.Absolute, out var gatewayUri))
            {
                var port = gatewayUri.Port;
                if (port is > 0 and <= 65535 &&
                    GatewayRecordEditing.AreEquivalentLoopbackEndpoints(gateway.Url, $"ws://127.0.0.1:{gatewayUri.Port}"))
                {
                    var distroName = GatewayRecordEditing.ResolveManagedDistroName(gateway).Trim();
                    return new(
                        LocalAiSetupRoute.Recovery,
                        new(gateway.Id, distroName, gatewayUri.Port, installedModelCatalogId, installedRequestedLocalAiPort));
                }
            }

            return new(LocalAiSetupRoute.Blocked);
        }

        // NewInstall requires no owners, no local gateway, no distro and no leftover data
        // directory.
        if (owners.Count == 0 && !hasLocalGateway && !hasDistro && !hasDistroDataDirectory)
        {
            return new(LocalAiSetupRoute.NewInstall);
        }

        // Two or more owners, or leftover state without an owner, block setup.
        return new(LocalAiSetupRoute.Blocked);
    }
}
