/*
 * Integration tests of the chat layer over a real SelvaViaGatewayClient and a StubGateway started
 * from a JSON seed. They drive GatewayChatDataProvider for loading, sending, stopping, deleting
 * and permissions, and ChatComposerSession for model, thinking level, text and placement.
 * AskSelvaViaConversation is driven for the system agent, and a mounted Reactor root for what the
 * view shows. The nested Chat fixture owns the gateway, the client and the provider, and it
 * records every snapshot the provider raises. Tests read results either from that latest snapshot
 * or by asking the gateway again through the client. Seed variants are made by replacing a piece
 * of the text that occurs once with extra JSON followed by that same piece.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using EvdeVio.Chat;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using EvdeVio.Presentation;
using EvdeVio.Services;
using SelvaVia.Chat;
using SelvaVia.Shared;
using SelvaVia.Shared.ExecApprovals;
using SelvaVia.Shared.Sessions;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>Chat with an agent: the gateway chat provider, the composer and placement over the real client and the stand-in gateway.</summary>
public sealed class ChatWithAnAgentTests
{
    /// <summary>
    /// One agent with a workspace, a local environment, two models and two sessions; only the main
    /// session has messages, and mainSessionKey makes it the default thread.
    /// </summary>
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

    /// <summary>
    /// Construction attaches the provider to the client and subscribes to Changed before any load,
    /// so Latest always holds the snapshot raised most recently.
    /// </summary>
    private sealed class Chat : IAsyncDisposable
    {
        private Chat(StubGateway gateway, SelvaViaGatewayClient client)
        {
            Gateway = gateway;
            Client = client;
            Provider.Attach(client);
            // Latest stays null until the provider raises Changed, so code that reads Latest! has
            // to load or wait first.
            Provider.Changed += (_, args) => Latest = args.Snapshot;
        }

        public StubGateway Gateway { get; }
        public SelvaViaGatewayClient Client { get; }
        public GatewayChatDataProvider Provider { get; } = new();
        public ChatDataSnapshot? Latest { get; private set; }

        /// <summary>
        /// The client is connected before the fixture is built, so the provider is attached to a
        /// live connection.
        /// </summary>
        public static async Task<Chat> StartAsync(string seed = Seed)
        {
            var gateway = await StubGateway.StartAsync(seed);
            var client = new SelvaViaGatewayClient(gateway.Url);
            await client.ConnectAsync();
            return new Chat(gateway, client);
        }

        /// <summary>
        /// Reads the latest snapshot by key, so a missing snapshot or timeline throws.
        /// </summary>
        public ChatTimelineState Timeline(string key) => Latest!.Timelines[key];

        /// <summary>
        /// Each call builds a new composer on an InlineDispatcher, with new settings and sandbox
        /// stores and empty host actions, bound to the fixture's provider; the caller disposes it.
        /// </summary>
        public ChatComposerSession Composer() =>
            new ChatComposerFactory(new InlineDispatcher(), new SettingsStore(new SettingsManager()), new SandboxStatusStore())
                .Create(Provider, new ChatComposerHostActions(), initialSpeakerMuted: false);

        /// <summary>
        /// Reads the history from the gateway rather than from the provider, as "role:text"
        /// strings, so tests compare what the gateway actually stored.
        /// </summary>
        public async Task<string[]> HistoryAsync(string key) =>
            (await Client.RequestChatHistoryAsync(key)).Messages.Select(message => $"{message.Role}:{message.Text}").ToArray();

        public async ValueTask DisposeAsync()
        {
            // Attach(null) detaches the provider before the client it used is disposed; the
            // gateway is disposed last.
            Provider.Attach(null);
            await Client.DisposeAsync();
            await Gateway.DisposeAsync();
        }
    }

    /// <summary>
    /// Inputs for an existing thread in the "connected" state, with every other option left at its
    /// default.
    /// </summary>
    private static ChatComposerInputs Inputs(ChatThread thread) => new(thread, "connected");

    [Fact]
    public async Task LoadListsTheSessionsAndTheMainSessionsHistory()
    {
        await using var chat = await Chat.StartAsync();

        var snapshot = await chat.Provider.LoadAsync();

        // Both seeded sessions become threads, but only the main session's history is loaded into
        // a timeline.
        Assert.Equal(["agent:main:main", "agent:main:other"], snapshot.Threads.Select(thread => thread.Id));
        Assert.Equal("Main chat", snapshot.Threads[0].Title);
        Assert.Equal("agent:main:main", snapshot.DefaultThreadId);
        Assert.Equal(["hi", "hello"], snapshot.Timelines["agent:main:main"].Entries.Select(item => item.Text));
        Assert.True(snapshot.ComposeTarget.IsReady);
    }

    [Fact]
    public async Task ASentMessageStreamsItsReplyIntoTheTimelineThenJoinsTheHistory()
    {
        // The gateway answers by echoing the message; chatReplyMs spreads the reply over 400 ms,
        // so the partial text "good m" can be observed.
        await using var chat = await Chat.StartAsync(Seed.Replace("\"mainSessionKey\"", "\"chatReplyMs\": 400, \"mainSessionKey\""));
        await chat.Provider.LoadAsync();

        await chat.Provider.SendMessageAsync("agent:main:main", "good morning");

        // The first wait sees a streaming entry part-way through; the second sees the turn end
        // with the full text as a final AssistantMessage.
        await Wait.Eventually(() => chat.Timeline("agent:main:main").Entries.LastOrDefault() is { IsStreaming: true, Text: "good m" });
        await Wait.Eventually(() => chat.Timeline("agent:main:main") is { TurnActive: false } timeline
            && timeline.Entries.Last() is { IsStreaming: false, Text: "good morning", Kind: ChatTimelineItemKind.AssistantMessage });
        // The gateway history then holds the new exchange after the seeded pair.
        Assert.Equal(["user:hi", "assistant:hello", "user:good morning", "assistant:good morning"], await chat.HistoryAsync("agent:main:main"));
    }

    [Fact]
    public async Task StopEndsTheRunningReply()
    {
        // A 30-second reply keeps the turn active until it is stopped.
        await using var chat = await Chat.StartAsync(Seed.Replace("\"mainSessionKey\"", "\"chatReplyMs\": 30000, \"mainSessionKey\""));
        await chat.Provider.LoadAsync();
        await chat.Provider.SendMessageAsync("agent:main:other", "long task");
        await Wait.Eventually(() => chat.Timeline("agent:main:other").Entries.LastOrDefault()?.IsStreaming == true);

        await chat.Provider.StopResponseAsync("agent:main:other");

        await Wait.Eventually(() => !chat.Timeline("agent:main:other").TurnActive);
        Assert.False(chat.Timeline("agent:main:other").Entries.Last().IsStreaming);
        // After the stop, the gateway history holds only the user message, so the partial reply is
        // not stored.
        Assert.Equal(["user:long task"], await chat.HistoryAsync("agent:main:other"));
    }

    [Fact]
    public async Task ApprovalsPendingBeforeConnectAndRaisedLaterReachThePermissionsListAndTheChatsPrompt()
    {
        // One exec approval is seeded before the client connects; the presentation store is
        // attached to the same client as the provider.
        await using var chat = await Chat.StartAsync(Seed.Replace("\"mainSessionKey\"",
            "\"approvals\": [{ \"id\": \"a1\", \"kind\": \"exec\", \"request\": { \"command\": \"ls\", \"sessionKey\": \"agent:main:main\" } }], \"mainSessionKey\""));
        var permissions = new ExecApprovalsPresentationStore();
        permissions.Attach(chat.Client);
        await chat.Provider.LoadAsync();
        // Both the permissions list and the main timeline must see the approval, and the timeline
        // shows its command as an entry after the history.
        await Wait.Eventually(() => permissions.Pending.Count == 1 && chat.Timeline("agent:main:main").PendingPermission?.PermissionRequestId == "a1");
        Assert.Equal(["hi", "hello", "ls"], chat.Timeline("agent:main:main").Entries.Select(item => item.Text));

        // A second approval is raised after connecting, and its id is read from the response.
        var id = (await chat.Client.SendWizardRequestAsync("exec.approval.request",
            new { request = new { command = "rm -rf build", sessionKey = "agent:main:main" } }, 5000)).GetProperty("id").GetString();
        // The newest pending approval becomes the timeline's PendingPermission.
        await Wait.Eventually(() => permissions.Pending.Count == 2 && chat.Timeline("agent:main:main").PendingPermission?.PermissionRequestId == id);
        Assert.Equal(["ls", "rm -rf build"], permissions.Pending.Select(approval => approval.Command));

        await chat.Provider.RespondToPermissionAsync("agent:main:main", id, "deny");
        // After the deny, the timeline has no pending permission, even though a1 is still listed.
        await Wait.Eventually(() => permissions.Pending.Count == 1 && chat.Timeline("agent:main:main").PendingPermission is null);
    }

    [Fact]
    public async Task ApprovalCardsOfferTheDecisionsTheirApprovalAllows()
    {
        // The seeded exec approval allows only deny; a selvavia approval is then raised that
        // allows the default decisions.
        await using var chat = await Chat.StartAsync(Seed.Replace("\"mainSessionKey\"", """
            "approvals": [{ "id": "a1", "kind": "exec", "request": { "command": "ls", "sessionKey": "agent:main:main", "allowedDecisions": ["deny"] } }], "mainSessionKey"
            """));
        await chat.Provider.LoadAsync();
        await chat.Client.SendWizardRequestAsync("selvavia.approval.request", new { request = new { command = "restart", title = "Restart", description = "Restart the gateway",
            proposalHash = "h1", sessionKey = "agent:main:main", allowedDecisions = ChatPermissionActionKeys.ExecApprovalDefaults } }, 5000);

        await Wait.Eventually(() => chat.Timeline("agent:main:main").Entries.Count(item => item.PermissionRequestId is not null) == 2);
        // Each card offers exactly its approval's allowed decisions, and the later card's text is
        // its title rather than its command.
        Assert.Equal(["ls: deny", "Restart: allow-once deny"], chat.Timeline("agent:main:main").Entries
            .Where(item => item.PermissionRequestId is not null).Select(item => $"{item.Text}: {string.Join(" ", item.PermissionActions!)}"));
    }

    [Fact]
    public async Task TheComposerPatchesTheSessionsModelAndThinkingLevel()
    {
        await using var chat = await Chat.StartAsync();
        var snapshot = await chat.Provider.LoadAsync();
        using var composer = chat.Composer();
        // Threads[1] is the seeded "agent:main:other" session.
        composer.ApplyInputs(Inputs(snapshot.Threads[1]));

        // The model is chosen by a selection id in provider/model form.
        await composer.Controller.SetModelAsync("openai/gpt-5");
        await composer.Controller.SetThinkingLevelAsync("high");

        // The gateway's session row shows both patches, and the provider's thread also reports the
        // new level.
        var session = (await chat.Client.ListSessionsPageAsync(new SessionListQuery())).Sessions.Single(row => row.Key == "agent:main:other");
        Assert.Equal(("openai", "gpt-5", "high"), (session.Provider, session.Model, session.ThinkingLevel));
        Assert.Equal("high", chat.Latest!.Threads.Single(thread => thread.Id == "agent:main:other").ThinkingLevel);
    }

    [Fact]
    public async Task DeletingAThreadDeletesItsSession()
    {
        await using var chat = await Chat.StartAsync();
        await chat.Provider.LoadAsync();

        await chat.Provider.DeleteThreadAsync("agent:main:other");

        // The deleted thread is gone from Latest as soon as the call returns, and from the
        // gateway's session list.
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

        // Only spaces and line breaks: SendAsync returns false and nothing is sent.
        composer.ViewModel.SetText("  \r\n ");
        Assert.False(await composer.Controller.SendAsync());
        // Surrounding whitespace is trimmed and CRLF becomes LF in what is sent; a successful send
        // clears the text box.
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
        // Disposing the gateway drops the connection; the test waits until the client notices
        // before sending.
        await chat.Gateway.DisposeAsync();
        await Wait.Eventually(() => !chat.Client.IsConnectedToGateway);

        composer.ViewModel.SetText("are you there?");
        // The failed send keeps the typed text and sets an Error.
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
        // A draft for agent main; its key is used as the thread id before any gateway session
        // exists.
        var draft = ChatDraft.Create("main");
        // The inputs mark the target as a new, empty thread whose session must be created before
        // the first send, with the placement pickers shown.
        composer.ApplyInputs(new ChatComposerInputs(new ChatThread { Id = draft.Key, AgentId = "main" }, "connected",
            CanChangeSessionOptions: true, PlacementDraft: draft, ShowPlacementPickers: true, PlacementTargetIsNew: true,
            PlacementTargetIsEmpty: true, PlacementHistoryReady: true, PlacementRequiresCreation: true));
        // The placement resolves on its own to the local environment; the workspace label is the
        // last segment of /home/me/work.
        await Wait.Eventually(() => composer.Placement!.State.Selection is { Environment.IsLocal: true });
        Assert.Equal("work", composer.Placement!.State.Selection!.Workspace.Label);
        // The thinking level is set before the session exists and is applied when the session is
        // created.
        await composer.Controller.SetThinkingLevelAsync("low");

        composer.ViewModel.SetText("start here");
        Assert.True(await composer.Controller.SendAsync());

        // After the send, the draft's gateway key equals its own key, so the session was created
        // under that key.
        Assert.Equal(draft.Key, draft.GatewaySessionKey);
        var described = await chat.Client.SendWizardRequestAsync("sessions.describe", new Dictionary<string, object?> { ["key"] = draft.Key }, 5000);
        // The created session takes its cwd from the agent's workspace and keeps the level "low",
        // and its history starts with the sent text.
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
        // The same inputs without ShowPlacementPickers, and the send follows at once, without
        // waiting for a placement selection.
        composer.ApplyInputs(new ChatComposerInputs(new ChatThread { Id = draft.Key, AgentId = "main" }, "connected",
            CanChangeSessionOptions: true, PlacementDraft: draft, PlacementTargetIsNew: true,
            PlacementTargetIsEmpty: true, PlacementHistoryReady: true, PlacementRequiresCreation: true));

        composer.ViewModel.SetText("start here");
        // The send is refused, the draft stays unbound, the placement reports NotReady, and no
        // session appears on the gateway.
        Assert.False(await composer.Controller.SendAsync());

        Assert.Null(draft.GatewaySessionKey);
        Assert.Equal(ChatPlacementError.NotReady, composer.Placement!.State.Error);
        Assert.DoesNotContain(draft.Key, (await chat.Client.ListSessionsPageAsync(new SessionListQuery())).Sessions.Select(row => row.Key));
    }

    [Fact]
    public async Task AskSelvaViaAnswersThroughTheSystemAgentChat()
    {
        await using var chat = await Chat.StartAsync();
        // The conversation is built around the fixture's client and starts only once it is told
        // that the helper is visible.
        var conversation = new AskSelvaViaConversation(() => chat.Client, () => "gateway");
        await using var provider = new AskSelvaViaChatDataProvider(conversation, kind => kind.ToString(), _ => null!);
        ChatDataSnapshot? latest = null;
        provider.Changed += (_, args) => latest = args.Snapshot;
        await conversation.OnConnectionChangedAsync(helperIsVisible: true);

        await provider.SendMessageAsync(AskSelvaViaChatDataProvider.ThreadId, "how do I add a model?");

        // The system agent's reply echoes the question into the single fixed thread.
        await Wait.Eventually(() => latest?.Timelines[AskSelvaViaChatDataProvider.ThreadId].Entries
            .Any(item => item is { Kind: ChatTimelineItemKind.AssistantMessage, Text: "how do I add a model?" }) == true);
        Assert.Equal("Ask SelvaVia", (await provider.LoadAsync()).Threads.Single().Title);
    }

    /// <summary>
    /// The root shows tool entries as ToolResultCard, whose full output loads in the panel through the timeline's
    /// LoadToolOutputAsync (the provider's loader); the cards read WinUI statics, so the output operation is driven here.
    /// </summary>
    [Fact]
    public async Task ASeededToolCallIsShownWithItsPreviewAndItsFullOutputLoads()
    {
        // Three hundred lines make the output longer than the timeline's 1000-character preview,
        // so the full text can only come from the loader.
        var lines = Enumerable.Range(1, 300).Select(line => $"file-{line}.txt").ToArray();
        // The $$ raw string interpolates with {{...}}, joining the lines with an escaped \n that
        // becomes a real line break once the JSON is parsed.
        await using var chat = await Chat.StartAsync(Seed.Replace("\"label\": \"Other\",", $$"""
            "label": "Other", "sessionId": "sess-other", "messages": [
              { "id": "m1", "role": "user", "text": "list the files" },
              { "id": "m2", "role": "assistant", "text": "", "content": [{ "type": "toolCall", "id": "call-1", "name": "bash", "arguments": { "command": "ls" } }] },
              { "id": "m3", "role": "toolResult", "content": [{ "type": "toolResult", "toolCallId": "call-1", "text": "{{string.Join("\\n", lines)}}" }] },
              { "id": "m4", "role": "assistant", "text": "300 files" }],
            """));
        await chat.Provider.LoadAsync();

        await chat.Provider.LoadHistoryAsync("agent:main:other");

        var entries = chat.Timeline("agent:main:other").Entries;
        // The tool call entry has empty text, and the toolResult message m3 is merged into it
        // instead of becoming an entry of its own.
        Assert.Equal(["list the files", "", "300 files"], entries.Select(entry => entry.Text));
        var tool = entries[1];
        Assert.Equal((ChatTimelineItemKind.ToolCall, "bash", "ls", ChatToolCallStatus.Success), (tool.Kind, tool.ToolName, (string?)tool.ToolArgs?["command"], tool.ToolResult));
        // The result reference points back to message m3, the session id and the call id.
        Assert.Equal(new ChatToolResultReference("m3", true, null, "sess-other", "call-1"), tool.ToolResultReference);
        Assert.Equal(1000, tool.ToolOutput!.Length);
        var profile = chat.Provider.ToolDetailsProfile;
        // The request identifies the output by thread, connection epoch, entry id, call id,
        // session id and message id, and carries the provider's details profile.
        var request = new ChatToolOutputRequest("agent:main:other", 0, 0, chat.Provider.ToolOutputConnectionEpoch!.Value, tool.Id, null,
            "call-1", "sess-other", "m3", profile);
        using var operation = new ChatToolOutputOperation();
        operation.SetTarget(request, chat.Provider.ToolOutputLoader);
        // The operation is targeted and then loaded with the same request and loader, and Snapshot
        // reads the full, untruncated output back under that profile.
        await operation.LoadAsync(request, chat.Provider.ToolOutputLoader);
        Assert.Equal(new ChatToolOutputResult(ChatToolOutputStatus.Loaded, string.Join("\n", lines)), operation.Snapshot(request, chat.Provider.ToolOutputLoader, profile).Result);
    }

    /// <summary>
    /// The root shows these steps as ReactorAskSelvaViaCards, which read the UI thread's dispatcher (Windows only), so
    /// the walk is driven here through the conversation calls the cards make.
    /// </summary>
    [Fact]
    public async Task AnAskSelvaViaStepIsContinuedAnsweredInSecretAndCancelled()
    {
        // The seed enables wizard cancel and defines three steps: an action with a message, a
        // sensitive text step, and a final action.
        await using var chat = await Chat.StartAsync(Seed.Replace("\"mainSessionKey\"", """
            "capabilities": ["selvavia-chat-wizard-cancel"],
            "systemAgentSteps": [{ "id": "open", "type": "action", "message": "Open the provider's page" },
              { "id": "key", "type": "text", "sensitive": true }, { "id": "test", "type": "action" }],
            "mainSessionKey"
            """));
        var conversation = new AskSelvaViaConversation(() => chat.Client, () => "gateway");
        await conversation.OnConnectionChangedAsync(helperIsVisible: true);

        await conversation.SendMessageAsync("set up my AI");
        // The first step, an action with a message, is reported as External.
        Assert.Equal(("open", SystemAgentChatStepKind.External), (conversation.Snapshot().Step?.Id, conversation.Snapshot().Step?.Kind));
        Assert.True(await conversation.ContinueStepAsync("open"));
        // After the first step is continued, the sensitive step asks for secret input, and the
        // next message is sent as its answer.
        Assert.True(AskSelvaViaChatDataProvider.ShowsSecretInput(conversation.Snapshot()));
        Assert.True(await conversation.SendMessageAsync("sk-secret"));
        Assert.True(conversation.Snapshot() is { Step.Id: "test", CanCancelStep: true });
        Assert.True(await conversation.CancelStepAsync("test"));

        Assert.Null(conversation.Snapshot().Step);
        Assert.Equal("Cancelled.", conversation.Snapshot().Entries.Last().Text);
        // Cancelling clears the step and adds "Cancelled.", and the secret answer appears in no
        // entry's text.
        Assert.DoesNotContain(conversation.Snapshot().Entries, entry => entry.Text.Contains("sk-secret"));
    }

    /// <summary>
    /// Mounts SelvaViaReactorChatRoot over the fixture's provider and the given composer, opening
    /// the given thread when one is passed.
    /// </summary>
    private static ReactorRoot MountRoot(Chat chat, ChatComposerSession composer, string? threadId = null) =>
        new(() => Factories.Component<SelvaViaReactorChatRoot, SelvaViaReactorChatRootProps>(new SelvaViaReactorChatRootProps(chat.Provider, composer, threadId)));

    /// <summary>
    /// The text of the element with that id when it is a TextBlockElement, otherwise null.
    /// </summary>
    private static string? TextOf(ReactorRoot root, string id) => (root.Tree.FindById(id) as TextBlockElement)?.Text;

    /// <summary>
    /// True when some text block under the element with that id shows exactly the given text.
    /// </summary>
    private static bool Shows(ReactorRoot root, string id, string text) =>
        root.Tree.FindById(id)?.Descendants().OfType<TextBlockElement>().Any(block => block.Text == text) == true;

    /// <summary>
    /// The root's timeline rows and cards read WinUI statics (font weights and families), which need
    /// Windows: rendered here, the root shows threads with no entries.
    /// </summary>
    [Fact]
    public async Task TheRootShowsTheThreadWithItsFilesPillAndStartsANewChatAtTheChosenPlacement()
    {
        // Adds two files to the Other session; the pill counts both, including the one that has
        // only a path.
        await using var chat = await Chat.StartAsync(Seed.Replace("\"label\": \"Other\",", """
            "label": "Other", "files": [{ "path": "/home/me/work/a.txt", "relativePath": "a.txt", "size": 3 }, { "path": "/home/me/work/docs/b.md" }],
            """));
        using var composer = chat.Composer();
        using var root = MountRoot(chat, composer, "agent:main:other");
        await Wait.Eventually(() => TextOf(root, "ChatTitle") == "Other" && TextOf(root, "ChatFilesPillCount") == "2" && root.Tree.FindById("ChatSend") is not null);

        await root.Tree.FindById("ChatNewThread")!.Click();

        // After New chat, the files pill is gone and the placement button shows the environment
        // and workspace labels.
        await Wait.Eventually(() => TextOf(root, "ChatTitle") == "New chat" && root.Tree.FindById("ChatFilesPill") is null
            && root.Tree.FindById("ChatPlacementButton")?.Descendants().OfType<TextBlockElement>().Any(text => text.Text == "This computer · work") == true);
    }

    /// <summary>
    /// The rows' markdown reads the code font, a WinUI FontFamily (Windows only): the test hands ChatVisuals an uninitialised one so the
    /// root renders its rows here. The handler's WinUI mount (ChatTailPositioner on the ItemsView) is checked by reading.
    /// </summary>
    [Fact]
    public async Task TheTranscriptsScrollControllerAnchorsTheMessagesAndFollowsANewReply()
    {
        // Sets the private static code font through reflection to an uninitialised FontFamily;
        // being static, the value stays set for the rest of the test process.
        typeof(ChatVisuals).GetField("s_codeFontFamily", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, RuntimeHelpers.GetUninitializedObject(typeof(Microsoft.UI.Xaml.Media.FontFamily)));
        await using var chat = await Chat.StartAsync();
        using var composer = chat.Composer();
        using var root = MountRoot(chat, composer);
        ChatScrollControllerElement? Transcript() => root.Tree.Descendants().OfType<ChatScrollControllerElement>().SingleOrDefault();
        // The two seeded messages become two rows, each anchored with its row index and text
        // preview.
        await Wait.Eventually(() => Transcript() is { ItemCount: 2 });
        Assert.Equal(["0:hi", "1:hello"], Transcript()!.HistoryAnchors.Select(anchor => $"{anchor.RowIndex}:{anchor.Preview}"));

        composer.ViewModel.SetText("good morning");
        Assert.True(await composer.Controller.SendAsync());

        // After the send, the new message and its echoed reply are appended as anchors 2 and 3.
        await Wait.Eventually(() => Transcript() is { ItemCount: 4 } transcript
            && transcript.HistoryAnchors.Select(anchor => $"{anchor.RowIndex}:{anchor.Preview}").SequenceEqual(["0:hi", "1:hello", "2:good morning", "3:good morning"]));
    }

    [Fact]
    public async Task ASessionCreatedUnderAnotherIsItsChild()
    {
        await using var chat = await Chat.StartAsync();
        await chat.Provider.LoadAsync();

        // Creating a session with a parentSessionKey places it under the main session, and the
        // provider lists it without another LoadAsync.
        await chat.Client.SendWizardRequestAsync("sessions.create",
            new Dictionary<string, object?> { ["key"] = "agent:main:helper", ["parentSessionKey"] = "agent:main:main" }, 5000);

        await Wait.Eventually(() => chat.Latest!.Threads.Any(thread => thread.Id == "agent:main:helper"));
        // Only the new session names the main session as its parent.
        Assert.Equal(["agent:main:helper"], chat.Latest!.Threads.Where(thread => thread.ParentSessionKey == "agent:main:main").Select(thread => thread.Id));
    }

    [Fact]
    public async Task ASessionFileLoadsItsContentAndAFileNoLongerThereIsMissing()
    {
        await using var chat = await Chat.StartAsync(Seed.Replace("\"label\": \"Other\",", """
            "label": "Other", "files": [{ "path": "/home/me/work/a.txt", "content": "alpha" }, { "path": "/home/me/work/gone.txt", "exists": false }],
            """));
        await chat.Provider.LoadAsync();
        // Requests a file of the Other session by its full path, with its file name as the display
        // name.
        Task<ChatWorkspaceFileResult> Load(string path) =>
            chat.Provider.LoadWorkspaceFileAsync(new ChatWorkspaceFileRequest("agent:main:other", path, Path.GetFileName(path)), default);

        Assert.Equal(new ChatWorkspaceFileResult(ChatWorkspaceFileStatus.Loaded, "alpha"), await Load("/home/me/work/a.txt"));
        // A file seeded with "exists": false is reported as Missing.
        Assert.Equal(ChatWorkspaceFileStatus.Missing, (await Load("/home/me/work/gone.txt")).Status);
    }

    /// <summary>
    /// The root shows the reasoning picker with the levels Resolve finds and hands on the profile's default as the level
    /// of a session with none stored; the picker itself reads WinUI statics, which end the test host here.
    /// </summary>
    [Fact]
    public async Task AModelPickedGivesItsSessionTheReasoningLevelsAndDefaultOfItsThinkingProfile()
    {
        // The openai model gains a thinking profile with the levels low and high, and high as its
        // default.
        await using var chat = await Chat.StartAsync(Seed.Replace("\"provider\": \"openai\" }", """
            "provider": "openai", "thinkingProfile": { "levels": [{ "id": "low", "label": "Low" }, { "id": "high", "label": "High" }], "default": "high" } }
            """));
        var snapshot = await chat.Provider.LoadAsync();
        using var composer = chat.Composer();
        composer.ApplyInputs(Inputs(snapshot.Threads[1]));

        await composer.Controller.SetModelAsync(snapshot.ModelChoices![0].SelectionId);

        var thread = chat.Latest!.Threads.Single(thread => thread.Id == "agent:main:other");
        var profile = ChatThinkingProfile.Resolve(thread, chat.Latest.ModelChoices);
        Assert.Equal(["low:Low", "high:High"], profile!.Levels!.Value.Select(level => $"{level.Id}:{level.Label}"));
        // The session stores no level of its own, so the default comes only from the resolved
        // profile.
        Assert.Equal((null, "high"), (thread.ThinkingLevel, profile.Default));
    }

    /// <summary>
    /// After a reconnect the App attaches the provider to its new client and WorkspaceChatView.Mount builds a new composer,
    /// as here. The environment picker's rows (WinUI) choose through SelectEnvironment. The root is unmounted before the
    /// send, as it cannot render the timeline's rows here.
    /// </summary>
    [Fact]
    public async Task AfterAReconnectTheRootSendsANewChatToTheNodeEnvironmentChosen()
    {
        // The seed adds a connected node and puts a node environment before the local one in the
        // environment list.
        await using var chat = await Chat.StartAsync(Seed.Replace("\"environments\": [", """
            "nodes": [{ "nodeId": "pi", "displayName": "Pi", "platform": "linux", "connected": true }],
            "environments": [{ "id": "node:pi", "type": "node", "label": "Pi", "status": "available", "sessionHost": true, "workerSlots": { "available": 1 } },
            """));
        // The original client is disposed and a new client is connected and attached to the same
        // provider, as after a reconnect.
        await chat.Client.DisposeAsync();
        await using var client = new SelvaViaGatewayClient(chat.Gateway.Url);
        await client.ConnectAsync();
        chat.Provider.Attach(client);
        using var composer = chat.Composer();
        // The root is disposed at the end of this block, before the send.
        using (var root = MountRoot(chat, composer))
        {
            await Wait.Eventually(() => root.Tree.FindById("ChatNewThread") is not null);
            await root.Tree.FindById("ChatNewThread")!.Click();
            await Wait.Eventually(() => Shows(root, "ChatEnvironmentButton", "This computer"));

            // Choosing the node environment changes the environment button's text to "Pi".
            composer.Placement!.SelectEnvironment("node:pi");
            await Wait.Eventually(() => Shows(root, "ChatEnvironmentButton", "Pi"));
        }
        composer.ViewModel.SetText("run there");
        Assert.True(await composer.Controller.SendAsync());

        // The key comes from the draft the composer received through the root's New chat action.
        var key = composer.ViewModel.Inputs!.PlacementDraft!.Key;
        var described = await client.SendWizardRequestAsync("sessions.describe", new Dictionary<string, object?> { ["key"] = key }, 5000);
        // The session's placement names the node as its device.
        Assert.Equal("pi", described.GetProperty("session").GetProperty("placement").GetProperty("deviceId").GetString());
        Assert.Equal("run there", (await client.RequestChatHistoryAsync(key)).Messages[0].Text);
    }
}
