namespace EvdeVio.Dashboards;

using SelvaVia.Shared.Dashboards;

/// <summary>
/// Segoe MDL2 glyphs used by the Dashboards page and layout chrome.
/// </summary>
internal static class DashboardsGlyphsExtra
{
    /// <summary>
    /// ForKind checks ContentKind before PluginKind, so local and remote widgets always get Code or
    /// Apps whatever their plugin kind. Stopwatch is only for session:progress.
    /// </summary>
    public const string Code = "\uE943";        // Code
    public const string Report = "\uE9F9";      // Report
    public const string Globe = "\uE774";       // Globe
    public const string Apps = "\uECA5";
    public const string Puzzle = "\uEA86";
    public const string Stopwatch = "\uE916";
    public const string Sparkle = "\uE734";
    public const string Lock = "\uE72E";
    public const string Wrench = "\uE90F";

    /// <summary>
    /// Semantic "source kind" glyph used by the gallery card badge: code for
    /// local documents, apps for remote, report for session:report, globe for
    /// session:website, stopwatch for session:progress, puzzle otherwise.
    /// </summary>
    public static string ForKind(BoardWidget widget) => widget.ContentKind switch
    {
        BoardWidgetContentKind.LocalDocument => Code,
        BoardWidgetContentKind.Remote => Apps,
        _ when widget.PluginKind == "session:report" => Report,
        _ when widget.PluginKind == "session:website" => Globe,
        _ when widget.PluginKind == "session:progress" => Stopwatch,
        _ => Puzzle,
    };
}
