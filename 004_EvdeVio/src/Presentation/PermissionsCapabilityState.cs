/*
 * Immutable record pairing a permission capability key with its on and interactive flags.
 */
namespace EvdeVio.Presentation;

internal sealed record PermissionsCapabilityState(
    PermissionsCapabilityKey Key,
    bool IsOn,
    bool IsInteractive);
