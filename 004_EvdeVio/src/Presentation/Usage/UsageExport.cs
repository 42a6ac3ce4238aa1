/*
 * Produces CSV exports of usage: a file name from the filter range, checks on whether a report may
 * be exported or is cut short, and the text of a per-session or per-day table. Build picks the
 * table. Both writers put a header row first and then one line per item, sending every value
 * through Row and Cell. A value that cannot be trusted becomes an empty cell rather than a zero:
 * totals that are a lower bound, fields that are not reported, and costs with missing entries.
 */
using System.Globalization;
using System.Text;
using SelvaVia.Shared.Usage;

namespace EvdeVio.Presentation.Usage;

internal static class UsageExport
{
    public static string FileName(UsageExportFormat format, UsageFilters filters)
    {
        // A one-day range uses a single ISO date; a longer one joins the start and end dates with
        // "_to_".
        var range = filters.Start == filters.End
            ? UsageFilters.Iso(filters.Start)
            : UsageFilters.Iso(filters.Start) + "_to_" + UsageFilters.Iso(filters.End);
        return format == UsageExportFormat.SessionsCsv ? $"usage-sessions-{range}.csv" : $"usage-daily-{range}.csv";
    }

    /// <summary>
    /// Export needs a complete report: complete cache, not partial, exact totals, sessions known,
    /// both totals reported, and no session still computing.
    /// </summary>
    public static bool IsExportable(SessionsUsageReport report)
        => report.CacheStatus?.IsIncomplete != true &&
           report.Partial is null &&
           !report.Totals.IsLowerBound &&
           report.SessionsKnown &&
           report.Totals.HasValue("totalTokens") &&
           report.Totals.HasValue("totalCost") &&
           !report.Sessions.Any(session => session.Computing);

    public static bool IsTruncated(SessionsUsageReport report)
    {
        var known = report.Aggregates.SessionCount ?? report.Overview?.Total;
        // With a known count, the export is cut short when there are fewer rows than that count.
        // Without one, 1,000 rows is treated as the cap, the same threshold the dashboard uses.
        return known is { } count ? count > report.Sessions.Count : report.Sessions.Count >= 1_000;
    }

    public static string Build(UsageExportFormat format, SessionsUsageReport report)
        => format == UsageExportFormat.SessionsCsv
               ? SessionsCsv(report.Sessions)
               : DailyCsv(report.Aggregates.CostDaily);

    public static string SessionsCsv(IReadOnlyList<SessionUsageRow> sessions)
    {
        var builder = new StringBuilder();
        Row(builder, [
            "key", "label", "agentId", "channel", "provider", "model", "updatedAt", "durationMs",
            "messages", "errors", "toolCalls", "inputTokens", "outputTokens", "cacheReadTokens",
            "cacheWriteTokens", "totalTokens", "totalCost"
        ]);
        foreach (var item in sessions)
        {
            var usage = item.Usage;
            var totals = usage?.Totals;
            // Token cells are only written for totals that exist and are not a lower bound.
            var tokensOk = totals is not null && !totals.IsLowerBound;
            Row(builder, [
                item.Key, item.Label, item.AgentId, item.Channel, item.EffectiveProvider, item.EffectiveModel,
                item.UpdatedAt?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                Num(usage?.DurationMs),
                usage?.MessageCounts is { HasData: true } messages ? Num(messages.Total) : null,
                usage?.MessageCounts is { HasData: true } messageErrors ? Num(messageErrors.Errors) : null,
                usage?.MessageCounts is { HasData: true } tools ? Num(tools.ToolCalls) : null,
                tokensOk ? ReportedNum(totals!, "input", totals!.Input) : null,
                tokensOk ? ReportedNum(totals!, "output", totals!.Output) : null,
                tokensOk ? ReportedNum(totals!, "cacheRead", totals!.CacheRead) : null,
                tokensOk ? ReportedNum(totals!, "cacheWrite", totals!.CacheWrite) : null,
                tokensOk ? ReportedNum(totals!, "totalTokens", totals!.TotalTokens) : null,
                tokensOk && totals!.MissingCostEntries == 0 ? ReportedNum(totals!, "totalCost", totals!.TotalCost) : null
            ]);
        }
        // The last newline is trimmed, so the text ends at the last row. An empty list gives the
        // header alone.
        return builder.ToString().TrimEnd('\n');
    }

    public static string DailyCsv(IReadOnlyList<UsageDailyTotals> daily)
    {
        var builder = new StringBuilder();
        Row(builder, ["date", "inputTokens", "outputTokens", "cacheReadTokens", "cacheWriteTokens", "totalTokens",
            "inputCost", "outputCost", "cacheReadCost", "cacheWriteCost", "totalCost"]);
        foreach (var item in daily)
        {
            var totals = item.Totals;
            var tokensOk = !totals.IsLowerBound;
            // Cost columns need exact tokens and no missing cost entries; token columns only need
            // exact tokens.
            var costOk = tokensOk && totals.MissingCostEntries == 0;
            Row(builder, [
                item.Date,
                tokensOk ? ReportedNum(totals, "input", totals.Input) : null,
                tokensOk ? ReportedNum(totals, "output", totals.Output) : null,
                tokensOk ? ReportedNum(totals, "cacheRead", totals.CacheRead) : null,
                tokensOk ? ReportedNum(totals, "cacheWrite", totals.CacheWrite) : null,
                tokensOk ? ReportedNum(totals, "totalTokens", totals.TotalTokens) : null,
                costOk ? ReportedNum(totals, "inputCost", totals.InputCost) : null,
                costOk ? ReportedNum(totals, "outputCost", totals.OutputCost) : null,
                costOk ? ReportedNum(totals, "cacheReadCost", totals.CacheReadCost) : null,
                costOk ? ReportedNum(totals, "cacheWriteCost", totals.CacheWriteCost) : null,
                costOk ? ReportedNum(totals, "totalCost", totals.TotalCost) : null
            ]);
        }
        return builder.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Numbers are always formatted in the invariant culture; doubles use "R" so they read back as
    /// the same value.
    /// </summary>
    private static string? Num(long? value) => value?.ToString(CultureInfo.InvariantCulture);
    private static string? ReportedNum(UsageTotals totals, string field, double value)
        => totals.HasValue(field) ? Num(value) : null;
    private static string? ReportedNum(UsageTotals totals, string field, long value)
        => totals.HasValue(field) ? Num(value) : null;
    private static string? Num(int? value) => value?.ToString(CultureInfo.InvariantCulture);
    private static string? Num(double? value) => value?.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Cells are joined with commas, and each row ends with a bare "\n", not CRLF.
    /// </summary>
    private static void Row(StringBuilder builder, string?[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append(Cell(values[i]));
        }
        builder.Append('\n');
    }

    internal static string Cell(string? value)
    {
        if (value is null) return "";
        // Spreadsheet formula triggers are prefixed before ordinary CSV quoting.
        var start = value.TrimStart([' ', '\t', '\r', '\n']);
        var safe = start.Length > 0 && "=+-@＋－＝＠".Contains(start[0]) ? "'" + value : value;
        // Quoting is used only for commas, quotes or line breaks, with inner quotes doubled, so
        // a"b,c becomes "a""b,c".
        if (safe.IndexOfAny([',', '"', '\r', '\n']) < 0) return safe;
        return "\"" + safe.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}

internal sealed record UsageSavedExport(string Name, string Folder);
