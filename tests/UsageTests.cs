/*
 * Tests the usage JSON parser and the sessions usage query builder against hand-written payloads.
 * Each parse test passes a JSON literal through the Json helper into UsageJsonParser. It then
 * checks which rows survive, how numbers are coerced and which fields count as reported. The query
 * tests build a SessionsUsageQuery record and read back the string-keyed parameter map that
 * ToParameters returns, including the overload that takes a time zone and an instant.
 */
using System.Text.Json;
using SelvaVia.Shared.Usage;
using Xunit;

namespace SelvaVia.Tests;

public sealed class UsageTests
{
    /// <summary>
    /// Clone copies the root out of the parsed document, so the returned element stays usable after
    /// the helper returns without the test holding on to the JsonDocument.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void SessionsUsageKeepsKeyedRowsAndSeparatesReportedZerosFromAbsentFields()
    {
        // Only the first session has a usable key. The whitespace key, the keyless object and the
        // bare number 7 are all expected to be dropped, which the Assert.Single below relies on.
        var report = UsageJsonParser.ParseSessionsUsage(Json("""
            {"startDate":"2026-01-01","updatedAt":1700000000123.9,
             "sessions":[
               {"key":"agent:main:main","agentId":"main","modelProvider":"openai","providerOverride":"azure",
                "usage":{"input":12.5,"output":0,"cacheRead":-5,"totalCost":0.25,"missingCostEntries":2,
                         "usageReport":{"state":"unavailable"},
                         "messageCounts":{"total":3,"user":1,"assistant":2,"toolCalls":0,"toolResults":0,"errors":0}}},
               {"key":"   "},{"label":"no key"},7],
             "overview":{"total":5,"offset":"3","limit":2,"usageReport":{"state":"available"}}}
            """));

        var row = Assert.Single(report.Sessions);
        var totals = row.Usage!.Totals;
        Assert.True(report.SessionsKnown);
        // The fractional timestamp is cut to whole milliseconds: 1700000000123.9 becomes ...123,
        // not rounded up to ...124.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000123), report.UpdatedAt);
        // Input 12.5 arrives as 13 and the negative cacheRead stays -5, while output 0 is kept as
        // a real reported zero.
        Assert.Equal((13L, 0L, -5L), (totals.Input, totals.Output, totals.CacheRead));
        // Output is listed although it is zero, yet input and cacheRead are not listed although
        // they hold values. Order() makes the comparison independent of parse order.
        Assert.Equal(["missingCostEntries", "output", "totalCost"], totals.ReportedFields!.Order());
        Assert.False(totals.HasValue("input"));
        Assert.Equal(2, totals.MissingCostEntries);
        // Two missing cost entries make the totals a lower bound.
        Assert.True(totals.IsLowerBound);
        // All six counts are present, even as zeros, which is enough for HasData.
        Assert.True(row.Usage.MessageCounts!.HasData);
        // providerOverride wins over modelProvider when both are given.
        Assert.Equal("azure", row.EffectiveProvider);
        // The offset sent as the string "3" is not read as a number and comes out as 0.
        Assert.Equal((5, 0, 2, UsageReportState.Available), (report.Overview!.Total, report.Overview.Offset, report.Overview.Limit, report.Overview.Report));
    }

    /// <summary>
    /// A missing or non-array sessions value leaves SessionsKnown false, while an empty array still
    /// counts as known, so "no sessions" differs from "no data".
    /// </summary>
    [Theory]
    [InlineData("[]", false)]
    [InlineData("""{"sessions":{}}""", false)]
    [InlineData("""{"sessions":[]}""", true)]
    public void SessionsAreKnownOnlyFromAnArray(string json, bool known)
        => Assert.Equal(known, UsageJsonParser.ParseSessionsUsage(Json(json)).SessionsKnown);

    /// <summary>
    /// Matching is exact and case-sensitive, so "AVAILABLE" and a null report both map to Unknown.
    /// </summary>
    [Theory]
    [InlineData("""{"state":"available"}""", UsageReportState.Available)]
    [InlineData("""{"state":"unavailable"}""", UsageReportState.Unavailable)]
    [InlineData("""{"state":"AVAILABLE"}""", UsageReportState.Unknown)]
    [InlineData("null", UsageReportState.Unknown)]
    public void ReportStateMapsOnlyKnownLowercaseStates(string report, UsageReportState expected)
        => Assert.Equal(expected, UsageJsonParser.Totals(Json($$"""{"usageReport":{{report}}}""")).Report);

    [Fact]
    public void PartialMessageCountsAreFilledButMarkedWithoutData()
    {
        // sessionCount -1 is expected to become null, and the byAgent entry with an empty agentId
        // is expected to be dropped.
        var report = UsageJsonParser.ParseSessionsUsage(Json("""
            {"sessions":[],"aggregates":{"sessionCount":-1,"messages":{"total":4,"user":2},"tools":{"totalCalls":1,"uniqueTools":1},
             "byAgent":[{"agentId":"","totals":{}},{"agentId":"ops","totals":{"input":1}}]}}
            """));

        var aggregates = report.Aggregates;
        Assert.Null(aggregates.SessionCount);
        // Only total and user are supplied: their values are still read, but HasData stays false.
        // Tools, with both of its fields present, reports data.
        Assert.Equal((4, 2, false), (aggregates.Messages.Total, aggregates.Messages.User, aggregates.Messages.HasData));
        Assert.True(aggregates.Tools.HasData);
        Assert.Equal("ops", Assert.Single(aggregates.ByAgent).Name);
    }

    [Fact]
    public void ProviderUsageKeepsValidWindowsAndBillingOnly()
    {
        // Expected to drop the blank provider, the window with a negative percent, the window
        // without a label, the budget without a limit, the gift type and the daily cost entry
        // without a date.
        var summary = UsageJsonParser.ParseProviderUsage(Json("""
            {"refreshing":true,"providers":[
              {"provider":"openai","windows":[{"label":"5h","usedPercent":42},{"label":"week","usedPercent":-1},{"usedPercent":3}],
               "billing":[{"type":"balance","unit":"USD","amount":-3},{"type":"budget","unit":"USD","used":5},{"type":"budget","unit":"USD","used":5,"limit":20},{"type":"gift","unit":"USD","amount":1}],
               "costHistory":{"unit":"USD","periodDays":7,"daily":[{"date":"2026-01-01","amount":1.5},{"amount":2}]}},
              {"provider":" ","displayName":"blank"}]}
            """));

        Assert.True(summary.Refreshing);
        var provider = Assert.Single(summary.Providers);
        // With no displayName given, the provider id serves as the display name.
        Assert.Equal("openai", provider.DisplayName);
        Assert.Equal("5h", Assert.Single(provider.Windows).Label);
        // A balance keeps its negative amount and has no limit. A budget's used value becomes
        // Amount and its limit becomes Limit.
        Assert.Equal([("balance", -3d, (double?)null), ("budget", 5d, 20d)], provider.Billing.Select(b => (b.Type, b.Amount, b.Limit)));
        Assert.Equal((7, 1), (provider.CostHistory!.PeriodDays, provider.CostHistory.Daily.Count));
    }

    [Fact]
    public void ProviderUsageWithoutProviderArrayFails()
        => Assert.Throws<InvalidOperationException>(() => UsageJsonParser.ParseProviderUsage(Json("""{"providers":{}}""")));

    [Fact]
    public void QueryParametersFollowScopeZoneSortAndKey()
    {
        var query = new SessionsUsageQuery
        {
            StartDate = "2026-01-01", EndDate = "2026-01-31", Scope = UsageScope.Family, TimeZone = UsageTimeZoneMode.Utc,
            Sort = UsageSort.RecentlyActive, SortDescending = false, Offset = 5, Query = " x ", OverviewProjection = true
        };

        var listed = query.ToParameters();
        // Enum values go out lowercased: Utc becomes mode "utc" and SortDescending false gives
        // "asc". The family scope asks for all agents, and with no key the limit is 50.
        Assert.Equal(("utc", "family", "all", "recentlyactive", "asc", 50, "overview"),
            (listed["mode"], listed["groupBy"], listed["agentScope"], listed["sort"], listed["sortDirection"], listed["limit"], listed["projection"]));

        // Setting Key turns the request into a single-session one: limit 1 and no sort, agent
        // scope or offset, even though Offset was 5.
        var keyed = (query with { Key = "agent:main:main", Scope = UsageScope.Instance }).ToParameters();
        Assert.Equal(("instance", 1), (keyed["groupBy"], keyed["limit"]));
        Assert.False(keyed.ContainsKey("sort") || keyed.ContainsKey("agentScope") || keyed.ContainsKey("offset"));
    }

    [Fact]
    public void LocalZoneSendsIanaIdAndOffset()
    {
        // The custom zone has no daylight rules, so the Unix epoch passed below yields the fixed
        // -210 minute offset, which comes out as "UTC-3:30" with mode "specific".
        var zone = TimeZoneInfo.CreateCustomTimeZone("Test/Zone", TimeSpan.FromMinutes(-210), "Test", "Test");
        var parameters = new SessionsUsageQuery { StartDate = "a", EndDate = "b", TimeZone = UsageTimeZoneMode.Local }
            .ToParameters(zone, DateTimeOffset.UnixEpoch);

        Assert.Equal(("specific", "UTC-3:30"), (parameters["mode"], parameters["utcOffset"]));
    }
}
