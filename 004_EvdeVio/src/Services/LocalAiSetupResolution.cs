/*
 * Result records for setup decisions: whether a gateway's distro was resolved, and which setup
 * route was chosen, with an optional recovery target.
 */
namespace EvdeVio.Services;

internal sealed record LocalAiGatewayDistroResolution(
    bool Success,
    string? DistroName,
    string? Detail,
    string? GatewayId = null)
{
    public static LocalAiGatewayDistroResolution Resolved(string distroName, string gatewayId)
    {
        return new LocalAiGatewayDistroResolution(true, distroName, null, gatewayId);
    }

    /// <summary>
    /// On failure, DistroName and GatewayId stay null, so only Detail carries information.
    /// </summary>
    public static LocalAiGatewayDistroResolution Failed(string detail)
    {
        return new LocalAiGatewayDistroResolution(false, null, detail);
    }
}

internal sealed record LocalAiSetupResolution(
    LocalAiSetupRoute Route,
    LocalAiRecoveryTarget? RecoveryTarget = null);
