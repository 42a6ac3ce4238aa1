/*
 * Integration tests that run the gateway client against a local StubGateway and check each feature
 * area end to end: handshake, error codes, reconnection, automations, sessions, usage, systems
 * inventory, questions and task suggestions. Each test starts a gateway, which may be seeded with
 * JSON, connects a client and then acts through raw requests or through the stores and
 * coordinators built on that client. Gateway events arrive on other threads. Tests therefore wait
 * for them with TaskCompletionSource or Wait.Eventually, and lists that collect events are locked.
 */
using System.Text.Json.Nodes;
using EvdeVio.Chat;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Cron;
using SelvaVia.Shared.Sessions;
using SelvaVia.Shared.Systems;
using SelvaVia.Shared.Usage;
using Xunit;

namespace SelvaVia.Tests;

public sealed class GatewayClientTests
{
    /// <summary>
    /// Three sessions are seeded, two for agent main and one for ops, with updatedAt falling in
    /// that order. The ops session has no totalCost. node-2 has no displayName and is disconnected,
    /// which lets tests check how missing fields are projected.
    /// </summary>
    private const string Seed = """
    {
      "mainSessionKey": "agent:main:main",
      "sessions": [
        { "key": "agent:main:main", "agentId": "main", "label": "Main", "updatedAt": 1700000003000,
          "usage": { "input": 100, "output": 40, "totalCost": 0.5 },
          "messages": [ { "id": "m1", "role": "user", "text": "deploy the site", "timestamp": 1700000001000 } ] },
        { "key": "agent:main:notes", "agentId": "main", "label": "Notes", "updatedAt": 1700000002000,
          "usage": { "input": 10, "output": 5, "totalCost": 0.25 } },
        { "key": "agent:ops:daily", "agentId": "ops", "label": "Daily", "updatedAt": 1700000001000,
          "usage": { "input": 7, "output": 3 } }
      ],
      "nodes": [
        { "nodeId": "node-1", "displayName": "Desk PC", "platform": "windows", "connected": true, "caps": ["file"], "commands": ["file.stat"] },
        { "nodeId": "node-2", "platform": "linux", "connected": false }
      ]
    }
    """;

    [Fact]
    public async Task HandshakeWaitsOutStartupAndExposesWhatTheGatewayGranted()
    {
        // The gateway starts with a 1500 ms warm-up, and ConnectAsync is expected to wait it out
        // rather than fail.
        await using var gateway = await StubGateway.StartAsync(warmupMs: 1500);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        // The handler is attached before ConnectAsync so the Connecting transition is recorded.
        var statuses = new List<ConnectionStatus>();
        client.StatusChanged += (_, status) => statuses.Add(status);

        await client.ConnectAsync();

        Assert.True(client.IsConnectedToGateway);
        Assert.True(client.HasHandshakeSnapshot);
        // Generation 1 shows that one handshake completed even though the gateway was still
        // warming up.
        Assert.Equal(1, client.ServerHandshakeGeneration);
        Assert.NotNull(client.SessionMutationConnectionEpoch);
        Assert.Contains("operator.admin", client.GrantedOperatorScopes);
        Assert.Contains("cron.list", client.AdvertisedServerMethods);
        Assert.Equal("agent:main:main", client.MainSessionKey);
        // The exact sequence proves no Error or repeated Connecting status was raised while the
        // gateway was warming up.
        Assert.Equal([ConnectionStatus.Connecting, ConnectionStatus.Connected], statuses);
    }

    [Fact]
    public async Task GatewayErrorsSurfaceAsTheCodesExceptions()
    {
        await using var gateway = await StubGateway.StartAsync(token: "secret");
        // This client sends the wrong token and is disposed in its own block before the valid
        // client connects.
        await using (var intruder = new SelvaViaGatewayClient(gateway.Url, "wrong"))
        {
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => intruder.ConnectAsync());
            // A refusal surfaces as InvalidOperationException, and the gateway's code is read back
            // through GatewayRequestErrors.Code.
            Assert.Equal("UNAUTHORIZED", GatewayRequestErrors.Code(refused));
            Assert.Equal(ConnectionStatus.Error, intruder.Status);
        }
        await using var client = new SelvaViaGatewayClient(gateway.Url, "secret");
        await client.ConnectAsync();

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendWizardRequestAsync("no.such", null, 5000));
        Assert.Equal("METHOD_NOT_FOUND", GatewayRequestErrors.Code(unknown));
        // An unknown method is recognised both by its code and by IsUnknownMethodError on the
        // message text alone.
        Assert.True(SelvaViaGatewayClient.IsUnknownMethodError(unknown.Message));
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetCronJobAsync("job-x"));
        Assert.True(CronGatewayRequests.IsJobNotFound(missing));
        var job = await client.AddCronJobDetailedAsync(new JsonObject { ["name"] = "n", ["payload"] = new JsonObject { ["kind"] = "systemEvent", ["text"] = "t" } });
        // Updating with the stale revision "rev-old" must be classed as a revision conflict and
        // not as an unknown method.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => client.UpdateCronJobDetailedAsync(job.Id, "rev-old", new JsonObject { ["name"] = "m" }));
        Assert.True(CronGatewayRequests.IsRevisionConflict(stale));
        Assert.False(SelvaViaGatewayClient.IsUnknownMethodError(stale.Message));

        await client.DisconnectAsync();
        // After DisconnectAsync the request is never sent, and that is reported by a distinct
        // exception type from a gateway rejection.
        await Assert.ThrowsAsync<GatewayRequestNotSentException>(() => client.SendWizardRequestAsync("cron.list", null, 5000));
    }

    [Fact]
    public async Task ManagerReconnectsAfterTheGatewayRestarts()
    {
        var directory = Directory.CreateTempSubdirectory("hf-registry").FullName;
        await using var gateway = await StubGateway.StartAsync();
        var port = gateway.Port;
        // The record is saved and activated through one registry, while the manager reads through
        // a second registry on the same file, so the test depends on the active gateway being
        // persisted to disk.
        var registry = new GatewayRegistry(Path.Combine(directory, "gateways.json"));
        registry.Save(new GatewayRecord { Id = "home", Url = gateway.Url, FriendlyName = "Home" });
        registry.SetActive("home");
        await using var manager = new GatewayConnectionManager(new GatewayRegistry(Path.Combine(directory, "gateways.json")));
        await manager.ConnectActiveAsync();
        var first = manager.OperatorClient!;
        var firstEpoch = first.SessionMutationConnectionEpoch;
        // RunContinuationsAsynchronously stops the test continuation from running inline on the
        // thread raising the event. TrySetResult tolerates the event firing more than once.
        var changed = new TaskCompletionSource<OperatorClientChangedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.OperatorClientChanged += (_, e) => changed.TrySetResult(e);

        await gateway.DisposeAsync();
        // Waiting until the first client sees the loss makes the manager reconnect to the
        // restarted gateway rather than the old one.
        await Wait.Eventually(() => !first.IsConnectedToGateway);
        // Reusing the captured port keeps the URL stored in the registry record valid.
        await using var restarted = await StubGateway.StartAsync(port: port);
        // The 20 second timeout bounds the manager's reconnect attempts.
        var args = await changed.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Same(first, args.OldClient);
        Assert.NotNull(args.NewClient);
        Assert.NotSame(first, args.NewClient);
        Assert.True(args.NewClient!.IsConnectedToGateway);
        // A new epoch lets session mutations tell the replacement connection apart from the old
        // one.
        Assert.NotEqual(firstEpoch, args.NewClient.SessionMutationConnectionEpoch);
        Assert.Equal(("home", "Home", RoleConnectionState.Connected),
            (manager.CurrentSnapshot.GatewayId, manager.CurrentSnapshot.GatewayName, manager.CurrentSnapshot.OperatorState));
    }

    [Fact]
    public async Task AutomationsStoreSavesListsRunsAndRemovesAJob()
    {
        await using var gateway = await StubGateway.StartAsync();
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        var cronEvents = new List<string?>();
        // The handler locks because cron events are delivered off the test thread.
        client.CronEventReceived += (_, payload) => { lock (cronEvents) cronEvents.Add(payload.GetProperty("action").GetString()); };
        using var ui = new UiThread();
        // The store gets the agent id, a factory for the current client, the UI dispatcher and a
        // delay function. Every delay the store asks for lasts 20 ms, whatever length it requests.
        using var store = new AutomationsStore("main", () => client, ui.Post, (_, ct) => Task.Delay(20, ct));
        // Store calls go through ui.Run so they execute on the same thread that ui.Post dispatches
        // to.
        await ui.Run(() => { store.Refresh(); return Task.FromResult(0); });
        await Wait.Eventually(() => store.State.Connected && store.State.CanManage);

        var form = CronJobForm.CreateDefault("main") with { Name = "Inbox digest", PayloadText = "Summarise the inbox" };
        // A null second argument saves a new job, and the result must be the Saved case carrying
        // the created job.
        var saved = Assert.IsType<AutomationsSaveResult.Saved>(await ui.Run(() => store.SaveAsync(form, null)));
        await Wait.Eventually(() => store.State.Jobs.Any(job => job.Id == saved.Job.Id && job.Name == "Inbox digest"));

        await ui.Run(async () => { await store.RunNowAsync(saved.Job.Id); return 0; });
        var runs = await client.ListCronRunsAsync(new CronRunsQuery { JobId = saved.Job.Id });
        // The single run records the job's payload text as its summary.
        Assert.Equal("Summarise the inbox", Assert.Single(runs.Entries).Summary);
        await Wait.Eventually(() => !store.State.RunningJobIds.Contains(saved.Job.Id));

        await ui.Run(async () => { await store.RemoveAsync(saved.Job.Id); return 0; });
        await Wait.Eventually(() => store.State.Jobs.Count == 0);
        Assert.Empty((await client.ListCronJobsAsync(new CronListQuery { AgentId = "main" })).Jobs);
        await Wait.Eventually(() => { lock (cronEvents) return cronEvents.Contains("removed"); });
        // The order must be exactly added, started, finished, removed. The wait above is needed
        // first because removal is announced asynchronously.
        lock (cronEvents) Assert.Equal(["added", "started", "finished", "removed"], cronEvents);
    }

    [Fact]
    public async Task SessionsHubProjectsTheListedPageAndFollowsPatches()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        var updated = new TaskCompletionSource<SessionInfo[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var changed = new TaskCompletionSource<SessionListChange>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.SessionsUpdated += (_, sessions) => updated.TrySetResult(sessions);
        client.SessionListChanged += (_, change) => changed.TrySetResult(change);

        // With Limit 2 and three sessions, the page has more: TotalCount is 3 and NextOffset is 2,
        // the index of the first unread session.
        var page = await client.ListSessionsPageAsync(new SessionListQuery { IncludeUnknown = true, Limit = 2 });
        Assert.True(page.HasMore);
        Assert.Equal((3, 2), (page.TotalCount, page.NextOffset));
        // Sorting by UpdatedAt with true puts main (…3000) before notes (…2000), with the label
        // falling back to the key. Grouping by agent yields one group because the ops session fell
        // outside the two-row page.
        var groups = SessionsHubProjection.Group(
            SessionsHubProjection.Sort(page.Sessions, SessionsSortColumn.UpdatedAt, true, s => s.Label ?? s.Key), SessionsGroupBy.Agent);
        Assert.Equal(["agent:main:main", "agent:main:notes"], Assert.Single(groups).Rows.Select(s => s.Key));
        // 140 is the seeded input of 100 plus output of 40.
        Assert.Equal(140, page.Sessions[0].TotalTokens);

        var before = SessionsHubProjection.LiveSignature(page.Sessions);
        // The patch is sent as a raw request, and the client is expected to push both the
        // refreshed list and a change naming the key and the reason "patch".
        await client.SendWizardRequestAsync("sessions.patch", new { key = "agent:main:notes", label = "Renamed" }, 5000);
        var sessions = await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Renamed", sessions.Single(s => s.Key == "agent:main:notes").Label);
        var change = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("agent:main:notes", "patch"), (change.SessionKey, change.Reason));
        // Only main-agent sessions are compared because the page held only those, so the rename
        // alone must alter the live signature.
        Assert.NotEqual(before, SessionsHubProjection.LiveSignature(sessions.Where(s => s.AgentId == "main")));
    }

    [Fact]
    public async Task UsageIsComputedFromTheGatewaySessions()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        var query = new SessionsUsageQuery { StartDate = "2023-11-01", EndDate = "2023-11-30", AgentId = "main" };

        // For agent main, input is 100 + 10 = 110, output is 40 + 5 = 45 and the total is 155
        // tokens. Cost is 0.5 + 0.25 = 0.75. The ops session is excluded by AgentId.
        var result = await client.GetSessionsUsageAsync(query, 10_000, CancellationToken.None);

        Assert.True(result.IsOk);
        Assert.Equal((110L, 45L, 155L), (result.Value!.Totals.Input, result.Value.Totals.Output, result.Value.Totals.TotalTokens));
        Assert.Equal(0.75, result.Value.Totals.TotalCost, 6);
        Assert.Equal(["agent:main:main", "agent:main:notes"], result.Value.Sessions.Select(s => s.Key));
        Assert.Equal(UsageReadStatus.Ok, (await client.GetProviderUsageAsync(10_000, CancellationToken.None)).Status);
        await client.DisconnectAsync();
        // Once disconnected, a usage read reports a Disconnected status instead of throwing.
        Assert.Equal(UsageReadStatus.Disconnected, (await client.GetSessionsUsageAsync(query, 10_000, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task SystemsInventoryReadsNodesAndTreatsMissingMethodsAsAbsent()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        var inventoryEvents = new List<string>();
        client.SystemsInventoryChanged += (_, name) => { lock (inventoryEvents) inventoryEvents.Add(name); };
        var systems = SystemsGatewayClient.For(client);

        var inventory = await systems.LoadInventoryAsync(CancellationToken.None);
        // Environments and system info come back null with null errors, so methods the gateway
        // lacks are treated as absent rather than as failures.
        Assert.Null(inventory.Environments);
        Assert.Null(inventory.SystemInfo);
        Assert.Equal((null, null), (inventory.Errors.Nodes, inventory.Errors.SystemInfo));
        // The connected flag becomes IsOnline, and node-2's missing displayName stays null.
        Assert.Equal([("node-1", "Desk PC", true), ("node-2", null, false)],
            inventory.Nodes.Select(n => (n.NodeId, n.DisplayName, n.IsOnline)));

        Assert.True((await client.NodeRenameAsync("node-2", "Build box")).Success);
        // Renaming an unknown node reports Success false instead of throwing.
        Assert.False((await client.NodeRenameAsync("node-9", "Nobody")).Success);
        Assert.Equal("Build box", (await systems.ReadNodesAsync(CancellationToken.None)).Single(n => n.NodeId == "node-2").DisplayName);
        // A rename also pushes a node.changed inventory event, which arrives asynchronously.
        await Wait.Eventually(() => { lock (inventoryEvents) return inventoryEvents.Contains("node.changed"); });
    }

    [Fact]
    public async Task AQuestionRaisedAtTheGatewayIsAnsweredThroughTheChatCoordinator()
    {
        await using var gateway = await StubGateway.StartAsync();
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var coordinator = new ChatQuestionCoordinator(client);
        coordinator.Start();
        // The coordinator is started and refreshed before the question is raised so that it tracks
        // the gateway's question events.
        await coordinator.RefreshAsync();

        var asked = await client.SendWizardRequestAsync("question.ask", new JsonObject
        {
            ["sessionKey"] = "agent:main:main",
            ["agentId"] = "main",
            ["questions"] = new JsonArray(new JsonObject
            {
                ["questionId"] = "pick_branch",
                ["question"] = "Which branch?",
                ["options"] = new JsonArray(new JsonObject { ["label"] = "main" }, new JsonObject { ["label"] = "dev" }),
            }),
        }, 5000);
        var id = asked.GetProperty("id").GetString()!;
        await Wait.Eventually(() => coordinator.Snapshot().Prompts.Any(p => p.Request.Id == id && p.Request.Status == "pending"));
        // Answers are keyed by questionId, and each question maps to an array of the chosen option
        // labels.
        await coordinator.SubmitAsync("agent:main:main", "main", id, new Dictionary<string, string[]> { ["pick_branch"] = ["dev"] });

        Assert.Equal("answered", Assert.Single(coordinator.Snapshot().Prompts).Request.Status);
        var atGateway = await client.SendWizardRequestAsync("question.get", new { id }, 5000);
        Assert.Equal(("answered", "dev"), (atGateway.GetProperty("status").GetString(), atGateway.GetProperty("answers").GetProperty("pick_branch")[0].GetString()));
        // An answered question is terminal, so resolving it again throws. An unknown id throws a
        // separate unavailable exception.
        await Assert.ThrowsAsync<GatewayQuestionAlreadyTerminalException>(() => client.ResolveQuestionAsync(id, null));
        await Assert.ThrowsAsync<GatewayQuestionUnavailableException>(() => client.GetQuestionAsync("q-none"));
    }

    [Fact]
    public async Task TaskSuggestionsAreListedAcceptedAndDismissedThroughTheChatCoordinator()
    {
        // task-2 carries no agentId, and createdAt puts task-1 ahead of task-2.
        const string seed = """
        { "taskSuggestions": [
          { "id": "task-1", "title": "Fix the flaky test", "prompt": "Make the upload test deterministic", "tldr": "flaky test",
            "cwd": "/repo", "sessionKey": "agent:main:main", "agentId": "main", "createdAt": 1700000002000 },
          { "id": "task-2", "title": "Tidy the README", "prompt": "Shorten the README", "tldr": "docs",
            "cwd": "/repo", "sessionKey": "agent:main:main", "createdAt": 1700000001000 } ] }
        """;
        await using var gateway = await StubGateway.StartAsync(seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var coordinator = new ChatTaskSuggestionCoordinator(new ChatTaskSuggestionGateway(client));
        coordinator.Start();
        await Wait.Eventually(() => coordinator.Snapshot().Cards.Count == 2);
        // The pattern asserts that both accept and dismiss are allowed and that no administrator
        // is required for this connection.
        Assert.True(coordinator.Snapshot() is { CanAccept: true, CanDismiss: true, AdministratorRequired: false });

        // Accepting with "local" starts a new session under agent main. That session's only
        // message is the suggestion's prompt.
        await coordinator.AcceptAsync(new GatewayTaskAcceptance("task-1", "local"));
        var started = coordinator.Snapshot().Cards.Single(card => card.Suggestion.Id == "task-1").StartedKey;
        Assert.StartsWith("agent:main:task-", started);
        Assert.Equal("Make the upload test deterministic", Assert.Single((await client.RequestChatHistoryAsync(started!)).Messages).Text);

        await coordinator.DismissAsync("task-2");
        await Wait.Eventually(() => coordinator.Snapshot().Cards.Count == 0);
        // The list call takes the task connection epoch. After one accept and one dismiss the
        // gateway holds no suggestions, so accepting also removed task-1.
        Assert.Empty((await client.ListTaskSuggestionsAsync(client.TaskConnectionEpoch!.Value)).Suggestions);
    }
}
