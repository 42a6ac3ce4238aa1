/*
 * Defines the messages a WebView2 host page posts to native code, along with that page's HTML, its
 * CSP and the JSON `channel` envelope used in both directions. Native code builds the page with
 * `BuildHtml` and the same nonce from `NewNonce` that goes into `ContentSecurityPolicy`. The
 * page's script sends "ready", then waits for `InitMessage` before it creates the sandbox iframe,
 * and only the first "init" takes effect. After that, every sandbox message travels in both
 * directions as channel "sandbox". `Parse` turns each incoming string into one of the nested
 * records or null, and hands sandbox payloads to `ParseSandbox`. `ResourceReadyMessage` and
 * `ThemeMessage` build the outbound sandbox envelopes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelvaVia.Shared.Dashboards;

/// <summary>Pure-protocol messages between the untrusted widget host page and its native host.</summary>
public abstract record BoardWidgetHostMessage
{
    /// <summary>
    /// Produced from channel "ready", which the page script posts once it has attached its
    /// listeners.
    /// </summary>
    public sealed record PageReady : BoardWidgetHostMessage;

    /// <summary>
    /// `SandboxUrl` is always non-empty, because `ReadString` turns a missing or empty value into a
    /// rejected message.
    /// </summary>
    public sealed record ProxyReady(string SandboxUrl) : BoardWidgetHostMessage;

    /// <summary>
    /// `RenderId` is non-empty for the same reason: an empty or missing renderId rejects the whole
    /// message.
    /// </summary>
    public sealed record ResourceLoaded(string RenderId) : BoardWidgetHostMessage;

    /// <summary>
    /// `Height` is always finite, positive and at most `MaxContentHeight`, as enforced in
    /// `ParseSandbox`.
    /// </summary>
    public sealed record ContentSize(double Height) : BoardWidgetHostMessage;

    /// <summary>The embedded iframe element failed to load its sandbox URL.</summary>

    public sealed record FrameError : BoardWidgetHostMessage;
}

/// <summary>Contract of the per-widget WebView2 host page and its protocol validator.

/// The page only relays messages between the native host and the sandbox iframe and

/// closes every message port a widget offers.</summary>

public static class BoardWidgetHostPage
{
    /// <summary>Fixed host name under the reserved .invalid top-level domain.</summary>

    public const string HostName = "selvavia-board-host.invalid";

    /// <summary>
    /// Uses the http scheme, so `PageUrl` and `IsPageNavigation` compare against an http address.
    /// </summary>
    public const string Origin = "http://" + HostName;

    /// <summary>
    /// Same address as `PageUrl`, exposed as a Uri; both are built from `Origin`, so they stay in
    /// step.
    /// </summary>
    public static Uri PageUri { get; } = new(Origin + "/widget-host.html");

    public const string PageUrl = Origin + "/widget-host.html";

    /// <summary>Upper bound for reported widget content heights; larger values are clamped.</summary>

    public const double MaxContentHeight = 16320;

    /// <summary>
    /// Counted in UTF-16 chars of the raw JSON string, and checked before any parsing is done.
    /// </summary>
    public const int MaxMessageChars = 65536;

    /// <summary>CSP for the host page: only the nonced script, inline styles and the sandbox

    /// origin as frame source are allowed.</summary>

    public static string ContentSecurityPolicy(string nonce, string sandboxOrigin) =>
        $"default-src 'none'; script-src 'nonce-{nonce}'; style-src 'unsafe-inline'; frame-src {sandboxOrigin}; " +
        "base-uri 'none'; form-action 'none'; object-src 'none'";

    /// <summary>Host page markup: creates the sandbox iframe on "init" and relays sandbox

    /// messages in both directions.</summary>

    public static string BuildHtml(string nonce) =>
        $$"""
<!doctype html>
<html><head><meta charset="utf-8"><meta name="referrer" content="origin">
<style>html,body{margin:0;height:100%;overflow:hidden;background:transparent}
iframe{display:block;border:0;background:transparent;width:100%;height:100%}</style>
</head><body>
<script nonce="{{nonce}}">
(() => {
  const webview = window.chrome && window.chrome.webview;
  if (!webview || window.top !== window) return;
  const send = (channel, data) => webview.postMessage({ channel, data });
  let frame = null, sandboxOrigin = "";
  // Chromium paints an opaque backdrop when a frame element's color scheme differs
  // from its document's. Track the widget theme on the element; the page stays
  // transparent so native card chrome shows through.
  const setScheme = (mode) => { if (frame && (mode === "light" || mode === "dark")) frame.style.colorScheme = mode; };
  window.addEventListener("message", (event) => {
    if (!frame || event.source !== frame.contentWindow || event.origin !== sandboxOrigin) return;
    // Widgets get no host bridge authority: close every offered private port.
    if (event.ports) for (const offered of event.ports) offered.close();
    const data = event.data;
    if (data && (data.type === "selvavia:widget-bridge-port-offer" || data.type === "selvavia:widget-prompt-offer")) return;
    send("sandbox", data);
  });
  webview.addEventListener("message", (event) => {
    const message = event.data;
    if (!message || typeof message !== "object") return;
    if (message.channel === "init" && !frame) {
      sandboxOrigin = String(message.sandboxOrigin || "");
      frame = document.createElement("iframe");
      frame.setAttribute("title", String(message.title || ""));
      frame.setAttribute("allow", "fullscreen");
      frame.addEventListener("error", () => send("frame-error", null));
      frame.src = String(message.sandboxUrl || "about:blank");
      try { setScheme(new URLSearchParams(new URL(frame.src).hash.slice(1)).get("theme")); } catch {}
      document.body.appendChild(frame);
      return;
    }
    if (message.channel === "sandbox" && frame && frame.contentWindow) {
      if (message.data && message.data.type === "selvavia:widget-theme") setScheme(message.data.mode);
      frame.contentWindow.postMessage(message.data, sandboxOrigin);
    }
  });
  send("ready", null);
})();
</script></body></html>
""".ReplaceLineEndings("\r\n");

    /// <summary>Parses one message posted by the host page; null rejects. Uses the shared

    /// `channel` envelope: ready, frame-error and sandbox.</summary>

    public static BoardWidgetHostMessage Parse(string json)
    {
        // Null, empty or too-long input is rejected without parsing; for example, a 65,537-char
        // string returns null.
        if (string.IsNullOrEmpty(json) || json.Length > MaxMessageChars)
        {
            return null;
        }

        try
        {
            // Disposing the document invalidates its elements, so `ParseSandbox` has to read
            // `data` inside this block, before the `using` ends.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The envelope must be a JSON object with a string "channel"; arrays, scalars and a
            // non-string channel all return null.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("channel", out var channel) || channel.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // When "data" is absent, it stays a default JsonElement whose kind is Undefined, and
            // `ParseSandbox` rejects that as a non-object.
            root.TryGetProperty("data", out var data);
            // Any channel name other than these three yields null.
            return channel.GetString() switch
            {
                "ready" => new BoardWidgetHostMessage.PageReady(),
                "frame-error" => new BoardWidgetHostMessage.FrameError(),
                "sandbox" => ParseSandbox(data),
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static bool IsPageNavigation(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var candidate) &&
        string.Equals(candidate.GetLeftPart(UriPartial.Path), PageUrl, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// `sandboxOrigin` comes from `OriginString` (lowercase, default port omitted), because the
    /// page compares it with `event.origin` and uses it as the `postMessage` target origin.
    /// </summary>
    public static string InitMessage(Uri sandboxUrl, string title) =>
        JsonSerializer.Serialize(
            new { channel = "init", sandboxUrl = sandboxUrl.AbsoluteUri, sandboxOrigin = BoardWidgetUrlPolicy.OriginString(sandboxUrl), title });

    /// <summary>MCP Apps host -> sandbox notification consumed by the bundled guest bridge.</summary>

    public static string ResourceReadyMessage(string html, string renderId) =>
        JsonSerializer.Serialize(new
        {
            channel = "sandbox",
            data = new
            {
                jsonrpc = "2.0",
                method = "ui/notifications/sandbox-resource-ready",
                @params = new { html, renderId },
            },
        });

    /// <summary>Host theme message for the guest bridge ({mode,tokens}); tokens are passed

    /// straight through JSON.</summary>

    public static string ThemeMessage(bool dark, IReadOnlyDictionary<string, string> tokens) =>
        JsonSerializer.Serialize(new
        {
            channel = "sandbox",
            data = new
            {
                type = "selvavia:widget-theme",
                mode = dark ? "dark" : "light",
                tokens,
            },
        });

    /// <summary>
    /// Objects with a string "method" are handled only as JSON-RPC notifications, so an unknown
    /// method returns null and never falls through to the size check.
    /// </summary>
    private static BoardWidgetHostMessage ParseSandbox(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (data.TryGetProperty("method", out var method) && method.ValueKind == JsonValueKind.String)
        {
            // Params that are missing or not an object become a default element, so `ReadString`
            // returns null and the notification is rejected.
            var parameters = data.TryGetProperty("params", out var element) && element.ValueKind == JsonValueKind.Object
                ? element : default;
            switch (method.GetString())
            {
                case "ui/notifications/sandbox-proxy-ready":
                {
                    var sandboxUrl = ReadString(parameters, "sandboxUrl");
                    return sandboxUrl is null ? null : new BoardWidgetHostMessage.ProxyReady(sandboxUrl);
                }

                case "ui/notifications/sandbox-resource-loaded":
                {
                    var renderId = ReadString(parameters, "renderId");
                    return renderId is null ? null : new BoardWidgetHostMessage.ResourceLoaded(renderId);
                }
            }
            return null;
        }

        // Only a "selvavia:widget-size" payload with a finite, positive numeric height is
        // accepted; for example, a height of 20000 becomes 16320, and a height of 0 or -5 returns
        // null.
        if (data.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String &&
            type.GetString() == "selvavia:widget-size" &&
            data.TryGetProperty("height", out var height) && height.ValueKind == JsonValueKind.Number &&
            height.TryGetDouble(out var contentHeight) && double.IsFinite(contentHeight) && contentHeight > 0)
        {
            return new BoardWidgetHostMessage.ContentSize(Math.Min(contentHeight, MaxContentHeight));
        }

        return null;
    }

    /// <summary>
    /// Returns null when the parent is not an object, or when the property is missing, not a
    /// string, or empty.
    /// </summary>
    private static string ReadString(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String &&
        !string.IsNullOrEmpty(element.GetString())
            ? element.GetString()
            : null;

    /// <summary>
    /// 18 random bytes encode to exactly 24 base64 chars with no '=' padding; '+' and '/' are
    /// swapped for '-' and '_'. The same value must go into both `BuildHtml` and
    /// `ContentSecurityPolicy`.
    /// </summary>
    public static string NewNonce() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)).Replace('+', '-').Replace('/', '_');
}
