using EvdeVio.Chat;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using EvdeVio.Presentation;
using EvdeVio.Services;
using SelvaVia.Chat;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>Chat with an agent: the gateway chat provider, the composer and placement over the real client and the stand-in gateway.</summary>
public sealed class ChatWithAnAgentTests
{
    private const string Seed = """
        {
          "mainSessionKey": "agent:main:main",
          "agents": [{ "id": "main", "name": "Main", "workspace": "/home/me/work" }],
          "environments": [{ "id": "local", "type": "local", "label": "This computer", "status": "available" }],
          "models": [{ "id": "gpt-5", "name": "GPT-5", "provider": "openai" }, { "id": "sonnet", "name": "Sonnet", "provider": "anthropic" }],
          "sessions": [
            { "key": "agent:main:main", "agentId": "main", "label": "Main chat", "updatedAt": 1700000000000,
              "messages": [{ "id": "m1", "role": "user", "text": "hi", "timestamp": 1 }, { "id": "m2", "role": "assistant", "text": "hello", "timestamp": 2 }] },
            { "key": "agent:main:other", "agentId": "main", "label": "Other", "updatedAt": 1600000000000 }
          ]
        }
        """;

    private sealed class Chat : IAsyncDisposable
    {
        private Chat(StubGateway gateway, SelvaViaGatewayClient client)
        {
            Gateway = gateway;
            Client = client;
            Provider.Attach(client);
            Provider.Changed += (_, args) => Latest = args.Snapshot;
        }

        public StubGateway Gateway { get; }
        public SelvaViaGatewayClient Client { get; }
        public GatewayChatDataProvider Provider { get; } = new();
        public ChatDataSnapshot? Latest { get; private set; }

        public static async Task<Chat> StartAsync(string seed = Seed)
        {
            var gateway = await StubGateway.StartAsync(seed);
            var client = new SelvaViaGatewayClient(gateway.Url);
            await client.ConnectAsync();
            return new Chat(gateway, client);
        }

        public ChatTimelineState Timeline(string key) => Latest!.Timelines[key];

        public ChatComposerSession Composer() =>
            new ChatComposerFactory(new InlineDispatcher(), new SettingsStore(new SettingsManager()), new SandboxStatusStore())
                .Create(Provider, new ChatComposerHostActions(), initialSpeakerMuted: false);

        public async Task<string[]> HistoryAsync(string key) =>
            (await Client.RequestChatHistoryAsync(key)).Messages.Select(message => $"{message.Role}:{message.Text}").ToArray();

        public async ValueTask DisposeAsync()
        {
            Provider.Attach(null);
            await Client.DisposeAsync();
            await Gateway.DisposeAsync();
        }
    }

    private static ChatComposerInputs Inputs(ChatThread thread) => new(thread, "connected");

    [Fact]
    public async Task LoadListsTheSessionsAndTheMainSessionsHistory()
    {
        await using var chat = await Chat.StartAsync();

        var snapshot = await chat.Provider.LoadAsync();

        Assert.Equal(["agent:main:main", "agent:main:other"], snapshot.Threads.Select(thread => thread.Id));
        Assert.Equal("Main chat", snapshot.Threads[0].Title);
        Assert.Equal("agent:main:main", snapshot.DefaultThreadId);
        Assert.Equal(["hi", "hello"], snapshot.Timelines["agent:main:main"].Entries.Select(item => item.Text));
        Assert.True(snapshot.ComposeTarget.IsReady);
    }

    [Fact]
    public async Task ASentMessageStreamsItsReplyIntoTheTimelineThenJoinsTheHistory()
    {
        await using var chat = await Chat.StartAsync(Seed.Replace("\"mainSessionKey\"", "\"chatReplyMs\": 400, \"mainSessionKey\""));
        await chat.Provider.LoadAsync();

        await chat.Provider.SendMessageAsync("agent:main:main", "good morning");

        await Wait.Eventually(() => chat.Timeline("agent:main:main").Entries.LastOrDefault() is { IsStreaming: true, Text: "good m" });
        await Wait.Eventually(() => chat.Timeline("agent:main:main") is { TurnActive: false } timeline
            && timeline.Entries.Last() is { IsStreaming: false, Text: "good morning", Kind: ChatTimelineItemKind.AssistantMessage });
        Assert.Equal(["user:hi", "assistant:hello", "user:good morning", "assistant:good morning"], await chat.HistoryAsync("agent:main:main"));
    }

    [Fact]
    public async Task StopEndsTheRunningReply()
    {
        await using var chat = await Chat.StartAsync(Seed.Replace("\"mainSessionKey\"", "\"chatReplyMs\": 30000, \"mainSessionKey\""));
        await chat.Provider.LoadAsync();
        await chat.Provider.SendMessageAsync("agent:main:other", "long task");
        await Wait.Eventually(() => chat.Timeline("agent:main:other").Entries.LastOrDefault()?.IsStreaming == true);

        await chat.Provider.StopResponseAsync("agent:main:other");

        await Wait.Eventually(() => !chat.Timeline("agent:main:other").TurnActive);
        Assert.False(chat.Timeline("agent:main:other").Entries.Last().IsStreaming);
        Assert.Equal(["user:long task"], await chat.HistoryAsync("agent:main:other"));
    }

    [Fact]
    public async Task TheComposerPatchesTheSessionsModelAndThinkingLevel()
    {
        await using var chat = await Chat.StartAsync();
        var snapshot = await chat.Provider.LoadAsync();
        using var composer = chat.Composer();
        composer.ApplyInputs(Inputs(snapshot.Threads[1]));

        await composer.Controller.SetModelAsync("openai/gpt-5");
        await composer.Controller.SetThinkingLevelAsync("high");

        var session = (await chat.Client.ListSessionsPageAsync(new SessionListQuery())).Sessions.Single(row => row.Key == "agent:main:other");
        Assert.Equal(("openai/gpt-5", "high"), (session.Model, session.ThinkingLevel));
        Assert.Equal("high", chat.Latest!.Threads.Single(thread => thread.Id == "agent:main:other").ThinkingLevel);
    }

    [Fact]
    public async Task DeletingAThreadDeletesItsSession()
    {
        await using var chat = await Chat.StartAsync();
        await chat.Provider.LoadAsync();

        await chat.Provider.DeleteThreadAsync("agent:main:other");

        Assert.DoesNotContain("agent:main:other", chat.Latest!.Threads.Select(thread => thread.Id));
        Assert.DoesNotContain("agent:main:other", (await chat.Client.ListSessionsPageAsync(new SessionListQuery())).Sessions.Select(row => row.Key));
    }

    [Fact]
    public async Task TheComposerSendsTheTrimmedTextAndNothingWhenItIsBlank()
    {
        await using var chat = await Chat.StartAsync();
        var snapshot = await chat.Provider.LoadAsync();
        using var composer = chat.Composer();
        composer.ApplyInputs(Inputs(snapshot.Threads[1]));

        composer.ViewModel.SetText("  \r\n ");
        Assert.False(await composer.Controller.SendAsync());
        composer.ViewModel.SetText("  line one\r\nline two ");
        Assert.True(await composer.Controller.SendAsync());

        Assert.Equal("", composer.ViewModel.Text);
        await Wait.Eventually(() => !chat.Timeline("agent:main:other").TurnActive);
        Assert.Equal(["user:line one\nline two", "assistant:line one\nline two"], await chat.HistoryAsync("agent:main:other"));
    }

    [Fact]
    public async Task ASendWhileDisconnectedKeepsTheTextAndShowsWhy()
    {
        await using var chat = await Chat.StartAsync();
        var snapshot = await chat.Provider.LoadAsync();
        using var composer = chat.Composer();
        composer.ApplyInputs(Inputs(snapshot.Threads[0]));
        await chat.Gateway.DisposeAsync();
        await Wait.Eventually(() => !chat.Client.IsConnectedToGateway);

        composer.ViewModel.SetText("are you there?");
        Assert.False(await composer.Controller.SendAsync());

        Assert.Equal("are you there?", composer.ViewModel.Text);
        Assert.NotNull(composer.ViewModel.Error);
    }

    [Fact]
    public async Task ANewChatIsCreatedAtThePlacementChosenThenSent()
    {
        await using var chat = await Chat.StartAsync();
        await chat.Provider.LoadAsync();
        using var composer = chat.Composer();
        var draft = ChatDraft.Create("main");
        composer.ApplyInputs(new ChatComposerInputs(new ChatThread { Id = draft.Key, AgentId = "main" }, "connected",
            CanChangeSessionOptions: true, PlacementDraft: draft, ShowPlacementPickers: true, PlacementTargetIsNew: true,
            PlacementTargetIsEmpty: true, PlacementHistoryReady: true, PlacementRequiresCreation: true));
        await Wait.Eventually(() => composer.Placement!.State.Selection is { Environment.IsLocal: true });
        Assert.Equal("work", composer.Placement!.State.Selection!.Workspace.Label);
        await composer.Controller.SetThinkingLevelAsync("low");

        composer.ViewModel.SetText("start here");
        Assert.True(await composer.Controller.SendAsync());

        Assert.Equal(draft.Key, draft.GatewaySessionKey);
        var described = await chat.Client.SendWizardRequestAsync("sessions.describe", new Dictionary<string, object?> { ["key"] = draft.Key }, 5000);
        Assert.Equal("/home/me/work", described.GetProperty("session").GetProperty("cwd").GetString());
        Assert.Equal("low", described.GetProperty("session").GetProperty("thinkingLevel").GetString());
        Assert.Equal("user:start here", (await chat.HistoryAsync(draft.Key))[0]);
    }

    [Fact]
    public async Task ANewChatIsNotSentBeforeAPlacementIsKnown()
    {
        await using var chat = await Chat.StartAsync();
        await chat.Provider.LoadAsync();
        using var composer = chat.Composer();
        var draft = ChatDraft.Create("main");
        composer.ApplyInputs(new ChatComposerInputs(new ChatThread { Id = draft.Key, AgentId = "main" }, "connected",
            CanChangeSessionOptions: true, PlacementDraft: draft, PlacementTargetIsNew: true,
            PlacementTargetIsEmpty: true, PlacementHistoryReady: true, PlacementRequiresCreation: true));

        composer.ViewModel.SetText("start here");
        Assert.False(await composer.Controller.SendAsync());

        Assert.Null(draft.GatewaySessionKey);
        Assert.Equal(ChatPlacementError.NotReady, composer.Placement!.State.Error);
        Assert.DoesNotContain(draft.Key, (await chat.Client.ListSessionsPageAsync(new SessionListQuery())).Sessions.Select(row => row.Key));
    }

    [Fact]
    public async Task AskSelvaViaAnswersThroughTheSystemAgentChat()
    {
        await using var chat = await Chat.StartAsync();
        var conversation = new AskSelvaViaConversation(() => chat.Client, () => "gateway");
        await using var provider = new AskSelvaViaChatDataProvider(conversation, kind => kind.ToString(), _ => null!);
        ChatDataSnapshot? latest = null;
        provider.Changed += (_, args) => latest = args.Snapshot;
        await conversation.OnConnectionChangedAsync(helperIsVisible: true);

        await provider.SendMessageAsync(AskSelvaViaChatDataProvider.ThreadId, "how do I add a model?");

        await Wait.Eventually(() => latest?.Timelines[AskSelvaViaChatDataProvider.ThreadId].Entries
            .Any(item => item is { Kind: ChatTimelineItemKind.AssistantMessage, Text: "how do I add a model?" }) == true);
        Assert.Equal("Ask SelvaVia", (await provider.LoadAsync()).Threads.Single().Title);
    }

    private static ReactorRoot MountRoot(Chat chat, ChatComposerSession composer, string? threadId = null) =>
        new(() => Factories.Component<SelvaViaReactorChatRoot, SelvaViaReactorChatRootProps>(new SelvaViaReactorChatRootProps(chat.Provider, composer, threadId)));

    private static string? TextOf(ReactorRoot root, string id) => (root.Tree.FindById(id) as TextBlockElement)?.Text;

    private static bool Shows(ReactorRoot root, string id, string text) =>
        root.Tree.FindById(id)?.Descendants().OfType<TextBlockElement>().Any(block => block.Text == text) == true;

    /// <summary>
    /// The root's timeline rows and cards read WinUI statics (font weights and families), which need
    /// Windows: rendered here, the root shows threads with no entries.
    /// </summary>
    [Fact]
    public async Task TheRootShowsTheThreadWithItsFilesPillAndStartsANewChatAtTheChosenPlacement()
    {
        await using var chat = await Chat.StartAsync(Seed.Replace("\"label\": \"Other\",", """
            "label": "Other", "files": [{ "path": "/home/me/work/a.txt", "relativePath": "a.txt", "size": 3 }, { "path": "/home/me/work/docs/b.md" }],
            """));
        using var composer = chat.Composer();
        using var root = MountRoot(chat, composer, "agent:main:other");
        await Wait.Eventually(() => TextOf(root, "ChatTitle") == "Other" && TextOf(root, "ChatFilesPillCount") == "2" && root.Tree.FindById("ChatSend") is not null);

        await root.Tree.FindById("ChatNewThread")!.Click();

        await Wait.Eventually(() => TextOf(root, "ChatTitle") == "New chat" && root.Tree.FindById("ChatFilesPill") is null
            && root.Tree.FindById("ChatPlacementButton")?.Descendants().OfType<TextBlockElement>().Any(text => text.Text == "This computer · work") == true);
    }

    /// <summary>
    /// The environment picker's rows (WinUI) choose through SelectEnvironment. The root is unmounted before the send, as it
    /// cannot render the timeline's rows here.
    /// </summary>
    [Fact]
    public async Task TheRootSendsANewChatToTheNodeEnvironmentChosen()
    {
        await using var chat = await Chat.StartAsync(Seed.Replace("\"environments\": [", """
            "nodes": [{ "nodeId": "pi", "displayName": "Pi", "platform": "linux", "connected": true }],
            "environments": [{ "id": "node:pi", "type": "node", "label": "Pi", "status": "available", "sessionHost": true, "workerSlots": { "available": 1 } },
            """));
        using var composer = chat.Composer();
        using (var root = MountRoot(chat, composer))
        {
            await Wait.Eventually(() => root.Tree.FindById("ChatNewThread") is not null);
            await root.Tree.FindById("ChatNewThread")!.Click();
            await Wait.Eventually(() => Shows(root, "ChatEnvironmentButton", "This computer"));

            composer.Placement!.SelectEnvironment("node:pi");
            await Wait.Eventually(() => Shows(root, "ChatEnvironmentButton", "Pi"));
        }
        composer.ViewModel.SetText("run there");
        Assert.True(await composer.Controller.SendAsync());

        var key = composer.ViewModel.Inputs!.PlacementDraft!.Key;
        var described = await chat.Client.SendWizardRequestAsync("sessions.describe", new Dictionary<string, object?> { ["key"] = key }, 5000);
        Assert.Equal("pi", described.GetProperty("session").GetProperty("placement").GetProperty("deviceId").GetString());
        Assert.Equal("user:run there", (await chat.HistoryAsync(key))[0]);
    }
}
