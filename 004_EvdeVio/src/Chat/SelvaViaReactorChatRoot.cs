using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Chat;
using SelvaVia.Shared;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Chat;

/// <summary>
/// The chat: the provider's threads, the selected thread's timeline and its permission prompt, and
/// the composer with the model and thinking-level pickers. A new chat starts as a draft whose
/// placement is chosen in the placement picker; its session is created on the first send.
/// </summary>
public sealed class SelvaViaReactorChatRoot : Component<SelvaViaReactorChatRootProps>
{
    private static string T(string key, string fallback) => ChatMarkdownPresentation.Localized(key, fallback);

    public override Element Render()
    {
        var provider = Props.Provider;
        var session = Props.ComposerSession;
        var (snapshot, setSnapshot) = UseState<ChatDataSnapshot?>(null, compare: false);
        var (selected, setSelected) = UseState<string?>(Props.InitialThreadId);
        var (draft, setDraft) = UseState<ChatDraft?>(null);
        var (_, setRevision) = UseState(0L);
        var revision = UseRef(0L);
        void Refresh() => setRevision(++revision.Current);

        UseEffect(() =>
        {
            void OnChanged(object? sender, ChatDataChangedEventArgs args) => setSnapshot(args.Snapshot);
            provider.Changed += OnChanged;
            session.ViewModel.Changed += Refresh;
            if (session.Placement is { } placement) placement.Changed += Refresh;
            _ = LoadAsync();
            async Task LoadAsync()
            {
                try { setSnapshot(await provider.LoadAsync()); }
                catch (Exception error) when (error is InvalidOperationException or TimeoutException) { session.ViewModel.SetError(error.Message); }
            }
            return () =>
            {
                provider.Changed -= OnChanged;
                session.ViewModel.Changed -= Refresh;
                if (session.Placement is { } placement) placement.Changed -= Refresh;
            };
        });

        // A draft ends once its first message is sent and its session listed; the thread then shows as any other.
        if (draft is { IsCompleted: true } && snapshot?.Threads.Any(thread => thread.Id == draft.Key) == true)
        {
            setSelected(draft.Key);
            setDraft(null);
        }
        var threadId = draft?.Key ?? (snapshot?.Threads.Any(thread => thread.Id == selected) == true ? selected : snapshot?.DefaultThreadId);
        var thread = draft is not null
            ? new ChatThread { Id = draft.Key, AgentId = draft.AgentId }
            : snapshot?.Threads.FirstOrDefault(item => item.Id == threadId);
        var timeline = threadId is not null && snapshot?.Timelines.TryGetValue(threadId, out var state) == true ? state : null;
        var connected = snapshot?.ConnectionStatus == "Connected";

        UseEffect(() =>
        {
            if (thread is null) return;
            session.ApplyInputs(draft is not null
                ? new ChatComposerInputs(thread, connected ? "connected" : "disconnected", CanChangeSessionOptions: true,
                    PlacementDraft: draft, ShowPlacementPickers: true, PlacementTargetIsNew: true, PlacementTargetIsEmpty: true,
                    PlacementHistoryReady: true, PlacementRequiresCreation: true)
                : new ChatComposerInputs(thread, connected ? "connected" : "disconnected", IsVisible: snapshot!.ComposeTarget.IsReady));
        }, thread, connected, draft);

        UseEffect(() =>
        {
            if (draft is null && threadId is not null && timeline?.HistoryLoaded != true && provider is GatewayChatDataProvider gateway)
                _ = gateway.LoadHistoryAsync(threadId);
        }, threadId);

        return HStack(12,
            ThreadList(snapshot, threadId, draft, setSelected, setDraft),
            thread is null || snapshot is null
                ? TextBlock(connected ? T("Chat_NoThreads", "No chats yet.") : T("Chat_Disconnected", "Not connected to a gateway."))
                    .AutomationId("ChatEmpty")
                : VStack(8,
                    Header(thread, snapshot, draft),
                    Transcript(timeline),
                    Composer(timeline)));
    }

    private Element ThreadList(ChatDataSnapshot? snapshot, string? current, ChatDraft? draft, Action<string?> select, Action<ChatDraft?> setDraft)
    {
        var rows = (snapshot?.Threads ?? []).Select(thread =>
            (Element?)Button(thread.Id == current ? "• " + thread.DisplayTitle : thread.DisplayTitle, () =>
            {
                setDraft(null);
                select(thread.Id);
            }).AutomationId("ChatThread_" + thread.Id));
        Element? newChat = Props.Provider.PlacementGateway is null ? null
            : Button(T("Chat_NewChat", "New chat"), () =>
            {
                var agentId = snapshot?.Threads.FirstOrDefault(thread => thread.Id == current)?.AgentId ?? snapshot?.ComposeTarget.AgentId ?? "main";
                setDraft(ChatDraft.Create(agentId));
            }).AutomationId("ChatNewThread");
        Element? delete = current is null || draft is not null ? null
            : Button(T("Chat_DeleteThread", "Delete chat"), () => Props.Provider.DeleteThreadAsync(current)).AutomationId("ChatDeleteThread");
        return VStack(4, [newChat, .. rows, delete]);
    }

    private Element Header(ChatThread thread, ChatDataSnapshot snapshot, ChatDraft? draft)
    {
        var controller = Props.ComposerSession.Controller;
        var models = snapshot.ModelChoices ?? [];
        var model = draft is not null ? draft.Model : thread.Model;
        Element? modelPicker = models.Count == 0 ? null
            : ComboBox([.. models.Select(ChatModelLabels.BuildMenuLabel)], models.ToList().FindIndex(choice => choice.SelectionId == model || choice.Id == model),
                index => _ = controller.SetModelAsync(models[index].SelectionId)).AutomationId("ChatModelPicker");
        var levels = ChatThinkingProfile.Resolve(thread, models)?.Levels ?? (snapshot.ThinkingLevels is { } listed ? [.. listed] : null);
        var level = draft is not null ? draft.ThinkingLevel : thread.ThinkingLevel;
        Element? thinkingPicker = levels is not { Length: > 0 } options ? null
            : ComboBox([.. options.Select(option => option.Label)], options.ToList().FindIndex(option => option.Id == level),
                index => _ = controller.SetThinkingLevelAsync(options[index].Id)).AutomationId("ChatThinkingPicker");
        Element? placement = draft is null || Props.ComposerSession.Placement is not { } placementController ? null
            : Component<ChatPlacementPicker, ChatPlacementPickerProps>(new ChatPlacementPickerProps(
                Button(TextBlock(placementController.State.Selection is { } selection
                    ? $"{selection.Environment.Label} · {selection.Workspace.Label}"
                    : T("Chat_Placement_Choose", "Choose where this chat runs"))).AutomationId("ChatPlacementButton"),
                placementController, EnvironmentPicker: false, AvailableWidth: 360));
        return HStack(8,
            TextBlock(draft is not null ? T("Chat_NewChat", "New chat") : thread.DisplayTitle).AutomationId("ChatTitle"),
            placement, modelPicker, thinkingPicker);
    }

    private Element Transcript(ChatTimelineState? timeline)
    {
        var entries = timeline?.Entries ?? [];
        var rows = entries.Select(entry => (Element?)(entry.Kind switch
        {
            ChatTimelineItemKind.PermissionRequest => Permission(entry),
            ChatTimelineItemKind.AssistantMessage when !entry.IsStreaming && Props.OnReadAloud is { } readAloud => HStack(6,
                TextBlock(entry.Text).AutomationId("ChatEntry_" + entry.Id),
                Button(T("Chat_ReadAloud", "Read aloud"), () => readAloud(entry.Text)).AutomationId("ChatReadAloud_" + entry.Id)),
            _ => TextBlock(entry.Text).AutomationId("ChatEntry_" + entry.Id),
        }).WithKey(entry.Id));
        return ScrollViewer(VStack(6, [.. rows])).AutomationId("ChatTranscript");
    }

    private Element Permission(ChatTimelineItem entry) => VStack(4,
        TextBlock(entry.Text).AutomationId("ChatEntry_" + entry.Id),
        HStack(6, [.. ChatPermissionActionKeys.NormalizeActions(entry.PermissionActions).Select(action => (Element?)Button(action,
            () => Props.Provider.RespondToPermissionAsync(Props.ComposerSession.ViewModel.Inputs?.CurrentThread.Id, entry.PermissionRequestId, action))
            .AutomationId("ChatPermission_" + action))]));

    private Element Composer(ChatTimelineState? timeline)
    {
        var viewModel = Props.ComposerSession.ViewModel;
        var controller = Props.ComposerSession.Controller;
        if (!viewModel.IsVisible) return Empty();
        return VStack(4,
            viewModel.Error is { } error ? TextBlock(error).AutomationId("ChatComposerError") : null,
            HStack(6,
                TextBox(viewModel.Text, viewModel.SetText, T("Chat_Composer_Placeholder", "Message")).AutomationId("ChatComposerInput"),
                timeline?.TurnActive == true
                    ? Button(T("Chat_Stop", "Stop"), controller.StopAsync).AutomationId("ChatStop")
                    : Button(T("Chat_Send", "Send"), () => controller.SendAsync()).AutomationId("ChatSend")));
    }
}
