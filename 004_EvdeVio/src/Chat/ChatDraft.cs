/*
 * Holds the state of a chat that may not yet have a Gateway session: its local key, agent or
 * Gateway-default target, placement intent, model and thinking overrides, and send idempotency
 * keys. CreateGatewaySessionOnceAsync runs session creation at most once at a time. A successful
 * result binds the draft to a session key. An uncertain result makes later calls report
 * uncertainty instead of creating again. Sends with the same trimmed text, the same attachment
 * instances and compatible session ids get the same idempotency key, so a retry after an unknown
 * outcome reuses it. One lock guards the placement intent; a second guards creation and send
 * state.
 */
using SelvaVia.Chat;
using SelvaVia.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvdeVio.Chat;

/// <summary>
/// Placement choice stored by RememberPlacementIntent and read back whole, never field by field.
/// </summary>
internal sealed record ChatPlacementIntentSnapshot(
    ChatPlacementSelection Selection,
    bool RequiresPreparation,
    bool OutcomeUncertain,
    bool Preparing,
    ChatPlacementError? Error);

internal sealed class ChatDraft
{
    /// <summary>
    /// Guards only _placementIntent.
    /// </summary>
    private readonly object _placementGate = new();
    /// <summary>
    /// Guards the session key, creation task, uncertainty flag and every send-idempotency field.
    /// </summary>
    private readonly object _creationGate = new();
    /// <summary>
    /// Sends whose outcome was unknown; their keys stay reusable by later matching sends until
    /// forgotten.
    /// </summary>
    private readonly List<SendIdempotencyAttempt> _uncertainSendAttempts = [];
    private ChatPlacementIntentSnapshot? _placementIntent;
    private Task<SessionCreateResult>? _creationTask;
    private string? _gatewaySessionKey;
    private bool _creationOutcomeUncertain;
    private string? _lastSendText;
    private ChatAttachment[]? _lastSendAttachments;
    private string? _lastSendIdempotencyKey;
    private string? _lastSendSessionId;

    public ChatDraft(string key, string? agentId, bool useGatewayDefaultAgent = false)
    {
        Key = key;
        AgentId = agentId;
        UsesGatewayDefaultAgent = useGatewayDefaultAgent;
    }

    internal string Key { get; }
    internal string? AgentId { get; }
    internal bool UsesGatewayDefaultAgent { get; }
    internal string? GatewaySessionKey
    {
        get
        {
            lock (_creationGate)
                return _gatewaySessionKey;
        }
    }

    /// <summary>
    /// Requests go to the Gateway session once bound, and to the local draft key before that.
    /// </summary>
    internal string TargetKey => GatewaySessionKey ?? Key;

    internal void RememberGatewaySessionKey(string sessionKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);
        lock (_creationGate)
        {
            // Binding is write-once: remembering the same key again is allowed, but a different
            // key throws.
            if (_gatewaySessionKey is not null
                && !string.Equals(_gatewaySessionKey, sessionKey, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The draft is already bound to another Gateway session.");
            }

            _gatewaySessionKey = sessionKey;
        }
    }

    /// <summary>
    /// Unbinds only when the given key is the bound one, then resets creation and all
    /// send-idempotency state. Any other key returns false, including when the draft is unbound.
    /// </summary>
    internal bool ForgetGatewaySessionKey(string sessionKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);
        lock (_creationGate)
        {
            if (!string.Equals(_gatewaySessionKey, sessionKey, StringComparison.Ordinal))
                return false;
            _gatewaySessionKey = null;
            _creationTask = null;
            _creationOutcomeUncertain = false;
            _lastSendText = null;
            _lastSendAttachments = null;
            _lastSendIdempotencyKey = null;
            _lastSendSessionId = null;
            _uncertainSendAttempts.Clear();
            return true;
        }
    }

    /// <summary>
    /// Reuses a key when the trimmed text, the attachment instances and their order, and the
    /// session ids match. Example: sending "hi " after an uncertain "hi" with no attachments
    /// returns that attempt's key; sending "hello" mints a new key and replaces the last-send
    /// record.
    /// </summary>
    internal string GetSendIdempotencyKey(
        string message,
        IReadOnlyList<ChatAttachment> attachments,
        string? sessionId = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(attachments);
        var text = message.Trim();
        lock (_creationGate)
        {
            // Searched newest first, so the latest matching uncertain attempt wins.
            for (var i = _uncertainSendAttempts.Count - 1; i >= 0; i--)
            {
                var attempt = _uncertainSendAttempts[i];
                if (!string.Equals(attempt.Text, text, StringComparison.Ordinal)
                    || !HasSameAttachments(attempt.Attachments, attachments)
                    || !SessionIdentitiesMayMatch(attempt.SessionId, sessionId))
                {
                    continue;
                }
                // A match recorded without a session adopts the now known id, so later sends to a
                // different session stop matching it.
                if (attempt.SessionId is null && sessionId is not null)
                    _uncertainSendAttempts[i] = attempt with { SessionId = sessionId };
                return attempt.Key;
            }

            if (_lastSendIdempotencyKey is not null
                && string.Equals(_lastSendText, text, StringComparison.Ordinal)
                && HasSameAttachments(_lastSendAttachments, attachments)
                && SessionIdentitiesMayMatch(_lastSendSessionId, sessionId))
            {
                if (_lastSendSessionId is null && sessionId is not null)
                    _lastSendSessionId = sessionId;
                return _lastSendIdempotencyKey;
            }

            // Copied into a new array so later changes to the caller's list cannot alter what is
            // matched.
            var copied = new ChatAttachment[attachments.Count];
            for (var i = 0; i < attachments.Count; i++)
                copied[i] = attachments[i];
            _lastSendText = text;
            _lastSendAttachments = copied;
            // Only one unconfirmed key is tracked outside the uncertain list; a new message
            // overwrites it.
            _lastSendIdempotencyKey = Guid.NewGuid().ToString("N");
            _lastSendSessionId = sessionId;
            return _lastSendIdempotencyKey;
        }
    }

    /// <summary>
    /// Moves the current last send into the uncertain list so its key stays reusable after other
    /// messages are sent. Ignored unless the key is the current one.
    /// </summary>
    internal void MarkSendOutcomeUncertain(string idempotencyKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        lock (_creationGate)
        {
            if (_lastSendIdempotencyKey is null
                || !string.Equals(_lastSendIdempotencyKey, idempotencyKey, StringComparison.Ordinal)
                || _lastSendText is null
                || _lastSendAttachments is null)
            {
                return;
            }
            _uncertainSendAttempts.Add(new SendIdempotencyAttempt(
                _lastSendText,
                _lastSendAttachments,
                _lastSendIdempotencyKey,
                _lastSendSessionId));
            _lastSendText = null;
            _lastSendAttachments = null;
            _lastSendIdempotencyKey = null;
            _lastSendSessionId = null;
        }
    }

    /// <summary>
    /// Stops reusing a key: clears the last-send record if it holds the key and removes every
    /// uncertain attempt with it.
    /// </summary>
    internal void ForgetSendIdempotencyKey(string idempotencyKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        lock (_creationGate)
        {
            if (string.Equals(_lastSendIdempotencyKey, idempotencyKey, StringComparison.Ordinal))
            {
                _lastSendText = null;
                _lastSendAttachments = null;
                _lastSendIdempotencyKey = null;
                _lastSendSessionId = null;
            }
            _uncertainSendAttempts.RemoveAll(
                attempt => string.Equals(attempt.Key, idempotencyKey, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Null on either side counts as a match, so an attempt recorded before its session was known
    /// can still be reused.
    /// </summary>
    private static bool SessionIdentitiesMayMatch(string? previous, string? current)
        => previous is null
           || current is null
           || string.Equals(previous, current, StringComparison.Ordinal);

    private sealed record SendIdempotencyAttempt(
        string Text,
        ChatAttachment[] Attachments,
        string Key,
        string? SessionId);

    /// <summary>
    /// Compares by reference and position, not content. A null previous array never matches, not
    /// even an empty list.
    /// </summary>
    private static bool HasSameAttachments(
        ChatAttachment[]? previous,
        IReadOnlyList<ChatAttachment> current)
    {
        if (previous is null || previous.Length != current.Count)
            return false;
        for (var i = 0; i < current.Count; i++)
        {
            if (!ReferenceEquals(previous[i], current[i]))
                return false;
        }
        return true;
    }

    internal bool CreationOutcomeUncertain
    {
        get { lock (_creationGate) return _creationOutcomeUncertain; }
    }

    internal bool IsCompleted { get; private set; }
    internal ChatPlacementIntentSnapshot? PlacementIntent
    {
        get { lock (_placementGate) return _placementIntent; }
    }

    internal ChatPlacementSelection? PlacementSelection => PlacementIntent?.Selection;

    internal long Revision { get; private set; }
    internal bool ModelChanged { get; private set; }
    internal string? Model { get; private set; }
    internal bool ThinkingChanged { get; private set; }
    internal string? ThinkingLevel { get; private set; }
    /// <summary>
    /// Example: agent "a1" gives "agent:a1:" plus a GUID, and a Gateway-default draft gives
    /// "draft:" plus a GUID.
    /// </summary>
    internal static ChatDraft Create(string? agentId, bool useGatewayDefaultAgent = false)
    {
        if (agentId is null && !useGatewayDefaultAgent)
        {
            throw new ArgumentException(
                "A draft requires an agent or an explicit Gateway-default target.",
                nameof(agentId));
        }
        if (agentId is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
        var key = agentId is null
            ? "draft:" + Guid.NewGuid().ToString("N")
            : "agent:" + agentId + ":" + Guid.NewGuid().ToString("N");
        return new ChatDraft(key, agentId, useGatewayDefaultAgent);
    }

    internal void RememberPlacementIntent(ChatPlacementIntentSnapshot intent)
    {
        lock (_placementGate)
            _placementIntent = intent;
    }

    /// <summary>
    /// Returns a finished result if already bound or uncertain, or the pending task if one runs.
    /// Otherwise it registers a new task under the lock and runs create outside the lock, so
    /// concurrent callers share one attempt.
    /// </summary>
    internal Task<SessionCreateResult> CreateGatewaySessionOnceAsync(
        Func<Task<SessionCreateResult>> create)
    {
        ArgumentNullException.ThrowIfNull(create);
        TaskCompletionSource<SessionCreateResult> completion;
        lock (_creationGate)
        {
            if (_gatewaySessionKey is not null)
                return Task.FromResult(new SessionCreateResult { Ok = true, Key = _gatewaySessionKey });
            if (_creationOutcomeUncertain)
                return Task.FromResult(new SessionCreateResult { OutcomeUncertain = true });
            if (_creationTask is not null)
                return _creationTask;

            // Continuations run asynchronously, so awaiting callers do not run inline on the
            // thread that completes the task.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _creationTask = completion.Task;
        }
        // Not awaited here; results and errors reach callers through the completion task.
        _ = CompleteGatewaySessionCreationAsync(completion, create);
        return completion.Task;
    }

    private async Task CompleteGatewaySessionCreationAsync(
        TaskCompletionSource<SessionCreateResult> completion,
        Func<Task<SessionCreateResult>> create)
    {
        try
        {
            var result = await create().ConfigureAwait(false);
            lock (_creationGate)
            {
                // Only a supported, successful result with a non-blank key binds the draft. Any
                // other non-uncertain result leaves it unbound, so a later call can try again.
                if (result.OutcomeUncertain)
                    _creationOutcomeUncertain = true;
                else if (result.IsSupported && result.Ok && !string.IsNullOrWhiteSpace(result.Key))
                    _gatewaySessionKey = result.Key;
                // Clearing the task lets the next caller decide from the updated state instead of
                // reusing this attempt.
                _creationTask = null;
            }
            completion.TrySetResult(result);
        }
        catch (GatewayRequestNotSentException ex)
        {
            // The request was not sent, so creation stays retryable and uncertainty is not set.
            lock (_creationGate)
                _creationTask = null;
            completion.TrySetException(ex);
        }
        catch (Exception ex)
        {
            // Any other failure may have created a session remotely, so further creation is
            // blocked as uncertain.
            lock (_creationGate)
            {
                _creationOutcomeUncertain = true;
                _creationTask = null;
            }
            completion.TrySetException(ex);
        }
    }

    internal void MarkCompleted() => IsCompleted = true;

    /// <summary>
    /// Bumps Revision and marks the option as set, so a null model then means clear rather than
    /// unchanged.
    /// </summary>
    internal void SetModel(string? model)
    {
        Revision++;
        ModelChanged = true;
        Model = model;
    }

    internal void SetThinkingLevel(string? level)
    {
        Revision++;
        ThinkingChanged = true;
        ThinkingLevel = level;
    }

    /// <summary>
    /// Unset overrides show as null, and the model provider is always cleared.
    /// </summary>
    internal ChatThread Project(ChatThread thread)
        => thread with
        {
            AgentId = AgentId ?? thread.AgentId,
            Model = ModelChanged ? Model : null,
            ModelProvider = null,
            ThinkingLevel = ThinkingChanged ? ThinkingLevel : null
        };

    internal async Task ApplyOptionsAsync(
        IChatComposerRuntimePort port,
        CancellationToken cancellationToken,
        Func<bool> isCurrent)
    {
        // Nothing to patch when neither option was set.
        if (!ModelChanged && !ThinkingChanged) return;
        cancellationToken.ThrowIfCancellationRequested();
        // A draft that is no longer current is treated as cancelled even when the token is not.
        if (!isCurrent())
            throw new OperationCanceledException(cancellationToken);
        var patch = new SessionPatch();
        // A null choice becomes SessionPatch.Clear, so it is sent as a clear instead of being left
        // out.
        if (ModelChanged)
            patch.Model = Model is not null ? Model : SessionPatch.Clear;
        if (ThinkingChanged)
            patch.ThinkingLevel = ThinkingLevel is not null ? ThinkingLevel : SessionPatch.Clear;
        await port.PatchDraftOptionsConfirmedAsync(TargetKey, patch, cancellationToken);
    }
}
