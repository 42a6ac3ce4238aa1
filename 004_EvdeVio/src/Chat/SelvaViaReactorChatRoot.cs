/*
 * Renders the chat as a Reactor component: a snapshot from the data provider drives which thread
 * is shown, and that thread's timeline, panels, files, questions and composer. The provider's
 * Changed event replaces the snapshot. Changes on the composer view model, panels, files,
 * questions and placement only bump a revision counter so the tree renders again. Effects push the
 * chosen thread into the composer session, load gateway history, bind the panels and files to the
 * thread, and watch the dashboard. Render then composes the thread list, header, transcript,
 * pills, question card, task and Ask cards, pending messages and composer inside the conversation
 * panel host.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Chat;
using SelvaVia.Shared;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Services;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Chat;

/// <summary>
/// The chat: the provider's threads, the selected thread's timeline and its permission prompt, the
/// agent's questions and task suggestions, and the composer with the model and thinking-level
/// pickers, beside the conversation's panels (files, subagents, dashboard). A new chat starts as a
/// draft whose placement is chosen in the placement picker; its session is created on the first send.
/// </summary>
public sealed class SelvaViaReactorChatRoot : Component<SelvaViaReactorChatRootProps>
{
    /// <summary>
    /// Every label in this component goes through here, with the key and its fallback text passed
    /// to ChatMarkdownPresentation.Localized.
    /// </summary>
    private static string T(string key, string fallback) => ChatMarkdownPresentation.Localized(key, fallback);

    /// <summary>The App's navigation: Ask SelvaVia's "Set up AI" opens the model page, "Open Control UI" the gateway's web dashboard.</summary>
    private static IAppCommands Commands => (IAppCommands)Microsoft.UI.Xaml.Application.Current;

    /// <summary>
    /// All hooks run unconditionally and in the same order before the empty-state return below. The
    /// hook sequence is therefore identical whether or not a thread is shown.
    /// </summary>
    public override Element Render()
    {
        var provider = Props.Provider;
        var session = Props.ComposerSession;
        var panels = Props.Panels;
        // Held in a ref so the same files state, with its Changed subscription and bindings,
        // survives every render.
        var files = UseRef(new ChatSessionFilesState()).Current;
        var (snapshot, setSnapshot) = UseState<ChatDataSnapshot?>(null, compare: false);
        var (selected, setSelected) = UseState<string?>(Props.InitialThreadId);
        var (draft, setDraft) = UseState<ChatDraft?>(null);
        var (questionIndex, setQuestionIndex) = UseState(0);
        var (questionsCollapsed, setQuestionsCollapsed) = UseState(false);
        // The state value itself is never read; setting a new number only forces a render.
        var (_, setRevision) = UseState(0L);
        var revision = UseRef(0L);
        // The counter lives in a ref so that two Refresh calls before a render set 1 and then 2.
        // Reading captured state would set 1 twice and could be dropped as no change.
        void Refresh() => setRevision(++revision.Current);
        // Id of the entry being read aloud, or null. The transcript uses it to swap that entry's
        // Read aloud button for Stop reading.
        var speaking = UseRef<string?>(null);
        var historyBar = UseElementRef<Microsoft.UI.Xaml.Controls.AnnotatedScrollBar>();
        // Marks the entry, re-renders to show Stop, waits for the read to finish, then clears the
        // mark.
        async Task ReadAloud(ChatTimelineItem entry)
        {
            speaking.Current = entry.Id;
            Refresh();
            await Props.OnReadAloud(entry.Text);
            // If another entry started reading meanwhile, speaking now holds that entry's id.
            // Returning here keeps its Stop button instead of clearing it.
            if (speaking.Current != entry.Id) return;
            speaking.Current = null;
            Refresh();
        }

        // Subscribes to every source whose change must re-render and starts the first snapshot
        // load. The returned cleanup detaches the same handlers.
        UseEffect(() =>
        {
            // Provider changes carry a full snapshot, which replaces the state directly rather
            // than going through Refresh.
            void OnChanged(object? sender, ChatDataChangedEventArgs args) => setSnapshot(args.Snapshot);
            void OnQuestions(object? sender, EventArgs args) => Refresh();
            var questions = Props.Questions;
            provider.Changed += OnChanged;
            session.ViewModel.Changed += Refresh;
            panels.Changed += Refresh;
            files.Changed += Refresh;
            if (questions is not null) questions.Changed += OnQuestions;
            if (session.Placement is { } placement) placement.Changed += Refresh;
            // Fire-and-forget load. Only InvalidOperationException and TimeoutException are caught
            // and shown as the composer's error; any other failure stays in the discarded task.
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
                panels.Changed -= Refresh;
                files.Changed -= Refresh;
                if (questions is not null) questions.Changed -= OnQuestions;
                if (session.Placement is { } placement) placement.Changed -= Refresh;
            };
        });

        // A draft ends once its first message is sent and its session listed; the thread then shows as any other.
        if (draft is { IsCompleted: true } && snapshot?.Threads.Any(thread => thread.Id == draft.Key) == true)
        {
            // Runs during render. The draft's key becomes the selection before the draft is
            // cleared, so once it is gone the new thread stays selected rather than falling back
            // to the default.
            setSelected(draft.Key);
            setDraft(null);
        }
        // The draft's key wins; otherwise the selection is used if it is still listed, else the
        // snapshot default. For example, if selected thread "a" was deleted, the default thread is
        // shown.
        var threadId = draft?.Key ?? (snapshot?.Threads.Any(thread => thread.Id == selected) == true ? selected : snapshot?.DefaultThreadId);
        // A draft is not in the snapshot's list yet, so it is shown through a ChatThread built
        // from its key and agent id only.
        var thread = draft is not null
            ? new ChatThread { Id = draft.Key, AgentId = draft.AgentId }
            : snapshot?.Threads.FirstOrDefault(item => item.Id == threadId);
        // Null when there is no thread or the snapshot holds no timeline for it; entries then fall
        // back to an empty list.
        var timeline = threadId is not null && snapshot?.Timelines.TryGetValue(threadId, out var state) == true ? state : null;
        // The connection counts only when the status is exactly "Connected"; any other text, or no
        // snapshot, reads as disconnected.
        var connected = snapshot?.ConnectionStatus == "Connected";
        // Generation and history revision default to 0 when absent. They key the panel bindings
        // and the transcript's scroll state.
        var generation = threadId is not null && snapshot?.TimelineGenerations?.TryGetValue(threadId, out var value) == true ? value : 0;
        var historyRevision = threadId is not null && snapshot?.HistoryRevisions?.TryGetValue(threadId, out var loaded) == true ? loaded : 0;
        var entries = timeline?.Entries ?? [];
        // Child threads are those whose ParentSessionKey equals the current thread id; they feed
        // the subagents pill and panel.
        var children = snapshot?.Threads.Where(child => child.ParentSessionKey == threadId).ToArray() ?? [];
        // Tool details, tool output, history, session files and workspace files are only wired for
        // the gateway provider and are null for others.
        var gateway = provider as GatewayChatDataProvider;
        var context = new ChatTimelinePresentationContext(threadId, entries, timeline?.TurnActive == true, generation, historyRevision,
            Session: thread, ChildThreads: children,
            QueuedMessages: threadId is not null ? snapshot?.QueuedMessagesByThread?.GetValueOrDefault(threadId) : null,
            UserDisplayName: Props.UserDisplayName, UserProfilePicture: Props.UserProfilePicture,
            ReadToolDetailsProfileState: gateway is null ? null : () => gateway.ToolDetailsProfile,
            ToolDetailsProfileState: gateway?.ToolDetailsProfile ?? default, ToolOutputConnectionEpoch: gateway?.ToolOutputConnectionEpoch,
            LoadToolOutputAsync: gateway?.ToolOutputLoader);
        // Only a listed thread gets a dashboard target; a missing agent id becomes "main".
        var dashboard = draft is null && thread is not null ? new BoardSessionTarget(thread.Id, thread.AgentId ?? "main") : null;

        // Pushes the thread into the composer session whenever the thread, connection or draft
        // changes.
        UseEffect(() =>
        {
            if (thread is null) return;
            // A draft enables the placement pickers and marks its target as new, empty and needing
            // creation. A listed thread shows the composer only when the compose target is ready.
            // The snapshot is non-null there because a non-draft thread came from it.
            session.ApplyInputs(draft is not null
                ? new ChatComposerInputs(thread, connected ? "connected" : "disconnected", CanChangeSessionOptions: true,
                    PlacementDraft: draft, ShowPlacementPickers: true, PlacementTargetIsNew: true, PlacementTargetIsEmpty: true,
                    PlacementHistoryReady: true, PlacementRequiresCreation: true)
                : new ChatComposerInputs(thread, connected ? "connected" : "disconnected", IsVisible: snapshot!.ComposeTarget.IsReady));
        }, thread, connected, draft);

        UseEffect(() =>
        {
            // History loads only for a listed gateway thread whose timeline is not loaded yet. The
            // effect depends on threadId alone, so it fires on a thread switch, not on timeline
            // updates.
            if (draft is null && threadId is not null && timeline?.HistoryLoaded != true && provider is GatewayChatDataProvider gateway)
                _ = gateway.LoadHistoryAsync(threadId);
        }, threadId);

        UseEffect(() =>
        {
            // Drafts have no session yet, so panels and files stay bound to whatever they held.
            if (draft is not null || threadId is null) return;
            // Rebinds whenever generation, history revision or the timeline change, so panels and
            // files follow reloads of the same thread.
            panels.Bind(provider, threadId, 0, generation, historyRevision, entries, () => true, subagentsCurrent: () => true);
            files.Bind(threadId, 0, generation, historyRevision, timeline?.TurnActive == true,
                provider is GatewayChatDataProvider gateway ? gateway.LoadSessionFilesAsync : null);
        }, threadId, draft, generation, historyRevision, timeline);

        UseEffect(() =>
        {
            // Without a dashboard host or target, a no-op cleanup is returned. Otherwise a pending
            // open for this session opens the dashboard panel once, and Watch's return value
            // becomes the cleanup.
            if (Props.Dashboards is not { } dashboards || dashboard is null) return () => { };
            if (dashboards.TryTakePendingOpen(dashboard.SessionKey)) panels.OpenDashboard(dashboard);
            return dashboards.Watch(panels, dashboard);
        }, dashboard);

        // Also reached for a draft before the first snapshot arrives: the thread exists but there
        // is no snapshot, so only the list and the status text show.
        if (thread is null || snapshot is null)
            return HStack(12,
                ThreadList(snapshot, threadId, draft, setSelected, setDraft),
                TextBlock(connected ? T("Chat_NoThreads", "No chats yet.") : T("Chat_Disconnected", "Not connected to a gateway."))
                    .AutomationId("ChatEmpty"));

        // Only prompts matching this thread and agent show, and none while drafting.
        var prompts = draft is null && Props.Questions is { } coordinator
            ? coordinator.Snapshot().Prompts.Where(prompt => ChatQuestionCoordinator.Matches(prompt.Request, thread.Id, thread.AgentId)).ToArray()
            : [];
        // The stored index can be out of range after prompts are answered or after prev/next. For
        // example, index 3 with 2 prompts shows prompt 1; with no prompts the index is 0.
        var questionAt = Math.Clamp(questionIndex, 0, Math.Max(0, prompts.Length - 1));
        Element? question = prompts.Length == 0 ? null
            : Component<ReactorQuestionCard, ReactorQuestionCardProps>(new ReactorQuestionCardProps(Props.Questions!, prompts[questionAt],
                thread.Id, thread.AgentId ?? "", connected, questionsCollapsed, setQuestionsCollapsed, questionAt, prompts.Length,
                () => setQuestionIndex(questionAt - 1), () => setQuestionIndex(questionAt + 1)));
        // Task suggestions are hidden for drafts and use the fixed size 800 by 600.
        Element? tasks = draft is not null || Props.TaskSuggestions is not { } suggestions ? null
            : Component<ReactorTaskSuggestionPanel, ReactorTaskSuggestionPanelProps>(new ReactorTaskSuggestionPanelProps(
                suggestions, thread.Id, thread.AgentId ?? "main", 800, 600));
        // The Ask cards appear only when they are available and the provider is the Ask provider,
        // whose Conversation they read.
        Element? askSelvaVia = Props.AskSelvaViaAvailable && provider is AskSelvaViaChatDataProvider ask
            ? Component<ReactorAskSelvaViaCards, ReactorAskSelvaViaCardsProps>(new ReactorAskSelvaViaCardsProps(ask.Conversation,
                () => Commands.Navigate("model"), () => Commands.OpenDashboard(), 800, 600))
            : null;
        // Top-to-bottom order of the conversation column; the optional parts are null when absent.
        var conversation = VStack(8,
            Header(thread, snapshot, draft),
            Transcript(context, speaking.Current, ReadAloud, historyBar),
            Pills(children, files, draft),
            question,
            tasks,
            askSelvaVia,
            ReactorChatPendingMessages.Render(context, 800, 600),
            Composer(timeline));
        // The thread list sits beside the panel host. The host places the conversation next to the
        // subagent, dashboard and file panels, and shows the launcher only while panels are open.
        return HStack(12,
            ThreadList(snapshot, threadId, draft, setSelected, setDraft),
            Component<ReactorConversationPanelHost, ReactorConversationPanelHostProps>(new ReactorConversationPanelHostProps(
                conversation, panels, Timeline: context,
                Subagents: Component<ReactorChatSubagents, ReactorChatSubagentsProps>(new ReactorChatSubagentsProps(children, panels)),
                Dashboards: Props.Dashboards?.View,
                Files: Component<ReactorChatFiles, ReactorChatFilesProps>(new ReactorChatFilesProps(files, files.Version,
                    path => panels.OpenFile(new ChatWorkspaceFileRequest(thread.Id, path, Path.GetFileName(path)), panels.Revision))),
                LoadWorkspaceFile: gateway is null ? null : gateway.LoadWorkspaceFileAsync,
                Launcher: panels.IsOpen ? ReactorChatPanelLauncher.Render(panels, panels.Revision, dashboard) : null)));
    }

    /// <summary>The session's subagents and files as pills that open their panels, and the toggle of the panels.</summary>
    private Element Pills(ChatThread[] children, ChatSessionFilesState files, ChatDraft? draft) => draft is not null ? Empty() : HStack(6,
        children.Length == 0 ? null
            : Component<ReactorChatSubagentsPill, ReactorChatSubagentsPillProps>(new ReactorChatSubagentsPillProps(Props.Panels, children)),
        files.FileCount == 0 ? null
            : ChatPanelPill.Render(TextBlock("\uE8DA"), T("Chat_Files_Title", "Files"), files.FileCount.ToString(), "ChatFilesPillCount",
                T("Chat_Files_Title", "Files"), "ChatFilesPill", false, () => Props.Panels.OpenFiles(Props.Panels.Revision)),
        Button(T("Chat_Panel_Launcher", "Explore panels"), Props.Panels.ToggleOpen).AutomationId("ChatPanelsToggle"));

    /// <summary>
    /// One button per thread, a bullet marking the current one, plus New chat on top and Delete at
    /// the bottom.
    /// </summary>
    private Element ThreadList(ChatDataSnapshot? snapshot, string? current, ChatDraft? draft, Action<string?> select, Action<ChatDraft?> setDraft)
    {
        var rows = (snapshot?.Threads ?? []).Select(thread =>
            (Element?)Button(thread.Id == current ? "• " + thread.DisplayTitle : thread.DisplayTitle, () =>
            {
                // Clearing the draft first makes a click on any listed thread leave an unsent new
                // chat.
                setDraft(null);
                select(thread.Id);
            }).AutomationId("ChatThread_" + thread.Id));
        // New chat is offered only when the provider exposes a placement gateway.
        Element? newChat = Props.Provider.PlacementGateway is null ? null
            : Button(T("Chat_NewChat", "New chat"), () =>
            {
                // The new draft inherits the agent of the current thread, else the compose
                // target's agent, else "main".
                var agentId = snapshot?.Threads.FirstOrDefault(thread => thread.Id == current)?.AgentId ?? snapshot?.ComposeTarget.AgentId ?? "main";
                setDraft(ChatDraft.Create(agentId));
            }).AutomationId("ChatNewThread");
        // Delete is hidden while drafting or when nothing is selected; its task is not awaited.
        Element? delete = current is null || draft is not null ? null
            : Button(T("Chat_DeleteThread", "Delete chat"), () => Props.Provider.DeleteThreadAsync(current)).AutomationId("ChatDeleteThread");
        return VStack(4, [newChat, .. rows, delete]);
    }

    /// <summary>
    /// The title, the placement pickers for a draft, and the model picker with the thinking picker
    /// nested in it.
    /// </summary>
    private Element Header(ChatThread thread, ChatDataSnapshot snapshot, ChatDraft? draft)
    {
        var controller = Props.ComposerSession.Controller;
        var models = snapshot.ModelChoices ?? [];
        // While drafting, the model and thinking level are read from the draft, not from the
        // placeholder thread.
        var model = draft is not null ? draft.Model : thread.Model;
        var profile = ChatThinkingProfile.Resolve(thread, models);
        // Levels come from the thread's thinking profile; without one, from the snapshot's flat
        // list, else there are none.
        var levels = profile?.Levels ?? (snapshot.ThinkingLevels is { } listed ? [.. listed] : null);
        var level = draft is not null ? draft.ThinkingLevel : thread.ThinkingLevel;
        // An empty level shows the profile default. For example, level "" with default "medium"
        // labels the picker "medium".
        var shown = string.IsNullOrEmpty(level) ? profile?.Default : level;
        // The label is the matching option's label, else the raw id, else empty text. The picker
        // is enabled only when connected.
        Element? thinkingPicker = levels is not { Length: > 0 } options ? null
            : Component<ChatReasoningPicker, ChatReasoningPickerProps>(new ChatReasoningPickerProps(options, level,
                options.FirstOrDefault(option => option.Id == shown)?.Label ?? shown ?? "", snapshot.ConnectionStatus == "Connected",
                id => _ = controller.SetThinkingLevelAsync(id), profile?.Default));
        // A model matches by either its selection id or its plain id; the picker sets it by
        // selection id.
        var current = models.FirstOrDefault(choice => choice.SelectionId == model || choice.Id == model);
        // When no models are listed there is no model picker, and the thinking picker stands alone
        // in the header.
        Element? modelPicker = models.Count == 0 ? null
            : Component<ChatModelPicker, ChatModelPickerProps>(new ChatModelPickerProps(
                Button(TextBlock(current is null ? model ?? T("Chat_Model_Default", "Default model") : ChatModelLabels.BuildMenuLabel(current))).AutomationId("ChatModelPicker"),
                models, model ?? "", current?.Provider ?? thread.ModelProvider ?? "", snapshot.ConnectionStatus == "Connected",
                choice => _ = controller.SetModelAsync(choice.SelectionId), 360, thinkingPicker));
        // A new chat picks where it runs: its environment, and its environment and folder.
        Element? environment = null, placement = null;
        // Both pickers share the placement controller and differ only by the EnvironmentPicker
        // flag.
        if (draft is not null && Props.ComposerSession.Placement is { } placementController)
        {
            var selection = placementController.State.Selection;
            var choose = T("Chat_Placement_Choose", "Choose where this chat runs");
            Element Picker(string label, string automationId, bool environmentPicker) =>
                Component<ChatPlacementPicker, ChatPlacementPickerProps>(new ChatPlacementPickerProps(
                    Button(TextBlock(label)).AutomationId(automationId), placementController, EnvironmentPicker: environmentPicker, AvailableWidth: 360));
            environment = Picker(selection?.Environment.Label ?? choose, "ChatEnvironmentButton", true);
            // Once a selection exists, the label shows its environment and workspace joined by a
            // dot.
            placement = Picker(selection is null ? choose : $"{selection.Environment.Label} · {selection.Workspace.Label}", "ChatPlacementButton", false);
        }
        return HStack(8,
            TextBlock(draft is not null ? T("Chat_NewChat", "New chat") : thread.DisplayTitle).AutomationId("ChatTitle"),
            environment, placement, modelPicker ?? thinkingPicker);
    }

    /// <summary>The timeline's rows: messages as safe markdown, reasoning, tool results, notices and permission prompts; the
    /// reply being read aloud offers a stop. They show in an ItemsView whose scroll controller lands on the tail and follows a
    /// send and the newest reply, with the history bar beside it that jumps to a message.</summary>
    private Element Transcript(ChatTimelinePresentationContext context, string? speaking, Func<ChatTimelineItem, Task> readAloud,
        ElementRef<Microsoft.UI.Xaml.Controls.AnnotatedScrollBar> historyBar)
    {
        // Compact or full mode follows the props; the history revision is passed so rows rebuild
        // after a reload.
        var props = new ReactorChatTimelineProps(Props.Compact ? ReactorChatTimelineMode.Compact : ReactorChatTimelineMode.Full, context,
            Props.AssistantIdentityOverride, context.HistoryRevision, TryCopyText: Props.TryCopyText);
        var rows = context.Entries.Select(entry => ReactorTimelineRow.FromEntry(props, entry, false, default)).ToArray();
        // Chooses each row's element by entry kind. Only a finished assistant message gets
        // read-aloud controls, and only when a read-aloud callback is given.
        Element Row(ReactorTimelineRow row, ChatTimelineItem entry) => entry.Kind switch
        {
            ChatTimelineItemKind.PermissionRequest => Permission(entry),
            ChatTimelineItemKind.Reasoning => Component<ReactorReasoningDisclosure, ReactorReasoningDisclosureProps>(
                new ReactorReasoningDisclosureProps(context, entry, entry.IsStreaming)),
            // A truncated result's full output loads in the panel's details of the call.
            ChatTimelineItemKind.ToolCall => VStack(4,
                Component<ToolResultCard, ToolResultCardProps>(new ToolResultCardProps(context, entry, false)),
                entry.ToolResultReference is not { IsTruncated: true } || context.SessionId is not { } sessionKey ? null
                    : Button(T("Chat_ToolDetails_Open", "Show the full output"), () => Props.Panels.Open(
                        ChatToolDetailRequest.Capture(sessionKey, context.TimelineGeneration, context.HistoryRevision, entry), Props.Panels.Revision))
                        .AutomationId("ChatToolDetails_" + entry.Id)),
            ChatTimelineItemKind.Status => ReactorChatNotices.Build(row, entry, ChatNoticePresentation.KindOf(entry, context.EntryMetadata)),
            ChatTimelineItemKind.AssistantMessage when !entry.IsStreaming && Props.OnReadAloud is not null => VStack(4,
                ReactorChatTimeline.BuildSafeMarkdown(entry.Text, Props.TryCopyText, false).AutomationId("ChatEntry_" + entry.Id),
                speaking == entry.Id && Props.OnStopSpeaking is { } stop
                    ? Button(T("Chat_StopReading", "Stop reading"), stop).AutomationId("ChatStopReading_" + entry.Id)
                    : Button(T("Chat_ReadAloud", "Read aloud"), () => readAloud(entry)).AutomationId("ChatReadAloud_" + entry.Id)),
            _ => ReactorChatTimeline.BuildSafeMarkdown(entry.Text, Props.TryCopyText, false).AutomationId("ChatEntry_" + entry.Id),
        };
        // Rows are keyed by row.Key so the items view keeps containers across renders. Each row is
        // assumed to carry its entry.
        var items = ItemsView(rows, row => row.Key, (row, _) => ItemContainer(Row(row, row.Entry!).Margin(0, 0, 0, 6))).AutomationId("ChatTranscript");
        // The star column holds the transcript and the auto column the history bar. The scroll
        // controller's reset key joins session, generation and revision, e.g. "t1|2|0", so a
        // change in any of them is a new key. SendRevision counts user entries, so each send
        // raises it by one.
        return Grid([GridSize.Star(), GridSize.Auto], [GridSize.Star()],
            new ChatScrollControllerElement(items, rows.Length, rows.Length - 1,
                $"{context.SessionId}|{context.TimelineGeneration}|{context.HistoryRevision}", rows.LastOrDefault()?.Key,
                ChatHistoryNavigation.Project(rows), context.Entries,
                SendRevision: rows.Count(row => row.Entry!.Kind == ChatTimelineItemKind.User), ScrollBarRef: historyBar.Current),
            AnnotatedScrollBar().Ref(historyBar).Grid(column: 1));
    }

    /// <summary>
    /// One button per normalized action. The reply goes to the composer's current thread, not to a
    /// thread read from the entry.
    /// </summary>
    private Element Permission(ChatTimelineItem entry) => VStack(4,
        TextBlock(entry.Text).AutomationId("ChatEntry_" + entry.Id),
        HStack(6, [.. ChatPermissionActionKeys.NormalizeActions(entry.PermissionActions).Select(action => (Element?)Button(action,
            () => Props.Provider.RespondToPermissionAsync(Props.ComposerSession.ViewModel.Inputs?.CurrentThread.Id, entry.PermissionRequestId, action))
            .AutomationId("ChatPermission_" + action))]));

    /// <summary>
    /// Hidden while the view model is invisible. During an active turn the Send button becomes
    /// Stop.
    /// </summary>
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
