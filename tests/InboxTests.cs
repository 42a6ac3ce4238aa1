using EvdeVio.Presentation;
using EvdeVio.Services;
using EvdeVio.ViewModels;
using SelvaVia.Shared;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>The notifications inbox through InboxFeed, InboxGatewaySource and InboxProjection, over the real client and the stand-in gateway.</summary>
public sealed class InboxTests
{
    private sealed class Dispatcher(UiThread thread) : IUiDispatcher
    {
        public bool HasThreadAccess => false;

        public bool TryEnqueue(Action callback)
        {
            thread.Post(callback);
            return true;
        }
    }

    private const string Seed = """
        { "sessions": [ { "key": "agent:main:main", "agentId": "main" } ],
          "approvals": [ { "id": "a1", "kind": "exec", "request": { "command": "rm -rf build", "sessionKey": "agent:main:main" } } ],
          "cronJobs": [ { "id": "j1", "name": "Nightly backup", "enabled": true,
                          "state": { "lastRunStatus": "error", "lastError": "disk full", "lastRunAtMs": 1700000000000 } } ] }
        """;

    private static InboxEntry? Entry(InboxFeed feed, InboxEntryKind kind) => feed.Snapshot.Entries.FirstOrDefault(entry => entry.Kind == kind);

    [Fact]
    public async Task InboxShowsTheGatewaysApprovalAndAutomationFailureDismissesOneAndActsOnTheOther()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        using var source = new InboxGatewaySource(new Dispatcher(ui), useTimer: false);
        var notifications = new AppNotificationService();
        var feed = new InboxFeed(notifications, source);
        ui.Post(() => source.AttachClient(client));

        await Wait.Eventually(() => Entry(feed, InboxEntryKind.Approval) is not null && Entry(feed, InboxEntryKind.Error) is not null);
        var approval = Entry(feed, InboxEntryKind.Approval)!;
        var failure = Entry(feed, InboxEntryKind.Error)!;
        Assert.Equal(("rm -rf build", InboxCategory.Approvals), (approval.GatewayItem!.Label, approval.Category));
        Assert.Equal(("Nightly backup", "disk full", InboxCategory.Automations), (failure.GatewayItem!.Label, failure.GatewayItem.Detail, failure.Category));
        Assert.Equal((2, InboxBadgeTone.Warning), (feed.Snapshot.Badge.Count, feed.Snapshot.Badge.Tone));

        ui.Post(() => feed.Dismiss(approval.Id));
        await Wait.Eventually(() => Entry(feed, InboxEntryKind.Approval) is null);
        Assert.Equal(failure.Id, Assert.Single(feed.Snapshot.Entries).Id);

        var routes = new List<string>();
        InboxItemViewModel.From(failure, DateTimeOffset.UtcNow).OpenAction(routes.Add, () => routes.Add("dashboard"));
        Assert.Equal(["cron"], routes);
        // A gateway item has no native action to navigate.
        Assert.False(await feed.NavigateNotificationAsync(failure.Id, (_, _) => Task.FromResult(true)));
    }

    [Fact]
    public async Task ApprovalResolvedOnTheGatewayLeavesTheInboxAndItsChatSessionIsTheSecondaryRoute()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        using var source = new InboxGatewaySource(new Dispatcher(ui), useTimer: false);
        var feed = new InboxFeed(new AppNotificationService(), source);
        ui.Post(() => source.AttachClient(client));
        await Wait.Eventually(() => Entry(feed, InboxEntryKind.Approval) is not null);

        var row = InboxItemViewModel.From(Entry(feed, InboxEntryKind.Approval)!, DateTimeOffset.UtcNow);
        Assert.True(row.HasCountdown);
        Assert.Equal(AppNotificationActionRoutes.Chat("agent:main:main"), row.SecondaryActionRoute);

        await client.SendWizardRequestAsync("exec.approval.resolve", new { id = "a1", decision = "allow-once" }, 5000);
        await Wait.Eventually(() => Entry(feed, InboxEntryKind.Approval) is null);
    }

    [Fact]
    public async Task ASignedOutModelProviderRaisesTheModelSignInItemThatOpensTheModelPage()
    {
        await using var gateway = await StubGateway.StartAsync("""
            { "modelProviders": [ { "provider": "openai", "displayName": "OpenAI", "apiKeySupported": true, "authStatus": "missing" },
                                  { "provider": "anthropic", "apiKeySupported": true } ] }
            """);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        using var source = new InboxGatewaySource(new Dispatcher(ui), useTimer: false);
        var feed = new InboxFeed(new AppNotificationService(), source);
        ui.Post(() => source.AttachClient(client));

        await Wait.Eventually(() => feed.Snapshot.Entries.Any(entry => entry.GatewayItem?.Kind == InboxGatewayItemKind.ModelAuth));
        var entry = Assert.Single(feed.Snapshot.Entries);
        Assert.Equal(("OpenAI", "openai", "missing"), (entry.GatewayItem!.Label, entry.GatewayItem.ModelAuth!.Provider, entry.GatewayItem.ModelAuth.Status));
        var routes = new List<string>();
        InboxItemViewModel.From(entry, DateTimeOffset.UtcNow).OpenAction(routes.Add, () => routes.Add("dashboard"));
        Assert.Equal(["model"], routes);
    }

    [Fact]
    public async Task AskingAboutAnItemPutsTheQuestionIntoTheGatewaysMainSession()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        Assert.False(InboxChatPrompt.TrySend(null, client, "why?", out var none));
        Assert.Null(none);

        await client.ConnectAsync();
        var failure = InboxProjection.Classify(InboxGatewayItems.BuildCron(
            System.Text.Json.JsonDocument.Parse("""{ "jobs": [ { "id": "j1", "name": "Nightly backup", "state": { "lastRunStatus": "error" } } ] }""").RootElement,
            true, 1700000000000).Single());
        var question = InboxItemViewModel.From(failure, DateTimeOffset.UtcNow).AskQuestion;

        Assert.True(InboxChatPrompt.TrySend(null, client, question, out var sessionKey));
        Assert.Equal("agent:main:main", sessionKey);
        await Wait.Eventually(() => client.RequestChatHistoryAsync("agent:main:main").Result.Messages.Any(m => m.Role == "user" && m.Text == question));
        Assert.Contains("Nightly backup", question);
    }
}
