using System.Globalization;
using SelvaVia.Shared.Usage;
using EvdeVio.Services;

namespace EvdeVio.Presentation.Usage;

internal sealed record UsageExportCoverage(int Loaded, int? Total);
internal sealed record UsageExportBlock(UsageFilters Filters, UsageExportCoverage Coverage);

// Owns the connection capture + commit + current-state gate policy so the gate compares the
// capture made before the export prompt, not the reference read before the prompt. App injects only
// the prompting, writing, and closure-state reads.
internal sealed class UsageExportWorkflow
{
    private UsagePageController _controller;
    private Func<string, string, Func<bool>, Task<UsageSavedExport>> _save;
    private Func<bool> _isCurrent;
    private Action<string> _warn;
    private bool _running;

    public UsageExportWorkflow(
        UsagePageController controller,
        Func<string, string, Func<bool>, Task<UsageSavedExport>> save,
        Func<bool> isCurrent,
        Action<string> warn)
    {
        _controller = controller;
        _save = save;
        _isCurrent = isCurrent;
        _warn = warn;
    }

    /// <summary>
    /// Builds the file through the controller, offers the daily file when the sessions file would
    /// be cut off, saves it while the connection captured first is still the page's, and reports
    /// the result as the page's export notice.
    /// </summary>
    public async Task ExportAsync(UsageExportFormat format)
    {
        if (_running) return;
        _running = true;
        try
        {
            var connection = _controller.ExportConnectionIdentity;
            var filters = _controller.State.Filters;
            bool IsCurrent() => _isCurrent() && ReferenceEquals(_controller.ExportConnectionIdentity, connection);
            var (content, error) = await _controller.ExportAsync(format, filters);
            if (error == UsageExportError.TooMany && format == UsageExportFormat.SessionsCsv
                && await _controller.OfferDailyExportAsync(filters))
            {
                format = UsageExportFormat.DailyCsv;
                (content, error) = await _controller.ExportAsync(format, filters);
            }
            if (!IsCurrent()) return;
            if (error is not null)
            {
                _controller.SetExportNotice(new(null, error));
                return;
            }
            if (content is null) return;
            var saved = await _save(UsageExport.FileName(format, filters), content, IsCurrent);
            if (saved is not null && IsCurrent())
                _controller.SetExportNotice(new(saved.Name, null, saved.Folder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // Only the exception type is logged, not its message or the path.
            _warn("[UsageExport] Save failed: " + ex.GetType().Name);
            _controller.SetExportNotice(new(null, UsageExportError.Failed));
        }
        finally
        {
            _running = false;
        }
    }

    internal static async Task<UsageSavedExport> SaveAfterSelectionAsync<T>(Func<Task<T>> select, Func<T, Task<UsageSavedExport>> write, Func<bool> isCurrent) where T : class
    {
        // Currency is checked only after the prompt returns, so a connection change while the
        // prompt is open prevents the write.
        var selection = await select();
        // A cancelled prompt and a selection that is no longer current must not write; both
        // resolve to null.
        return selection is null || !isCurrent() ? null : await write(selection);
    }
}

// A tray-local copy of the applied authored query, never shared with the client or drawer.
internal sealed record UsageFilters
{
    public UsagePreset Preset { get; init; } = UsagePreset.Last7Days;
    public DateOnly Start { get; init; }
    public DateOnly End { get; init; }
    public UsageTimeZoneMode TimeZone { get; init; } = UsageTimeZoneMode.Local;
    public UsageScope Scope { get; init; } = UsageScope.User;
    // Applied at activation only; typing leaves the authored filter unchanged.
    public string Query { get; init; } = "";
    public UsageSort Sort { get; init; } = UsageSort.Tokens;
    public bool SortDescending { get; init; } = true;
    public int Offset { get; init; }

    public static UsageFilters Default(DateOnly today) => ForPreset(new UsageFilters(), UsagePreset.Last7Days, today);

    public static UsageFilters ForPreset(UsageFilters current, UsagePreset preset, DateOnly today)
    {
        var (start, end) = preset switch
        {
            UsagePreset.Today => (today, today),
            UsagePreset.Last7Days => (today.AddDays(-6), today),
            UsagePreset.Last30Days => (today.AddDays(-29), today),
            _ => (current.Start, current.End),
        };
        return current with { Preset = preset, Start = start, End = end, Offset = 0 };
    }

    public UsageFilters WithRange(DateOnly start, DateOnly end) =>
        this with { Preset = UsagePreset.Custom, Start = start <= end ? start : end, End = start <= end ? end : start, Offset = 0 };

    // Whitespace-only counts as no query.
    public bool HasQuery => !string.IsNullOrWhiteSpace(Query);

    /// <summary>
    /// Range, scope, time zone and sort are kept; only the query and paging are cleared.
    /// </summary>
    public UsageFilters WithoutServerFilters() => this with { Query = "", Offset = 0 };

    /// <summary>
    /// Inclusive count: a single-day range gives 1.
    /// </summary>
    public int RangeDays => End.DayNumber - Start.DayNumber + 1;

    // No Limit, no Key or AgentId: the overview enumerates all agents and channels.
    // `OverviewProjection = true` opts the overview page into the projection.
    public SessionsUsageQuery ToOverviewQuery() => new()
    {
        StartDate = Iso(Start),
        EndDate = Iso(End),
        TimeZone = TimeZone,
        Scope = Scope,
        Query = HasQuery ? Query.Trim() : null,
        Offset = Offset,
        Sort = Sort,
        SortDescending = SortDescending,
        OverviewProjection = true,
    };

    // Detail queries project nothing by design.
    public SessionsUsageQuery ToDetailQuery(string key, string agentId) => new()
    {
        StartDate = Iso(Start),
        EndDate = Iso(End),
        TimeZone = TimeZone,
        Scope = Scope,
        AgentId = agentId,
        Key = key,
    };

    /// <summary>
    /// Invariant culture keeps the wire date in the Gregorian yyyy-MM-dd form whatever the UI
    /// culture.
    /// </summary>
    public static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

internal static class UsageFormat
{
    public static string Tokens(long tokens, CultureInfo culture)
    {
        // Taking the magnitude as a double avoids the overflow Math.Abs throws for long.MinValue,
        // and lets negative counts get the same suffixes; 1_240_000 shows as "1.2M".
        var abs = Math.Abs((double)tokens);
        return abs switch
        {
            >= 1_000_000_000 => (tokens / 1_000_000_000d).ToString("0.#", culture) + "B",
            >= 1_000_000 => (tokens / 1_000_000d).ToString("0.#", culture) + "M",
            >= 1_000 => (tokens / 1_000d).ToString("0.#", culture) + "K",
            _ => tokens.ToString("N0", culture),
        };
    }

    public static string Count(long value, CultureInfo culture) => value.ToString("N0", culture);

    public static string Cost(double value, CultureInfo culture, int decimals = 2)
    {
        // The culture's NumberFormat can be read-only and shared, so the symbol and digits are set
        // on a clone; culture separators and currency pattern still apply.
        var format = (NumberFormatInfo)culture.NumberFormat.Clone();
        format.CurrencySymbol = "$";
        format.CurrencyDecimalDigits = decimals;
        return value.ToString("C", format);
    }

    // Precision scale for the analysis provider, where values live on different dollar scales:
    // two decimals down to one cent, then four decimals down to $0.0001, then six — $0.0042
    // rather than "$0.00", while a round $0.30 stays "$0.30".
    public static string AnalysisCost(double value, CultureInfo culture)
    {
        var magnitude = Math.Abs(value);
        var decimals = magnitude == 0 || magnitude >= 0.01 ? 2
            : magnitude >= 0.0001 ? 4
            : 6;
        return Cost(value, culture, decimals);
    }

    /// <summary>
    /// A ratio of 0.125 gives "12.5" followed by the culture's percent symbol with no space.
    /// </summary>
    public static string Percent(double ratio, CultureInfo culture, int decimals = 1) =>
        (ratio * 100d).ToString("F" + decimals, culture) + culture.NumberFormat.PercentSymbol;

    // A hostile authored duration can be astronomically large without being Infinity, and an
    // unclamped conversion throws instead of displaying.
    private static readonly double MaxDurationMs = TimeSpan.FromDays(36500).TotalMilliseconds;

    public static string Duration(double milliseconds)
    {
        // Positive Infinity passes this check and is then clamped by the Math.Min below.
        if (milliseconds <= 0 || double.IsNaN(milliseconds))
        {
            return "0s";
        }

        var span = TimeSpan.FromMilliseconds(Math.Min(milliseconds, MaxDurationMs));
        if (span.TotalDays >= 1)
        {
            // Minutes are dropped once a span reaches a day: 90061000 ms shows "1d 1h".
            return span.Hours > 0 ? $"{(int)span.TotalDays}d {span.Hours}h" : $"{(int)span.TotalDays}d";
        }

        if (span.TotalHours >= 1)
        {
            return span.Minutes > 0 ? $"{(int)span.TotalHours}h {span.Minutes}m" : $"{(int)span.TotalHours}h";
        }

        if (span.TotalMinutes >= 1)
        {
            // Seconds are shown only under ten minutes: 125000 ms is "2m 5s", but 725000 ms is
            // "12m".
            return span.Seconds > 0 && span.TotalMinutes < 10 ? $"{(int)span.TotalMinutes}m {span.Seconds}s" : $"{(int)span.TotalMinutes}m";
        }

        // Any positive duration under a second shows "1s", so only zero, negative or NaN input
        // reads "0s".
        return $"{Math.Max(1, (int)span.TotalSeconds)}s";
    }

    // The culture's month-day label with full month names abbreviated, used for usage day
    // cells and range endpoints.
    public static string DayLabel(DateOnly date, CultureInfo culture)
    {
        var pattern = culture.DateTimeFormat.MonthDayPattern;
        // A month-day pattern such as "MMMM d" becomes "MMM d"; patterns without a full month name
        // are used as they are.
        return date.ToString(pattern.Contains("MMMM", StringComparison.Ordinal) ? pattern.Replace("MMMM", "MMM", StringComparison.Ordinal) : pattern, culture);
    }

    public static string FullDate(DateOnly date, CultureInfo culture) => date.ToString("D", culture);

    // Within one year both endpoints use DayLabel; across a year boundary each endpoint shows
    // the culture's short date.
    public static string CompactRange(DateOnly start, DateOnly end, CultureInfo culture, string rangeFormat)
    {
        // Short dates carry the year, which the month-day label leaves out.
        var crossesYear = start.Year != end.Year;
        return string.Format(
            culture,
            rangeFormat,
            crossesYear ? start.ToString("d", culture) : DayLabel(start, culture),
            crossesYear ? end.ToString("d", culture) : DayLabel(end, culture));
    }

    public static string FriendlyDate(DateTime local, DateTime now, CultureInfo culture, string todayLabel, bool olderTime = false)
    {
        // Whole calendar-day difference, so 23:59 yesterday and 00:01 today are one day apart;
        // negative for the past.
        var day = (local.Date - now.Date).Days;
        var dayText = day == 0 ? todayLabel
            : Math.Abs(day) < 7 ? local.ToString("ddd", culture)
            : UsageFormat.DayLabel(DateOnly.FromDateTime(local), culture);
        // Today and dates within six days either way show a time; older dates show only the day
        // label unless olderTime asks for the time too.
        return (day == 0 || Math.Abs(day) < 7 || olderTime) ? dayText + " " + local.ToString("t", culture) : dayText;
    }

    // Shape check only: an exact ISO date in the invariant culture.
    public static bool TryParseIso(string value, out DateOnly date) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    public static double NiceCeiling(double max)
    {
        if (max <= 0 || double.IsNaN(max))
        {
            return 1;
        }

        // 340 gives magnitude 100, and the first step that fits is 5, so the axis ceiling is 500;
        // 1000 gives magnitude 1000 and returns 1000.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(max)));
        foreach (var step in new[] { 1, 2, 5, 10 })
        {
            if (max <= step * magnitude)
            {
                return step * magnitude;
            }
        }

        return 10 * magnitude;
    }
}

// Cross-surface handoffs: the web surface owns web/usage (not a tray page), native chat
// surfaces own session continuation. Pure seams keep the routing contract testable without a
// tray window.
internal static class UsageHandoffs
{
    public const string WebUsagePath = "usage";
    public const string ChatPageTag = "chat";

    // Both handoffs travel through the shared command service.
    public static (Action OpenWebUsage, Action<string> OpenChatSession) For(IAppCommands commands, Action<string> setPendingChatSessionKey)
    {
        // Null arguments fail here, at wiring time, instead of when a handoff runs.
        System.ArgumentNullException.ThrowIfNull(commands);
        System.ArgumentNullException.ThrowIfNull(setPendingChatSessionKey);
        return (() => commands.OpenDashboard(WebUsagePath),
            sessionKey =>
            {
                // A blank key neither sets a pending session nor navigates.
                if (string.IsNullOrWhiteSpace(sessionKey))
                {
                    return;
                }
                // The key is stored before navigating, so it is already pending when the chat page
                // is shown.
                setPendingChatSessionKey(sessionKey);
                commands.Navigate(ChatPageTag);
            });
    }
}
