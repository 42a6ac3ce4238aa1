/*
 * Unit tests for the pure session helpers, with no gateway involved: sorting, grouping and paging
 * in SessionsHubProjection, key parsing in SessionDisplayResolver, list query parameters,
 * checkpoint selection, run state and the main-session deletion rule. Row builds a minimal
 * SessionInfo holding only the fields a test varies.
 */
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using Xunit;

namespace SelvaVia.Tests;

public sealed class SessionsTests
{
    private static SessionInfo Row(string key, string? category = null, DateTime? updated = null, bool pinned = false, long? pinnedAt = null)
        => new() { Key = key, Category = category, UpdatedAt = updated, Pinned = pinned, PinnedAt = pinnedAt };

    [Fact]
    public void SortKeepsPinnedRowsOnTopNewestPinFirstThenColumnThenKey()
    {
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var rows = new[]
        {
            Row("d", updated: t.AddHours(1)),
            Row("c", updated: t.AddHours(3)),
            Row("b", updated: t.AddHours(1)),
            Row("p1", updated: t, pinned: true, pinnedAt: 10),
            Row("p2", updated: t, pinned: true, pinnedAt: 20),
        };

        // Pinned rows come first by PinnedAt descending (p2 at 20 before p1 at 10) although their
        // update time is oldest; the rest sort by UpdatedAt descending, and b and d, tied at one
        // hour, fall back to the key ascending, so b precedes d.
        var sorted = SessionsHubProjection.Sort(rows, SessionsSortColumn.UpdatedAt, descending: true, row => row.Key);

        Assert.Equal(["p2", "p1", "c", "b", "d"], sorted.Select(row => row.Key));
    }

    [Fact]
    public void CategoryGroupsFollowCatalogThenUncatalogedWithUngroupedLast()
    {
        var rows = new[] { Row("1", " zeta "), Row("2", "work"), Row("3", null), Row("4", "alpha"), Row("5", "zeta") };

        // Catalog categories come first in catalog order, even when empty like home; uncataloged
        // ones follow alphabetically, values are trimmed so ' zeta ' and 'zeta' share a group, and
        // the ungrouped bucket with the empty id is last.
        var groups = SessionsHubProjection.Group(rows, SessionsGroupBy.Category, ["work", "home"]);

        Assert.Equal(["work", "home", "alpha", "zeta", ""], groups.Select(group => group.Id));
        Assert.Empty(groups[1].Rows);
        Assert.Equal(["1", "5"], groups[3].Rows.Select(row => row.Key));
        Assert.True(groups[4].IsUngrouped);
    }

    [Fact]
    public void DateGroupsUseLocalDayBucketsInChronologicalOrder()
    {
        var now = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Local);
        // Times are built from a local now and converted to UTC as rows store them, so buckets
        // follow local days; a row with no update time lands in the ungrouped bucket.
        DateTime Ago(double days) => now.AddDays(-days).ToUniversalTime();
        var rows = new[] { Row("old", updated: Ago(30)), Row("none"), Row("today", updated: Ago(0.1)), Row("week", updated: Ago(3)), Row("y", updated: Ago(1)) };

        var groups = SessionsHubProjection.Group(rows, SessionsGroupBy.Date, nowLocal: now);

        Assert.Equal(["today", "yesterday", "week", "older", ""], groups.Select(group => group.Id));
        Assert.Equal("none", Assert.Single(groups[4].Rows).Key);
    }

    /// <summary>
    /// An empty list still reports one page at index 0; 51 rows in pages of 25 give 3 pages and
    /// index 7 clamps to the last, index 2, holding 1 row; a size of 0 behaves as 25; a negative
    /// index clamps to 0.
    /// </summary>
    [Theory]
    [InlineData(0, 25, 0, 0, 1, 0)]
    [InlineData(51, 25, 7, 2, 3, 1)]
    [InlineData(51, 0, 1, 1, 3, 25)]
    [InlineData(10, 10, -4, 0, 1, 10)]
    public void PageClampsToExistingPages(int count, int size, int index, int expectedIndex, int totalPages, int rowsOnPage)
    {
        var rows = Enumerable.Range(0, count).Select(i => Row(i.ToString())).ToArray();

        var (page, actualIndex, total) = SessionsHubProjection.Page(rows, index, size);

        Assert.Equal((expectedIndex, totalPages, rowsOnPage), (actualIndex, total, page.Count));
    }

    /// <summary>
    /// Only run lifecycle reasons count, and only for a tracked key; the empty key never matches
    /// even though a tracked row has it.
    /// </summary>
    [Theory]
    [InlineData("agent.run.started", "k1", true)]
    [InlineData("agent.input.settled", "k1", true)]
    [InlineData("session.patched", "k1", false)]
    [InlineData("agent.run.started", "other", false)]
    [InlineData("agent.run.started", "", false)]
    public void OnlyRunLifecycleChangesOfTrackedSessionsCount(string reason, string key, bool expected)
        => Assert.Equal(expected, SessionsHubProjection.IsTrackedRunChange(
            new SessionListChange { Reason = reason, SessionKey = key }, [Row("k1"), Row("")]));

    /// <summary>
    /// Without explicit values the agent is the second key segment, a channel is read only when a
    /// conversation kind follows it, and the classification comes from a known kind segment, with
    /// thread winning over channel. An unknown tail gives no classification, an empty agent segment
    /// gives nothing at all, and Channel and Classification set on the row override the key.
    /// </summary>
    [Theory]
    [InlineData("agent:ops:main", null, null, "ops", null, "main")]
    [InlineData("agent:main:cron:nightly", null, null, "main", null, "cron")]
    [InlineData("agent:main:telegram:direct:42", null, null, "main", "telegram", "direct")]
    [InlineData("agent:main:discord:channel:7:thread:9", null, null, "main", "discord", "thread")]
    [InlineData("agent:main:scratch", null, null, "main", null, null)]
    [InlineData("agent::x", null, null, null, null, null)]
    [InlineData("agent:main:telegram:direct:42", "sms", "custom", "main", "sms", "custom")]
    public void ResolverReadsAgentChannelAndClassificationFromRowOrKey(string key, string? channel, string? classification,
        string? agent, string? expectedChannel, string? expectedClassification)
    {
        var display = SessionDisplayResolver.Resolve(new SessionInfo { Key = key, Channel = channel, Classification = classification });

        Assert.Equal(new SessionDisplay(agent, expectedChannel, expectedClassification), display);
    }

    /// <summary>
    /// A kind read from the key, such as group or cron, wins over the row's Kind; global and dm
    /// pass through, and with neither the kind is direct.
    /// </summary>
    [Theory]
    [InlineData("agent:main:telegram:group:1", null, "group")]
    [InlineData("agent:main:x", "global", "global")]
    [InlineData("agent:main:x", "dm", "dm")]
    [InlineData("agent:main:x", null, "direct")]
    [InlineData("agent:main:cron:n", "direct", "cron")]
    public void DisplayKindPrefersBuiltInKindsThenClassification(string key, string? kind, string expected)
        => Assert.Equal(expected, SessionsHubProjection.DisplayKind(new SessionInfo { Key = key, Kind = kind }));

    [Fact]
    public void GroupingByChannelAgentAndPersonUsesResolvedValues()
    {
        var rows = new[]
        {
            new SessionInfo { Key = "agent:b:telegram:direct:1", Owner = new SessionOwnerInfo { Type = "user", Id = "u1" } },
            new SessionInfo { Key = "agent:a:main", Owner = new SessionOwnerInfo { Type = "agent" } },
        };

        // The second row has no channel segment and an agent owner, so it falls into the ungrouped
        // bucket for both Channel and Person; a user owner groups as type:id.
        Assert.Equal(["telegram", ""], SessionsHubProjection.Group(rows, SessionsGroupBy.Channel).Select(group => group.Id));
        Assert.Equal(["a", "b"], SessionsHubProjection.Group(rows, SessionsGroupBy.Agent).Select(group => group.Id));
        Assert.Equal(["user:u1", ""], SessionsHubProjection.Group(rows, SessionsGroupBy.Person).Select(group => group.Id));
    }

    [Fact]
    public void BackgroundSessionsAreHiddenUnlessShown()
    {
        var cron = new SessionInfo { Key = "agent:main:cron:nightly" };
        var flagged = new SessionInfo { Key = "agent:main:x", IsBackground = true };
        var chat = new SessionInfo { Key = "agent:main:main" };

        // A cron key or the IsBackground flag hides a row unless showBackground is set.
        Assert.Equal([false, false, true], new[] { cron, flagged, chat }.Select(row => SessionDisplayResolver.IsVisible(row, showBackground: false)));
        Assert.True(SessionDisplayResolver.IsVisible(cron, showBackground: true));
    }

    [Theory]
    [InlineData(SessionArchiveFilter.Active, 30, null)]
    [InlineData(SessionArchiveFilter.Archived, null, true)]
    [InlineData(SessionArchiveFilter.All, null, "all")]
    public void ListQuerySendsArchiveScopeAndPageSlice(SessionArchiveFilter archive, int? activeMinutes, object? archived)
    {
        // Limit 0 is sent as 50, an Offset of 0 is left out and the agent id is trimmed;
        // activeMinutes is only sent for the Active scope, while archived is true for Archived and
        // the string all for All.
        var parameters = new SessionListQuery { Archive = archive, ActiveMinutes = 30, AgentId = " ops ", Limit = 0, Offset = 0 }.ToParameters();

        Assert.Equal(activeMinutes, parameters.GetValueOrDefault("activeMinutes"));
        Assert.Equal(archived, parameters.GetValueOrDefault("archived"));
        Assert.Equal("ops", parameters["agentId"]);
        Assert.Equal(50, parameters["limit"]);
        Assert.False(parameters.ContainsKey("offset"));
    }

    [Fact]
    public void LatestCheckpointMustBeStrictlyNewest()
    {
        var t = DateTimeOffset.UnixEpoch;
        SessionCompactionCheckpoint C(string id, DateTimeOffset? at) => new() { Id = id, CreatedAt = at };

        // A checkpoint is returned only when its CreatedAt is strictly later than every other; a
        // tie or a missing time yields null.
        Assert.Equal("b", SessionCheckpointSelection.ResolveUnambiguousLatest([C("a", t), C("b", t.AddSeconds(1))])?.Id);
        Assert.Null(SessionCheckpointSelection.ResolveUnambiguousLatest([C("a", t), C("b", t)]));
        Assert.Null(SessionCheckpointSelection.ResolveUnambiguousLatest([C("a", t), C("b", null)]));
    }

    /// <summary>
    /// A running or active status, or an active run, shows as Working; timeout and killed need
    /// attention; done counts as completed only while no run is active, and no status is Ready but
    /// not completed.
    /// </summary>
    [Theory]
    [InlineData("running", null, SessionDisplayState.Working, false)]
    [InlineData("active", true, SessionDisplayState.Working, false)]
    [InlineData("timeout", null, SessionDisplayState.NeedsAttention, false)]
    [InlineData("killed", false, SessionDisplayState.NeedsAttention, false)]
    [InlineData("done", false, SessionDisplayState.Ready, true)]
    [InlineData("done", true, SessionDisplayState.Working, false)]
    [InlineData(null, null, SessionDisplayState.Ready, false)]
    public void RunStateDerivesDisplayStateFromStatusAndActiveRun(string? status, bool? active, SessionDisplayState expected, bool completed)
    {
        var row = new SessionInfo { Key = "agent:main:x", Status = status, HasActiveRun = active };
        Assert.Equal((expected, completed), (SessionRunState.GetDisplayState(row), SessionRunState.IsCompleted(row)));
    }

    [Theory]
    [InlineData("agent:main:main", null, SessionMainState.Yes)]
    [InlineData("agent:main:main", "agent:main:home", SessionMainState.No)]
    [InlineData("agent:main:home", "agent:main:home", SessionMainState.Yes)]
    [InlineData("agent:main:scratch", null, SessionMainState.No)]
    public void OnlyTheMainSessionIsRefusedDeletion(string key, string? mainKey, SessionMainState expected)
    {
        // With no main key given, agent:main:main is the main session; a given main key replaces
        // it, and Delete is refused with a reason exactly when the key is the main one.
        var state = SessionActionPlanner.ResolveMainState(key, false, mainKey, []);
        Assert.Equal(expected, state);
        Assert.Equal(expected == SessionMainState.No, SessionActionPlanner.IsAllowed(SessionActionKind.Delete, state, out var reason));
        Assert.Equal(expected == SessionMainState.No, reason is null);
    }
}
