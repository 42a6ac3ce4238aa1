/*
 * Turns JSON usage payloads into typed session and provider usage reports. The two public entry
 * points walk the payload top-down and hand each nested object to a builder for its section. The
 * builders read values through the small accessors at the end of the class, which treat a missing
 * property, a value of the wrong JSON kind or a non-finite number as absent. Such a value becomes
 * null or a default, so one bad field empties only its own part of the report. Array entries that
 * are not objects, or that their builder turns down by returning null, are left out of the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SelvaVia.Shared.Usage;

public static class UsageJsonParser
{
    /// <summary>
    /// A payload that is not an object gives a report with SessionsKnown false and every other
    /// value at its default. SessionsKnown tells a missing or non-array "sessions" apart from an
    /// empty array, though Sessions is an empty list in both cases.
    /// </summary>
    public static SessionsUsageReport ParseSessionsUsage(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
            return new SessionsUsageReport { SessionsKnown = false };

        return new SessionsUsageReport
        {
            SessionsKnown = payload.TryGetProperty("sessions", out var sessions)
                && sessions.ValueKind == JsonValueKind.Array,
            UpdatedAt = Timestamp(payload, "updatedAt"),
            StartDate = Str(payload, "startDate") ?? "",
            EndDate = Str(payload, "endDate") ?? "",
            Sessions = Array(payload, "sessions", ParseRow),
            Totals = Totals(Child(payload, "totals")),
            Aggregates = Aggregates(Child(payload, "aggregates")),
            CacheStatus = CacheStatus(Child(payload, "cacheStatus")),
            Overview = Overview(Child(payload, "overview")),
            Partial = Partial(Child(payload, "partial"))
        };
    }

    /// <summary>
    /// Unlike the sessions parser, this throws InvalidOperationException when "providers" is
    /// missing or not an array. An empty array is accepted, and a missing or non-boolean
    /// "refreshing" reads as false.
    /// </summary>
    public static ProviderUsageSummary ParseProviderUsage(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("providers", out var providers)
            || providers.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("Provider usage response has no valid provider collection.");
        }
        return new ProviderUsageSummary(
            Timestamp(payload, "updatedAt"),
            Array(payload, "providers", Provider),
            Bool(payload, "refreshing"));
    }

    /// <summary>
    /// A row without a non-blank key returns null, so Array drops it from Sessions. Usage stays
    /// null when "usage" is absent or is not an object.
    /// </summary>
    internal static SessionUsageRow? ParseRow(JsonElement row)
    {
        var key = Str(row, "key");
        if (string.IsNullOrWhiteSpace(key)) return null;
        var usage = Child(row, "usage");
        return new SessionUsageRow
        {
            Key = key,
            Label = Str(row, "label"),
            Scope = Str(row, "scope"),
            HistoricalInstanceCount = NullableInt(row, "historicalInstanceCount"),
            UpdatedAt = Timestamp(row, "updatedAt"),
            AgentId = Str(row, "agentId"), Channel = Str(row, "channel"),
            ModelOverride = Str(row, "modelOverride"), ProviderOverride = Str(row, "providerOverride"),
            ModelProvider = Str(row, "modelProvider"), Model = Str(row, "model"),
            Usage = usage is { } u ? SessionSummary(u) : null,
            Computing = Bool(row, "computing")
        };
    }

    /// <summary>
    /// A missing or non-object messageCounts or toolUsage gives null here, whereas Aggregates puts
    /// Empty instances in their place.
    /// </summary>
    private static SessionUsageSummary SessionSummary(JsonElement usage) => new()
    {
        Totals = Totals(usage),
        FirstActivity = Timestamp(usage, "firstActivity"),
        LastActivity = Timestamp(usage, "lastActivity"),
        DurationMs = NullableLong(usage, "durationMs"),
        MessageCounts = Child(usage, "messageCounts") is { } counts ? MessageCounts(counts) : null,
        ToolUsage = Child(usage, "toolUsage") is { } tools ? ToolSummary(tools) : null
    };

    /// <summary>
    /// ReportedFields lists the numeric properties that were actually present and valid, so a zero
    /// in Input can be told apart from an absent field. Token fields count only as non-negative
    /// integers that fit Int64, so 1.5 fails TryGetInt64. Any other numeric property counts if it
    /// is finite and non-negative. For {"input":12,"output":-3,"totalCost":0.5} the set is
    /// {"input","totalCost"}. The numeric properties below are read separately through Long and
    /// Double, which skip this filter.
    /// </summary>
    internal static UsageTotals Totals(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Object } e) return UsageTotals.Empty;
        return new UsageTotals
        {
            ReportedFields = e.EnumerateObject()
                .Where(property => property.Value.ValueKind == JsonValueKind.Number && (property.Name switch
                {
                    "input" or "output" or "cacheRead" or "cacheWrite" or "totalTokens"
                        => property.Value.TryGetInt64(out var value) && value >= 0,
                    _ => property.Value.TryGetDouble(out var cost) && double.IsFinite(cost) && cost >= 0
                }))
                .Select(property => property.Name).ToHashSet(StringComparer.Ordinal),
            Report = Report(Child(e, "usageReport")),
            Input = Long(e, "input"), Output = Long(e, "output"), CacheRead = Long(e, "cacheRead"),
            CacheWrite = Long(e, "cacheWrite"), TotalTokens = Long(e, "totalTokens"),
            TotalCost = Double(e, "totalCost"), InputCost = Double(e, "inputCost"), OutputCost = Double(e, "outputCost"),
            CacheReadCost = Double(e, "cacheReadCost"), CacheWriteCost = Double(e, "cacheWriteCost"),
            MissingCostEntries = JsonReadHelpers.GetInt(e, "missingCostEntries")
        };
    }

    /// <summary>
    /// A negative or missing sessionCount becomes null. byProvider entries go through the same
    /// ModelBreakdown builder as byModel, and byAgent entries without a non-empty agentId are
    /// dropped.
    /// </summary>
    private static UsageAggregates Aggregates(JsonElement? element)
    {
        if (element is not { } a) return UsageAggregates.Empty;
        return new UsageAggregates
        {
            SessionCount = NullableInt(a, "sessionCount") is >= 0 and var count ? count : null,
            Messages = Child(a, "messages") is { } m ? MessageCounts(m) : UsageMessageCounts.Empty,
            Tools = Child(a, "tools") is { } t ? ToolSummary(t) : UsageToolSummary.Empty,
            ByModel = Array(a, "byModel", ModelBreakdown),
            ByProvider = Array(a, "byProvider", ModelBreakdown),
            ByAgent = Array(a, "byAgent", item => Named(item, "agentId")),
            CostDaily = Array(a, "costDaily", DailyTotals)
        };
    }

    /// <summary>
    /// The whole overview is null unless "total" is a non-negative number. In filterOptions each
    /// property becomes a list of its string items. A property whose value is not an array gets an
    /// empty list.
    /// </summary>
    private static UsageOverview? Overview(JsonElement? element)
    {
        if (element is not { } o || NullableInt(o, "total") is null or < 0) return null;
        var options = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        if (Child(o, "filterOptions") is { } filter)
            foreach (var property in filter.EnumerateObject())
                options[property.Name] = Strings(filter, property.Name);
        return new UsageOverview
        {
            Report = Report(Child(o, "usageReport")),
            Total = JsonReadHelpers.GetInt(o, "total"),
            UnfilteredSessionCount = JsonReadHelpers.GetInt(o, "unfilteredSessionCount"),
            Offset = JsonReadHelpers.GetInt(o, "offset"),
            Limit = JsonReadHelpers.GetInt(o, "limit"),
            QueryWarnings = Strings(o, "queryWarnings"),
            FilterOptions = options
        };
    }

    /// <summary>
    /// A cache status is built only when "status" reads as a string. Its nested "partial" goes
    /// through the same Partial builder as the top-level one.
    /// </summary>
    private static UsageCacheStatus? CacheStatus(JsonElement? element) =>
        element is { } status && Str(status, "status") is { } text
            ? new UsageCacheStatus(text, JsonReadHelpers.GetInt(status, "pendingFiles"),
                JsonReadHelpers.GetInt(status, "staleFiles"), Partial(Child(status, "partial")))
            : null;

    /// <summary>
    /// "reason" is required, and a missing message becomes an empty string.
    /// </summary>
    private static UsagePartial? Partial(JsonElement? element) =>
        element is { } partial && Str(partial, "reason") is { } reason
            ? new UsagePartial(reason, Str(partial, "message") ?? "")
            : null;

    /// <summary>
    /// The totals for a day are read from the day object itself, not from a nested "totals" object
    /// as in ModelBreakdown and Named.
    /// </summary>
    private static UsageDailyTotals? DailyTotals(JsonElement item) =>
        Str(item, "date") is { } date ? new UsageDailyTotals(date, Totals(item)) : null;

    /// <summary>
    /// HasData is true only when all six counts are non-negative numbers. One missing field makes
    /// it false, even though the other counts are still filled in.
    /// </summary>
    private static UsageMessageCounts MessageCounts(JsonElement counts) => new(
        JsonReadHelpers.GetInt(counts, "total"), JsonReadHelpers.GetInt(counts, "user"),
        JsonReadHelpers.GetInt(counts, "assistant"), JsonReadHelpers.GetInt(counts, "toolCalls"),
        JsonReadHelpers.GetInt(counts, "toolResults"), JsonReadHelpers.GetInt(counts, "errors")) 
    { HasData = new[] { "total", "user", "assistant", "toolCalls", "toolResults", "errors" }
        .All(field => NullableInt(counts, field) is >= 0) };

    /// <summary>
    /// HasData needs both totalCalls and uniqueTools to be non-negative numbers.
    /// </summary>
    private static UsageToolSummary ToolSummary(JsonElement tools) => new(
        JsonReadHelpers.GetInt(tools, "totalCalls"), JsonReadHelpers.GetInt(tools, "uniqueTools"))
    { HasData = NullableInt(tools, "totalCalls") is >= 0 && NullableInt(tools, "uniqueTools") is >= 0 };

    private static UsageModelBreakdown ModelBreakdown(JsonElement item) => new(
        Str(item, "provider"), Str(item, "model"), JsonReadHelpers.GetInt(item, "count"),
        Totals(Child(item, "totals")));

    /// <summary>
    /// The name must be a non-empty string, or the entry is dropped.
    /// </summary>
    private static UsageNamedTotals? Named(JsonElement item, string nameProperty) =>
        Str(item, nameProperty) is { Length: > 0 } name ? new UsageNamedTotals(name, Totals(Child(item, "totals"))) : null;

    /// <summary>
    /// A provider with a missing or blank id is dropped. A missing or empty displayName falls back
    /// to the id. A window needs a label and a finite usedPercent of at least zero, while
    /// groupLabel and resetAt are optional.
    /// </summary>
    private static ProviderUsageSnapshot? Provider(JsonElement item)
    {
        if (Str(item, "provider") is not { } provider || string.IsNullOrWhiteSpace(provider)) return null;
        return new ProviderUsageSnapshot
        {
            Provider = provider,
            DisplayName = Str(item, "displayName") is { Length: > 0 } display ? display : provider,
            Windows = Array(item, "windows", w => Str(w, "label") is { } label && NullableDouble(w, "usedPercent") is >= 0
                ? new ProviderUsageWindow(label, Str(w, "groupLabel"), Double(w, "usedPercent"), Timestamp(w, "resetAt"))
                : null),
            Billing = Array(item, "billing", Billing),
            CostHistory = CostHistory(Child(item, "costHistory")),
            Summary = Str(item, "summary"), Plan = Str(item, "plan"),
            AccountEmail = Str(item, "accountEmail"), Error = Str(item, "error")
        };
    }

    /// <summary>
    /// Both type and unit are required. "balance" and "spend" need a finite amount of any sign and
    /// leave the limit null. "budget" needs non-negative used and limit values. Any other type is
    /// dropped.
    /// </summary>
    private static ProviderUsageBilling? Billing(JsonElement item) =>
        Str(item, "type") is { } type && Str(item, "unit") is { } unit
        ? type switch
        {
            "balance" or "spend" when NullableDouble(item, "amount") is { } amount
                => new ProviderUsageBilling(type, Str(item, "label"), amount, null, unit, Timestamp(item, "resetAt")),
            "budget" when NullableDouble(item, "used") is >= 0 && NullableDouble(item, "limit") is >= 0
                => new ProviderUsageBilling(type, Str(item, "label"), Double(item, "used"),
                    Double(item, "limit"), unit, Timestamp(item, "resetAt")),
            _ => null
        }
        : null;

    /// <summary>
    /// The history needs a unit, and each day needs a date and a finite amount or it is skipped.
    /// </summary>
    private static ProviderUsageCostHistory? CostHistory(JsonElement? element) =>
        element is { } history && Str(history, "unit") is { } unit ? new(
            unit, JsonReadHelpers.GetInt(history, "periodDays"),
            Array(history, "daily", day => Str(day, "date") is { } date && NullableDouble(day, "amount") is { } amount
                ? new ProviderUsageCostDay(date, amount) : null)) : null;

    /// <summary>
    /// A missing usageReport object, or any state other than these two exact lowercase strings,
    /// maps to Unknown.
    /// </summary>
    private static UsageReportState Report(JsonElement? element) => element is not { } report
        ? UsageReportState.Unknown : Str(report, "state") switch
        {
            "available" => UsageReportState.Available,
            "unavailable" => UsageReportState.Unavailable,
            _ => UsageReportState.Unknown
        };
    /// <summary>
    /// Arrays, null and scalar values all come back as null, so callers can test the result with
    /// `is { }` and know it is an object.
    /// </summary>
    private static JsonElement? Child(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Object
            ? value : null;
    private static string? Str(JsonElement parent, string property) => JsonReadHelpers.GetString(parent, property);
    private static long Long(JsonElement parent, string property) => NullableLong(parent, property) ?? 0;
    private static double Double(JsonElement parent, string property) => NullableDouble(parent, property) ?? 0;
    private static bool Bool(JsonElement parent, string property) => NullableBool(parent, property) ?? false;
    /// <summary>
    /// Only the JSON literals true and false count, so a string "true" or the number 1 reads as
    /// null.
    /// </summary>
    private static bool? NullableBool(JsonElement parent, string property) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value)
        ? value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
        : null;
    /// <summary>
    /// Reading through TryGetDouble means integer and fractional JSON numbers are accepted alike.
    /// The IsFinite check turns down any result that is not finite.
    /// </summary>
    private static double? NullableDouble(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d) && double.IsFinite(d)
        ? d : null;
    private static long? NullableLong(JsonElement parent, string property)
    {
        if (NullableDouble(parent, property) is not { } number) return null;

        // .NET cannot compare Int64 against an arbitrary extended Double because it
        // first coerces the integral type to Double. 2^63-1 rounds up to 2^63, so
        // that conversion would otherwise wrap to Int64.MinValue. Saturate explicit
        // numeric bounds here before the conversion.
        if (number >= 9223372036854775808d) return long.MaxValue;
        if (number <= -9223372036854775808d) return long.MinValue;
        // Fractional values round to the nearest integer with halves going away from zero, so 2.5
        // gives 3 and -2.5 gives -3.
        return (long)Math.Round(number, MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// Out-of-range values saturate rather than wrap, so 5e9 becomes int.MaxValue.
    /// </summary>
    private static int? NullableInt(JsonElement parent, string property) =>
        NullableLong(parent, property) is { } value ? (int)Math.Clamp(value, int.MinValue, int.MaxValue) : null;
    /// <summary>
    /// Values are Unix milliseconds. Rejecting anything outside this range keeps
    /// FromUnixTimeMilliseconds from throwing ArgumentOutOfRangeException. The cast truncates
    /// toward zero, so 1234.9 becomes 1234.
    /// </summary>
    private static DateTimeOffset? Timestamp(JsonElement parent, string property) =>
        NullableDouble(parent, property) is not { } timestamp || timestamp < -62135596800000 || timestamp > 253402300799999
            ? null : (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds((long)timestamp);
    /// <summary>
    /// Items that are not strings are skipped, and a missing or non-array property gives an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Array
            ? [.. value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!)]
            : [];
    /// <summary>
    /// Items that are not objects are filtered out before map runs. OfType then drops the nulls
    /// that map returns, which the class constraint on T allows.
    /// </summary>
    private static IReadOnlyList<T> Array<T>(JsonElement parent, string property, Func<JsonElement, T?> map) where T : class =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).Select(map).OfType<T>().ToArray()
            : [];
}
