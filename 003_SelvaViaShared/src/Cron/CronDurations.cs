using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Cron;

/// <summary>
/// Parses and formats the durations of a job's schedule — "25m" and "1500s" spell the
/// same cadence — and picks the default stagger for cron expressions.
/// </summary>
public static class CronDurations
{
    /// <summary>The largest millisecond value a duration may have.</summary>
    public const long MaxTimestampMs = 8640000000000000L;

    /// <summary>One unit's length in milliseconds.</summary>
    public static long UnitMs(CronDurationUnit unit) => unit switch
    {
        CronDurationUnit.Seconds => 1000,
        CronDurationUnit.Minutes => 60000,
        CronDurationUnit.Hours => 3600000,
        CronDurationUnit.Milliseconds => 1,
        _ => 86400000,
    };

    /// <summary>
    /// Reads a positive decimal number of the given unit as exact milliseconds. The
    /// value is computed as a ratio of integers, so it is never rounded. Text that is
    /// not a plain decimal, a value that is not a whole number of milliseconds, and a
    /// value that is zero or above <see cref="MaxTimestampMs"/> give <c>null</c>.
    /// </summary>
    public static long? ParseMs(string? value, CronDurationUnit unit)
    {
        var s = (value ?? "").Trim();
        if (!PositiveDecimal.IsMatch(s)) return null;       // no sign, no exponent, no grouping: a job's cadence does not spell those
        var halves = s.Split('.');
        // A whole part longer than the largest value is out of range, and more than ten
        // fractional digits cannot come to whole milliseconds in any unit.
        var whole = halves[0].TrimStart('0');
        // "000" and ".5" leave an empty whole part.
        if (whole.Length == 0) whole = "0";
        // Trailing zeros are dropped so "1.500" needs only scale 10. Leading zeros stay, since
        // they carry place value.
        var frac = halves.Length > 1 ? halves[1].TrimEnd('0') : "";
        if (whole.Length > MaxTimestampMs.ToString(System.Globalization.CultureInfo.InvariantCulture).Length
            || frac.Length > 10)
            return null;
        // "1.5" minutes: scale 10, (1×10 + 5)×60000 = 900000, divided by 10 gives 90000 ms.
        // "0.0005" seconds: scale 10000, 5×1000 = 5000, not a multiple of 10000, so null.
        var scale = System.Numerics.BigInteger.Pow(10, frac.Length);
        var total = (System.Numerics.BigInteger.Parse(whole, System.Globalization.CultureInfo.InvariantCulture)
                     * scale
                     + (frac.Length == 0 ? System.Numerics.BigInteger.Zero
                                         : System.Numerics.BigInteger.Parse(
                                             frac, System.Globalization.CultureInfo.InvariantCulture)))
                    * UnitMs(unit);
        if (total % scale != 0) return null;                // not a whole number of milliseconds — a job lands on ms boundaries
        var result = total / scale;
        // "0" and "0.000" come to 0 and give null. The bound check keeps the cast within long.
        return result > 0 && result <= MaxTimestampMs ? (long)result : null;
    }

    /// <summary>
    /// The spelling a millisecond count is edited in: whole days, then whole hours,
    /// then whole minutes, and seconds as the catch-all.
    /// </summary>
    public static (string Display, CronDurationUnit Unit) Split(long everyMs)
        => everyMs % 86400000 == 0 ? ((everyMs / 86400000).ToString(System.Globalization.CultureInfo.InvariantCulture), CronDurationUnit.Days)
         : everyMs % 3600000 == 0 ? ((everyMs / 3600000).ToString(System.Globalization.CultureInfo.InvariantCulture), CronDurationUnit.Hours)
         : everyMs % 60000 == 0 ? ((everyMs / 60000).ToString(System.Globalization.CultureInfo.InvariantCulture), CronDurationUnit.Minutes)
         : (MsToSecondsText(everyMs), CronDurationUnit.Seconds);

    /// <summary>
    /// A millisecond count spelled in seconds, with a decimal only when there are
    /// fractional seconds to show — "1.5" for 1500, "1.05" for 1050.
    /// </summary>
    public static string MsToSecondsText(long ms)
    {
        // The fraction is padded to three digits before trailing zeros go: 1050 gives "050", then
        // "05", so "1.05" rather than "1.5".
        var whole = ms / 1000;
        var frac = ms % 1000;
        return frac == 0 ? whole.ToString(System.Globalization.CultureInfo.InvariantCulture)
                         : whole.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."
                           + frac.ToString("000", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0');
    }

    /// <summary>A stagger spelled in minutes when it is whole, else in seconds.
    /// <c>None</c> is a stagger of exactly 0: stagger switched off.</summary>
    public static (bool None, string Display, CronDurationUnit Unit) SplitStagger(long? staggerMs)
    {
        // Only an exact 0 sets None. A null or negative stagger gives None false, with empty text
        // and Seconds.
        if (staggerMs is not > 0) return (staggerMs == 0, "", CronDurationUnit.Seconds);
        // 120000 gives "2" minutes; 90000 is not whole minutes, so it gives "90" seconds.
        return staggerMs.Value % 60000 == 0
            ? (false, (staggerMs.Value / 60000).ToString(System.Globalization.CultureInfo.InvariantCulture), CronDurationUnit.Minutes)
            : (false, MsToSecondsText(staggerMs.Value), CronDurationUnit.Seconds);
    }

    /// <summary>A cooldown given in seconds, as milliseconds rounded down. Decimal
    /// arithmetic keeps 0.1 s at exactly 100 ms. <c>null</c> for blank text, text that is
    /// not a number, a negative number, and a number <see cref="long"/> cannot hold.</summary>
    public static long? ParseCooldownMs(string? seconds)
    {
        var text = (seconds ?? "").Trim();
        // NumberStyles.Float allows surrounding whitespace, a leading sign, a decimal point and an
        // exponent, so "1e3" reads as 1000 seconds. Text beyond decimal's range fails to parse and
        // gives null.
        if (text.Length == 0
            || !decimal.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            || value < 0) return null;
        try
        {
            // Floor rounds down: 0.0015 s is 1.5 ms, returned as 1. Both the decimal product and
            // the cast to long throw OverflowException when the value is too large.
            return (long)decimal.Floor(value * 1000m);
        }
        catch (OverflowException)
        {
            return null;    // parsable but past long
        }
    }

    /// <summary>
    /// The stagger a cron job gets when none was given: a recurring schedule at the top
    /// of the hour runs inside a 5-minute window by default. Other shapes get none.
    /// </summary>
    public static long? DefaultStaggerMs(string expr)
    {
        // expr must not be null. An empty separator array splits on whitespace, as null does.
        var f = expr.Trim().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        switch (f.Length)
        {
            case 5 when f[0] == "0" && HasRecurringWildcardHour(f[1]): return CronProtocol.DefaultTopOfHourStaggerMs;
            // A six-field expression leads with seconds, so seconds and minute must both be 0, and
            // the hour is the third field.
            case 6 when f[0] == "0" && f[1] == "0" && HasRecurringWildcardHour(f[2]): return CronProtocol.DefaultTopOfHourStaggerMs;
            default: return null;
        }
    }

    /// <summary>
    /// An hour field where every comma-separated part is a value, a range or a star
    /// with an optional step, and at least one part is a star (<c>?</c> counts as <c>*</c>).
    /// </summary>
    private static bool HasRecurringWildcardHour(string field)
    {
        var parts = field.Split(',');
        return parts.All(p => HourListPart.IsMatch(p))
            && parts.Any(p => p.StartsWith('*') || p.StartsWith('?'));
    }

    /// <summary>
    /// Accepts "5", "5." and ".5", but not "." alone or an empty string.
    /// </summary>
    private static readonly Regex PositiveDecimal = new(
        @"^(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)$", RegexOptions.CultureInvariant);
    // One comma-separated part of a cron field: a value or a min-max range, or a star,
    // each with an optional step.
    private static readonly Regex HourListPart = new(
        @"^(?:[0-9]+|[0-9]+-[0-9]+)(?:/[0-9]+)?$|^[*?](?:/[0-9]+)?$",
        RegexOptions.CultureInvariant);
}
