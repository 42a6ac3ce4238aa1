/*
 * Keeps a capped set of task-suggestion cards in step with a gateway and runs accept, dismiss and
 * local-hide actions on them. All mutable state is guarded by one lock. Each asynchronous step
 * captures the connection epoch and a generation counter, then rechecks both through Current after
 * every await, so results from an old connection, an identity change or disposal are dropped.
 * Refreshes come from a 30-second poll, a one-second debounce after invalidation events, status
 * changes and dismissals, and concurrent callers share one in-flight refresh. When a custody store
 * and gateway id are supplied, cards are shown only after the operator identity is read for the
 * current epoch, and they are restored from and retained to that store per identity.
 */
using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>Bounded fail-closed owner of suggestions and their one-shot actions for live chat minters.</summary>
internal sealed class ChatTaskSuggestionCoordinator : IDisposable
{
    /// <summary>
    /// The poll timer is one-shot and PollAsync re-arms it only after the refresh finishes, so
    /// polls never overlap.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Debounce window: the first invalidation arms a one-shot timer and later events are absorbed
    /// until it fires.
    /// </summary>
    private static readonly TimeSpan InvalidationRefreshInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Caps both the cards kept after a refresh and the number of locally hidden ids.
    /// </summary>
    private const int MaximumCards = 100;

    private readonly IChatTaskSuggestionGateway _gateway;
    /// <summary>
    /// Ids hidden by HideLocally; refresh skips these suggestions, and they are replaced when a new
    /// identity's custody is restored.
    /// </summary>
    private readonly HashSet<string> _locallyHidden = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly TimeProvider _clock;
    private Dictionary<string, ChatTaskCard> _cards = new(StringComparer.Ordinal);
    private ITimer? _poll;
    private Task? _refresh;
    /// <summary>
    /// Bumped on status change, identity invalidation and dispose; operations capture it and
    /// discard their results once it moves.
    /// </summary>
    private long _generation;
    private long _presentationRevision;
    private long _snapshotRevision;
    private ITimer? _eventRefresh;
    private bool _refreshFailed;
    private bool _identityUnavailable;
    private string? _identityNoticeSession;
    private ChatTaskSuggestionCustody? _custody;
    private readonly string? _gatewayId;
    private string? _operatorIdentity;
    /// <summary>
    /// Epoch whose operator identity was last read successfully; while it differs from the live
    /// epoch in custody mode, Snapshot shows no cards and accepts are refused.
    /// </summary>
    private long? _verifiedIdentityEpoch;
    private bool _started;
    private bool _disposed;

    public ChatTaskSuggestionCoordinator(
        IChatTaskSuggestionGateway gateway,
        TimeProvider? clock = null,
        ChatTaskSuggestionCustody? custody = null,
        string? gatewayId = null)
    {
        _gateway = gateway;
        _custody = custody;
        _gatewayId = gatewayId;
        _clock = clock ?? TimeProvider.System;
    }

    internal event EventHandler? Changed;

    internal ChatTaskSnapshot Snapshot()
    {
        lock (_gate)
        {
            // Storage order puts pending attempts first, but the snapshot is ordered newest first
            // by CreatedAt only.
            var cards = _custody is not null && _gatewayId is not null && _verifiedIdentityEpoch != _gateway.TaskConnectionEpoch ? Array.Empty<ChatTaskCard>() : _cards.Values.OrderByDescending(static card => card.Suggestion.CreatedAt).ToArray();
            // Each call increments the snapshot revision under the lock, so successive snapshots
            // carry distinct, rising revisions.
            return new(cards, _gateway.TaskConnectionEpoch.HasValue, _gateway.TaskAcceptanceSupported,
                _gateway.TaskDismissalSupported, _refreshFailed, _gateway.TaskConnectionEpoch,
                _gateway.TaskAdministratorRequired, _locallyHidden.Count < MaximumCards,
                _identityUnavailable && _gateway.TaskSuggestionsSupported && _gateway.TaskConnectionEpoch.HasValue,
                _identityNoticeSession, _gateway.TaskCloudSupported, _presentationRevision, ++_snapshotRevision);
        }
    }

    /// <summary>Mark the live session writes from this operator have observed, withholding duplicate notices.</summary>
    internal void ObserveSession(string? sessionKey)
    {
        lock (_gate)
        {
            // The first non-null session key sticks and later calls are ignored; a null key leaves
            // the slot open for a later call.
            if (_disposed || _identityNoticeSession is not null) return;
            _identityNoticeSession = sessionKey;
        }
        Notify();
    }

    internal void Start()
    {
        lock (_gate)
        {
            // Start is idempotent and does nothing after Dispose.
            if (_started || _disposed) return;
            _started = true;
            _gateway.StatusChanged += OnStatus;
            _gateway.TaskSuggestionsInvalidated += OnInvalidated;
            _gateway.TaskOperatorIdentityInvalidated += OnIdentityInvalidated;
            // Infinite period makes the timer fire once; PollAsync re-arms it.
            _poll = _clock.CreateTimer(static state => { _ = ((ChatTaskSuggestionCoordinator)state!).PollAsync(); }, this,
                RefreshInterval, Timeout.InfiniteTimeSpan);
        }
        // Refreshes immediately rather than waiting out the first interval.
        _ = RefreshAsync();
    }

    private async Task PollAsync()
    {
        await RefreshAsync().ConfigureAwait(false);
        // Re-arms only while not disposed, since Dispose has already disposed the timer.
        lock (_gate) if (!_disposed) _poll?.Change(RefreshInterval, Timeout.InfiniteTimeSpan);
    }

    private void OnInvalidated(object? sender, EventArgs args)
    {
        lock (_gate)
        {
            if (_disposed || _eventRefresh is not null) return;
            _eventRefresh = _clock.CreateTimer(static state =>
            {
                var self = (ChatTaskSuggestionCoordinator)state!;
                // Clears the field under the lock before refreshing, so the next invalidation can
                // arm a new timer.
                lock (self._gate) { self._eventRefresh?.Dispose(); self._eventRefresh = null; }
                _ = self.RefreshAsync();
            }, this, InvalidationRefreshInterval, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnIdentityInvalidated(object? sender, EventArgs args)
    {
        // Identity changes matter only in custody mode; both fields are readonly, so this check
        // needs no lock.
        if (_custody is null || _gatewayId is null) return;
        lock (_gate)
        {
            if (_disposed) return;
            // Moving the generation makes in-flight refresh, accept and dismiss work stale;
            // clearing _refresh makes the next RefreshAsync start anew instead of joining a stale
            // one.
            _generation++;
            _presentationRevision++;
            _verifiedIdentityEpoch = null;
            _identityUnavailable = false;
            _refresh = null;
            // Only cards with an accept attempt but no started key survive, as not busy and
            // Unconfirmed, because the outcome of that accept is unknown; all others are dropped
            // until relisted.
            _cards = _cards.Where(static pair => pair.Value.Attempt is not null && pair.Value.StartedKey is null)
                .ToDictionary(static pair => pair.Key, static pair => pair.Value with { Busy = false, Unconfirmed = true }, StringComparer.Ordinal);
        }
        Notify();
        _ = RefreshAsync();
    }

    private void OnStatus(object? sender, ConnectionStatus status)
    {
        lock (_gate)
        {
            // Same reset as an identity change, applied in every mode, and it also cancels a
            // pending debounce and clears the refresh failure; it refreshes again only once
            // Connected.
            _generation++;
            _verifiedIdentityEpoch = null;
            _identityUnavailable = false;
            _refresh = null;
            _eventRefresh?.Dispose();
            _eventRefresh = null;
            _cards = _cards.Where(static pair => pair.Value.Attempt is not null && pair.Value.StartedKey is null)
                .ToDictionary(static pair => pair.Key, static pair => pair.Value with { Busy = false, Unconfirmed = true }, StringComparer.Ordinal);
            _refreshFailed = false;
        }
        Notify();
        if (status == ConnectionStatus.Connected) _ = RefreshAsync();
    }

    internal Task RefreshAsync()
    {
        lock (_gate)
        {
            // With no epoch (disconnected) or no suggestion support there is nothing to fetch, so
            // callers get a completed task.
            if (_disposed || _gateway.TaskConnectionEpoch is not { } epoch || !_gateway.TaskSuggestionsSupported) return Task.CompletedTask;
            // Concurrent callers join the refresh already running.
            if (_refresh is not null) return _refresh;
            // Asynchronous continuations keep awaiting callers from running inline inside
            // TrySetResult in RefreshCoreAsync's finally block.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _refresh = completion.Task;
            // Not awaited here; RefreshCoreAsync catches its own failures and always completes the
            // source in its finally block.
            _ = RefreshCoreAsync(epoch, _generation, completion);
            return completion.Task;
        }
    }

    private async Task RefreshCoreAsync(long epoch, long generation, TaskCompletionSource completion)
    {
        try
        {
            string? identity;
            lock (_gate)
            {
                if (!Current(epoch, generation)) return;
                // A cached identity is reused only if it was verified on this same epoch.
                identity = _verifiedIdentityEpoch == epoch ? _operatorIdentity : null;
            }
            if (_custody is not null && _gatewayId is not null && identity is null)
            {
                // A failed read is treated as an unavailable identity instead of failing the
                // refresh.
                try { identity = await _gateway.ReadTaskOperatorIdentityAsync(epoch).ConfigureAwait(false); }
                catch { identity = null; }
            }
            lock (_gate)
            {
                if (!Current(epoch, generation)) return;
                if (_custody is not null && _gatewayId is not null)
                {
                    // Without an identity the refresh stops before listing; the finally block
                    // still completes and notifies, and Snapshot then shows no cards.
                    if (identity is null)
                    {
                        _verifiedIdentityEpoch = null;
                        _identityUnavailable = true;
                        return;
                    }
                    // A different identity, including the first one read, replaces the cards and
                    // hidden set with that identity's custody; the same identity on a new epoch
                    // keeps the current cards.
                    if (_operatorIdentity != identity)
                    {
                        _presentationRevision++;
                        var restored = _custody.Restore(_gatewayId, identity);
                        _cards = restored.Cards.ToDictionary(static card => card.Suggestion.Id, StringComparer.Ordinal);
                        _locallyHidden.Clear();
                        foreach (var id in restored.LocallyHidden) _locallyHidden.Add(id);
                        _operatorIdentity = identity;
                    }
                    _verifiedIdentityEpoch = epoch;
                    _identityUnavailable = false;
                }
            }
            // Listing runs outside the lock, which is why Current is checked again below.
            var list = await _gateway.ListTaskSuggestionsAsync(epoch).ConfigureAwait(false);
            lock (_gate)
            {
                if (!Current(epoch, generation)) return;
                var merged = new Dictionary<string, ChatTaskCard>(StringComparer.Ordinal);
                foreach (var suggestion in list.Suggestions)
                {
                    if (_locallyHidden.Contains(suggestion.Id)) continue;
                    // A listed suggestion keeps its card's local state with fresh suggestion data;
                    // an unseen one gets a default card.
                    merged[suggestion.Id] = _cards.TryGetValue(suggestion.Id, out var card)
                        ? card with { Suggestion = suggestion }
                        : new ChatTaskCard(suggestion, false, null, null, false, null, false, false, false, true);
                }
                // Unstarted attempts missing from the list are kept; TryAdd lets the listed
                // version win.
                foreach (var card in _cards.Values.Where(static card => card.Attempt is not null && card.StartedKey is null))
                    merged.TryAdd(card.Suggestion.Id, card);
                // Attempts sort first, then newest. With 3 attempt cards and 120 others, all 3
                // attempts and the 97 newest others are kept.
                _cards = merged.Values.OrderByDescending(static card => card.Attempt is not null).ThenByDescending(static card => card.Suggestion.CreatedAt)
                    .Take(MaximumCards).ToDictionary(static card => card.Suggestion.Id, StringComparer.Ordinal);
                _refreshFailed = false;
            }
        }
        catch
        {
            lock (_gate)
            {
                if (Current(epoch, generation))
                {
                    // A failure before identity is verified for this epoch counts as identity
                    // unavailability, not a refresh failure, and leaves existing cards in place.
                    if (_custody is not null && _gatewayId is not null && _verifiedIdentityEpoch != epoch)
                    {
                        // An outage in the optional operator scope cannot hide or discard local task custody.
                        _identityUnavailable = true;
                    }
                    else _refreshFailed = true;
                }
            }
        }
        finally
        {
            // Clears _refresh only if it still points here; a status change may already have
            // replaced it.
            lock (_gate)
                if (ReferenceEquals(_refresh, completion.Task)) _refresh = null;
            // Completes on every path, including early returns, so joined callers never hang.
            completion.TrySetResult();
            Notify();
        }
    }

    internal async Task AcceptAsync(GatewayTaskAcceptance request)
    {
        // Runs before any coordinator state is touched.
        GatewayTaskSuggestions.Validate(request);
        long epoch;
        long generation;
        bool isRetry;
        lock (_gate)
        {
            // Quietly does nothing when disposed, unsupported, disconnected, unverified in custody
            // mode, or when the card is unknown, busy or already started.
            if (_disposed || !_gateway.TaskAcceptanceSupported || _gateway.TaskConnectionEpoch is not { } snapshotEpoch
                || (_custody is not null && _gatewayId is not null && _verifiedIdentityEpoch != snapshotEpoch)
                || !_cards.TryGetValue(request.TaskId, out var observed) || observed.Busy || observed.StartedKey is not null) return;
            // Recorded before the request is swapped, so a failed retry only marks the card
            // Unconfirmed and never drops the stored attempt.
            isRetry = observed.Attempt is not null;
            if (observed.Attempt is not null)
            {
                // An explicit retry resends, but only the consumed request durably ready for it.
                if (!observed.CanRetry || observed.AttemptEpoch != snapshotEpoch) return;
                request = observed.Attempt;
            }
            // A worktree with a relative cwd is flagged as needing a repository without contacting
            // the gateway.
            if (request.Mode == "worktree" && request.Cwd is not null
                && !GatewayTaskSuggestions.IsAbsoluteGatewayPath(request.Cwd))
            {
                _cards[request.TaskId] = observed with { RepositoryRequired = true };
                Notify();
                return;
            }
            epoch = snapshotEpoch;
            generation = _generation;
            // Storing the attempt before the call lets a status change during it keep the card as
            // an unconfirmed attempt.
            _cards[request.TaskId] = observed with { Busy = true, Attempt = request, AttemptEpoch = epoch, Unconfirmed = false, RepositoryRequired = false, CloudProfileRequired = false, DismissFailed = false };
        }
        Notify();
        try
        {
            var key = await _gateway.AcceptTaskSuggestionAsync(request, epoch).ConfigureAwait(false);
            lock (_gate)
            {
                // Results from a stale epoch or generation are dropped; a surviving card stays
                // Unconfirmed.
                if (!Current(epoch, generation)) return;
                _cards[request.TaskId] = _cards[request.TaskId] with { Busy = false, StartedKey = key };
            }
            // Discovery is only the best-effort path to moving straight into the new chat.
            try { await _gateway.RequestSessionsAsync().ConfigureAwait(false); } catch { }
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                if (Current(epoch, generation) && _cards.TryGetValue(request.TaskId, out var card))
                {
                    // Only a first worktree attempt rejected with these two error codes counts as
                    // a missing repository.
                    var repositoryFailure = !isRetry && request.Mode == "worktree"
                        && exception is not GatewayTaskCloudProfileException
                        && GatewayRequestErrors.Code(exception) == "INVALID_REQUEST"
                        && GatewayRequestErrors.DetailCode(exception) == "TASK_WORKTREE_SOURCE_REQUIRED";
                    // Cloud-profile and repository failures clear the attempt so the card can be
                    // accepted afresh; any other failure keeps the attempt and marks it
                    // Unconfirmed, since the task may have been created.
                    _cards[request.TaskId] = exception is GatewayTaskCloudProfileException && !isRetry
                        ? card with
                        {
                            Busy = false,
                            Attempt = null,
                            AttemptEpoch = null,
                            CloudProfileRequired = true,
                        }
                        : repositoryFailure
                        ? card with
                        {
                            Busy = false,
                            Attempt = null,
                            AttemptEpoch = null,
                            RepositoryRequired = true,
                        }
                        : card with
                        {
                            Busy = false,
                            Unconfirmed = true,
                        };
                }
            }
        }
        finally
        {
            // Notifies on every path, including the stale-result return.
            Notify();
        }
    }

    /// <summary>Hide a card whose creation is definitely incomplete, without a reopenable prompt.</summary>
    internal bool HideLocally(string id)
    {
        lock (_gate)
        {
            // Only an idle card with an attempt that never started can be hidden, and only while
            // fewer than 100 ids are hidden; otherwise it returns false.
            if (_disposed || _locallyHidden.Count >= MaximumCards || !_cards.TryGetValue(id, out var card) || card.Busy || card.Attempt is null || card.StartedKey is not null) return false;
            _locallyHidden.Add(id);
            _cards.Remove(id);
        }
        Notify();
        return true;
    }

    internal async Task DismissAsync(string id)
    {
        long epoch;
        long generation;
        lock (_gate)
        {
            // Cards holding an accept attempt cannot be dismissed; unlike accept, no identity
            // check is made.
            if (_disposed || !_gateway.TaskDismissalSupported || _gateway.TaskConnectionEpoch is not { } snapshotEpoch || !_cards.TryGetValue(id, out var observed) || observed.Busy || observed.Attempt is not null) return;
            epoch = snapshotEpoch;
            generation = _generation;
            _cards[id] = observed with { Busy = true, DismissFailed = false };
        }
        Notify();
        try
        {
            // A failed dismissal is flagged on the card instead of thrown.
            try { await _gateway.DismissTaskSuggestionAsync(id, epoch).ConfigureAwait(false); }
            catch
            {
                lock (_gate)
                    if (Current(epoch, generation) && _cards.TryGetValue(id, out var failed)) _cards[id] = failed with { DismissFailed = true };
            }
        }
        finally
        {
            lock (_gate)
                if (Current(epoch, generation) && _cards.TryGetValue(id, out var card)) _cards[id] = card with { Busy = false };
            // Refreshes afterwards to pick up gateway state, joining any refresh already running.
            await RefreshAsync().ConfigureAwait(false);
            Notify();
        }
    }

    /// <summary>
    /// A result applies only if not disposed and both generation and epoch are unchanged.
    /// </summary>
    private bool Current(long epoch, long generation) => !_disposed && _generation == generation && _gateway.TaskConnectionEpoch == epoch;
    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Bumping the generation makes every in-flight operation drop its result.
            _generation++;
            _poll?.Dispose();
            _eventRefresh?.Dispose();
            _gateway.StatusChanged -= OnStatus;
            _gateway.TaskSuggestionsInvalidated -= OnInvalidated;
            _gateway.TaskOperatorIdentityInvalidated -= OnIdentityInvalidated;
            // Cards and hidden ids are handed to custody only when an identity was established,
            // and are then cleared.
            if (_gatewayId is not null && _operatorIdentity is not null)
                _custody?.Retain(_gatewayId, _operatorIdentity, _cards.Values, _locallyHidden);
            _cards.Clear();
            _locallyHidden.Clear();
        }
    }
}
