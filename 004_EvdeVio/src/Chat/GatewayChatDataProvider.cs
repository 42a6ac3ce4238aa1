/*
 * Keeps chat state for one operator client at a time: threads from its session list, and
 * per-thread timelines built from chat history and live chat events. It also tracks the run ids of
 * replies in progress and the pending approvals. Every change is made under one lock, and Publish
 * then raises Changed with a fresh snapshot outside it. Most event handlers ignore senders other
 * than the attached client, and async loads compare clients after awaiting, so results from a
 * replaced client are dropped. Requests go through the client's wizard request call.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelvaVia.Chat;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;

namespace EvdeVio.Chat;

/// <summary>
/// Chat over the App's gateway client: the threads are the gateway's sessions, a thread's timeline is
/// its chat history plus the reply streaming in through the client's chat events.
/// </summary>
internal sealed class GatewayChatDataProvider : IChatDataProvider
{
    /// <summary>
    /// Guards every field below. Publish is called after the lock is released, so Changed handlers
    /// run outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Timelines by thread id, which is the session key; a thread without an entry reads as
    /// ChatTimelineState.Initial.
    /// </summary>
    private readonly Dictionary<string, ChatTimelineState> _timelines = new(StringComparer.Ordinal);
    /// <summary>
    /// Run id of the reply in progress, per thread. A thread listed here keeps its live entries
    /// when its history loads.
    /// </summary>
    private readonly Dictionary<string, string> _runs = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending approvals by approval id. An entry gives the resolve method's prefix and, on
    /// resolution, the session to clean up.
    /// </summary>
    private readonly Dictionary<string, GatewayPendingApproval> _approvals = new(StringComparer.Ordinal);
    private IOperatorGatewayClient? _client;
    private GatewayChatPlacementClient? _placement;
    private ChatThread[] _threads = [];
    private ChatModelChoice[] _models = [];
    /// <summary>
    /// Counter behind the local-N and error-N item ids; it is incremented under the lock.
    /// </summary>
    private long _nextItem;

    /// <summary>
    /// Assigned once here, so every read of ToolOutputLoader returns the same delegate instance.
    /// </summary>
    public GatewayChatDataProvider() => ToolOutputLoader = LoadToolOutputAsync;

    public string DisplayName => "SelvaVia";

    /// <summary>The timeline's loader of a tool result's full output; one delegate, as the output operation compares it by reference.</summary>
    internal Func<ChatToolOutputRequest, CancellationToken, Task<ChatToolOutputResult>> ToolOutputLoader { get; }

    /// <summary>Full tool output is offered while connected, per connection.</summary>
    internal ChatToolDetailsProfileState ToolDetailsProfile => new(_client?.SessionMutationConnectionEpoch ?? 0, _client?.IsConnectedToGateway == true);

    /// <summary>
    /// Null while no client is attached.
    /// </summary>
    internal long? ToolOutputConnectionEpoch => _client?.SessionMutationConnectionEpoch;

    public IChatPlacementGateway? PlacementGateway => _placement;

    public event EventHandler<ChatDataChangedEventArgs>? Changed;
    public event EventHandler<ChatProviderNotificationEventArgs>? NotificationRequested;

    /// <summary>Follows the App's operator client; the threads of the previous one are dropped.</summary>
    internal void Attach(IOperatorGatewayClient? client)
    {
        IOperatorGatewayClient? old;
        lock (_gate)
        {
            old = _client;
            _client = client;
            // The placement client captures this client. Its lambda reorders the arguments,
            // passing the epoch before the timeout as the client's method expects.
            _placement = client is null ? null : new GatewayChatPlacementClient(
                () => client.SessionMutationConnectionEpoch,
                (method, parameters, timeoutMs, epoch) => client.SendWizardRequestOnConnectionAsync(method, parameters, epoch, timeoutMs));
            // Cached state belongs to the previous client, so it is cleared even when the same
            // client is attached again.
            _threads = [];
            _timelines.Clear();
            _runs.Clear();
            _approvals.Clear();
        }
        // Handlers are moved only after the lock is released. An event already in flight from the
        // old client is dropped by the sender checks in the handlers.
        if (old is not null)
        {
            old.ChatEventReceived -= OnChatEvent;
            old.SessionsUpdated -= OnSessionsUpdated;
            old.PendingApprovalRequested -= OnApprovalRequested;
            old.PendingApprovalResolved -= OnApprovalResolved;
        }
        if (client is not null)
        {
            client.ChatEventReceived += OnChatEvent;
            client.SessionsUpdated += OnSessionsUpdated;
            client.PendingApprovalRequested += OnApprovalRequested;
            client.PendingApprovalResolved += OnApprovalResolved;
        }
        // Publishes even for a null client, which gives a Disconnected snapshot with no threads.
        Publish();
    }

    public async Task<ChatDataSnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Returns the current state without any request while disconnected.
        if (_client is not { IsConnectedToGateway: true } client) return Snapshot();
        // One page of at most 200 sessions; archived sessions are dropped below.
        var page = await client.ListSessionsPageAsync(new SessionListQuery { IncludeUnknown = true, Limit = 200 }).ConfigureAwait(false);
        ChatModelChoice[] models;
        try
        {
            // Each model needs a string id. The name falls back to the id, and a thinking profile
            // is read only when it is an object. Example: {"id":"m1"} becomes choice m1, named m1,
            // with no provider or thinking context.
            var listed = await client.SendWizardRequestAsync("models.list", new Dictionary<string, object?>(), SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false);
            models = listed.TryGetProperty("models", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Where(item => Text(item, "id") is not null)
                    .Select(item => new ChatModelChoice(Text(item, "id")!, Text(item, "name") ?? Text(item, "id")!, Text(item, "provider"),
                        ThinkingContext: item.TryGetProperty("thinkingProfile", out var profile) && profile.ValueKind == JsonValueKind.Object
                            ? new ThinkingContext(new ThinkingIdentity(Text(item, "provider"), Text(item, "id")), profile.Deserialize<ThinkingProfile>(JsonSerializerOptions.Web))
                            : null)).ToArray()
                : [];
        }
        catch (InvalidOperationException)
        {
            // A failed model request leaves the model list empty but threads still load; other
            // exception types propagate.
            models = [];
        }
        lock (_gate)
        {
            // If the client changed during the awaits, the page and models are discarded and the
            // new client's state is returned.
            if (!ReferenceEquals(client, _client)) return SnapshotLocked();
            _threads = page.Sessions.Where(session => !session.Archived).Select(ToThread).ToArray();
            _models = models;
        }
        // Only the default thread's history loads here; every other thread needs its own
        // LoadHistoryAsync call.
        if (DefaultThreadId() is { } current) await LoadHistoryAsync(current, cancellationToken).ConfigureAwait(false);
        return Snapshot();
    }

    /// <summary>Reads a thread's chat.history into its timeline and publishes it.</summary>
    internal async Task LoadHistoryAsync(string threadId, CancellationToken cancellationToken = default)
    {
        if (_client is not { IsConnectedToGateway: true } client) return;
        // The token is checked only after the request completes; the request itself is not
        // cancelled by it.
        var history = await client.RequestChatHistoryAsync(threadId).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // A client swapped during the wait discards this history.
            if (!ReferenceEquals(client, _client)) return;
            var entries = ImmutableList<ChatTimelineItem>.Empty;
            foreach (var (message, index) in history.Messages.Select((message, index) => (message, index)))
            {
                // Only user and assistant messages become entries. A message with empty text that
                // carries tool parts is left to its tool entries. Example: an assistant message
                // with text "" and a tool call adds only the tool entry, while one with "" and no
                // tools adds an empty message. Ids fall back to history-index.
                if (message.Role is "user" or "assistant" && (message.Text.Length > 0 || !message.Content.Any(part => part.Tool is not null)))
                    entries = entries.Add(new ChatTimelineItem(
                        message.Id ?? $"history-{index}",
                        message.Role == "user" ? ChatTimelineItemKind.UserMessage : ChatTimelineItemKind.AssistantMessage,
                        message.Text));
                // Tool parts are added for every message, including those whose role gets no
                // entry.
                entries = WithTools(entries, message.Content, history.SessionId);
            }
            // While a run is streaming, the live entries are kept so history cannot overwrite the
            // reply in progress; the thread is still marked as loaded.
            var running = _runs.ContainsKey(threadId);
            _timelines[threadId] = TimelineLocked(threadId) with
            {
                Entries = running ? TimelineLocked(threadId).Entries : entries,
                HistoryLoaded = true,
                SessionId = history.SessionId,
            };
        }
        Publish();
        // Runs after publishing. Each approval found is added as if it had been requested live.
        await LoadPendingApprovalsAsync(client, threadId).ConfigureAwait(false);
    }

    /// <summary>The approvals of the session that were pending before they could be followed as events.</summary>
    private async Task LoadPendingApprovalsAsync(IOperatorGatewayClient client, string threadId)
    {
        // Each kind is listed by its own request, and a kind whose request fails is skipped
        // without stopping the others.
        foreach (var kind in new[] { GatewayApprovalKind.Exec, GatewayApprovalKind.Plugin, GatewayApprovalKind.SystemAgent })
        {
            try
            {
                var listed = await client.SendWizardRequestAsync(GatewayPendingApprovalParser.ListMethod(kind), null, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false);
                // Passing the client as sender means these approvals are accepted only while that
                // client is still attached.
                foreach (var approval in GatewayPendingApprovalParser.ParseList(kind, listed).Where(approval => approval.SessionKey == threadId))
                    OnApprovalRequested(client, approval);
            }
            catch (InvalidOperationException)
            {
                // A gateway that does not list this kind shows its approvals only as they are requested.
            }
        }
    }

    /// <summary>The files the session read or edited, from sessions.files.list.</summary>
    internal async Task<SessionFileList> LoadSessionFilesAsync(string threadId)
        => SessionFileList.Parse(await ConnectedClient().SendWizardRequestAsync("sessions.files.list",
            new Dictionary<string, object?> { ["key"] = threadId }, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false));

    /// <summary>A session file's content, from sessions.files.get; a file the gateway no longer has is Missing.</summary>
    internal async Task<ChatWorkspaceFileResult> LoadWorkspaceFileAsync(ChatWorkspaceFileRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var file = await ConnectedClient().SendWizardRequestAsync("sessions.files.get", new Dictionary<string, object?>
            {
                ["key"] = request.SessionKey,
                ["path"] = request.Path,
            }, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false);
            // A response without string content still counts as Loaded, with null content.
            return new ChatWorkspaceFileResult(ChatWorkspaceFileStatus.Loaded, Text(file, "content"));
        }
        catch (InvalidOperationException error) when (GatewayRequestErrors.DetailCode(error) == GatewayRequestErrors.SessionFileNotFound)
        {
            // Only the not-found detail code maps to Missing; any other failure propagates.
            return new ChatWorkspaceFileResult(ChatWorkspaceFileStatus.Missing, null);
        }
    }

    /// <summary>A tool result's full output, read from its message through chat.message.get.</summary>
    private async Task<ChatToolOutputResult> LoadToolOutputAsync(ChatToolOutputRequest request, CancellationToken cancellationToken)
    {
        var client = ConnectedClient();
        // A request whose epoch differs from the current connection's epoch returns Stale without
        // contacting the gateway.
        if (client.SessionMutationConnectionEpoch != request.ConnectionEpoch) return new ChatToolOutputResult(ChatToolOutputStatus.Stale);
        var payload = await client.SendWizardRequestAsync("chat.message.get", new Dictionary<string, object?>
        {
            ["sessionKey"] = request.SessionKey,
            ["messageId"] = request.ResultMessageId,
        }, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false);
        // Cancellation is checked only once the response has arrived.
        cancellationToken.ThrowIfCancellationRequested();
        // Takes the first tool result whose call id matches. No message, no match, or a result
        // without text gives Unavailable.
        var output = payload.TryGetProperty("message", out var message)
            ? SelvaViaGatewayClient.ParseChatMessage(message).Content.Select(part => part.Tool)
                .FirstOrDefault(tool => tool is { Kind: ChatToolContentKind.ToolResult } && tool.CallId == request.ToolCallId)?.Text
            : null;
        return output is null ? new ChatToolOutputResult(ChatToolOutputStatus.Unavailable) : new ChatToolOutputResult(ChatToolOutputStatus.Loaded, output);
    }

    public async Task SendMessageAsync(string? threadId, string message, CancellationToken cancellationToken = default)
    {
        var client = ConnectedClient();
        // A null thread id targets the default thread. With no threads at all, the send is
        // rejected before any state changes.
        var key = threadId ?? DefaultThreadId() ?? throw new ChatSendRejectedException("There is no chat to send to.");
        lock (_gate)
        {
            // The user message appears and the turn starts before the request is sent.
            var timeline = TimelineLocked(key);
            _timelines[key] = timeline with
            {
                Entries = timeline.Entries.Add(new ChatTimelineItem($"local-{++_nextItem}", ChatTimelineItemKind.UserMessage, message)),
                TurnActive = true,
                TurnStartedAt = DateTimeOffset.UtcNow,
            };
        }
        Publish();
        try
        {
            var reply = await client.SendWizardRequestAsync("chat.send", new Dictionary<string, object?>
            {
                ["sessionKey"] = key,
                ["message"] = message,
                ["idempotencyKey"] = Guid.NewGuid().ToString("N"),
            }, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false);
            lock (_gate)
                if (Text(reply, "runId") is { } runId && TimelineLocked(key).TurnActive) _runs.TryAdd(key, runId);
        }
        catch (Exception)
        {
            // Any failure ends the turn so the thread does not stay working. The optimistic user
            // entry stays, and the exception is rethrown.
            EndTurn(key, null);
            throw;
        }
    }

    public async Task StopResponseAsync(string? threadId, CancellationToken cancellationToken = default)
    {
        if (threadId is null) return;
        string? runId;
        // With no recorded run, the abort is sent with a null runId.
        lock (_gate) _runs.TryGetValue(threadId, out runId);
        await ConnectedClient().SendWizardRequestAsync("chat.abort", new Dictionary<string, object?>
        {
            ["sessionKey"] = threadId,
            ["runId"] = runId,
        }, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing and completes at once.
    /// </summary>
    public Task SetThreadSuspendedAsync(string? threadId, bool suspended, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public async Task DeleteThreadAsync(string? threadId, CancellationToken cancellationToken = default)
    {
        if (threadId is null) return;
        string? agentId;
        // The agent id comes from the cached thread; an unknown thread sends none.
        lock (_gate) agentId = _threads.FirstOrDefault(thread => thread.Id == threadId)?.AgentId;
        await ConnectedClient().DeleteSessionDetailedAsync(new SessionDeleteRequest(threadId) { AgentId = agentId }).ConfigureAwait(false);
        lock (_gate)
        {
            // Local state is dropped only after the delete succeeds.
            _threads = _threads.Where(thread => thread.Id != threadId).ToArray();
            _timelines.Remove(threadId);
            _runs.Remove(threadId);
        }
        Publish();
    }

    public Task SetModelAsync(string? threadId, string? model, CancellationToken cancellationToken = default)
        => PatchAsync(threadId, "model", model);

    public Task SetThinkingLevelAsync(string? threadId, string? thinkingLevel, CancellationToken cancellationToken = default)
        => PatchAsync(threadId, "thinkingLevel", thinkingLevel);

    /// <summary>
    /// Allow-all sets execAsk to off. Turning it off sends null, which clears the session's own
    /// setting.
    /// </summary>
    public Task SetPermissionModeAsync(string? threadId, bool allowAll, CancellationToken cancellationToken = default)
        => PatchAsync(threadId, "execAsk", allowAll ? "off" : null);

    public async Task RespondToPermissionAsync(string? threadId, string? requestId, string action, CancellationToken cancellationToken = default)
    {
        if (requestId is null) return;
        GatewayPendingApproval? approval;
        lock (_gate) _approvals.TryGetValue(requestId, out approval);
        // An unknown request id, or an Exec approval, resolves through exec.approval.resolve.
        var prefix = approval?.Kind switch
        {
            GatewayApprovalKind.Plugin => "plugin",
            GatewayApprovalKind.SystemAgent => "selvavia",
            _ => "exec",
        };
        await ConnectedClient().SendWizardRequestAsync(prefix + ".approval.resolve", new Dictionary<string, object?>
        {
            ["id"] = requestId,
            ["decision"] = action,
        }, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false);
    }

    /// <summary>A null value clears the session's own setting.</summary>
    private async Task PatchAsync(string? threadId, string field, string? value)
    {
        if (threadId is null) return;
        await ConnectedClient().SendWizardRequestAsync("sessions.patch", new Dictionary<string, object?>
        {
            ["key"] = threadId,
            [field] = value,
        }, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false);
        // The cached thread is updated only after the patch succeeds. Example: "p/m1" sets
        // provider p and model m1, and "m1" clears the provider. "/m1" has its slash at 0, so the
        // model becomes "/m1" with no provider.
        lock (_gate)
            _threads = _threads.Select(thread => thread.Id != threadId ? thread : field switch
            {
                // A model is picked by its reference, "provider/id", which the session lists as its provider and model.
                "model" => value?.IndexOf('/') is int slash and > 0
                    ? thread with { ModelProvider = value[..slash], Model = value[(slash + 1)..] }
                    : thread with { ModelProvider = null, Model = value },
                "thinkingLevel" => thread with { ThinkingLevel = value },
                _ => thread,
            }).ToArray();
        Publish();
    }

    private void OnChatEvent(object? sender, JsonElement payload)
    {
        // Events without a string session key, or from a client that is no longer attached, are
        // ignored.
        if (Text(payload, "sessionKey") is not { } key || !ReferenceEquals(sender, _client)) return;
        var state = Text(payload, "state");
        // A missing run id becomes empty, which gives the entry id run-.
        var runId = Text(payload, "runId") ?? "";
        var text = payload.TryGetProperty("message", out var message) ? MessageText(message) : null;
        // When message is absent it is the default JsonElement, whose kind is Undefined, so tools
        // stay empty.
        var tools = message.ValueKind == JsonValueKind.Object ? SelvaViaGatewayClient.ParseChatMessage(message).Content : [];
        if (state is "final" or "aborted" or "error")
        {
            // final, aborted and error all end the turn; an error without its own message gets a
            // generic one.
            EndTurn(key, text, runId, state == "error" ? Text(payload, "errorMessage") ?? "The reply failed." : null, tools);
            // Only a final reply requests a notification.
            if (state == "final")
                NotificationRequested?.Invoke(this, new ChatProviderNotificationEventArgs(
                    new ChatProviderNotification(ChatProviderNotificationKind.TurnComplete, key, DisplayName, text)));
            return;
        }
        // Other states, and deltas without text, change nothing.
        if (state != "delta" || text is null) return;
        lock (_gate)
        {
            _runs[key] = runId;
            var timeline = TimelineLocked(key);
            // Each delta replaces the text of the run's single entry instead of appending to it,
            // so the shown text is always the latest delta's text.
            _timelines[key] = timeline with
            {
                Entries = WithTools(Upsert(timeline.Entries, new ChatTimelineItem("run-" + runId, ChatTimelineItemKind.AssistantMessage, text, IsStreaming: true)),
                    tools, timeline.SessionId),
                TurnActive = true,
                ActiveAssistantId = "run-" + runId,
            };
        }
        Publish();
    }

    /// <summary>Ends the thread's turn; the reply's text, when given, stays as its last answer.</summary>
    private void EndTurn(string key, string? text, string? runId = null, string? error = null, IReadOnlyList<ChatMessageContentPartInfo>? tools = null)
    {
        lock (_gate)
        {
            _runs.Remove(key);
            var timeline = TimelineLocked(key);
            var entries = timeline.Entries;
            var id = "run-" + runId;
            // The run's entry is rebuilt with only its id, kind and text: the final text when one
            // is given, otherwise the text it already had. Example: an abort with no message after
            // a delta "Hel" leaves "Hel". A failed send passes no run id and touches no assistant
            // entry.
            if (runId is not null && (text is not null || entries.Any(item => item.Id == id)))
                entries = Upsert(entries, new ChatTimelineItem(id, ChatTimelineItemKind.AssistantMessage,
                    text ?? entries.First(item => item.Id == id).Text));
            entries = WithTools(entries, tools ?? [], timeline.SessionId);
            if (error is not null)
                entries = entries.Add(new ChatTimelineItem($"error-{++_nextItem}", ChatTimelineItemKind.SystemMessage, error, Tone: ChatTone.Error));
            _timelines[key] = timeline with
            {
                Entries = entries,
                TurnActive = false,
                ActiveAssistantId = null,
                TurnEndedAt = DateTimeOffset.UtcNow,
            };
        }
        Publish();
    }

    private void OnSessionsUpdated(object? sender, SessionInfo[] sessions)
    {
        if (!ReferenceEquals(sender, _client)) return;
        // Threads are replaced wholesale; existing timelines are kept.
        lock (_gate) _threads = sessions.Where(session => !session.Archived).Select(ToThread).ToArray();
        Publish();
    }

    private void OnApprovalRequested(object? sender, GatewayPendingApproval approval)
    {
        // Approvals without a session key, or from a client that is no longer attached, are
        // ignored.
        if (approval.SessionKey is not { } key || !ReferenceEquals(sender, _client)) return;
        lock (_gate)
        {
            _approvals[approval.Id] = approval;
            // Shows the approval's title, falling back to its command.
            var item = new ChatTimelineItem("approval-" + approval.Id, ChatTimelineItemKind.PermissionRequest,
                approval.Title ?? approval.Command, PermissionRequestId: approval.Id,
                PermissionActions: approval.AllowedDecisions);
            var timeline = TimelineLocked(key);
            // Upserting by approval-id keeps one entry when the same approval arrives from both
            // the list and an event; the latest one becomes the pending permission.
            _timelines[key] = timeline with { Entries = Upsert(timeline.Entries, item), PendingPermission = item };
        }
        Publish();
    }

    private void OnApprovalResolved(object? sender, string id)
    {
        lock (_gate)
        {
            // Unknown approval ids are ignored.
            if (!_approvals.Remove(id, out var approval) || approval.SessionKey is not { } key) return;
            var timeline = TimelineLocked(key);
            _timelines[key] = timeline with
            {
                Entries = timeline.Entries.RemoveAll(item => item.PermissionRequestId == id),
                PendingPermission = timeline.PendingPermission?.PermissionRequestId == id ? null : timeline.PendingPermission,
            };
        }
        Publish();
    }

    /// <summary>
    /// Sending methods go through here, so a disconnected client fails with
    /// ChatSendRejectedException before anything is sent.
    /// </summary>
    private IOperatorGatewayClient ConnectedClient()
        => _client is { IsConnectedToGateway: true } client ? client : throw new ChatSendRejectedException("The gateway is not connected.");

    private string? DefaultThreadId()
    {
        lock (_gate) return DefaultThreadIdLocked();
    }

    /// <summary>
    /// The client's main session when it is among the threads, else the first thread, or null when
    /// there are none.
    /// </summary>
    private string? DefaultThreadIdLocked()
        => _client?.MainSessionKey is { } main && _threads.Any(thread => thread.Id == main) ? main : _threads.FirstOrDefault()?.Id;

    /// <summary>
    /// A missing timeline comes back as a fresh Initial state, stored only when a caller assigns
    /// it.
    /// </summary>
    private ChatTimelineState TimelineLocked(string key)
        => _timelines.TryGetValue(key, out var timeline) ? timeline : ChatTimelineState.Initial();

    /// <summary>
    /// Builds the snapshot under the lock, then raises Changed after releasing it.
    /// </summary>
    private void Publish() => Changed?.Invoke(this, new ChatDataChangedEventArgs(Snapshot()));

    private ChatDataSnapshot Snapshot()
    {
        lock (_gate) return SnapshotLocked();
    }

    private ChatDataSnapshot SnapshotLocked()
    {
        var connected = _client?.IsConnectedToGateway == true;
        var current = DefaultThreadIdLocked();
        // First cannot fail here, because current was taken from _threads under this same lock.
        var agentId = current is null ? null : _threads.First(thread => thread.Id == current).AgentId;
        return new ChatDataSnapshot(
            _threads.Select(thread => thread with
            {
                Activity = _timelines.TryGetValue(thread.Id, out var timeline) && timeline.TurnActive ? ChatActivity.Working : thread.Activity,
            }).ToArray(),
            new Dictionary<string, ChatTimelineState>(_timelines, StringComparer.Ordinal),
            current ?? "",
            connected ? "Connected" : "Disconnected",
            _models.Select(model => model.Id).ToArray(),
            current is null || !connected ? ChatComposeTarget.NotReady : new ChatComposeTarget(current, true, agentId),
            ModelChoices: _models,
            HistoryLoaded: _timelines.Where(pair => pair.Value.HistoryLoaded).Select(pair => pair.Key).ToImmutableHashSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// The title falls back from label to display name to derived title, then to empty. Only a
    /// HasActiveRun of true marks the thread as running.
    /// </summary>
    private static ChatThread ToThread(SessionInfo session) => new()
    {
        Id = session.Key,
        Title = session.Label ?? session.DisplayName ?? session.DerivedTitle ?? "",
        AgentId = session.AgentId,
        Status = session.HasActiveRun == true ? ChatThreadStatus.Running : ChatThreadStatus.Idle,
        Activity = session.HasActiveRun == true ? ChatActivity.Working : ChatActivity.Idle,
        ModelProvider = session.Provider,
        Model = session.Model,
        ThinkingLevel = session.ThinkingLevel,
        ParentSessionKey = session.ParentSessionKey,
        UpdatedAt = session.UpdatedAt,
        InputTokens = session.InputTokens,
        OutputTokens = session.OutputTokens,
        TotalTokens = session.TotalTokens,
        ContextTokens = session.ContextTokens,
    };

    /// <summary>
    /// Replaces an entry with the same id in place, keeping its position; otherwise appends the
    /// item.
    /// </summary>
    private static ImmutableList<ChatTimelineItem> Upsert(ImmutableList<ChatTimelineItem> entries, ChatTimelineItem item)
        => entries.FindIndex(entry => entry.Id == item.Id) is var index and >= 0 ? entries.SetItem(index, item) : entries.Add(item);

    /// <summary>
    /// A message's tool blocks as the timeline's tool entries: a call adds its entry, its result completes it with
    /// the output preview and the reference its full output loads by.
    /// </summary>
    private static ImmutableList<ChatTimelineItem> WithTools(ImmutableList<ChatTimelineItem> entries, IEnumerable<ChatMessageContentPartInfo> parts, string? sessionId)
    {
        foreach (var tool in parts.Select(part => part.Tool).OfType<ChatToolContentInfo>())
        {
            // Entries are keyed by call id, else by result message id, so a call and its result
            // meet in one entry.
            var id = "tool-" + (tool.CallId ?? tool.ResultMessageId);
            // A result whose call was never seen creates the entry itself.
            var call = entries.FirstOrDefault(entry => entry.Id == id)
                ?? new ChatTimelineItem(id, ChatTimelineItemKind.ToolCall, "", ToolName: tool.ToolName, ToolCallId: tool.CallId);
            var facts = ChatToolActivityFacts.Merge(call.ToolActivityFacts, tool.ActivityFacts);
            // Args are reparsed from raw JSON, and args that are not a JSON object become null. A
            // result records Error or Success, its preview text and, when it has a message id, the
            // reference that LoadToolOutputAsync reads by.
            entries = Upsert(entries, tool.Kind == ChatToolContentKind.ToolCall
                ? call with
                {
                    ToolName = tool.ToolName, ToolArgs = tool.Args is { } args ? JsonNode.Parse(args.GetRawText()) as JsonObject : null,
                    ToolParentCallId = tool.ParentCallId, HandoffInput = tool.HandoffInput, ToolActivityFacts = facts,
                }
                : call with
                {
                    ToolResult = tool.IsError ? ChatToolCallStatus.Error : ChatToolCallStatus.Success, ToolOutput = tool.Text,
                    HandoffReceipt = tool.HandoffReceipt, ToolActivityFacts = facts,
                    ToolResultReference = tool.ResultMessageId is { } messageId
                        ? new ChatToolResultReference(messageId, tool.OutputTruncated, tool.TruncationReason, sessionId, tool.CallId)
                        : null,
                });
        }
        return entries;
    }

    /// <summary>A chat message's text: its text field, its string content, or the joined text blocks of its content.</summary>
    private static string? MessageText(JsonElement message)
    {
        // Example: content [{type:text,text:a},{type:image},{type:output_text,text:b}] gives "ab".
        // An array with no text blocks gives an empty string, not null.
        if (Text(message, "text") is { } text) return text;
        if (message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("content", out var content)) return null;
        if (content.ValueKind == JsonValueKind.String) return content.GetString();
        return content.ValueKind != JsonValueKind.Array ? null : string.Concat(content.EnumerateArray()
            .Where(block => Text(block, "type") is "text" or "output_text")
            .Select(block => Text(block, "text")));
    }

    /// <summary>
    /// Only string-valued properties count; a number, a missing property or a non-object element
    /// gives null.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
