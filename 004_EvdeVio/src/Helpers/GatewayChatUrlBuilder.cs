namespace EvdeVio.Helpers;

/// <summary>The gateway's web chat address: its ws(s) URL as http(s) with the /chat path and the token as a fragment.</summary>
internal static class GatewayChatUrlBuilder
{
    internal static bool TryBuildChatUrl(string gatewayUrl, string token, out string chatUrl, out string error)
    {
        chatUrl = "";
        if (!Uri.TryCreate(gatewayUrl.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss" or "http" or "https"))
        {
            error = "The gateway URL is not a ws://, wss://, http:// or https:// address.";
            return false;
        }
        var builder = new UriBuilder(uri)
        {
            Scheme = uri.Scheme is "wss" or "https" ? "https" : "http",
            Path = uri.AbsolutePath.TrimEnd('/') + "/chat",
            Fragment = token.Length > 0 ? "token=" + Uri.EscapeDataString(token) : "",
        };
        if (uri.IsDefaultPort) builder.Port = -1;
        chatUrl = builder.Uri.ToString();
        error = "";
        return true;
    }
}
