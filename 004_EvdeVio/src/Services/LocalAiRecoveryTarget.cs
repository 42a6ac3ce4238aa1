/*
 * Immutable bundle of gateway, distro, port and optional model settings that recovery reuses.
 */
namespace EvdeVio.Services;

internal sealed record LocalAiRecoveryTarget(
    string GatewayId,
    string DistroName,
    int GatewayPort,
    string? ModelCatalogId,
    int? RequestedLocalAiPort);
