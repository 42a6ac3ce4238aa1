/*
 * Turns dashboard session rows and board widgets into display strings: titles and initials,
 * summaries, relative "updated" text, widget kind labels and capability lines. It also picks the
 * latest board. All wording comes from LocalizationHelper resources. Timestamps are Unix
 * milliseconds and count as unknown when missing, zero or negative, or beyond
 * DateTimeOffset.MaxValue. That bound keeps FromUnixTimeMilliseconds from throwing.
 */
using System.Collections.Immutable;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Helpers;
using EvdeVio.Services;

namespace EvdeVio.Dashboards;

internal static class DashboardsPresentation
{
    private static readonly long s_maxUnixMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();
    public const double BoardTileMinWidth = 240d;

    public static string RowTitle(DashboardSessionRow row) => SessionTitleFormatter.Format(row.Session);

    /// <summary>
    /// Splits on whitespace and takes the first text element of at most two words, so surrogate
    /// pairs and combining marks stay whole. For example, "quarterly sales review" gives "QS", and
    /// an empty or blank title gives "".
    /// </summary>
    public static string TitleInitials(string title) =>
        string.Concat(title.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(word => System.Globalization.StringInfo
                .GetNextTextElement(word).ToUpperInvariant()));

    public static string Summary(DashboardSessionRow row) =>
        string.IsNullOrWhiteSpace(row.LastMessagePreview)
            ? LocalizationHelper.GetString("Dashboards_NoSummary")
            : row.LastMessagePreview;

    /// <summary>
    /// Returns null for a default or empty array, or when no row has a valid timestamp. Ties on
    /// time go to the ordinally smallest key.
    /// </summary>
    public static DashboardSessionRow? LatestBoard(ImmutableArray<DashboardSessionRow> rows) =>
        rows.IsDefaultOrEmpty
            ? null
            : rows
                .Where(row => row.UpdatedAtMs is > 0 && row.UpdatedAtMs <= s_maxUnixMs)
                .OrderByDescending(row => row.UpdatedAtMs)
                .ThenBy(row => row.Key, StringComparer.Ordinal)
                .FirstOrDefault();

    public static string UpdatedText(DashboardSessionRow row, DateTimeOffset now)
    {
        if (row.UpdatedAtMs is not { } updated || updated <= 0 || updated > s_maxUnixMs)
        {
            return LocalizationHelper.GetString("Dashboards_UpdatedUnknown");
        }

        var value = DateTimeOffset.FromUnixTimeMilliseconds(updated);
        return LocalizationHelper.Format("Dashboards_UpdatedFormat", RelativeTime(value, now));
    }

    /// <summary>
    /// Counts are truncated, not rounded: under 1 minute gives "just now", under 1 hour gives
    /// minutes, and under 48 hours gives hours. So 30 hours reads as 30 hours rather than 1 day.
    /// Under 30 days gives days, and anything older gives the local short date. A future value
    /// makes age negative and falls into "just now".
    /// </summary>
    public static string RelativeTime(DateTimeOffset value, DateTimeOffset now)
    {
        TimeSpan age = now - value;
        if (age.TotalMinutes < 1)
        {
            return LocalizationHelper.GetString("TimeAgo_JustNow");
        }

        if (age.TotalHours < 1)
        {
            return LocalizationHelper.Format("TimeAgo_MinutesFormat", (int)age.TotalMinutes);
        }

        if (age.TotalHours < 48)
        {
            return LocalizationHelper.Format("TimeAgo_HoursFormat", (int)age.TotalHours);
        }

        return age.TotalDays < 30
            ? LocalizationHelper.Format("TimeAgo_DaysFormat", (int)age.TotalDays)
            : value.ToLocalTime().ToString("d");
    }

    /// <summary>
    /// For plugins, the advertised label wins, then the widget's own KindLabel, then a generic
    /// plugin label. Every kind other than Mcp and Plugin gets the HTML label.
    /// </summary>
    public static string KindLabel(
        BoardWidget widget,
        IReadOnlyList<PluginWidgetKind> kinds) =>
        widget.ContentKind switch
        {
            BoardWidgetContentKind.Mcp =>
                LocalizationHelper.GetString("Dashboards_Widget_KindMcp"),
            BoardWidgetContentKind.Plugin =>
                BoardWidgetBodyPolicy.AdvertisedLabel(widget, kinds)
                    ?? widget.KindLabel
                    ?? LocalizationHelper.GetString("Dashboards_Widget_KindPlugin"),
            _ => LocalizationHelper.GetString("Dashboards_Widget_KindHtml"),
        };

    /// <summary>
    /// Lists network origins first and then tools, with one localized line each. The result is
    /// empty when the widget declares nothing.
    /// </summary>
    public static ImmutableArray<string> CapabilityLines(BoardWidget widget)
    {
        var result = new List<string>();
        result.AddRange(widget.Declared.NetOrigins.Select(origin =>
            LocalizationHelper.Format("Dashboards_Widget_NetworkCapability", origin)));
        result.AddRange(widget.Declared.Tools.Select(tool =>
            LocalizationHelper.Format("Dashboards_Widget_ToolCapability", tool)));
        return [.. result];
    }
}
