namespace SelvaVia.Shared;

internal static class GatewayUrlHelper
{
    /// <summary>
    /// http and https become ws and wss; an address without a scheme is taken as ws.
    /// </summary>
    public static string NormalizeForWebSocket(string url)
    {
        var trimmed = url.Trim();
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return "ws://" + trimmed["http://".Length..];
        if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "wss://" + trimmed["https://".Length..];
        return trimmed.Contains("://", StringComparison.Ordinal) ? trimmed : "ws://" + trimmed;
    }

    /// <summary>
    /// Credentials, query and fragment can carry tokens, so only scheme, host, port and path are
    /// shown.
    /// </summary>
    public static string SanitizeForDisplay(string? url) =>
        Uri.TryCreate(NormalizeForWebSocket(url ?? ""), UriKind.Absolute, out var uri)
            ? $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath.TrimEnd('/')}"
            : "(invalid URL)";
}
