namespace EvdeVio.Services;

/// <summary>Error carries the gateway's or the network's reason whenever Status is not Connected.</summary>
public sealed record GatewayOperatorConnectionResult(GatewayOperatorConnectionStatus Status, string? Error = null);
