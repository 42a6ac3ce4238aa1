/*
 * Drives one gateway system-agent chat and keeps its transcript, the live wizard step or question,
 * the composer draft and the sync progress together under one lock. Activation and connection
 * changes record what sync work is pending, and SyncAsync then loops through history loads and
 * welcome requests until nothing is left. User actions build a TurnPlan under the lock, and
 * SendTurnAsync sends it, applies the result or sorts the failure, then resumes any sync that the
 * outcome requested. A generation counter, bumped when the gateway scope changes, makes every
 * in-flight await drop its result. Changed is raised after the lock is released; Snapshot and
 * TakePendingAction read the state for the UI.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>
/// Platform-neutral state machine behind Ask SelvaVia's system agent chat.
/// UI facades provide the scoped client and publish snapshots.
/// </summary>
public sealed class AskSelvaViaConversation
{
    /// <summary>
    /// ReplaceHistoryLocked compares a user history turn's trimmed text with this marker and turns
    /// a match into an empty SensitiveReply entry.
    /// </summary>
    public const string RedactedSecretMarker = "<redacted secret>";
    /// <summary>
    /// The default session-id factory prepends this to a GUID in "N" format, which is 32 hex digits
    /// without dashes.
    /// </summary>
    public const string SessionIdPrefix = "windows-companion-";

    /// <summary>
    /// Matches optional leading whitespace or U+FEFF, then "config set" or "set config" in any
    /// case, a separator and at least one non-space character. So "  Config Set key v" matches,
    /// while a bare "config set" does not.
    /// </summary>
    private static readonly Regex ConfigSetCommand =
        new(@"^[\s\uFEFF]*(?:config[\s\uFEFF]+set|set[\s\uFEFF]+config)[\s\uFEFF]+[^\s\uFEFF]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Queried on every use rather than cached, so a swapped or vanished client is seen at the next
    /// call; it may return null.
    /// </summary>
    private readonly Func<IOperatorGatewayClient?> _client;
    /// <summary>
    /// Compared ordinally with _scopeKey; any difference after the first value resets the whole
    /// conversation.
    /// </summary>
    private readonly Func<string> _scope;
    private readonly Func<string> _newSessionId;
    /// <summary>
    /// Guards every mutable field below; no await or Changed callback runs while it is held.
    /// </summary>
    private readonly object _gate = new();
    private string? _scopeKey;
    private string _sessionId;
    /// <summary>
    /// Bumped only by a scope reset. Async paths capture it before awaiting and discard their
    /// result if it has moved.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Pre-incremented, so the first entry id is 1. It is never reset, even by a scope reset, so
    /// ids stay unique for the object's lifetime.
    /// </summary>
    private long _nextEntryId;
    private List<AskSelvaViaEntry> _entries = new();
    /// <summary>
    /// What SyncAsync still has to do. It starts at Initial so the first activated sync loads
    /// history and then sends the welcome.
    /// </summary>
    private SyncNeed _sync = SyncNeed.Initial;
    /// <summary>
    /// The client reference and epoch last accepted. A different reference or epoch is what
    /// OnConnectionChangedAsync treats as a reconnect.
    /// </summary>
    private (IOperatorGatewayClient Client, long Epoch)? _lastConnection;
    /// <summary>
    /// SyncAsync returns at once until the helper has been activated.
    /// </summary>
    private bool _activated;
    /// <summary>
    /// Set while either a user turn or a sync request is in flight, so only one request runs at a
    /// time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only during a user turn; it lets Snapshot report Thinking rather than Initializing.
    /// </summary>
    private bool _thinking;
    /// <summary>
    /// Blocks sends and further syncs until RetryAsync, or a new connection epoch, clears it.
    /// </summary>
    private bool _syncFailed;
    /// <summary>
    /// Set by the first session restart and cleared by any successful send or welcome. A second
    /// invalidation while it is set stops instead of restarting again.
    /// </summary>
    private bool _invalidatedOnce;
    /// <summary>
    /// The welcome result of a Rejoin, held until the following Refresh has replaced the history,
    /// then applied.
    /// </summary>
    private SystemAgentChatResult? _deferredReply;
    private AskSelvaViaNotice _notice;
    private AskSelvaViaFailureOperation _failureOperation;
    private string _draft = string.Empty;
    /// <summary>
    /// Bumped by every SetDraftLocked but not by UpdateDraft, so the UI can tell which
    /// conversation-driven draft change it has already seen.
    /// </summary>
    private int _draftRevision;
    private SystemAgentChatStep? _step;
    private SystemAgentChatQuestion? _question;
    /// <summary>
    /// While set, echoes are blanked, the draft is cleared and UpdateDraft stops mirroring.
    /// </summary>
    private bool _sensitive;
    /// <summary>
    /// A failed turn removed from the transcript whose text went back into the draft; UpdateDraft
    /// re-adds it as NotSent if the user edits before seeing that restored draft.
    /// </summary>
    private AskSelvaViaEntry? _unshownTurn;
    /// <summary>
    /// One-shot action for the UI; TakePendingAction hands it out once.
    /// </summary>
    private AskSelvaViaPendingAction? _pendingAction;

    public AskSelvaViaConversation(
        Func<IOperatorGatewayClient?> client,
        Func<string> gatewayScope,
        Func<string>? newSessionId = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _scope = gatewayScope ?? throw new ArgumentNullException(nameof(gatewayScope));
        _newSessionId = newSessionId ?? (() => SessionIdPrefix + Guid.NewGuid().ToString("N"));
        // Created up front so the first welcome already has a session to name.
        _sessionId = _newSessionId();
    }

    public event EventHandler? Changed;

    /// <summary>Diagnostic and test access to the agent-session id.</summary>
    public string SessionId
    {
        get { lock (_gate) return _sessionId; }
    }

    /// <summary>
    /// Reading can itself reset state, because the scope check runs first.
    /// </summary>
    public AskSelvaViaSnapshot Snapshot()
    {
        lock (_gate)
        {
            ResetIfScopeChangedLocked();
            var client = _client();
            var connected = client?.IsConnectedToGateway == true;
            var capable = client is not null && SystemAgentChatClient.IsAvailable(client);
            // Checks run in priority order, so an offline client reads Offline even while a turn
            // is thinking, and a blocked sync beats a pending one.
            var phase =
                !connected ? AskSelvaViaPhase.Offline :
                !capable ? AskSelvaViaPhase.Unavailable :
                _thinking ? AskSelvaViaPhase.Thinking :
                _syncFailed ? AskSelvaViaPhase.Blocked :
                _busy || _sync != SyncNeed.None ? AskSelvaViaPhase.Initializing :
                AskSelvaViaPhase.Ready;
            bool isTextStep = _step is { Kind: SystemAgentChatStepKind.Text };

            // The question is exposed only when no step is live. Text is accepted only in Ready.
            // Retry is offered when the client is capable, sync has failed and nothing is in
            // flight.
            return new AskSelvaViaSnapshot(
                _entries.ToArray(),
                phase,
                _notice,
                _step,
                _step is null ? _question : null,
                phase == AskSelvaViaPhase.Ready && AcceptsTextLocked(),
                _sensitive,
                isTextStep,
                _step is not null && capable && SystemAgentChatClient.CanCancelWizard(client!),
                capable && _syncFailed && !_busy,
                _draft,
                _draftRevision)
            {
                FailureOperation = _failureOperation,
            };
        }
    }

    /// <summary>
    /// Reading clears the field, so each action reaches the UI at most once.
    /// </summary>
    public AskSelvaViaPendingAction? TakePendingAction()
    {
        lock (_gate)
        {
            var action = _pendingAction;
            _pendingAction = null;
            return action;
        }
    }

    /// <summary>
    /// Keeps the platform-owned draft mirrored while the conversation resets.
    /// An edit racing an unsent turn makes that turn visible instead of
    /// discarding either the exact echo or the new draft.
    /// </summary>
    public void UpdateDraft(string? text, int seenRevision)
    {
        // A null draft is treated as empty text.
        text ??= string.Empty;
        var changed = false;
        lock (_gate)
        {
            // While a secret is being requested the typed text is not mirrored, so _draft keeps
            // whatever ApplyResultLocked left, normally empty.
            if (_sensitive)
            {
                return;
            }

            // Re-adds the hidden turn only if the UI has not yet seen the restored draft and the
            // text now differs from it. Example: "hi" is restored at revision 5; an update "hi!"
            // with seen revision 4 appends the turn as NotSent and stores "hi!".
            if (_unshownTurn is { } turn
                && seenRevision != _draftRevision
                && !string.Equals(
                    ChatComposerSubmissionPolicy.NormalizeMessage(text),
                    _draft,
                    StringComparison.Ordinal))
            {
                // An empty text returns early and keeps both the restored draft and _unshownTurn.
                if (text.Length == 0)
                {
                    // Cut/undo while the draft change event is in flight.
                    return;
                }

                _entries = [.. _entries, turn with { NotSent = true }];
                changed = true;
            }

            // Any accepted update ends the pending turn's chance to reappear and stores the text
            // without bumping the revision.
            _unshownTurn = null;
            _draft = text;
        }

        if (changed)
        {
            RaiseChanged();
        }
    }

    /// <summary>
    /// Activation is required before SyncAsync does any work, so this is the call that starts the
    /// initial history load and welcome.
    /// </summary>
    public Task ActivateAsync()
    {
        lock (_gate)
        {
            ResetIfScopeChangedLocked();
            _activated = true;
        }
        return SyncAsync();
    }

    /// <summary>
    /// Decides whether a reconnect needs a history Refresh or a full Rejoin, then runs any pending
    /// sync.
    /// </summary>
    public Task OnConnectionChangedAsync(bool helperIsVisible = false)
    {
        lock (_gate)
        {
            ResetIfScopeChangedLocked();
            if (helperIsVisible)
            {
                _activated = true;
            }

            var client = _client();
            var connected = client is not null && SystemAgentChatClient.IsAvailable(client);
            var epoch = connected ? client!.SessionMutationConnectionEpoch : null;
            // Without an epoch (offline or no capability), sync is scheduled only if the helper is
            // active and idle, so the next capable connection can resync.
            if (!epoch.HasValue)
            {
                // Do not manufacture a reconnect from a connected→offline
                // round-trip while the helper is not listening.
                if (_activated && _sync == SyncNeed.None)
                {
                    _sync = ReconnectSyncLocked();
                }
            }
            else if (_lastConnection is not { } previous ||
                     !ReferenceEquals(previous.Client, client) ||
                     previous.Epoch != epoch)
            {
                if (_lastConnection is not null && _activated && _sync == SyncNeed.None)
                {
                    _sync = ReconnectSyncLocked();
                }
                // A fresh connection lifts a blocked sync so it is retried automatically.
                _syncFailed = false;
                _lastConnection = (client!, epoch.Value);
            }
        }
        RaiseChanged();
        return SyncAsync();
    }

    /// <summary>
    /// Does nothing unless sync is blocked and idle. Otherwise it drops failure notices and resumes
    /// whatever _sync still holds.
    /// </summary>
    public Task RetryAsync()
    {
        lock (_gate)
        {
            if (!_syncFailed || _busy)
            {
                return Task.CompletedTask;
            }
            _syncFailed = false;
            ClearSyncNoticeLocked();
        }
        RaiseChanged();
        return SyncAsync();
    }

    /// <summary>
    /// The plan callback runs inside the lock in SendTurnAsync; returning null rejects the send
    /// with false and no state change.
    /// </summary>
    public Task<bool> SendMessageAsync(string? text) => SendTurnAsync(() =>
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // A live text step receives the text as a wizard answer. A secret stays untrimmed and
        // shows as an empty SensitiveReply. Other text is trimmed, echoed, kept for draft
        // restoration, and tagged with the step id so a re-prompt of the same step refills the
        // draft.
        if (_step is { Kind: SystemAgentChatStepKind.Text } textStep)
        {
            var secret = _sensitive || textStep.Sensitive;
            var answer = secret ? text : text.Trim();
            return new TurnPlan(
                SystemAgentChatRequest.ForWizardAnswer(
                    _sessionId,
                    textStep.Id,
                    JsonValue.Create(answer)),
                secret ? AskSelvaViaEntryKind.SensitiveReply : AskSelvaViaEntryKind.User,
                secret ? string.Empty : answer,
                secret ? null : answer,
                ConsumesDraft: true,
                secret ? null : textStep.Id,
                secret ? null : answer);
        }

        // Only an open question that allows free text accepts a message.
        if (_step is not null ||
            _question is { AllowsFreeText: false })
        {
            return null;
        }

        // A free message echoes a redacted form for config-set commands, but the full text is
        // still what gets sent and what a failure restores to the draft.
        var sendableText = _sensitive ? text : text.Trim();
        return new TurnPlan(
            SystemAgentChatRequest.ForMessage(_sessionId, sendableText),
            _sensitive ? AskSelvaViaEntryKind.SensitiveReply : AskSelvaViaEntryKind.User,
            _sensitive ? string.Empty : RedactConfigSetEcho(sendableText),
            _sensitive ? null : sendableText,
            ConsumesDraft: true);
    });

    /// <summary>
    /// Valid only with no live step and the same question still open with this option; it sends the
    /// option's reply text as a plain message and echoes its label.
    /// </summary>
    public Task<bool> AnswerQuestionAsync(
        string questionId,
        SystemAgentChatQuestionOption option) => SendTurnAsync(() =>
        {
            if (_step is not null ||
                _question is not { } question ||
                question.Id != questionId ||
                !question.Options.Contains(option))
            {
                return null;
            }

            return Plan(
                SystemAgentChatRequest.ForMessage(_sessionId, option.Reply),
                AskSelvaViaEntryKind.User,
                option.Label);
        });

    public Task<bool> ContinueStepAsync(string stepId) => SendTurnAsync(() =>
    {
        // Review steps echo the step's action text as a user line; Action and Import steps log an
        // empty StepContinue entry. Only Import asks the gateway to import.
        var step = LiveStep(
            stepId,
            SystemAgentChatStepKind.Action,
            SystemAgentChatStepKind.Review,
            SystemAgentChatStepKind.Import);
        return step is null
            ? null
            : Plan(
                SystemAgentChatRequest.ForWizardContinue(
                    _sessionId,
                    step.Id,
                    importIfOffered: step.Kind == SystemAgentChatStepKind.Import),
                step.Kind == SystemAgentChatStepKind.Review
                    ? AskSelvaViaEntryKind.User
                    : AskSelvaViaEntryKind.StepContinue,
                step.Kind == SystemAgentChatStepKind.Review ? step.Action : string.Empty);
    });

    public Task<bool> ConfirmStepAsync(string stepId, bool value) => SendTurnAsync(() =>
    {
        // The yes or no choice is carried by the entry kind, so the echo text is empty.
        var step = LiveStep(stepId, SystemAgentChatStepKind.Confirm);
        return step is null
            ? null
            : Plan(
                SystemAgentChatRequest.ForWizardAnswer(_sessionId, step.Id, JsonValue.Create(value)),
                value ? AskSelvaViaEntryKind.StepConfirmYes : AskSelvaViaEntryKind.StepConfirmNo,
                string.Empty);
    });

    public Task<bool> SelectStepAsync(string stepId, SystemAgentChatStepOption option) => SendTurnAsync(() =>
    {
        // The option must belong to the live step; its value is cloned before it is put into the
        // request.
        var step = LiveStep(stepId, SystemAgentChatStepKind.Select);
        return step is null || !step.Options.Contains(option)
            ? null
            : Plan(
                SystemAgentChatRequest.ForWizardAnswer(_sessionId, step.Id, ToNode(option.Value)),
                AskSelvaViaEntryKind.User,
                option.Label);
    });

    public Task<bool> SelectManyStepAsync(
        string stepId,
        IReadOnlyList<SystemAgentChatStepOption> options) => SendTurnAsync(() =>
    {
        // Every chosen option must belong to the step. An empty list is allowed: it sends an empty
        // array and logs StepNone. Otherwise the labels are joined, e.g. "A, B".
        var step = LiveStep(stepId, SystemAgentChatStepKind.SelectMany);
        if (step is null || options.Any(option => !step.Options.Contains(option)))
        {
            return null;
        }
        var values = new JsonArray(options.Select(option => ToNode(option.Value)).ToArray());
        return options.Count == 0
            ? Plan(
                SystemAgentChatRequest.ForWizardAnswer(_sessionId, step.Id, values),
                AskSelvaViaEntryKind.StepNone,
                string.Empty)
            : Plan(
                SystemAgentChatRequest.ForWizardAnswer(_sessionId, step.Id, values),
                AskSelvaViaEntryKind.User,
                string.Join(", ", options.Select(option => option.Label)));
    });

    /// <summary>
    /// Indexes of the options whose values appear in the step's initial
    /// array value, compared by exact JSON equality.
    /// </summary>
    public static int[] InitialPicks(SystemAgentChatStep? step)
    {
        // The result follows option order, not array order. Example: option values 1, "x", true
        // with an initial value of [true, 1] give [0, 2]. A non-SelectMany step or a non-array
        // initial value gives an empty array.
        if (step?.Kind != SystemAgentChatStepKind.SelectMany ||
            step.InitialValue is not { ValueKind: JsonValueKind.Array } initial)
        {
            return [];
        }

        return Enumerable.Range(0, step.Options.Count)
            .Where(index => initial.EnumerateArray().Any(
                value => JsonElement.DeepEquals(value, step.Options[index].Value)))
            .ToArray();
    }

    public Task<bool> CancelStepAsync(string stepId) => SendTurnAsync(() =>
    {
        // Also re-checks that the current client can cancel, since the snapshot that offered the
        // button may be stale.
        if (_step is not { } step ||
            step.Id != stepId ||
            _client() is not { } client ||
            !SystemAgentChatClient.CanCancelWizard(client))
        {
            return null;
        }
        return Plan(
            SystemAgentChatRequest.ForWizardCancel(_sessionId, step.Id),
            AskSelvaViaEntryKind.StepCancel,
            string.Empty);
    });

    /// <summary>
    /// Rejects stale UI actions: the id must name the current step and its kind must be one the
    /// caller handles.
    /// </summary>
    private SystemAgentChatStep? LiveStep(
        string stepId,
        params SystemAgentChatStepKind[] kinds) =>
        _step is { } step && step.Id == stepId && kinds.Contains(step.Kind)
            ? step
            : null;

    /// <summary>
    /// Hides the value of a config-set command in the transcript echo.
    /// </summary>
    private static string RedactConfigSetEcho(string message) =>
        ConfigSetCommand.IsMatch(message) ? "config set <redacted secret>" : message;

    /// <summary>
    /// Plans built here leave RestoreDraft and the text-step fields null, so a failed option or
    /// step turn is only removed, never restored into the draft.
    /// </summary>
    private TurnPlan Plan(
        SystemAgentChatRequest request,
        AskSelvaViaEntryKind kind,
        string display)
    {
        // A sensitive answer is never echoed into the transcript.
        if (_sensitive)
        {
            return new TurnPlan(
                request,
                AskSelvaViaEntryKind.SensitiveReply,
                string.Empty);
        }

        return new TurnPlan(request, kind, display);
    }

    /// <summary>
    /// Clone a UI node so a steady observer-owned node cannot be parented by
    /// two separately submitted requests at once.
    /// </summary>
    private static JsonNode? ToNode(JsonElement value) =>
        JsonNode.Parse(value.GetRawText());

    /// <summary>
    /// Order matters: the echo is added and the draft cleared under the lock before the request is
    /// sent, so the transcript shows the turn while it waits. After the await, the generation check
    /// decides whether the result may touch state at all.
    /// </summary>
    private async Task<bool> SendTurnAsync(Func<TurnPlan?> planLocked)
    {
        TurnPlan plan;
        AskSelvaViaEntry entry;
        long generation;
        long epoch;
        IOperatorGatewayClient client;
        lock (_gate)
        {
            ResetIfScopeChangedLocked();
            // The plan callback runs last, so it is evaluated only when the conversation is idle
            // and a client and epoch were captured.
            if (_busy ||
                _sync != SyncNeed.None ||
                _syncFailed ||
                !TryCaptureLocked(out client, out epoch) ||
                planLocked() is not { } capturedPlan)
            {
                return false;
            }

            plan = capturedPlan;
            generation = _generation;

            // Kept so failure handling can later remove this exact entry, or mark it NotSent or
            // OutcomeUnknown.
            entry = AddEntryLocked(plan.Kind, plan.Display, false);
            if (plan.ConsumesDraft)
            {
                SetDraftLocked(string.Empty);
            }

            _busy = true;
            _thinking = true;
            _notice = AskSelvaViaNotice.None;
            _failureOperation = AskSelvaViaFailureOperation.None;
        }
        RaiseChanged();

        var sent = false;
        try
        {
            var textChat = new SystemAgentChatClient(client);
            var result = await textChat.SendAsync(plan.Request, epoch)
                .ConfigureAwait(false);

            lock (_gate)
            {
                // A scope reset during the await already cleared everything, so the stale result
                // is dropped and the send reports false.
                if (generation != _generation)
                {
                    return false;
                }
                _busy = false;
                _thinking = false;
                // A completed turn ends the current user action, so a later invalidation may
                // restart the session again.
                _invalidatedOnce = false;
                ApplyResultLocked(result, plan.TextStepId, plan.TextValue);
                sent = true;
            }
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                if (generation != _generation)
                {
                    return false;
                }
                _busy = false;
                _thinking = false;
                HandleSendFailureLocked(ex, entry, plan);
            }
        }

        RaiseChanged();
        // Runs any sync the outcome requested, such as the Rejoin set after a failure.
        await SyncAsync().ConfigureAwait(false);
        return sent;
    }

    /// <summary>
    /// Checks run in order and the first match wins. Unsent or unsupported requests give the turn
    /// back and keep the live controls. Missing inference gives it back and blocks until retry. An
    /// invalidated session restarts. An unknown outcome or UNAVAILABLE code marks the turn and
    /// rejoins. Anything else is a failed action.
    /// </summary>
    private void HandleSendFailureLocked(
        Exception ex,
        AskSelvaViaEntry entry,
        TurnPlan plan)
    {
        var detail = GatewayRequestErrors.DetailCode(ex);
        if (ex is NotSupportedException or GatewayRequestNotSentException)
        {
            ReturnUnsentTurnLocked(entry, plan);
            _notice = AskSelvaViaNotice.NotSent;
            _failureOperation = AskSelvaViaFailureOperation.None;
            return;
        }
        if (detail == "system_agent_inference_unavailable")
        {
            ReturnUnsentTurnLocked(entry, plan);
            _notice = AskSelvaViaNotice.AiUnavailable;
            _failureOperation = AskSelvaViaFailureOperation.None;
            _sync = SyncNeed.Welcome;
            _syncFailed = true;
            return;
        }
        if (detail == "system_agent_session_invalidated")
        {
            // An UNAVAILABLE code together with invalidation means the turn may have arrived, so
            // it is marked unknown rather than returned.
            var restartUnknown =
                GatewayRequestErrors.Code(ex) == "UNAVAILABLE";
            // The turn may have reached the gateway before its session
            // vanished; it is not offered for re-sending.
            if (restartUnknown)
            {
                MarkOutcomeUnknownLocked(entry);
            }
            else
            {
                ReturnUnsentTurnLocked(entry, plan);
            }
            // If the restart succeeds, ReplyUnknown replaces SessionRestarted when the outcome is
            // unknown. A refused second restart leaves the Failed notice it set.
            if (RestartSessionLocked(notify: true) && restartUnknown)
            {
                _notice = AskSelvaViaNotice.ReplyUnknown;
            }
            return;
        }
        if (ex is GatewayRequestOutcomeUnknownException ||
            GatewayRequestErrors.Code(ex) == "UNAVAILABLE")
        {
            MarkOutcomeUnknownLocked(entry);
            _notice = AskSelvaViaNotice.ReplyUnknown;
            _failureOperation = AskSelvaViaFailureOperation.None;
            ClearLiveControlsLocked();
            return;
        }

        // Only INVALID_REQUEST gives the turn back; other failures leave the echo in the
        // transcript.
        if (GatewayRequestErrors.Code(ex) == "INVALID_REQUEST")
        {
            ReturnUnsentTurnLocked(entry, plan);
        }
        _notice = AskSelvaViaNotice.Failed;
        // Action as the operation stops a later successful sync from clearing this Failed notice.
        _failureOperation = AskSelvaViaFailureOperation.Action;
        ClearLiveControlsLocked();
    }

    /// <summary>
    /// The sensitive flag is left as it is; the rejoin's welcome result replaces it.
    /// </summary>
    private void ClearLiveControlsLocked()
    {
        _step = null;
        _question = null;
        _deferredReply = null;
        // Rejoin to rediscover any prompt that is still live.
        _sync = SyncNeed.Rejoin;
    }

    /// <summary>
    /// Starts a new session after the old one was invalidated. A second
    /// invalidation within one action stops instead.
    /// </summary>
    private bool RestartSessionLocked(bool notify)
    {
        // A new id is issued even when the restart is refused, so a later Retry welcomes a fresh
        // session. It returns true only when another welcome should run now.
        _sessionId = _newSessionId();
        _step = null;
        _question = null;
        _sensitive = false;
        _deferredReply = null;
        _sync = SyncNeed.Welcome;
        if (_invalidatedOnce)
        {
            // A second invalidation inside one user action; stop before
            // another start.
            _notice = AskSelvaViaNotice.Failed;
            _failureOperation = AskSelvaViaFailureOperation.StartConversation;
            _syncFailed = true;
            return false;
        }
        _invalidatedOnce = true;
        if (notify)
        {
            _notice = AskSelvaViaNotice.SessionRestarted;
        }
        return true;
    }

    /// <summary>
    /// Each pass handles one captured need; the loop repeats while the outcome leaves more to do.
    /// Initial runs history then welcome in one pass. Rejoin sends the welcome, defers it and sets
    /// Refresh, so the next pass reloads history and then applies the deferred reply.
    /// </summary>
    private async Task SyncAsync()
    {
        bool again;
        do
        {
            IOperatorGatewayClient client;
            SyncNeed need;
            long generation;
            long epoch;
            string sessionId;

            lock (_gate)
            {
                ResetIfScopeChangedLocked();
                if (_busy ||
                    !_activated ||
                    _sync == SyncNeed.None ||
                    _syncFailed ||
                    !TryCaptureLocked(out client, out epoch))
                {
                    return;
                }
                need = _sync;
                generation = _generation;
                sessionId = _sessionId;
                _busy = true;
                // Records a baseline connection if none exists yet, so a later epoch change counts
                // as a reconnect.
                _lastConnection ??= (client, epoch);
            }
            RaiseChanged();

            var textChat = new SystemAgentChatClient(client);
            // Tracks which step was running, so a failure tells the UI whether history, a rejoin
            // or the start failed.
            var failureOperation = AskSelvaViaFailureOperation.None;
            try
            {
                if (need is SyncNeed.Initial or SyncNeed.Refresh)
                {
                    failureOperation = AskSelvaViaFailureOperation.LoadHistory;
                    var rejoinHistory = await textChat.ReadHistoryAsync(
                        epoch,
                        100).ConfigureAwait(false);
                    lock (_gate)
                    {
                        if (generation != _generation)
                        {
                            return;
                        }
                        ReplaceHistoryLocked(rejoinHistory);
                        // Refresh ends here after applying the deferred welcome. Initial moves on
                        // to Welcome, although the welcome below still runs in this same pass.
                        if (need == SyncNeed.Refresh)
                        {
                            if (_deferredReply is { } deferred)
                            {
                                ApplyResultLocked(deferred, null, null);
                            }
                            _deferredReply = null;
                            _sync = SyncNeed.None;
                        }
                        else
                        {
                            _sync = SyncNeed.Welcome;
                        }
                    }
                    RaiseChanged();
                }

                if (need is SyncNeed.Initial or SyncNeed.Rejoin or SyncNeed.Welcome)
                {
                    failureOperation = need == SyncNeed.Rejoin
                        ? AskSelvaViaFailureOperation.Rejoin
                        : AskSelvaViaFailureOperation.StartConversation;
                    // Uses the session id captured under the lock, so a restart meanwhile does not
                    // change which session this welcome names.
                    var result = await textChat.SendAsync(
                        SystemAgentChatRequest.Welcome(sessionId),
                        epoch).ConfigureAwait(false);
                    lock (_gate)
                    {
                        if (generation != _generation)
                        {
                            return;
                        }
                        _invalidatedOnce = false;
                        if (need == SyncNeed.Rejoin)
                        {
                            // Preserve the local partial history until current
                            // control state has been accepted.
                            _deferredReply = result;
                            _sync = SyncNeed.Refresh;
                        }
                        else
                        {
                            ApplyResultLocked(result, null, null);
                            _sync = SyncNeed.None;
                        }
                    }
                }
                lock (_gate)
                {
                    if (generation != _generation)
                    {
                        return;
                    }
                    _busy = false;
                    // Sync notices are cleared only once everything is done and the last failure
                    // was not a user action.
                    if (_sync == SyncNeed.None &&
                        _failureOperation != AskSelvaViaFailureOperation.Action)
                    {
                        ClearSyncNoticeLocked();
                    }
                    again = _sync != SyncNeed.None;
                }
            }
            catch (Exception ex)
            {
                lock (_gate)
                {
                    if (generation != _generation)
                    {
                        return;
                    }
                    _busy = false;
                    // A true result loops again, for example to welcome a replacement session.
                    again = HandleSyncFailureLocked(ex, failureOperation);
                }
            }
            RaiseChanged();
        }
        while (again);
    }

    /// <returns>True when a replacement session needs another Welcome.</returns>
    private bool HandleSyncFailureLocked(Exception ex, AskSelvaViaFailureOperation operation)
    {
        // An invalidated session restarts silently. A pending Rejoin is kept so history is still
        // reloaded after the new welcome, and the loop continues unless this was a second
        // invalidation.
        if (GatewayRequestErrors.DetailCode(ex) == "system_agent_session_invalidated")
        {
            var wasRejoin = _sync == SyncNeed.Rejoin;
            var restarted = RestartSessionLocked(notify: false);
            if (wasRejoin)
            {
                // Keep Rejoin so the interrupted history is still loaded
                // after the new session's welcome.
                _sync = SyncNeed.Rejoin;
            }
            return restarted;
        }
        if (GatewayRequestErrors.DetailCode(ex) == "system_agent_inference_unavailable")
        {
            _notice = AskSelvaViaNotice.AiUnavailable;
            _failureOperation = AskSelvaViaFailureOperation.None;
        }
        else
        {
            // A connection loss keeps the current notice, as does an existing ReplyUnknown; only
            // other errors show Failed. The operation is still recorded for the retry UI.
            if (!IsConnectionLoss(ex) && _notice != AskSelvaViaNotice.ReplyUnknown)
            {
                _notice = AskSelvaViaNotice.Failed;
            }
            _failureOperation = operation;
        }
        _syncFailed = true;
        return false;
    }

    /// <summary>
    /// Covers a request that never left, or one whose outcome is unknown only because the
    /// connection dropped.
    /// </summary>
    private static bool IsConnectionLoss(Exception ex) =>
        ex is GatewayRequestNotSentException ||
        ex is GatewayRequestOutcomeUnknownException
        {
            Reason: GatewayRequestOutcomeUnknownReason.ConnectionLost,
        };

    /// <summary>
    /// Only the sync-related AiUnavailable and Failed notices are cleared; NotSent, ReplyUnknown
    /// and SessionRestarted stay.
    /// </summary>
    private void ClearSyncNoticeLocked()
    {
        if (_notice is AskSelvaViaNotice.AiUnavailable or AskSelvaViaNotice.Failed)
        {
            _notice = AskSelvaViaNotice.None;
        }
        _failureOperation = AskSelvaViaFailureOperation.None;
    }

    /// <summary>
    /// A blank reply adds no entry. A step hides any question. A sensitive result empties the
    /// draft. When the same text step is asked again, the answer just sent goes back into the
    /// draft; otherwise an initial string fills only an empty draft.
    /// </summary>
    private void ApplyResultLocked(
        SystemAgentChatResult result,
        string? answeredTextStepId,
        string? answeredText)
    {
        if (!string.IsNullOrWhiteSpace(result.Reply))
        {
            AddEntryLocked(AskSelvaViaEntryKind.Assistant, result.Reply, false);
        }

        _step = result.Step;
        _question = result.Step is null ? result.Question : null;
        _sensitive = result.Sensitive;
        if (_sensitive)
        {
            SetDraftLocked(string.Empty);
        }
        else if (result.Step is { Kind: SystemAgentChatStepKind.Text } textStep)
        {
            if (answeredText is not null && answeredTextStepId == textStep.Id)
            {
                SetDraftLocked(answeredText);
            }
            else if (_draft.Length == 0
                && textStep.InitialValue is { ValueKind: JsonValueKind.String } initial)
            {
                SetDraftLocked(initial.GetString() ?? string.Empty);
            }
        }

        // Only one action is kept, chosen in order: model accounts, then open agent, then exit. A
        // result with none leaves an earlier untaken action in place.
        if (result.OpensModelAccounts)
        {
            _pendingAction = new AskSelvaViaPendingAction(
                AskSelvaViaActionKind.ModelAccounts);
        }
        else if (result.Action == SystemAgentChatAction.OpenAgent)
        {
            _pendingAction = new AskSelvaViaPendingAction(
                AskSelvaViaActionKind.OpenAgent,
                result.AgentId,
                result.HatchDraft);
        }
        else if (result.Action == SystemAgentChatAction.Exit)
        {
            _pendingAction = new AskSelvaViaPendingAction(AskSelvaViaActionKind.Exit);
        }
    }

    /// <summary>
    /// Server history replaces the transcript, and local entries that are NotSent or OutcomeUnknown
    /// are appended after it with their ids kept. Example: two server turns plus one NotSent entry
    /// give three entries, server turns first.
    /// </summary>
    private void ReplaceHistoryLocked(IReadOnlyList<SystemAgentChatHistoryTurn> turns)
    {
        var localOnly = _entries.Where(entry => entry.OutcomeUnknown || entry.NotSent).ToArray();
        var rejoined = new List<AskSelvaViaEntry>(turns.Count);
        foreach (var turn in turns)
        {
            var secret = turn.FromUser &&
                string.Equals(turn.Text.Trim(), RedactedSecretMarker, StringComparison.Ordinal);
            rejoined.Add(new AskSelvaViaEntry(
                ++_nextEntryId,
                secret ? AskSelvaViaEntryKind.SensitiveReply :
                    turn.FromUser ? AskSelvaViaEntryKind.User : AskSelvaViaEntryKind.Assistant,
                secret ? string.Empty : turn.Text,
                IsHistory: true,
                OutcomeUnknown: false));
        }
        rejoined.AddRange(localOnly);
        _entries = rejoined;
    }

    /// <summary>
    /// Does nothing if the entry has already left the transcript.
    /// </summary>
    private void MarkOutcomeUnknownLocked(AskSelvaViaEntry entry)
    {
        ReplaceEntryLocked(entry with { OutcomeUnknown = true });
    }

    private void ReplaceEntryLocked(AskSelvaViaEntry entry)
    {
        var index = _entries.FindIndex(candidate => candidate.Id == entry.Id);
        if (index >= 0)
        {
            _entries[index] = entry;
        }
    }

    /// <summary>
    /// A live step or question needs a rejoin; otherwise reloading the
    /// history is enough.
    /// </summary>
    private SyncNeed ReconnectSyncLocked() =>
        _step is null && _question is null ? SyncNeed.Refresh : SyncNeed.Rejoin;

    /// <summary>
    /// With a live step, only a Text step takes typed text; with no step, text is accepted unless
    /// an open question forbids free text.
    /// </summary>
    private bool AcceptsTextLocked()
    {
        if (_step is not null)
        {
            return _step.Kind == SystemAgentChatStepKind.Text;
        }
        return _question is null || _question.AllowsFreeText;
    }

    /// <summary>
    /// The client and epoch are captured together, so a request is tied to the connection seen
    /// under the lock. The client output is meaningful only when this returns true.
    /// </summary>
    private bool TryCaptureLocked(out IOperatorGatewayClient client, out long epoch)
    {
        var captured = _client();
        client = captured!;
        if (captured is null ||
            !SystemAgentChatClient.IsAvailable(captured) ||
            captured.SessionMutationConnectionEpoch is not { } value)
        {
            epoch = 0;
            return false;
        }
        epoch = value;
        return true;
    }

    /// <summary>
    /// The first scope only records the key. A later change wipes the conversation, bumps the
    /// generation so in-flight awaits drop their results, and clears activation so nothing syncs
    /// until ActivateAsync or a visible connection change.
    /// </summary>
    private void ResetIfScopeChangedLocked()
    {
        var scope = _scope();
        if (string.Equals(scope, _scopeKey, StringComparison.Ordinal))
        {
            return;
        }

        var unsettled = _scopeKey is not null;
        _scopeKey = scope;
        if (!unsettled)
        {
            // The first scope only settles the key.
            return;
        }

        _generation++;
        _sessionId = _newSessionId();
        _entries = new List<AskSelvaViaEntry>();
        _activated = false;
        _busy = false;
        _thinking = false;
        _syncFailed = false;
        _invalidatedOnce = false;
        _sync = SyncNeed.Initial;
        _deferredReply = null;
        _notice = AskSelvaViaNotice.None;
        _failureOperation = AskSelvaViaFailureOperation.None;
        _step = null;
        _question = null;
        _sensitive = false;
        _pendingAction = null;
        _lastConnection = null;
        SetDraftLocked(string.Empty);
    }

    /// <summary>
    /// Builds a new list rather than adding in place.
    /// </summary>
    private AskSelvaViaEntry AddEntryLocked(AskSelvaViaEntryKind kind, string text, bool isHistory)
    {
        var entry = new AskSelvaViaEntry(++_nextEntryId, kind, text, isHistory, false, false);
        _entries = [.. _entries, entry];
        return entry;
    }

    /// <summary>
    /// A turn with text to restore, when the user has already typed something new, stays visible as
    /// NotSent. Otherwise the echo is removed and any restorable text goes back into the draft and
    /// is remembered for UpdateDraft.
    /// </summary>
    private void ReturnUnsentTurnLocked(AskSelvaViaEntry entry, TurnPlan plan)
    {
        if (plan.RestoreDraft is not null && _draft.Length > 0)
        {
            // A newer draft is more valuable than replacing it with this old
            // attempt. The visible transcript line preserves auditability.
            ReplaceEntryLocked(entry with { NotSent = true });
            return;
        }

        // Identity, not semantic equality: an earlier byte-identical attempt
        // that failed the same way remains visible and auditable.
        _entries.RemoveAll(existing => existing.Id == entry.Id);
        if (plan.RestoreDraft is { } restored)
        {
            SetDraftLocked(restored);
            // If the draft changes before the UI can show the exact echo, do
            // not replay that echo after the newer edit.
            _unshownTurn = entry;
        }
    }

    /// <summary>
    /// The revision bump is what lets UpdateDraft recognise edits made against an older draft; any
    /// pending unshown turn is dropped.
    /// </summary>
    private void SetDraftLocked(string text)
    {
        _draft = text;
        _draftRevision++;
        _unshownTurn = null;
    }

    /// <summary>
    /// Every caller raises it after releasing _gate; after a ConfigureAwait(false) await this may
    /// run on a thread-pool thread.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private enum SyncNeed
    {
        /// <summary>
        /// Nothing pending; sends are allowed.
        /// </summary>
        None,
        /// <summary>History and welcome have not been loaded yet.</summary>
        Initial,
        /// <summary>Reload the history after a reconnect.</summary>
        Refresh,
        /// <summary>Resend the welcome, then reload the history.</summary>
        Rejoin,
        /// <summary>
        /// Send only the welcome, with no history load, as after a session restart.
        /// </summary>
        Welcome,
    }

    /// <summary>
    /// RestoreDraft is the text returned to the draft if the turn is not sent. ConsumesDraft clears
    /// the draft on sending. TextStepId and TextValue let ApplyResultLocked refill the draft when
    /// the same text step is asked again.
    /// </summary>
    private sealed record TurnPlan(
        SystemAgentChatRequest Request,
        AskSelvaViaEntryKind Kind,
        string Display,
        string? RestoreDraft = null,
        bool ConsumesDraft = false,
        string? TextStepId = null,
        string? TextValue = null);
}
