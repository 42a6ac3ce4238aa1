/*
 * Runs the dashboard models against a gateway started from the Seed JSON and a connected
 * SelvaViaGatewayClient. The models get ui.Post to deliver updates, and the tests also call model
 * methods through ui.Post. Since results arrive later, each step waits with Wait.Eventually for
 * the snapshot to change. Widget documents are fetched by resolving each widget's FrameUrl against
 * the client's HTTP origin and loading it. The last test checks ProgressCardSessionIdentity alone,
 * with no gateway.
 */
using EvdeVio.Dashboards;
using SelvaVia.Shared;
using SelvaVia.Shared.Dashboards;
using Xunit;

namespace SelvaVia.Tests;

public sealed class DashboardBoardsTests
{
    /// <summary>
    /// Three sessions, but only launch and retro have boards, so notes must stay out of the
    /// gallery. Launch has two tabs at positions 0 and 1, an html widget and a session:progress
    /// plugin widget, and a progress card with two steps.
    /// </summary>
    private const string Seed = """
        {"sessions":[
          {"key":"agent:main:launch","agentId":"main","label":"Launch plan","updatedAt":1700000003000},
          {"key":"agent:main:notes","agentId":"main","label":"Notes","updatedAt":1700000002000},
          {"key":"agent:main:retro","agentId":"main","label":"Retro","updatedAt":1700000001000}],
         "boards":{
          "agent:main:launch":{"revision":1,
            "tabs":[{"tabId":"overview","title":"Overview","position":0},{"tabId":"status","title":"Status","position":1}],
            "widgets":[{"name":"plan","tabId":"overview","contentKind":"html","revision":1,"html":"<p>Plan v1</p>"},
                       {"name":"progress","tabId":"status","contentKind":"plugin","pluginKind":"session:progress","revision":1}]},
          "agent:main:retro":{"tabs":[{"tabId":"main","title":"Main"}],"widgets":[]}},
         "progressCards":{"agent:main:launch":{"revision":2,"updatedAt":1700000003000,"markdown":"Shipping",
            "steps":[{"step":"Build","status":"completed"},{"step":"Ship","status":"in_progress"}]}}}
        """;

    private static readonly BoardSessionTarget Launch = new("agent:main:launch", "main");

    private static async Task<string> LoadDocumentAsync(SelvaViaGatewayClient client, BoardWidget widget)
    {
        // The assertion makes a frame URL the policy refuses fail here rather than inside the
        // loader. The loader throws BoardWidgetDocumentException when the gateway rejects the
        // ticket.
        Assert.True(BoardWidgetUrlPolicy.TryResolveFrameUrl(widget.FrameUrl!, client.GatewayHttpOrigin!, out var frameUrl));
        return await new BoardWidgetDocumentLoader(null).LoadAsync(frameUrl, CancellationToken.None);
    }

    [Fact]
    public async Task GalleryListsTheSessionsThatHaveABoard()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        using var gallery = new DashboardGalleryModel(client, ui.Post);

        await gallery.LoadAsync("main");

        await Wait.Eventually(() => gallery.Snapshot.Status == DashboardLoadStatus.Ready);
        // notes is missing because the seed has no board for it.
        Assert.Equal(["agent:main:launch", "agent:main:retro"], gallery.Snapshot.Rows.Select(row => row.Key));
    }

    [Fact]
    public async Task BoardLoadsSwitchesTabFollowsChangesAndRetriesARejectedWidget()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        using var model = new BoardDocumentModel(client, Launch, ui.Post, (_, _) => new CancellationTokenSource());

        await model.LoadAsync();
        await Wait.Eventually(() => model.Snapshot.Status == DashboardLoadStatus.Ready);
        Assert.Equal(["overview", "status"], model.Snapshot.Board!.OrderedTabs.Select(tab => tab.TabId));
        // After loading, the active tab is overview, the one at position 0.
        Assert.Equal("overview", model.Snapshot.ActiveTabId);
        var plan = model.Snapshot.Board.Widgets.Single(widget => widget.Name == "plan");
        Assert.Equal(BoardWidgetBodyKind.Frame, BoardWidgetBodyPolicy.Resolve(plan, model.Snapshot.PluginWidgetKinds));
        Assert.Equal("<p>Plan v1</p>", await LoadDocumentAsync(client, plan));

        // The progress card is read once its tab is shown.
        ui.Post(() => model.SelectTab("status"));
        // The progress card is keyed by widget name and only reaches Ready after the status tab is
        // selected.
        await Wait.Eventually(() => model.Snapshot.ProgressCards.GetValueOrDefault("progress")?.Status == BoardProgressLoadStatus.Ready);
        Assert.Equal(["Build", "Ship"], model.Snapshot.ProgressCards["progress"].Card!.Steps.Select(step => step.Step));

        // The agent changes the widget: the board change event reloads the board.
        await client.SendWizardRequestAsync("board.update", new { sessionKey = Launch.SessionKey,
            widgets = new[] { new { name = "plan", tabId = "overview", contentKind = "html", html = "<p>Plan v2</p>" } } }, 5000);
        // board.update moves the revision from 1 to 2. The reload keeps the tab that was selected
        // before it.
        await Wait.Eventually(() => model.Snapshot.Board!.Revision == 2);
        Assert.Equal("status", model.Snapshot.ActiveTabId);

        // The ticket read before the change is rejected; the host reports it and the model reads a new one.
        var rejected = await Assert.ThrowsAsync<BoardWidgetDocumentException>(() => LoadDocumentAsync(client, plan));
        Assert.Equal(BoardWidgetDocumentFailure.Unauthorized, rejected.Failure);
        // The frame URL shown now is kept so the wait below can tell when a new ticket has
        // replaced it.
        var shown = model.Snapshot.Board!.Widgets.Single(widget => widget.Name == "plan").FrameUrl;
        ui.Post(() => model.ReportWidgetUnauthorized("plan"));
        await Wait.Eventually(() => model.Snapshot.Board!.Widgets.Single(widget => widget.Name == "plan").FrameUrl != shown);
        // A refresh that succeeds leaves no ticket failure recorded for the widget.
        Assert.Empty(model.Snapshot.TicketFailures);
        Assert.Equal("<p>Plan v2</p>", await LoadDocumentAsync(client, model.Snapshot.Board!.Widgets.Single(widget => widget.Name == "plan")));
    }

    [Fact]
    public async Task ThirdRejectionInARowStopsRefreshingUntilRetried()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        using var model = new BoardDocumentModel(client, Launch, ui.Post, (_, _) => new CancellationTokenSource());
        await model.LoadAsync();
        await Wait.Eventually(() => model.Snapshot.Status == DashboardLoadStatus.Ready);

        // Reporting MaxUnauthorizedRefreshes rejections in a row marks the widget
        // RepeatedRejection, and refreshing stops until RetryWidget is called.
        ui.Post(() => { for (var i = 0; i < BoardDocumentModel.MaxUnauthorizedRefreshes; i++) model.ReportWidgetUnauthorized("plan"); });
        await Wait.Eventually(() => model.Snapshot.TicketFailures.GetValueOrDefault("plan") == BoardWidgetTicketFailure.RepeatedRejection);

        ui.Post(() => model.RetryWidget("plan"));
        // RetryWidget clears the failure state for the widget.
        await Wait.Eventually(() => model.Snapshot.TicketFailures.IsEmpty);
    }

    /// <summary>Progress events for a global session name it bare, so its wire key carries no agent.</summary>
    [Fact]
    public void GlobalSessionsStayUnscopedAndAForeignMainAliasKeepsItsAgent()
    {
        var global = ProgressCardSessionIdentity.Resolve(new BoardSessionTarget("global", "ops"), null);
        // A bare global session keeps global as both session key and wire key, even under agent
        // ops.
        Assert.Equal(("global", "global"), (global.SessionKey, global.WireKey));

        var foreign = ProgressCardSessionIdentity.Resolve(new BoardSessionTarget("main", "ops"), new BoardSessionDefaults("main", "main", "global"));
        // With these defaults, main under agent ops resolves to the agent-scoped key
        // agent:ops:main.
        Assert.Equal("agent:ops:main", foreign.SessionKey);
    }
}
