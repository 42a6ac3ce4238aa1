namespace EvdeVio.Dashboards;

using SelvaVia.Shared.Dashboards;

/// <summary>Immutable Reactor input for one mounted Board widget WebView.</summary>
internal sealed record BoardWidgetWebHostRequest(
    BoardWidget Widget,
    Uri GatewayOrigin,
    int Attempt = 0,
    IBoardGatewayClient? ConnectionOwner = null,
    int ConnectionRevision = 0,
    bool DocumentCurrent = true,
    Func<bool>? IsOwnerCurrent = null)
{
    /// <summary>
    /// A request built without an ownership check counts as current. DocumentKey drops the frame
    /// URL's query string and Attempt, so crash retries keep the same key.
    /// </summary>
    public bool OwnerCurrent => IsOwnerCurrent?.Invoke() ?? true;

    /// <summary>Stable identity for one generated document; ignores crash attempts.</summary>
    public string DocumentKey => string.Join((char)0,
        GatewayOrigin.AbsoluteUri,
        Widget.FrameUrl?.Split('?', 2)[0] ?? "",
        Widget.Revision,
        Widget.ViewGeneration ?? "",
        Widget.SandboxUrl ?? "",
        Widget.SandboxPort,
        Widget.SandboxOrigin ?? "");
}
