/*
 * Reads the effectiveChannel string from a gateway update payload. It stays null when the payload
 * is not an object, or the property is missing or not a string.
 */
using System.Text.Json;

namespace SelvaVia.Shared;

public sealed class GatewayUpdateStatus
{
    public string? EffectiveChannel { get; init; }
}

public static class GatewayUpdateStatusParser
{
    public static GatewayUpdateStatus Parse(JsonElement payload)
        => new()
        {
            EffectiveChannel = payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("effectiveChannel", out var channel)
                && channel.ValueKind == JsonValueKind.String
                ? channel.GetString()
                : null
        };
}
