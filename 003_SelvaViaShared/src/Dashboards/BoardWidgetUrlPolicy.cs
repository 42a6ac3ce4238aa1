using System;
using System.Linq;
using System.Net;

namespace SelvaVia.Shared.Dashboards;

/// <summary>Pure widget URL validation, DNS-free so it is testable.</summary>
public static class BoardWidgetUrlPolicy
{
    public const string WidgetPathPrefix = "/__selvavia__/board/";
    public const string SandboxPath = "/mcp-app-sandbox";
    public const int MaxWebsiteUrlLength = 2048;

    /// <summary>Maps a ws/wss/http/https gateway URL to its http(s) origin, else null.</summary>
    public static Uri TryGetGatewayHttpOrigin(string gatewayUrl)
    {
        if (string.IsNullOrWhiteSpace(gatewayUrl) ||
            !Uri.TryCreate(gatewayUrl.Trim(), UriKind.Absolute, out var parsed))
        {
            return null;
        }

        // ws maps to http and wss to https, so a WebSocket gateway yields the origin its widgets
        // are served from.
        var scheme = parsed.Scheme.ToLowerInvariant() switch
        {
            "ws" or "http" => Uri.UriSchemeHttp,
            "wss" or "https" => Uri.UriSchemeHttps,
            _ => null,
        };
        if (scheme is null || string.IsNullOrEmpty(parsed.Host) || !string.IsNullOrEmpty(parsed.UserInfo))
        {
            return null;
        }

        return OriginOf(new UriBuilder(parsed) { Scheme = scheme, Port = parsed.IsDefaultPort ? -1 : parsed.Port }.Uri);
    }

    /// <summary>Selected board item's dashboard link: public https only.</summary>

    public static bool TryParseWebsite(string url, out Uri website)
    {
        website = null;
        // Length is checked on the raw input and again on AbsoluteUri, because normalization can
        // make the URL longer.
        if (string.IsNullOrWhiteSpace(url) || url.Length > MaxWebsiteUrlLength ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed) ||
            !IsPublicHttpsUrl(parsed) || parsed.AbsoluteUri.Length > MaxWebsiteUrlLength)
        {
            return false;
        }

        website = parsed;
        return true;
    }

    public static bool IsPublicHttpsUrl(Uri url) =>
        url is not null && url.IsAbsoluteUri && url.Scheme == Uri.UriSchemeHttps &&
        !string.IsNullOrEmpty(url.Host) && string.IsNullOrEmpty(url.UserInfo) &&
        !IsPrivateNetworkHost(url.IdnHost);

    /// <summary>Literal IP/name loopback and private/link-local policy only.</summary>
    public static bool IsPrivateNetworkHost(string host)
    {
        // Brackets and a trailing dot are stripped so "[::1]" and "localhost." match like their
        // plain forms.
        var normalized = host?.Trim().Trim('[', ']').TrimEnd('.');
        if (string.IsNullOrEmpty(normalized))
        {
            // An empty host counts as private, so unparseable hosts are refused.
            return true;
        }

        if (IsLoopbackHost(normalized) || CanvasUrlSafety.IsPrivateOrLoopbackHost(normalized))
        {
            return true;
        }

        // Single-label names (no dot) stay inside the device's own LAN.
        return !IPAddress.TryParse(normalized, out _) && !normalized.Contains('.');
    }

    /// <summary>External link validation: http/https with a host and no user info.

    /// Returns the parsed link.</summary>
    public static bool IsExternalHttpLink(string url, out Uri link)
    {
        link = null;
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrEmpty(parsed.Host) || !string.IsNullOrEmpty(parsed.UserInfo))
        {
            return false;
        }

        link = parsed;
        return true;
    }

    /// <summary>Resolves the frame URL when the widget points at its gateway's widget

    /// path with a bt query parameter.</summary>
    public static bool TryResolveFrameUrl(string frameUrl, Uri gatewayOrigin, out Uri resolved)
    {
        resolved = null;
        // Relative frame URLs resolve against the gateway, and absolute ones must still land on
        // it. For example, /__selvavia__/board/x/index.html?bt=1 passes.
        if (string.IsNullOrWhiteSpace(frameUrl) ||
            !Uri.TryCreate(gatewayOrigin, frameUrl.Trim(), out var candidate) ||
            !SameOrigin(candidate, gatewayOrigin) || !string.IsNullOrEmpty(candidate.UserInfo) ||
            !candidate.AbsolutePath.StartsWith(WidgetPathPrefix, StringComparison.Ordinal) ||
            !candidate.AbsolutePath.EndsWith("/index.html", StringComparison.Ordinal) ||
            !HasQueryParameter(candidate, "bt"))
        {
            return false;
        }

        resolved = candidate;
        return true;
    }

    /// <summary>Resolves the per-instance sandbox URL against the explicit sandbox origin or

    /// the gateway host at sandboxPort. The sandbox must be a distinct http/https origin and

    /// the resolved path must be the sandbox path.</summary>
    public static bool TryResolveSandboxUrl(
        string sandboxUrl, int? sandboxPort, string sandboxOrigin, Uri gatewayOrigin, Uri hostOrigin, out Uri resolved)
    {
        resolved = null;
        // A port from 1 to 65535 is required even when an explicit sandbox origin is given.
        if (string.IsNullOrWhiteSpace(sandboxUrl) || sandboxPort is not (>= 1 and <= 65535))
        {
            return false;
        }

        Uri sandboxOriginUri;
        if (!string.IsNullOrWhiteSpace(sandboxOrigin))
        {
            var parsedOrigin = Uri.TryCreate(sandboxOrigin.Trim(), UriKind.Absolute, out var value) &&
                string.IsNullOrEmpty(value.UserInfo) &&
                string.Equals(OriginString(value), sandboxOrigin.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                    ? value
                    : null;
            if (parsedOrigin is null)
            {
                return false;
            }
            sandboxOriginUri = OriginOf(parsedOrigin);
        }
        else
        {
            // Fallback keeps the gateway's scheme and host and only swaps the port.
            sandboxOriginUri = new UriBuilder(gatewayOrigin) { Port = sandboxPort.Value, Path = "/", Query = "", Fragment = "" }.Uri;
        }

        // The sandbox must be a second origin (never the gateway or the native host
        // page, where widget scripts could reach authenticated APIs/cookies).
        if ((sandboxOriginUri.Scheme != Uri.UriSchemeHttp && sandboxOriginUri.Scheme != Uri.UriSchemeHttps) ||
            IsTransportDowngrade(sandboxOriginUri, gatewayOrigin) ||
            SameOrigin(sandboxOriginUri, gatewayOrigin) || SameOrigin(sandboxOriginUri, hostOrigin) ||
            !Uri.TryCreate(sandboxOriginUri, sandboxUrl.Trim(), out var resolvedSandbox) ||
            !SameOrigin(resolvedSandbox, sandboxOriginUri) || !string.IsNullOrEmpty(resolvedSandbox.UserInfo) ||
            resolvedSandbox.AbsolutePath != SandboxPath)
        {
            // The resolved path must equal /mcp-app-sandbox exactly, so a trailing slash or a
            // subpath fails.
            return false;
        }

        resolved = resolvedSandbox;
        return true;
    }

    /// <summary>An https gateway must not point its sandbox at a non-https origin unless

    /// the sandbox host is loopback.</summary>
    private static bool IsTransportDowngrade(Uri sandbox, Uri gatewayOrigin) =>
        gatewayOrigin.Scheme == Uri.UriSchemeHttps &&
        sandbox.Scheme != Uri.UriSchemeHttps &&
        !IsLoopbackHost(sandbox.Host);

    /// <summary>True when the widget gives no sandbox origin and the resolved sandbox

    /// host is not a loopback name or address.</summary>
    public static bool SandboxOriginRequired(BoardWidget widget, Uri resolvedSandbox) =>
        string.IsNullOrWhiteSpace(widget.SandboxOrigin) && !IsLoopbackHost(resolvedSandbox.Host);

    public static bool IsLoopbackHost(string host)
    {
        var normalized = host?.Trim().Trim('[', ']');
        if (string.IsNullOrEmpty(normalized))
        {
            return false;
        }

        return normalized.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
               IPAddress.TryParse(normalized, out var address) && IPAddress.IsLoopback(address);
    }

    public static bool SameOrigin(Uri left, Uri right) =>
        string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase) &&
        left.Port == right.Port;

    /// <summary>scheme://host[:port], IDNA host, IPv6 brackets, default port omitted.</summary>
    public static string OriginString(Uri uri)
    {
        var host = uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost;
        var origin = uri.IsDefaultPort ? $"{uri.Scheme}://{host}" : $"{uri.Scheme}://{host}:{uri.Port}";
        return origin.ToLowerInvariant();
    }

    /// <summary>
    /// The trailing slash lets the result serve as a base URI for relative resolution.
    /// </summary>
    public static Uri OriginOf(Uri uri) => new(OriginString(uri) + "/");

    /// <summary>
    /// Keys are unescaped and values are not. A bare "bt" or "bt=" does not count as present.
    /// </summary>
    private static bool HasQueryParameter(Uri uri, string name) => uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(item =>
        {
            var parts = item.Split('=', 2);
            return new { Key = Uri.UnescapeDataString(parts[0]), Value = parts.Length == 2 ? parts[1] : "" };
        }).Any(item => item.Key == name && !string.IsNullOrEmpty(item.Value));
}
