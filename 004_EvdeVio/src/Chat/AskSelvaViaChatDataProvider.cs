/*
 * Adapts an AskSelvaViaConversation to the messenger shell's IChatDataProvider by projecting each
 * conversation snapshot into a one-thread ChatDataSnapshot. LoadAsync returns that projection on
 * demand, and every conversation Changed event re-projects it and raises the provider's own
 * Changed. Messages are forwarded to the conversation, and the other thread, model and permission
 * calls complete without doing anything. Static helpers read the same snapshot to decide composer
 * availability, secret-input visibility and whether a sensitive draft is restored. Publishing and
 * DisposeAsync share one lock, so no Changed event is raised once disposal has set its flag.
 */
using System.Collections.Immutable;
using SelvaVia.Chat;
using SelvaVia.Shared;
using EvdeVio.Presentation;

namespace EvdeVio.Chat;

/// <summary>Projects tray conversation state and intents into the messenger shell's chat contracts.</summary>
internal sealed partial class AskSelvaViaChatDataProvider : IChatDataProvider, IAsyncDisposable
{
    internal const string ThreadId = WorkspaceHomeTabs.AskSelvaViaTag;
    internal const string Title = "Ask SelvaVia";
    internal const string AgentId = "selvavia";

    /// <summary>
    /// Immutable single-entry set shared by every projected snapshot, marking the one thread as
    /// having its history loaded.
    /// </summary>
    private static readonly ImmutableHashSet<string> CurrentHistory = ImmutableHashSet.Create(ThreadId);

    /// <summary>
    /// Serializes projecting and raising Changed against disposal, so the disposed flag cannot flip
    /// halfway through a publish.
    /// </summary>
    private readonly object _publishGate = new();
    private readonly AskSelvaViaConversation _conversation;
    /// <summary>
    /// Supplies the text shown for entries that are neither user nor assistant messages; Project
    /// renders those entries as user messages.
    /// </summary>
    private readonly Func<AskSelvaViaEntryKind, string> _echoText;
    /// <summary>
    /// Returns an optional status line per entry; a non-null result becomes an extra warning system
    /// message after that entry.
    /// </summary>
    private readonly Func<AskSelvaViaEntry, string> _statusText;
    private bool _disposed;

    public AskSelvaViaChatDataProvider(AskSelvaViaConversation conversation, Func<AskSelvaViaEntryKind, string> echoText, Func<AskSelvaViaEntry, string> statusText)
    {
        _conversation = conversation ?? throw new ArgumentNullException(nameof(conversation));
        _echoText = echoText ?? throw new ArgumentNullException(nameof(echoText));
        _statusText = statusText ?? throw new ArgumentNullException(nameof(statusText));
        // The subscription made here is removed only by DisposeAsync.
        _conversation.Changed += OnConversationChanged;
    }

    public string DisplayName => Title;

    /// <summary>The conversation whose steps, questions and secret input the chat root shows as cards.</summary>
    internal AskSelvaViaConversation Conversation => _conversation;

    public event EventHandler<ChatDataChangedEventArgs>? Changed;
    /// <summary>
    /// Empty accessors discard subscribers, so this provider never raises notifications.
    /// </summary>
    public event EventHandler<ChatProviderNotificationEventArgs>? NotificationRequested { add { } remove { } }

    /// <summary>
    /// The projection is computed synchronously from the current snapshot; the cancellation token
    /// is not consulted.
    /// </summary>
    public Task<ChatDataSnapshot> LoadAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(Project(_conversation.Snapshot(), _echoText, _statusText));

    // The send is fire-and-forget; the continuation observes a later fault so it never goes unobserved.
    public Task SendMessageAsync(string? threadId, string message, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ChatSendRejectedException("Ask SelvaVia is closed.");
        var send = _conversation.SendMessageAsync(message);
        // A send that has already faulted or been canceled is handed back, so the caller sees that
        // outcome directly.
        if (send.IsFaulted || send.IsCanceled)
        {
            return send;
        }
        // Only a synchronous false result is turned into a rejection; a send still pending returns
        // a completed task, and its eventual result is not reported to the caller.
        if (send.IsCompletedSuccessfully && !send.Result)
        {
            throw new ChatSendRejectedException("Ask SelvaVia is not ready for a message.");
        }
        // The continuation runs only when the send faults, inline on completion; reading Exception
        // is what marks the fault as observed.
        _ = send.ContinueWith(task => task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
            TaskScheduler.Default);

        return Task.CompletedTask;
    }
    public Task StopResponseAsync(string? threadId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SetThreadSuspendedAsync(string? threadId, bool suspended, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task DeleteThreadAsync(string? threadId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SetModelAsync(string? threadId, string? model, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SetThinkingLevelAsync(string? threadId, string? thinkingLevel, CancellationToken cancellationToken = default) => Task.CompletedTask;
    // Accepted but no-op.
    public Task SetPermissionModeAsync(string? threadId, bool allowAll, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task RespondToPermissionAsync(string? threadId, string? requestId, string action, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public ValueTask DisposeAsync()
    {
        lock (_publishGate)
        {
            if (_disposed) return ValueTask.CompletedTask;
            // Only the first caller sets the flag and unsubscribes; a concurrent
            // conversation event sees the flag under the same lock.
            _disposed = true;
        }
        // Unsubscribing outside the lock is enough because any event still arriving sees the flag
        // already set and returns.
        _conversation.Changed -= OnConversationChanged;
        return ValueTask.CompletedTask;
    }

    internal static ChatDataSnapshot Project(AskSelvaViaSnapshot snapshot, Func<AskSelvaViaEntryKind, string> echoText, Func<AskSelvaViaEntry, string> statusText)
    {
        var timeline = ImmutableList.CreateBuilder<ChatTimelineItem>();
        foreach (var entry in snapshot.Entries)
        {
            // Kinds other than User and Assistant are shown as user messages whose text comes from
            // echoText rather than the entry.
            var (kind, text) = entry.Kind switch
            {
                AskSelvaViaEntryKind.User => (ChatTimelineItemKind.UserMessage, entry.Text),
                AskSelvaViaEntryKind.Assistant => (ChatTimelineItemKind.AssistantMessage, entry.Text),
                _ => (ChatTimelineItemKind.UserMessage, echoText(entry.Kind))
            };
            // Item ids derive from the entry id, so an entry with Id 7 yields "ask-7" and, when it
            // has a status, "ask-7-status".
            timeline.Add(new ChatTimelineItem($"ask-{entry.Id}", kind, text));
            if (statusText(entry) is { } status)
            {
                timeline.Add(new ChatTimelineItem($"ask-{entry.Id}-status", ChatTimelineItemKind.SystemMessage, status, Tone: ChatTone.Warning));
            }
        }

        // A turn counts as active only in the Thinking phase, which sets both the thread activity
        // and the timeline's TurnActive flag.
        var turnActive = snapshot.Phase == AskSelvaViaPhase.Thinking;
        var thread = new ChatThread
        {
            Id = ThreadId,
            Title = Title,
            AgentId = AgentId,
            Status = ChatThreadStatus.Idle,
            Activity = turnActive ? ChatActivity.Thinking : ChatActivity.Idle
        };
        var timelineState = ChatTimelineState.Initial() with
        {
            Entries = timeline.ToImmutable(),
            TurnActive = turnActive,
            HistoryLoaded = true,
            NextId = timeline.Count + 1
        };
        // Every phase except Idle and Starting counts as available, which selects the "Connected"
        // text and enables the compose target.
        var available = snapshot.Phase is not (AskSelvaViaPhase.Idle or AskSelvaViaPhase.Starting);
        return new ChatDataSnapshot(
            [thread],
            new Dictionary<string, ChatTimelineState> { [ThreadId] = timelineState },
            ThreadId,
            available ? "Connected" : "Disconnected",
            [],
            new ChatComposeTarget(ThreadId, available, AgentId),
            // No model or thinking-level choices are exposed for this helper.
            ModelChoices: null,
            ThinkingLevels: null,
            ThinkingLevelFree: false,
            UnreadCounts: null,
            CounterWriteIds: null,
            QueuedMessagesByThread: null,
            HistoryLoaded: CurrentHistory);
    }

    /// <summary>Key of the step or question that a sensitive input belongs to.</summary>
    internal static string SensitiveInputContextKey(AskSelvaViaSnapshot snapshot)
        => snapshot.Step?.Id ?? snapshot.Question?.Id ?? string.Empty;

    /// <summary>Unsupported steps and single-choice steps without options need a dedicated control.</summary>
    internal static bool NeedsControlUi(AskSelvaViaSnapshot snapshot, SystemAgentChatStep step)
        => snapshot.StepUnsupported
           || (step.Kind == SystemAgentChatStepKind.SingleChoice && step.Options.Count == 0);

    /// <summary>A sensitive draft is restored only when it was not sent and the step, session and
    /// notice still match the send.</summary>
    internal static bool ShouldRestoreSensitiveInput(string sentSessionId, string sentContextKey, bool sent,
        AskSelvaViaSnapshot current, string currentSessionId)
        => !sent
           && string.Equals(sentContextKey, SensitiveInputContextKey(current), StringComparison.Ordinal)
           && string.Equals(sentSessionId, currentSessionId, StringComparison.Ordinal)
           && current.Notice is AskSelvaViaNotice.None or AskSelvaViaNotice.NotSent;

    /// <summary>Compose affordance for the generic messenger shell.</summary>
    internal static ChatHelperComposerState ComposerState(AskSelvaViaSnapshot snapshot, string defaultPlaceholder)
    {
        // Holds the step only when it is a non-sensitive free-text step; every other step leaves
        // this null.
        var freeTextStep = snapshot.Step is { Kind: SystemAgentChatStepKind.FreeText, Sensitive: false }
            ? snapshot.Step : null;
        // Composing is enabled only in Ready or Failed, with no step or a non-sensitive free-text
        // step, no sensitive input, and either no question or one that allows free text; for
        // example, Ready with a question whose AllowsFreeText is false stays disabled.
        var available = snapshot.Phase is AskSelvaViaPhase.Ready or AskSelvaViaPhase.Failed
                        && (snapshot.Step is null || freeTextStep is not null)
                        && !snapshot.SensitiveInput
                        && snapshot.Question?.AllowsFreeText != false;
        // A non-empty step placeholder wins; a missing or empty one falls back to the caller's
        // default.
        var placeholder = freeTextStep?.Placeholder is { Length: > 0 } stepPlaceholder
            ? stepPlaceholder : defaultPlaceholder;
        // The first argument receives the negation of availability.
        return new ChatHelperComposerState(!available, placeholder);
    }

    /// <summary>
    /// Requires a pending sensitive input; with a step present only a free-text step qualifies, and
    /// without one it shows unless the question forbids free text, including when there is no
    /// question.
    /// </summary>
    internal static bool ShowsSecretInput(AskSelvaViaSnapshot snapshot)
        => snapshot.SensitiveInput
           && (snapshot.Step is not null
               ? snapshot.Step.Kind == SystemAgentChatStepKind.FreeText
               : snapshot.Question?.AllowsFreeText != false);

    private void OnConversationChanged(object? sender, EventArgs e)
    {
        lock (_publishGate)
        {
            if (_disposed) return;
            // The snapshot is taken when the event fires, and subscribers run while the gate is
            // held, so a concurrent DisposeAsync waits for them to return.
            Changed?.Invoke(this, new ChatDataChangedEventArgs(Project(_conversation.Snapshot(), _echoText, _statusText)));
        }
    }
}
