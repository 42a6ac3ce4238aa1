using SelvaVia.Connection;
using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>
/// Adds, switches, disconnects and removes saved gateways. A gateway is saved and made active only
/// after it accepted the token, so a refused token leaves the registry and the current connection as they were.
/// </summary>
internal sealed class GatewayDirectConnectService(GatewayRegistry registry, GatewayConnectionManager manager, GatewayOperatorConnector connector)
{
    /// <summary>An empty token reuses the saved gateway's token, else the device token stored for the URL.</summary>
    public Task<GatewayOperatorConnectionResult> AddAsync(string gatewayUrl, string token, CancellationToken cancellationToken = default)
    {
        var url = GatewayUrlHelper.NormalizeForWebSocket(gatewayUrl);
        var saved = registry.Gateways.FirstOrDefault(g => g.Url == url);
        var gateway = (saved ?? new GatewayRecord { Id = Guid.NewGuid().ToString("N"), Url = url })
            with { Token = string.IsNullOrEmpty(token) ? saved?.Token : token };
        return ConnectAsync(gateway, cancellationToken);
    }

    public Task<GatewayOperatorConnectionResult> SwitchAsync(string gatewayId, CancellationToken cancellationToken = default)
        => ConnectAsync(registry.Get(gatewayId) ?? throw new KeyNotFoundException($"No saved gateway has the id {gatewayId}."), cancellationToken);

    public Task DisconnectAsync() => manager.DisconnectAsync();

    public async Task RemoveAsync(string gatewayId)
    {
        if (registry.ActiveGatewayId == gatewayId) await manager.DisconnectAsync();
        registry.Remove(gatewayId);
    }

    private async Task<GatewayOperatorConnectionResult> ConnectAsync(GatewayRecord gateway, CancellationToken cancellationToken)
    {
        var result = string.IsNullOrEmpty(gateway.Token)
            ? await connector.ConnectWithStoredDeviceTokenAsync(gateway.Url, cancellationToken)
            : await connector.ConnectAsync(gateway.Url, gateway.Token, cancellationToken: cancellationToken);
        if (result.Status != GatewayOperatorConnectionStatus.Connected) return result;
        registry.Save(gateway);
        registry.SetActive(gateway.Id);
        try
        {
            await manager.ConnectAsync(gateway, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return GatewayOperatorConnector.Failure(ex);
        }
        return result;
    }
}
