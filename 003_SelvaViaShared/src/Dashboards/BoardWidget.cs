namespace SelvaVia.Shared.Dashboards;

/// <summary>
/// A rendered canvas widget, shared by the board store, the
/// <c>dashboard.snapshot</c>/<c>dashboard.change</c> wire payloads and the widget host.
/// </summary>
public sealed record BoardWidget
{
    /// <summary>The widget instance name.</summary>
    public required string Name { get; init; }
    /// <summary>The canvas tab this widget is placed on (<see cref="BoardTab.TabId"/>).</summary>
    public required string TabId { get; init; }
    /// <summary>The placement-local display title; falls back to <see cref="Name"/> when blank.</summary>
    public string? Title { get; init; }
    /// <summary>How the host renders this widget.</summary>
    public required BoardWidgetContentKind ContentKind { get; init; }
    /// <summary>
    /// The bound plugin's manifest <c>kind</c> for <see cref="BoardWidgetContentKind.Plugin"/>
    /// widgets; <see cref="PluginId"/> is derived from it.
    /// </summary>
    public string? PluginKind { get; init; }
    /// <summary>Validated JSON values.</summary>
    public System.Text.Json.JsonElement? Props { get; init; }
    /// <summary>Placement hints.</summary>
    public BoardWidgetPresentation? Presentation { get; init; }
    /// <summary>How the widget height is rendered.</summary>
    public BoardWidgetHeightMode HeightMode { get; init; }
    /// <summary>Grid columns this widget occupies.</summary>
    public required int SizeW { get; init; }
    /// <summary>Grid rows this widget occupies.</summary>
    public required int SizeH { get; init; }
    /// <summary>Ordering inside the owning tab.</summary>
    public required int Position { get; init; }
    /// <summary>Host-reported native grant state.</summary>
    public BoardWidgetGrantState GrantState { get; init; }
    /// <summary>Per-object store revision counter.</summary>
    public required int Revision { get; init; }
    /// <summary>
    /// Extension-owned widget instance id for <see cref="BoardWidgetContentKind.Plugin"/>
    /// instances, several of which may share one kind.
    /// </summary>
    public string? InstanceId { get; init; }
    /// <summary>Declared-summary fragments the host renders as the permission UX.</summary>
    public System.Collections.Immutable.ImmutableArray<string> DeclaredSummary { get; init; } =
        System.Collections.Immutable.ImmutableArray<string>.Empty;
    /// <summary>The widget's full <c>declared</c> record shown by the host permission UX.</summary>
    public BoardWidgetDeclared Declared { get; init; } = BoardWidgetDeclared.Empty;
    /// <summary>The extension-served HTML/module entry URL via the proxy; null when unavailable.</summary>
    public string? FrameUrl { get; init; }
    /// <summary>The bounded view ticket returned by <c>ext.host.invoke</c>.</summary>
    public string? ViewTicket { get; init; }
    /// <summary>View-ticket time to live in milliseconds.</summary>
    public int? ViewTicketTtlMs { get; init; }
    /// <summary>The extension-host view generation bound into the ticket.</summary>
    public string? ViewGeneration { get; init; }
    /// <summary>The loopback sandbox URL from host metadata.</summary>
    public string? SandboxUrl { get; init; }
    /// <summary>The loopback sandbox port from host metadata; null when unreported.</summary>
    public int? SandboxPort { get; init; }
    /// <summary>The sandbox postMessage origin from host metadata.</summary>
    public string? SandboxOrigin { get; init; }
    /// <summary>The manifest's short provenance label for native fallback text.</summary>
    public string? KindLabel { get; init; }

    /// <summary>
    /// The title shown on a header bar: <see cref="Title"/> when that field is non-blank,
    /// otherwise <see cref="Name"/>.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Title) ? Name : Title;

    /// <summary>
    /// The owning plugin's manifest <c>id</c>, derived from the part of
    /// <see cref="PluginKind"/> before the first <c>:</c>; "unknown" for an empty <c>kind</c>.
    /// </summary>
    public string PluginId
    {
        get
        {
            // Trimming first keeps surrounding whitespace out of the id, so " weather:radar "
            // yields "weather". A null PluginKind becomes a null kind and takes the same path as
            // an empty one.
            var kind = PluginKind?.Trim();
            // Because of the trim, a whitespace-only kind also lands here, not just null or empty.
            if (string.IsNullOrEmpty(kind))
            {
                // This getter never returns null or an empty string, so callers can use the result
                // as a key without checks.
                return "unknown";
            }

            // Only the first colon splits, so "weather:radar:v2" yields "weather". A kind with no
            // colon is used whole as the id.
            var colon = kind.IndexOf(':');
            var pluginId = colon < 0 ? kind : kind[..colon];
            // A kind that starts with a colon, such as ":radar", leaves an empty prefix and so
            // also maps to "unknown". Spaces just before the colon are kept: "a :x" gives "a ".
            return string.IsNullOrWhiteSpace(pluginId) ? "unknown" : pluginId;
        }
    }
}
