namespace EvdeVio.Services;

/// <summary>The telemetry endpoint a probe is sent to (IOpenTelemetryProbeSink); nothing reads its contents yet.</summary>
internal sealed record OpenTelemetryEndpointOptions;

/// <summary>The connection state a telemetry sink reports (IOpenTelemetryProbeSink); nothing reads its contents yet.</summary>
internal sealed record OpenTelemetryConnectionState;
