using System.Text.Json;

namespace SelvaVia.Shared.Mcp;

internal static class McpToolBridge
{
    /// <summary>
    /// JSON-RPC ids may be strings or numbers, and "1" and 1 are different requests, so the kind is
    /// part of the key: "s:1" and "n:1".
    /// </summary>
    public static string GetRequestKey(JsonElement id) => id.ValueKind switch
    {
        JsonValueKind.String => "s:" + id.GetString(),
        JsonValueKind.Number => "n:" + id.GetRawText(),
        _ => throw new ArgumentException("A request id must be a string or a number.", nameof(id))
    };
}
