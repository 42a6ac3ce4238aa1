/*
 * Tracks agent questions from a gateway in a map of prompts keyed by id, plus a bounded map of
 * terminal outcomes, and exposes them as ordered snapshots with a Changed event. Start subscribes
 * to gateway events and arms a one-second expiry timer. Every connection status change bumps a
 * generation counter that makes in-flight async work drop its results, and a connect triggers a
 * full refresh. A refresh lists the questions, fetches one by one any flagged prompt the list
 * omitted, and retries with backoff when incomplete. Submission marks a prompt as submitting,
 * sends the answer and maps each gateway outcome to a resolved, editable or awaiting-resolution
 * state, all under one lock with events raised after it is released.
 */
using System.Linq;
using SelvaVia.Shared;
using EvdeVio.Services;

namespace EvdeVio.Chat;

internal sealed class ChatQuestionCoordinator : IDisposable
{
    internal const string ReadError = "An agent question could not be read. Open web chat to respond.";
    private const string UnconfirmedError = "The answer was not confirmed. Checking its status.";
    /// <summary>
    /// Caps the retry delay exponent, so successive delays are 1, 2 and 4 seconds and then stay at
    /// 4.
    /// </summary>
    private const int MaxRetryShift = 2;
    /// <summary>
    /// After this many consecutive incomplete refreshes within one generation, prompts that still
    /// could not be read get ReadError.
    /// </summary>
    private const int FailuresBeforeNotice = 3;
    private readonly object _gate = new();
    private readonly Dictionary<string, ChatQuestionPrompt> _prompts = new(StringComparer.Ordinal);
    /// <summary>
    /// Terminal status per id, with the revision at which it was recorded; Store lets it override a
    /// later pending copy, and Trim keeps at most 256 entries.
    /// </summary>
    private readonly Dictionary<string, (string Status, long Revision)> _resolved = new(StringComparer.Ordinal);
    private readonly IChatQuestionGateway _gateway;
    private readonly TimeProvider _clock;
    private System.Threading.ITimer? _expiry;
    private System.Threading.ITimer? _retry;
    /// <summary>
    /// The single in-flight refresh; concurrent callers share this task instead of starting
    /// another.
    /// </summary>
    private Task? _refreshTask;
    private int _retryAttempt;
    private int _failedRefreshes;
    /// <summary>
    /// Incremented on every schedule and cancel, so a retry callback that fires after cancellation
    /// sees a mismatched version and does nothing.
    /// </summary>
    private long _retryVersion;
    /// <summary>
    /// Bumped on each status change and on disposal; async work captures it and Current rejects
    /// results once it differs.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Increasing stamp given to each prompt write; a refresh captures it so gateway data does not
    /// overwrite prompts changed locally after the refresh began.
    /// </summary>
    private long _revision;
    private bool _started;
    private bool _disposed;
    private bool _connected;
    private string? _error;

    internal ChatQuestionCoordinator(IChatQuestionGateway gateway, TimeProvider? clock = null)
    {
        _gateway = gateway;
        _clock = clock ?? TimeProvider.System;
    }

    internal event EventHandler? Changed;

    /// <summary>
    /// Copies prompts ordered by creation time into an array under the lock, so callers never see
    /// the live map.
    /// </summary>
    internal ChatQuestionSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new(_prompts.Values.OrderBy(prompt => prompt.Request.CreatedAtMs).ToArray(), _connected, _error);
        }
    }

    /// <summary>
    /// Does nothing if already started or disposed. The expiry timer fires once after one second,
    /// and Expire re-arms it on each run.
    /// </summary>
    internal void Start()
    {
        lock (_gate)
        {
            if (_started || _disposed) return;
            _started = true;
            _gateway.QuestionReceived += OnQuestion;
            _gateway.QuestionProtocolError += OnProtocolError;
            _gateway.StatusChanged += OnStatus;
            _connected = _gateway.IsConnected;
            _expiry = _clock.CreateTimer(_ => Expire(), null,
                TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
        }
        // Runs outside the lock; RefreshAsync re-checks _connected itself.
        if (_gateway.IsConnected) _ = RefreshAsync();
    }

    /// <summary>
    /// Callers reset the backoff; timer-driven retries pass false so the delay keeps growing.
    /// </summary>
    internal Task RefreshAsync() => RefreshAsync(resetRetry: true);

    private Task RefreshAsync(bool resetRetry)
    {
        long generation, revision;
        TaskCompletionSource completion;
        lock (_gate)
        {
            // Returns a completed task when disposed or disconnected, and joins the running
            // refresh if there is one.
            if (_disposed || !_connected) return Task.CompletedTask;
            if (_refreshTask is not null) return _refreshTask;
            // A pending retry is cancelled because this refresh replaces it.
            CancelRetryLocked();
            if (resetRetry) _retryAttempt = 0;
            generation = _generation;
            revision = _revision;
            // Continuations run asynchronously, so awaiters do not run inline on the thread that
            // completes the source.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _refreshTask = completion.Task;
        }
        // Not awaited here; RefreshCoreAsync catches every exception and completes the source in
        // its finally block.
        _ = RefreshCoreAsync(generation, revision, completion);
        return completion.Task;
    }

    private async Task RefreshCoreAsync(long generation, long revision, TaskCompletionSource completion)
    {
        // complete is true only when the list was read and every missing id settled; retryAllowed
        // is false only when the gateway reports listing unsupported.
        bool complete = false;
        bool retryAllowed = true;
        HashSet<string> read = new(StringComparer.Ordinal);
        try
        {
            GatewayQuestionList list = await _gateway.ListQuestionsAsync().ConfigureAwait(false);
            string[] missing;
            lock (_gate)
            {
                // A stale generation leaves state alone; the finally block then skips its updates
                // but still completes the task.
                if (!Current(generation)) return;
                _error = null;
                // Without list support, flagged prompts not being submitted get ReadError; a
                // locally expired prompt not awaiting resolution stops needing refresh, which lets
                // Trim drop it.
                if (!list.IsSupported)
                {
                    foreach ((string id, ChatQuestionPrompt prompt) in _prompts.ToArray())
                    {
                        if (prompt.NeedsRefresh && !prompt.Submitting)
                        {
                            _prompts[id] = prompt with
                            {
                                Error = ReadError,
                                NeedsRefresh = !prompt.LocallyExpired || prompt.AwaitingResolution
                            };
                        }
                    }
                    Trim();
                    retryAllowed = false;
                    complete = true;
                    return;
                }
                foreach (GatewayQuestionRequest request in list.Questions)
                {
                    // Stores a listed question only if it is unknown or untouched since the
                    // refresh began. Example: refresh captured revision 10 and the user submitted
                    // at 11, so the listed pending copy is skipped and Submitting survives.
                    if (!_prompts.TryGetValue(request.Id, out ChatQuestionPrompt? current) || current.Revision <= revision)
                    {
                        Store(request, recovered: true);
                    }
                }
                read.UnionWith(list.Questions.Select(request => request.Id));
                // Pending, flagged or locally expired prompts untouched since the refresh began
                // and absent from the list are fetched one by one.
                missing = _prompts.Values
                    .Where(prompt => (prompt.Request.Status == "pending" || prompt.NeedsRefresh || prompt.LocallyExpired) && prompt.Revision <= revision && !read.Contains(prompt.Request.Id))
                    .Select(prompt => prompt.Request.Id)
                    .ToArray();
            }
            Notify();
            bool[] recovered = await Task.WhenAll(missing.Select(id => RecoverQuestionAsync(id, generation, revision)))
                .ConfigureAwait(false);
            // Task.WhenAll keeps input order, so each index in recovered lines up with the same
            // index in missing.
            read.UnionWith(missing.Where((_, index) => recovered[index]));
            complete = recovered.All(success => success);
            return;
        }
        catch (Exception error)
        {
            // An exception leaves complete false, so it counts as a failed refresh.
            Logger.Warn("[ChatQuestions] Recovery failed: " + error.GetType().Name);
            return;
        }
        finally
        {
            lock (_gate)
            {
                // Only a refresh that still owns _refreshTask in the current generation updates
                // counters; a status change in between has already cleared _refreshTask.
                if (Current(generation) && _refreshTask == completion.Task)
                {
                    if (complete)
                    {
                        _failedRefreshes = 0;
                    }
                    else if (++_failedRefreshes >= FailuresBeforeNotice)
                    {
                        // Prompts read during this pass, being submitted, or awaiting resolution
                        // are spared the notice.
                        foreach ((string id, ChatQuestionPrompt? prompt) in _prompts.ToArray())
                        {
                            if (prompt is not null && prompt.NeedsRefresh && !prompt.Submitting &&
                                !prompt.AwaitingResolution && !read.Contains(id))
                            {
                                _prompts[id] = prompt with { Error = ReadError };
                            }
                        }
                    }
                    bool stillNeedsRecovery = _prompts.Values.Any(prompt => prompt.NeedsRefresh && !prompt.Submitting);
                    _refreshTask = null;
                    // Backoff resets only when everything is settled; otherwise a retry is
                    // scheduled without resetting the attempt, unless listing is unsupported.
                    if (complete && !stillNeedsRecovery) _retryAttempt = 0;
                    else if (retryAllowed) ScheduleRetryLocked(generation);
                }
            }
            // Completed after the lock is released, so awaiters observe the final state.
            completion.TrySetResult();
            Notify();
        }
    }

    /// <summary>
    /// Returns true when the outcome is settled (stored, resolved as unavailable, or generation
    /// stale) and false only on an unexpected error, which flags the prompt for refresh. Unlike the
    /// list path, only prompts already tracked are updated.
    /// </summary>
    private async Task<bool> RecoverQuestionAsync(string id, long generation, long revision)
    {
        try
        {
            GatewayQuestionRequest request = await _gateway.GetQuestionAsync(id).ConfigureAwait(false);
            lock (_gate)
            {
                if (!Current(generation)) return true;
                // Thrown inside the try, so it reaches the general handler and the prompt is
                // flagged for another refresh.
                if (request.Id != id) throw new InvalidOperationException("Question identity changed during recovery.");
                if (_prompts.TryGetValue(id, out ChatQuestionPrompt? current) && current.Revision <= revision)
                {
                    Store(request, recovered: true);
                }
            }
            return true;
        }
        catch (GatewayQuestionUnavailableException)
        {
            lock (_gate)
            {
                if (Current(generation) && _prompts.TryGetValue(id, out ChatQuestionPrompt? current) && current.Revision <= revision)
                {
                    // Resolve records the status in _resolved and clears every transient flag.
                    Resolve(id, "unavailable");
                }
            }
            return true;
        }
        catch (Exception error)
        {
            Logger.Warn("[ChatQuestions] Question recovery failed: " + error.GetType().Name);
            lock (_gate)
            {
                if (!Current(generation)) return true;
                if (_prompts.TryGetValue(id, out ChatQuestionPrompt? current) && current.Revision <= revision)
                {
                    _prompts[id] = current with { NeedsRefresh = true };
                }
            }
            return false;
        }
        finally { Notify(); }
    }

    /// <summary>
    /// Must be called under the lock; does nothing when the generation is stale or a retry is
    /// already pending. The callback clears _retry under the lock and starts the refresh outside
    /// it.
    /// </summary>
    private void ScheduleRetryLocked(long generation)
    {
        if (!Current(generation) || _retry is not null) return;
        // Example: attempt 0 gives 1 second and moves to 1, then 2 seconds, then 4 seconds, and
        // Math.Min holds the attempt at 2.
        TimeSpan delay = TimeSpan.FromSeconds(1 << _retryAttempt);
        _retryAttempt = Math.Min(_retryAttempt + 1, MaxRetryShift);
        long version = ++_retryVersion;
        _retry = _clock.CreateTimer(_ =>
        {
            lock (_gate)
            {
                if (!Current(generation) || _retryVersion != version) return;
                CancelRetryLocked();
            }
            _ = RefreshAsync(resetRetry: false);
        }, null, delay, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Starts a fresh one-second backoff only when nothing is scheduled or running and some prompt
    /// needs refresh without being submitted.
    /// </summary>
    private void ArmRecoveryLocked()
    {
        if (_retry is not null || _refreshTask is not null || !_prompts.Values.Any(prompt => prompt.NeedsRefresh && !prompt.Submitting))
        {
            return;
        }
        _retryAttempt = 0;
        ScheduleRetryLocked(_generation);
    }

    private void CancelRetryLocked()
    {
        // Bumping the version first invalidates a callback that is already queued.
        _retryVersion++;
        _retry?.Dispose();
        _retry = null;
    }

    /// <summary>
    /// Null answers cancel the question; otherwise they answer it. Throws for an unknown id or a
    /// question bound to another session or agent, and returns quietly if it is submitting,
    /// flagged, or not pending.
    /// </summary>
    internal async Task SubmitAsync(string sessionKey, string? agentId, string id, IReadOnlyDictionary<string, string[]>? answers)
    {
        long generation;
        lock (_gate)
        {
            if (_disposed) return;
            if (!_prompts.TryGetValue(id, out ChatQuestionPrompt? prompt) ||
                !Matches(prompt.Request, sessionKey, agentId))
                throw new InvalidOperationException("Question does not belong to this conversation.");
            if (prompt.Submitting || prompt.NeedsRefresh || prompt.Request.Status != "pending") return;
            if (!_connected || prompt.Request.ExpiresAtMs <= _clock.GetUtcNow().ToUnixTimeMilliseconds())
            {
                _prompts[id] = prompt with { Error = "This question is expired or disconnected." };
                // -1 marks that nothing is sent; Notify still publishes the error.
                generation = -1;
            }
            else
            {
                if (answers is not null)
                {
                    // New dictionary and arrays, so changes the caller makes after validation do
                    // not alter what is sent.
                    answers = answers.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);
                    ChatQuestionDraft.Validate(prompt.Request, answers);
                }
                generation = _generation;
                // The new revision keeps a refresh already in flight from overwriting the
                // submitting state.
                _prompts[id] = prompt with { Submitting = true, Error = null, Revision = ++_revision };
            }
        }
        Notify();
        if (generation < 0) return;
        bool alreadyTerminal = false;
        try
        {
            string status = await _gateway.ResolveQuestionAsync(id, answers).ConfigureAwait(false);
            // The returned status must match the action; a mismatch falls to the general handler
            // and is treated as unconfirmed.
            if (status != (answers is null ? "cancelled" : "answered"))
            {
                throw new InvalidOperationException("Unexpected question resolution.");
            }
            lock (_gate)
            {
                if (!Current(generation)) return;
                // A resolution that arrived by event first is kept.
                if (!_resolved.ContainsKey(id)) Resolve(id, status);
            }
        }
        catch (GatewayQuestionUnavailableException)
        {
            lock (_gate)
            {
                if (Current(generation) && !_resolved.ContainsKey(id)) Resolve(id, "unavailable");
            }
        }
        catch (GatewayQuestionAlreadyTerminalException)
        {
            // Handled after the try block because it needs an await and a recovery fetch.
            alreadyTerminal = true;
        }
        catch (GatewayQuestionInvalidAnswerException)
        {
            lock (_gate)
            {
                if (Current(generation) && !_resolved.ContainsKey(id) && _prompts.TryGetValue(id, out ChatQuestionPrompt? invalid))
                {
                    // A pending prompt becomes editable again with a message; a prompt no longer
                    // pending only leaves awaiting resolution.
                    _prompts[id] = invalid.Request.Status == "pending"
                        ? invalid with { Submitting = false, NeedsRefresh = false, AwaitingResolution = false, Revision = ++_revision, Error = "Choose a valid answer for each question." }
                        : invalid with { AwaitingResolution = false };
                }
            }
        }
        catch (GatewayRequestNotSentException)
        {
            lock (_gate)
            {
                if (Current(generation) && _prompts.TryGetValue(id, out ChatQuestionPrompt? current))
                {
                    _prompts[id] = current.Request.Status == "pending"
                        ? current with { Submitting = false, AwaitingResolution = false, Revision = ++_revision, Error = "Could not submit your answer. Try again." }
                        : current with { AwaitingResolution = false };
                }
            }
        }
        catch (Exception error)
        {
            // The outcome is unknown, so the prompt is held as awaiting resolution, flagged for
            // refresh, and the backoff restarts from one second.
            Logger.Warn("[ChatQuestions] Submission failed: " + error.GetType().Name);
            lock (_gate)
            {
                if (!Current(generation)) return;
                if (_prompts.TryGetValue(id, out ChatQuestionPrompt? current) &&
                    (current.Request.Status == "pending" || current.AwaitingResolution))
                {
                    _prompts[id] = current with
                    {
                        Submitting = false,
                        NeedsRefresh = true,
                        AwaitingResolution = true,
                        Revision = ++_revision,
                        Error = UnconfirmedError
                    };
                }
                _retryAttempt = 0;
                ScheduleRetryLocked(generation);
            }
        }
        if (alreadyTerminal)
        {
            long revision;
            lock (_gate)
            {
                if (!Current(generation) || _resolved.ContainsKey(id) || !_prompts.TryGetValue(id, out ChatQuestionPrompt? unresolved)) return;
                revision = ++_revision;
                _prompts[id] = unresolved with
                {
                    Submitting = false,
                    NeedsRefresh = true,
                    AwaitingResolution = true,
                    Revision = revision,
                    Error = "This question is being resolved. Checking its status."
                };
            }
            Notify();
            // The fetch uses the revision written just above, so its result replaces the prompt
            // unless something changed it in between.
            await RecoverQuestionAsync(id, generation, revision).ConfigureAwait(false);
            lock (_gate)
            {
                // Still flagged after the fetch, so retries continue with a fresh backoff.
                if (Current(generation) && _prompts.TryGetValue(id, out ChatQuestionPrompt? current) && current.NeedsRefresh)
                {
                    _retryAttempt = 0;
                    ScheduleRetryLocked(generation);
                }
            }
        }
        Notify();
    }

    /// <summary>
    /// A null session key or agent id on the request matches any caller value; for example AgentId
    /// null with SessionKey "s" matches ("s", any agent).
    /// </summary>
    internal static bool Matches(GatewayQuestionRequest request, string? sessionKey, string? agentId)
        => (request.SessionKey is null || string.Equals(request.SessionKey, sessionKey, StringComparison.Ordinal)) &&
           (request.AgentId is null || string.Equals(request.AgentId, agentId, StringComparison.Ordinal));

    /// <summary>
    /// Requires not disposed, connected and the same generation.
    /// </summary>
    private bool Current(long generation) => !_disposed && _connected && _generation == generation;

    /// <summary>
    /// An event with a request stores it; one without is a resolution by id and status. Events are
    /// ignored while disconnected, and the refresh on reconnect catches up.
    /// </summary>
    private void OnQuestion(object? sender, GatewayQuestionEvent evt)
    {
        lock (_gate)
        {
            if (_disposed || !_connected) return;
            if (evt.Request is GatewayQuestionRequest request) Store(request);
            else Resolve(evt.Id, evt.Status);
            ArmRecoveryLocked();
        }
        Notify();
    }

    private void Store(GatewayQuestionRequest request, bool recovered = false)
    {
        _prompts.TryGetValue(request.Id, out ChatQuestionPrompt? existing);
        // A recorded terminal status wins. A new terminal status is recorded with _revision + 1,
        // the same value ++_revision assigns below.
        if (_resolved.TryGetValue(request.Id, out var resolution)) request = request with { Status = resolution.Status };
        else if (request.Status != "pending") _resolved[request.Id] = (request.Status, _revision + 1);
        bool expired = request.Status == "pending" && request.ExpiresAtMs <= _clock.GetUtcNow().ToUnixTimeMilliseconds();
        // Stays unresolved when the gateway still says pending but the prompt was awaiting
        // resolution, or expired while being submitted. Example: awaiting prompt plus a recovered
        // pending copy keeps its error and NeedsRefresh.
        bool unresolved = request.Status == "pending" && (existing?.AwaitingResolution == true ||
            (expired && existing?.Submitting == true));
        if (expired) request = request with { Status = "expired" };
        bool pending = request.Status == "pending";
        _prompts[request.Id] = new(
            request,
            pending && existing?.Submitting == true,
            pending && !recovered || unresolved ? existing?.Error : null,
            expired || unresolved || (pending && !recovered && existing?.NeedsRefresh == true),
            ++_revision,
            unresolved,
            expired);
        Trim();
    }

    /// <summary>
    /// Recorded even when the prompt is unknown, so a later Store of that id takes this status.
    /// </summary>
    private void Resolve(string id, string status)
    {
        _revision++;
        _resolved[id] = (status, _revision);
        if (_prompts.TryGetValue(id, out ChatQuestionPrompt? prompt))
        {
            _prompts[id] = prompt with
            {
                Request = prompt.Request with { Status = status },
                Submitting = false,
                NeedsRefresh = false,
                AwaitingResolution = false,
                LocallyExpired = false,
                Error = null,
                Revision = _revision
            };
        }
        Trim();
    }

    private void Trim()
    {
        // Removes the lowest-revision entry, one per pass, until 256 remain.
        while (_resolved.Count > 256)
        {
            _resolved.Remove(_resolved.MinBy(pair => pair.Value.Revision).Key);
        }
        // Keeps the three newest settled prompts; pending, flagged or awaiting prompts are never
        // removed. ToArray lets the loop remove from the map it read.
        foreach (ChatQuestionPrompt prompt in _prompts.Values
            .Where(prompt => prompt.Request.Status != "pending" && !prompt.NeedsRefresh && !prompt.AwaitingResolution)
            .OrderByDescending(prompt => prompt.Request.CreatedAtMs)
            .Skip(3)
            .ToArray())
            _prompts.Remove(prompt.Request.Id);
    }

    /// <summary>
    /// Any status change, even a repeated Connected, starts a new generation, abandons the running
    /// refresh and retry, and resets counters. Submissions are cleared, pending or locally expired
    /// prompts are flagged, and awaiting ones get UnconfirmedError when they have no error.
    /// </summary>
    private void OnStatus(object? sender, ConnectionStatus status)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _generation++;
            CancelRetryLocked();
            _refreshTask = null;
            _retryAttempt = 0;
            _failedRefreshes = 0;
            _connected = status == ConnectionStatus.Connected;
            foreach ((string id, ChatQuestionPrompt? prompt) in _prompts.ToArray())
            {
                _prompts[id] = prompt with
                {
                    Submitting = false,
                    NeedsRefresh = prompt.Request.Status == "pending" || prompt.LocallyExpired,
                    Error = prompt.AwaitingResolution ? prompt.Error ?? UnconfirmedError : prompt.Error,
                    Revision = ++_revision
                };
            }
        }
        Notify();
        if (status == ConnectionStatus.Connected) _ = RefreshAsync();
    }

    /// <summary>
    /// The global error stays until a later list read clears it in RefreshCoreAsync.
    /// </summary>
    private void OnProtocolError(object? sender, EventArgs _)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _error = ReadError;
            ScheduleRetryLocked(_generation);
        }
        Notify();
    }

    /// <summary>
    /// Overdue pending prompts become expired locally and flagged for refresh; an interrupted
    /// submission becomes awaiting resolution, and only an awaiting error or ReadError is kept.
    /// </summary>
    private void Expire()
    {
        bool changed = false;
        lock (_gate)
        {
            if (_disposed) return;
            foreach ((string id, ChatQuestionPrompt? prompt) in _prompts.ToArray())
            {
                if (prompt.Request.Status != "pending" ||
                    prompt.Request.ExpiresAtMs > _clock.GetUtcNow().ToUnixTimeMilliseconds()) continue;
                _prompts[id] = prompt with
                {
                    Request = prompt.Request with { Status = "expired" },
                    Submitting = false,
                    NeedsRefresh = true,
                    LocallyExpired = true,
                    AwaitingResolution = prompt.AwaitingResolution || prompt.Submitting,
                    Error = prompt.AwaitingResolution || prompt.Error == ReadError ? prompt.Error : null,
                    Revision = ++_revision
                };
                changed = true;
            }
            Trim();
            if (changed) ArmRecoveryLocked();
            // One-shot timer re-armed at the end of each run, so runs never overlap.
            _expiry?.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
        }
        if (changed) Notify();
    }

    /// <summary>
    /// Handlers run on the calling thread, which can be a timer, gateway or thread-pool thread.
    /// </summary>
    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Bumps the generation so in-flight work drops its results, unsubscribes and clears both maps
    /// without raising Changed; later Start calls do nothing.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _generation++;
            _expiry?.Dispose();
            CancelRetryLocked();
            _refreshTask = null;
            _gateway.QuestionReceived -= OnQuestion;
            _gateway.QuestionProtocolError -= OnProtocolError;
            _gateway.StatusChanged -= OnStatus;
            _prompts.Clear();
            _resolved.Clear();
        }
    }
}
