using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Cron;

/// <summary>
/// Builds and recognizes the plain calendar patterns of a cron expression. Only the
/// shapes this class generates are recognized, so a hand-written expression is never
/// mistaken for one of them.
/// </summary>
public static class CronCalendar
{
    /// <summary>
    /// Accepts 0 to 99 without a leading zero, matching Build's unpadded numbers, so "09" is
    /// treated as hand-written.
    /// </summary>
    private static readonly Regex Number = new("^(0|[1-9][0-9]?)$", RegexOptions.CultureInvariant);
    /// <summary>The default fixed time — 09:00.</summary>
    public static readonly TimeSpan DefaultTime = new(9, 0, 0);

    /// <summary>Generate the expression for a pattern and time (and weekday for weekly).</summary>
    public static string Build(CronCalendarPattern pattern, TimeSpan time, DayOfWeek day = DayOfWeek.Monday)
    {
        // These are TimeSpan components, so any whole days in time are dropped.
        var min = time.Minutes.ToString(CultureInfo.InvariantCulture);
        var hour = time.Hours.ToString(CultureInfo.InvariantCulture);
        return pattern switch
        {
            CronCalendarPattern.Hourly => "0 * * * *",
            CronCalendarPattern.Daily => $"{min} {hour} * * *",
            CronCalendarPattern.Weekdays => $"{min} {hour} * * 1-5",
            CronCalendarPattern.Weekly => $"{min} {hour} * * {(int)day}",          // 0–6, Sunday = 0
            _ => $"{min} {hour} 1 * *",                                           // Monthly, on day 1
        };
    }

    /// <summary>
    /// Identify the pattern and time in a generated expression, or <c>null</c> for a
    /// hand-written one. Only the generated shapes are recognized.
    /// </summary>
    public static (CronCalendarPattern Pattern, TimeSpan Time)? TryParse(string expr)
    {
        var parts = (expr ?? "").Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5) return null;
        // Comparing the rejoined fields lets extra whitespace through. Hourly holds no time, so
        // DefaultTime is given for the editor.
        if (string.Join(' ', parts) == "0 * * * *") return (CronCalendarPattern.Hourly, DefaultTime);
        if (!Number.IsMatch(parts[0]) || !Number.IsMatch(parts[1]) || parts[3] != "*") return null;
        int min = int.Parse(parts[0], CultureInfo.InvariantCulture);
        int hour = int.Parse(parts[1], CultureInfo.InvariantCulture);
        if (min > 59 || hour > 23) return null;   // the pattern admits up to 99, so check the range too
        // Weekly accepts 7 for Sunday as well as 0, though Build only writes 0–6.
        var pattern = (parts[2], parts[4]) switch
        {
            ("*", "*") => CronCalendarPattern.Daily,
            ("*", "1-5") => CronCalendarPattern.Weekdays,
            ("*", "0" or "1" or "2" or "3" or "4" or "5" or "6" or "7") => CronCalendarPattern.Weekly,
            // Monthly is generated on day 1 of every month.
            ("1", "*") => CronCalendarPattern.Monthly,
            _ => (CronCalendarPattern?)null,
        };
        return pattern is { } p ? (p, new TimeSpan(hour, min, 0)) : null;
    }

    /// <summary>The weekday of a weekly expression — Sundays spell 0 and 7.</summary>
    public static DayOfWeek WeeklyDay(string expr)
    {
        var parts = (expr ?? "").Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // 7 maps to Sunday through d % 7. Anything else, including a non-weekly expression, falls
        // back to Monday, Build's default.
        return parts.Length == 5 && int.TryParse(parts[4], out int d) && d is >= 0 and <= 7
            ? (DayOfWeek)(d % 7)
            : DayOfWeek.Monday;
    }
}
