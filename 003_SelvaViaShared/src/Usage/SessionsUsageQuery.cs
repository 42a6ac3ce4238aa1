namespace SelvaVia.Shared.Usage;

/// <summary>
/// Request for the sessions-usage read; this record carries only its public
/// request parameters.
/// </summary>
public sealed record SessionsUsageQuery
{
    /// <summary>
    /// Default row count for overview reads that set no Limit. Every other read without a key
    /// defaults to FullRowLimit.
    /// </summary>
    public const int OverviewRowLimit = 50;
    public const int FullRowLimit = 1000;

    public required string StartDate { get; init; }
    public required string EndDate { get; init; }
    public UsageScope Scope { get; init; }
    public UsageTimeZoneMode TimeZone { get; init; }
    public string? AgentId { get; init; }
    public string? Query { get; init; }
    public int Offset { get; init; }
    public UsageSort? Sort { get; init; }
    public bool? SortDescending { get; init; }
    public string? Key { get; init; }
    public bool OverviewProjection { get; init; }
    public int? Limit { get; init; }

    /// <summary>
    /// Returns a copy without the server-owned overview projection, search,
    /// paging and sorting, so the complete client-refinable dataset is read.
    /// </summary>
    public SessionsUsageQuery WithoutServerOverview()
        => this with
        {
            OverviewProjection = false,
            Query = null,
            Offset = 0,
            Sort = null,
            SortDescending = null,
            // The single-session detail lookup bounds itself at one row; other
            // reads fall back to the full row limit.
            Limit = Key is null ? FullRowLimit : Limit
        };

    /// <summary>Gateway wire parameters for the selected time-zone boundary.</summary>
    /// <param name="localZone">Time zone to use; defaults to TimeZoneInfo.Local.</param>
    /// <param name="now">Instant used to capture the UTC offset; defaults to the current time.</param>
    public Dictionary<string, object?> ToParameters(
        TimeZoneInfo? localZone = null,
        DateTimeOffset? now = null)
    {
        var parameters = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["startDate"] = StartDate,
            ["endDate"] = EndDate
        };

        // A whitespace-only AgentId counts as absent. A keyed lookup sends neither agentId nor
        // agentScope.
        if (!string.IsNullOrWhiteSpace(AgentId))
            parameters["agentId"] = AgentId;
        else if (Key is null)
            parameters["agentScope"] = "all";

        if (TimeZone == UsageTimeZoneMode.Utc)
        {
            parameters["mode"] = "utc";
        }
        else
        {
            // The offset is taken at a single instant, so a range that spans a daylight-saving
            // change still gets one offset.
            var zone = localZone ?? TimeZoneInfo.Local;
            parameters["mode"] = "specific";
            // A zone with no IANA mapping omits timeZone and is described by utcOffset alone.
            var ianaId = TryGetIanaId(zone);
            if (ianaId is not null) parameters["timeZone"] = ianaId;
            // Keep a legacy gateway fallback correct when it ignores timeZone.
            parameters["utcOffset"] = FormatUtcOffset(zone.GetUtcOffset(now ?? DateTimeOffset.UtcNow));
        }

        parameters["groupBy"] = Scope == UsageScope.Family ? "family" : "instance";

        if (Key is not null)
        {
            // A single-session lookup keeps the full global context and reads one row.
            parameters["key"] = Key;
            // Key forces one row, even when Limit is set, and drops query, paging, sorting and
            // projection.
            parameters["limit"] = 1;
        }
        else
        {
            parameters["limit"] = Limit ?? (OverviewProjection ? OverviewRowLimit : FullRowLimit);
            if (OverviewProjection) parameters["projection"] = "overview";
            if (!string.IsNullOrWhiteSpace(Query)) parameters["query"] = Query;
            // Zero or negative offsets are not sent.
            if (Offset > 0) parameters["offset"] = Offset;
            // The wire value is the lowercased enum member name, so renaming a member changes the
            // request.
            if (Sort is { } sort) parameters["sort"] = sort.ToString().ToLowerInvariant();
            if (SortDescending is { } descending) parameters["sortDirection"] = descending ? "desc" : "asc";
        }

        return parameters;
    }

    public static string FormatUtcOffset(TimeSpan offset)
    {
        // Example: -3:30 gives "UTC-3:30", +5:45 gives "UTC+5:45", +2:00 gives "UTC+2" and zero
        // gives "UTC+0". Seconds are dropped and hours are not padded.
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var absolute = offset.Duration();
        var hours = (int)absolute.TotalHours;
        if (absolute.Minutes != 0)
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"UTC{sign}{hours}:{absolute.Minutes:00}");
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"UTC{sign}{hours}");
    }

    private static string? TryGetIanaId(TimeZoneInfo zone)
    {
        // A non-IANA id is converted as a Windows id, and an id with no mapping yields null.
        if (zone.HasIanaId) return zone.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var ianaId) ? ianaId : null;
    }
}
