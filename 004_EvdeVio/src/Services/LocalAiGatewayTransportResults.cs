namespace EvdeVio.Services;

/// <summary>The gateway configuration ILocalAiGatewayAtomicConfigurationTransport.CaptureAsync read; ApplyAsync patches against it.</summary>
internal sealed record LocalAiGatewayConfigurationSnapshot;

/// <summary>How a configuration command run through ILocalAiGatewayConfigurationTransport ended.</summary>
internal sealed record LocalAiGatewayCommandOutcome;

/// <summary>How IManagedLocalGatewayRestarter.RestartAsync ended.</summary>
public sealed record ManagedLocalGatewayRestartResult;
