using SelvaVia.Connection;
using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>
/// Tries an operator handshake with a gateway and closes it again, reporting whether the token is
/// accepted; nothing is saved except a bootstrap token, which becomes this device's token for the gateway.
/// </summary>
internal sealed class GatewayOperatorConnector(DeviceIdentityStore identity) : IGatewayOperatorConnector
{
    public Task<GatewayOperatorConnectionResult> ConnectAsync(string gatewayUrl, string token, bool tokenIsBootstrapToken = false, CancellationToken cancellationToken = default)
        => TryAsync(gatewayUrl, token, tokenIsBootstrapToken, cancellationToken);

    public Task<GatewayOperatorConnectionResult> ConnectWithStoredDeviceTokenAsync(string gatewayUrl, CancellationToken cancellationToken = default)
        => TryAsync(gatewayUrl, identity.GetToken(gatewayUrl), false, cancellationToken);

    /// <summary>Refused tokens are AuthFailed, an unpaired device PairingRequired, anything unreachable Failed.</summary>
    public static GatewayOperatorConnectionResult Failure(Exception error) => new(GatewayRequestErrors.Code(error) switch
    {
        "UNAUTHORIZED" or "FORBIDDEN" => GatewayOperatorConnectionStatus.AuthFailed,
        "NOT_PAIRED" => GatewayOperatorConnectionStatus.PairingRequired,
        _ when error is TimeoutException or GatewayStartupUnavailableException => GatewayOperatorConnectionStatus.Timeout,
        _ => GatewayOperatorConnectionStatus.Failed,
    }, error.Message);

    private async Task<GatewayOperatorConnectionResult> TryAsync(string gatewayUrl, string? token, bool tokenIsBootstrapToken, CancellationToken cancellationToken)
    {
        try
        {
            await using var client = new SelvaViaGatewayClient(gatewayUrl, token, identity.DeviceId);
            await client.ConnectAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return Failure(ex);
        }
        if (tokenIsBootstrapToken && token is not null) identity.SetToken(gatewayUrl, token);
        return new GatewayOperatorConnectionResult(GatewayOperatorConnectionStatus.Connected);
    }
}
