namespace SelvaVia.Shared;

/// <summary>
/// Immutable view of the local fixture-isolation policy.
/// </summary>
public sealed record GatewayFixtureIsolationContext(
    bool IsEnabled,
    string DataDirectory,
    string LocalDataDirectory);
