using SelvaVia.Shared.Dashboards;

namespace EvdeVio.Dashboards;

/// <summary>
/// Which body a board widget cell renders: the host's grant state first, then the content kind,
/// then for plugin widgets the built-in session kinds and the kinds the gateway advertises.
/// </summary>
internal static class BoardWidgetBodyPolicy
{
    public const string ProgressKind = "session:progress";
    public const string ReportKind = "session:report";
    public const string WebsiteKind = "session:website";

    public static BoardWidgetBodyKind Resolve(BoardWidget widget, IReadOnlyList<PluginWidgetKind> kinds)
    {
        if (widget.GrantState == BoardWidgetGrantState.Pending) return BoardWidgetBodyKind.NeedsApproval;
        if (widget.GrantState == BoardWidgetGrantState.Rejected) return BoardWidgetBodyKind.Rejected;
        return widget.ContentKind switch
        {
            BoardWidgetContentKind.LocalDocument => BoardWidgetBodyKind.Frame,
            BoardWidgetContentKind.Mcp => BoardWidgetBodyKind.McpApp,
            BoardWidgetContentKind.Plugin => widget.PluginKind switch
            {
                ProgressKind => BoardWidgetBodyKind.Progress,
                ReportKind => BoardWidgetBodyKind.Chart,
                WebsiteKind => BoardWidgetBodyKind.Markdown,
                // A plugin no longer advertised by the gateway is disabled; an advertised one
                // renders its frame when the gateway served one.
                _ when Advertised(widget, kinds) is null => BoardWidgetBodyKind.DisabledPlugin,
                _ when widget.FrameUrl is not null => BoardWidgetBodyKind.Frame,
                _ => BoardWidgetBodyKind.Unsupported,
            },
            _ => BoardWidgetBodyKind.Unsupported,
        };
    }

    /// <summary>The advertised kind's label, when the gateway gives one.</summary>
    public static string? AdvertisedLabel(BoardWidget widget, IReadOnlyList<PluginWidgetKind> kinds) =>
        Advertised(widget, kinds)?.Label is { Length: > 0 } label && !string.IsNullOrWhiteSpace(label) ? label : null;

    private static PluginWidgetKind? Advertised(BoardWidget widget, IReadOnlyList<PluginWidgetKind> kinds) =>
        widget.PluginKind is null ? null : kinds.FirstOrDefault(kind => string.Equals(kind.Kind, widget.PluginKind, StringComparison.Ordinal));
}
