/*
 * Exercises SessionsHubController end to end over SelvaViaGatewayClient and StubGateway seeded
 * with four sessions, one archived. OpenAsync connects a client, wraps it in a minimal Host,
 * activates the controller with an inline dispatcher and waits until rows may be changed. Each
 * test then drives controller methods and checks both the controller's State and what the gateway
 * now holds. Settled is awaited after mutations so the reload they schedule has finished before
 * the next step reads or changes rows.
 */
using System.Text.Json;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Sessions;
using Microsoft.UI.Xaml;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>The Sessions page's jobs through its controller, over the real client and the stand-in gateway.</summary>
public sealed class SessionsHubTests
{
    /// <summary>
    /// updatedAt values descend from Main to Daily, giving the active roster order Main, Notes,
    /// Daily; Old is archived, so it only appears when the filter includes archived sessions. Only
    /// Main has a message, which the fork and transcript search tests rely on.
    /// </summary>
    private const string Seed = """
    {
      "sessions": [
        { "key": "agent:main:main", "sessionId": "s1", "agentId": "main", "label": "Main", "updatedAt": 1700000004000,
          "messages": [ { "id": "m1", "role": "user", "text": "deploy the site tonight", "timestamp": 1700000001000 } ] },
        { "key": "agent:main:notes", "sessionId": "s2", "agentId": "main", "label": "Notes", "updatedAt": 1700000003000 },
        { "key": "agent:ops:daily", "sessionId": "s3", "agentId": "ops", "label": "Daily", "updatedAt": 1700000002000 },
        { "key": "agent:main:old", "sessionId": "s4", "agentId": "main", "label": "Old", "archived": true, "updatedAt": 1700000001000 }
      ]
    }
    """;

    /// <summary>
    /// Exposes the client and records deleted session keys; the window handle and XAML root are
    /// left empty and the navigation callbacks do nothing.
    /// </summary>
    private sealed class Host(IOperatorGatewayClient client) : ISessionsHubHost
    {
        public List<string> Deleted { get; } = [];
        public XamlRoot XamlRoot => null!;
        public nint WindowHandle => 0;
        public IOperatorGatewayClient Client => client;
        public IReadOnlyList<SessionInfo> TrackedSessions => [];
        public string GatewayName => "stand-in";
        public JsonElement? AgentsList => null;
        public ElementTheme ActualTheme => ElementTheme.Default;
        public bool ShowCompletedSessions { get; set; }
        public void SessionDeleted(string sessionKey) => Deleted.Add(sessionKey);
        public void OpenChat(string sessionKey) { }
        public void OpenSessionDashboard(string sessionKey) { }
        public void OpenConnection() { }
        public void OpenDashboard() { }
    }

    private static async Task<(StubGateway Gateway, SelvaViaGatewayClient Client, Host Host, SessionsHubController Hub)> OpenAsync(
        string? seed = Seed, int? pageSize = null)
    {
        var gateway = await StubGateway.StartAsync(seed);
        var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        var host = new Host(client);
        // The dispatcher delegate runs each action at once on the calling thread, so state updates
        // are visible to the test without a UI thread.
        var hub = new SessionsHubController(host, action => action());
        // The page size is set before Activate so the first load already uses it.
        if (pageSize is { } size) hub.SetPageSize(size);
        hub.Activate(null);
        await Settled(hub);
        return (gateway, client, host, hub);
    }

    /// <summary>Waits out the reload a gateway change event schedules, then for a roster rows may be changed on.</summary>
    private static async Task Settled(SessionsHubController hub)
    {
        // The fixed delay gives a pending reload time to start before polling CanMutateRows;
        // polling alone could pass before that reload begins.
        await Task.Delay(400);
        await Wait.Eventually(() => hub.CanMutateRows);
    }

    private static string[] Keys(SessionsHubController hub) => [.. hub.State.Rows.Select(row => row.Key)];

    private static SessionInfo Row(SessionsHubController hub, string key) => hub.State.Rows.Single(row => row.Key == key);

    /// <summary>
    /// Lists every session, archived or not, straight from the gateway and returns null once the
    /// key is gone; a limit of 100 covers the whole seed.
    /// </summary>
    private static async Task<SessionInfo?> ServerRow(IOperatorGatewayClient client, string key)
        => (await client.ListSessionsPageAsync(new SessionListQuery { Archive = SessionArchiveFilter.All, Limit = 100 }))
            .Sessions.SingleOrDefault(row => row.Key == key);

    /// <summary>
    /// Waits for the action to open its confirmation dialog, accepts it, then awaits the action so
    /// its gateway call has completed before the test checks results.
    /// </summary>
    private static async Task Confirm(SessionsHubController hub, Task action)
    {
        await Wait.Eventually(() => hub.State.Dialog is not null);
        hub.CloseDialog(true);
        await action;
    }

    [Fact]
    public async Task ReloadPagesFiltersAndGroupsTheGatewaysRoster()
    {
        var (gateway, client, _, hub) = await OpenAsync(pageSize: 2);
        await using var _g = gateway;
        await using var _c = client;

        // With a page size of 2 only the two newest active sessions load; the archived one stays
        // out under the default filter.
        Assert.Equal(["agent:main:main", "agent:main:notes"], Keys(hub));
        Assert.True(hub.State.HasMore);
        await hub.LoadMoreAsync();
        Assert.Equal(["agent:main:main", "agent:main:notes", "agent:ops:daily"], Keys(hub));

        hub.SetFilters(hub.State.Filters with { AgentId = "ops" });
        await Wait.Eventually(() => hub.State.Load == SessionsHubLoad.Loaded);
        Assert.Equal(["agent:ops:daily"], Keys(hub));

        hub.SetFilters(hub.State.Filters with { AgentId = null, Status = SessionArchiveFilter.Archived });
        await Wait.Eventually(() => hub.State.Load == SessionsHubLoad.Loaded);
        Assert.Equal(["agent:main:old"], Keys(hub));

        hub.SetFilters(hub.State.Filters with { Status = SessionArchiveFilter.All });
        hub.SetGroupBy(SessionsGroupBy.Agent);
        // Under the All filter the first page again holds two rows; two further loads bring in the
        // rest, after which grouping by agent yields the main and ops groups.
        await Wait.Eventually(() => hub.State.Load == SessionsHubLoad.Loaded && hub.State.Rows.Count == 2);
        await hub.LoadMoreAsync();
        await hub.LoadMoreAsync();
        Assert.Equal(["main", "ops"], SessionsHubProjection.Group(hub.State.Rows, hub.State.GroupBy).Select(group => group.Id).Order());
    }

    [Fact]
    public async Task RenameArchiveUndoAndDeleteReachTheGateway()
    {
        var (gateway, client, host, hub) = await OpenAsync();
        await using var _g = gateway;
        await using var _c = client;
        var restored = new List<string>();
        hub.ArchiveRestored += restored.Add;

        // The label has surrounding spaces; both the gateway and the local row must hold the
        // trimmed text.
        await hub.SaveLabelAsync(Row(hub, "agent:main:notes"), "  Meeting notes ");
        Assert.Equal("Meeting notes", (await ServerRow(client, "agent:main:notes"))!.Label);
        Assert.Equal("Meeting notes", Row(hub, "agent:main:notes").Label);
        await Settled(hub);

        await hub.ArchiveAsync(Row(hub, "agent:main:notes"), "Meeting notes");
        Assert.True((await ServerRow(client, "agent:main:notes"))!.Archived);
        Assert.DoesNotContain("agent:main:notes", Keys(hub));
        // The archive leaves a notice whose action undoes it; it is captured here because later
        // steps can replace the notice.
        var undo = Assert.IsType<SessionsHubNotice>(hub.State.Notice);
        await Settled(hub);

        // The undo action does not return a task, so the ArchiveRestored event is awaited before
        // the gateway is checked.
        undo.Action!();
        await Wait.Eventually(() => restored.Contains("agent:main:notes"));
        Assert.False((await ServerRow(client, "agent:main:notes"))!.Archived);
        Assert.Contains("agent:main:notes", Keys(hub));
        await Settled(hub);

        await Confirm(hub, hub.DeleteAsync(Row(hub, "agent:main:notes"), "Meeting notes"));
        Assert.Null(await ServerRow(client, "agent:main:notes"));
        Assert.Equal(["agent:main:notes"], host.Deleted);
        Assert.DoesNotContain("agent:main:notes", Keys(hub));
    }

    [Fact]
    public async Task AForkKeepsItsParentsMessages()
    {
        var (gateway, client, _, hub) = await OpenAsync();
        await using var _g = gateway;
        await using var _c = client;

        await Confirm(hub, hub.RunSharedActionAsync(WorkspaceSessionMenuAction.Fork, Row(hub, "agent:main:main"), "Main"));

        // The fork's key is generated, so it is found by prefix among the active sessions.
        var fork = (await client.ListSessionsPageAsync(new SessionListQuery { Limit = 100 })).Sessions.Single(row => row.Key.StartsWith("agent:main:fork-"));
        var history = await client.RequestChatHistoryAsync(fork.Key);
        Assert.Equal([("m1", "deploy the site tonight")], history.Messages.Select(message => (message.Id, message.Text)));
    }

    [Fact]
    public async Task UndoOfAnArchiveFromAReplacedConnectionChangesNothing()
    {
        var (gateway, client, _, hub) = await OpenAsync();
        await using var _g = gateway;
        await using var _c = client;
        await hub.ArchiveAsync(Row(hub, "agent:main:notes"), "Notes");
        var undo = Assert.IsType<SessionsHubNotice>(hub.State.Notice);

        // Reconnecting and calling RefreshConnection puts the earlier undo on a replaced
        // connection; running it must report the change and leave the session archived.
        await client.DisconnectAsync();
        await client.ConnectAsync();
        hub.RefreshConnection();
        await Settled(hub);
        undo.Action!();

        await Wait.Eventually(() => hub.State.Notice?.Message == LocalizationHelper.GetString("SessionConnectionChanged"));
        Assert.True((await ServerRow(client, "agent:main:notes"))!.Archived);
    }

    [Fact]
    public async Task TranscriptSearchFindsTheSessionHoldingTheMessage()
    {
        var (gateway, client, _, hub) = await OpenAsync();
        await using var _g = gateway;
        await using var _c = client;

        // The transcript search runs on the current query, so the query is set first; the result
        // arrives asynchronously.
        hub.SetSearch("deploy");
        hub.SearchTranscriptsForCurrentQuery();

        await Wait.Eventually(() => hub.State.Transcript.Result is not null);
        var hit = Assert.Single(hub.State.Transcript.Result!.Hits);
        Assert.Equal(("agent:main:main", "m1"), (hit.SessionKey, hit.MessageId));
    }

    [Fact]
    public async Task EmptyRosterReadsAsEmptyUnlessAFilterNarrowsIt()
    {
        var (gateway, client, _, hub) = await OpenAsync("{}");
        await using var _g = gateway;
        await using var _c = client;
        string Eyebrow() => SessionsHubPresentation.MastCopy(hub.State).Eyebrow;

        Assert.Equal(SessionsHubPresentation.T("HeroSessionsEmpty"), Eyebrow());

        // Filtering to archived sessions on an empty roster switches the eyebrow from the empty
        // text to the no-matches text.
        hub.SetFilters(hub.State.Filters with { Status = SessionArchiveFilter.Archived });
        await Wait.Eventually(() => hub.State.Load == SessionsHubLoad.Loaded);
        Assert.Equal(SessionsHubPresentation.T("HeroSessionsNoMatches"), Eyebrow());
    }

    [Fact]
    public async Task WorktreesAreCreatedListedRemovedAndRestored()
    {
        var (gateway, client, _, hub) = await OpenAsync();
        await using var _g = gateway;
        await using var _c = client;
        hub.SetTab(SessionsHubTab.Worktrees);
        await Wait.Eventually(() => hub.State.Worktrees.Load == SessionsHubLoad.Loaded);
        Assert.Empty(hub.State.Worktrees.Rows!);

        // The create call waits on its dialog; the test fills in repo and name through
        // UpdateDialog and accepts before awaiting the create task.
        var create = hub.CreateWorktreeAsync();
        await Wait.Eventually(() => hub.State.Dialog is not null);
        hub.UpdateDialog(dialog => dialog with { Repo = "/src/app", Name = "feature-x" });
        hub.CloseDialog(true);
        await create;
        var record = Assert.Single(hub.State.Worktrees.Rows!);
        Assert.Equal(("feature-x", "/src/app", false), (record.Name, record.RepoRoot, record.IsRemoved));

        await Confirm(hub, hub.RemoveWorktreeAsync(record));
        Assert.True(Assert.Single(hub.State.Worktrees.Rows!).IsRemoved);
        Assert.True(Assert.Single((await client.ListWorktreesAsync())!).IsRemoved);

        // The removal notice carries a restore action; once it runs, the single record returns
        // with IsRemoved false.
        hub.State.Notice!.Action!();
        await Wait.Eventually(() => hub.State.Worktrees.Rows is [{ IsRemoved: false }]);
    }
}
