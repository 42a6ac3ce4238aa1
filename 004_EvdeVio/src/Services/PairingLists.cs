/*
 * Parses the gateway's node.pair.list and device.pair.list replies into pending-request records.
 * PairingReply does the shared work: it keeps only entries of a "pending" array that carry a
 * non-empty request id and the kind's own id, and it reads optional text fields as null when they
 * are missing, not strings, or empty.
 */
using System.Text.Json;

namespace EvdeVio.Services;

internal sealed record NodePairRequest(string RequestId, string NodeId, string? DisplayName, string? Platform);

internal sealed record DevicePairRequest(string RequestId, string DeviceId, string? DisplayName, string? Platform, string? Role);

/// <summary>The gateway's pending node pairing requests (node.pair.list).</summary>
internal sealed record NodePairList(IReadOnlyList<NodePairRequest> Pending)
{
    /// <summary>
    /// Entries are copied into a list, so the record holds a fixed snapshot of the reply.
    /// </summary>
    public static NodePairList Parse(JsonElement payload) => new(PairingReply.Pending(payload, "nodeId")
        .Select(item => new NodePairRequest(item.RequestId, item.Id, PairingReply.Text(item.Item, "displayName"), PairingReply.Text(item.Item, "platform")))
        .ToList());
}

/// <summary>The gateway's pending device (operator app) pairing requests (device.pair.list).</summary>
internal sealed record DevicePairList(IReadOnlyList<DevicePairRequest> Pending)
{
    public static DevicePairList Parse(JsonElement payload) => new(PairingReply.Pending(payload, "deviceId")
        .Select(item => new DevicePairRequest(item.RequestId, item.Id, PairingReply.Text(item.Item, "displayName"),
            PairingReply.Text(item.Item, "platform"), PairingReply.Text(item.Item, "role")))
        .ToList());
}

internal static class PairingReply
{
    /// <summary>The "pending" array's requests that carry both a request id and the given id.</summary>
    public static IEnumerable<(JsonElement Item, string RequestId, string Id)> Pending(JsonElement payload, string idProperty) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("pending", out var pending) && pending.ValueKind == JsonValueKind.Array
            ? pending.EnumerateArray()
                .Where(item => Text(item, "requestId") is not null && Text(item, idProperty) is not null)
                .Select(item => (item, Text(item, "requestId")!, Text(item, idProperty)!))
                .ToList()
            : [];

    /// <summary>
    /// Both {"platform":""} and {"platform":3} give null, as does an item that isn't an object.
    /// </summary>
    public static string? Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 } text ? text : null;
}
