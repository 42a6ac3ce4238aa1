/*
 * Tracks the location (an environment plus a workspace) chosen for a chat thread's draft before
 * its first send, and publishes it to the UI as an immutable ChatPlacementState. ApplyInputs feeds
 * in composer facts such as the thread, connection, history and emptiness; RefreshAsync and
 * BrowseAsync load the catalog and folder listings from the gateway; the Select methods record a
 * choice as a dirty per-(thread, agent) LocationIntent; PrepareAsync asks the gateway to apply it
 * and then waits for history. All mutable fields are guarded by _gate. Async results are applied
 * through Update only while the generation and connection epoch still match. Each change bumps
 * Revision and raises Changed on the UI dispatcher, and BeginSend hands out a SendLease that
 * blocks editing for its thread until the lease is disposed.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using SelvaVia.Shared;
using EvdeVio.Presentation;

namespace EvdeVio.Chat;

internal sealed class ChatPlacementController : IDisposable
{
    /// <summary>
    /// Mutable record of one thread and agent's chosen location and its preparation status. Dirty
    /// means the selection still has to be applied by PrepareAsync. PersistIntent mirrors every
    /// field into the owning draft so that RestoreIntentFromDraftLocked can rebuild it after the
    /// pane is recreated.
    /// </summary>
    private sealed class LocationIntent
    {
        internal ChatPlacementSelection Selection;
        internal bool Dirty;
        internal bool Preparing;
        internal bool OutcomeUncertain;
        internal ChatPlacementError? Error;
        internal ChatDraft Draft;

        public LocationIntent(ChatPlacementSelection selection, ChatDraft draft)
        {
            Selection = selection;
            // A fresh intent always starts as needing preparation; callers that restore a durable
            // snapshot overwrite this flag.
            Dirty = true;
            Draft = draft;
        }
    }

    /// <summary>
    /// Handle for one in-flight send. While it exists, CanEdit is false for its thread and
    /// BeginSend refuses a second lease for that thread. Disposing it releases the thread again.
    /// </summary>
    internal sealed class SendLease : IDisposable
    {
        private readonly ChatPlacementController _owner;
        private readonly long _id;
        private readonly string _threadId;
        private readonly int _generation;
        private readonly long _epoch;
        private readonly bool _requiresPreparation;
        /// <summary>
        /// Stored as an int rather than a bool so Interlocked.Exchange can make Dispose run EndSend
        /// exactly once, even when it is called twice or from two threads.
        /// </summary>
        private int _disposed;

        public SendLease(
            ChatPlacementController owner,
            long id,
            string threadId,
            int generation,
            long epoch,
            bool requiresPreparation)
        {
            _owner = owner;
            _id = id;
            _threadId = threadId;
            _generation = generation;
            _epoch = epoch;
            _requiresPreparation = requiresPreparation;
        }

        /// <summary>
        /// False once disposed, or once the controller has moved to another thread, generation or
        /// connection epoch. When preparation was required at lease time, it is also false until
        /// the target is empty and its history is ready.
        /// </summary>
        internal bool IsCurrent => Volatile.Read(ref _disposed) == 0
            && _owner.IsCurrentSend(_id, _threadId, _generation, _epoch, _requiresPreparation);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) _owner.EndSend(_id);
        }
    }

    private readonly IChatPlacementGateway _gateway;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// 120_000 ms, which is two minutes. MaterializationHistoryTimeout uses it unless the
    /// environment variable holds a positive integer.
    /// </summary>
    private const int DefaultMaterializationHistoryTimeoutMs = 120_000;
    /// <summary>
    /// Guards every mutable field below, including the intent objects. Private methods that end in
    /// Locked, or that are called from inside lock blocks, expect the caller to hold it.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Token source shared by catalog, browse and prepare work for the current scope. It is
    /// replaced and the old one cancelled when the thread, agent or epoch changes, on NavigateTo,
    /// and when a preparing target stops qualifying. Dispose cancels it.
    /// </summary>
    private CancellationTokenSource _scopeCancellation = new();
    private ChatPlacementState _state = new(
        Catalog: null,
        Selection: null,
        Loading: false,
        Preparing: false,
        Error: null,
        Browsing: false,
        BrowsingLoading: false,
        Directory: null,
        SelectionIsKnown: false,
        GatewayDefaultOnly: false,
        DraftStatusMessage: null);
    /// <summary>
    /// Agent used when the current thread reports none; ApplyInputs applies the same fallback.
    /// </summary>
    private string _agentId = "main";
    private ChatDraft _draft;
    private LocationIntent _intent;
    private string _threadId;
    /// <summary>
    /// Null while the connection state is not "connected", so IsCurrent, BeginSend and BrowseAsync
    /// all refuse to act.
    /// </summary>
    private long? _epoch;
    /// <summary>
    /// Incremented on every scope switch, on NavigateTo and on Dispose. Async callbacks capture it,
    /// and Update and the prepare checks drop results whose captured value no longer matches.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Separate counter for folder listings. A new browse, a workspace selection, CloseBrowser and
    /// scope switches bump it, so a late listing cannot reopen or overwrite a closed or newer
    /// browser.
    /// </summary>
    private int _browseGeneration;
    private bool _disposed;
    private bool _canEdit;
    private bool _canChangeSessionOptions;
    private bool _targetEmpty;
    private bool _historyReady;
    private bool _targetNew;
    /// <summary>
    /// Completed in ApplyInputs when history becomes ready. WaitForCurrentHistoryAsync awaits its
    /// task, and a null value there means nothing is left to wait for.
    /// </summary>
    private TaskCompletionSource _materializationHistory;
    /// <summary>
    /// Keeps intents across switches between threads and agents in this controller's lifetime;
    /// ApplyInputs looks the pair up again on each scope change.
    /// </summary>
    private readonly Dictionary<(string ThreadId, string AgentId), LocationIntent> _intents = new();
    /// <summary>
    /// True when the draft still has to be created with a location, no intent exists yet, and the
    /// target is empty. It makes PrepareAsync report NotReady until a selection is committed.
    /// </summary>
    private bool _draftNeedsSelection;
    /// <summary>
    /// Maps a lease id to its thread, so EndSend can find which thread to release. The set beside
    /// it answers "is this thread sending" in constant time.
    /// </summary>
    private readonly Dictionary<long, string> _activeSendThreadsById = new();
    private readonly HashSet<string> _activeSendThreadIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Monotonic lease id source. It is only incremented under _gate in BeginSend.
    /// </summary>
    private long _sendOperationId;
    /// <summary>
    /// Session keys that a successful PrepareAsync or a caller has reported as created. They are
    /// kept for IsKnownCreatedSession queries.
    /// </summary>
    private readonly HashSet<string> _knownCreatedSessionKeys = new(StringComparer.Ordinal);
    internal event Action Changed;
    /// <summary>
    /// Incremented on each Notify while not disposed, which gives observers a cheap change counter.
    /// </summary>
    internal long Revision { get; private set; }

    public ChatPlacementController(
        IChatPlacementGateway gateway,
        IUiDispatcher dispatcher,
        TimeProvider timeProvider = null)
    {
        _gateway = gateway;
        _dispatcher = dispatcher;
        // Defaults to the system clock. A test clock can be passed in to drive the history wait
        // timeout.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The state is an immutable record, so returning the reference read under the lock gives the
    /// caller a consistent snapshot.
    /// </summary>
    internal ChatPlacementState State { get { lock (_gate) return _state; } }
    internal bool CanEdit
    {
        get
        {
            lock (_gate)
            {
                // Editing requires pickers and session options to be allowed, history to be ready
                // (via _canEdit), no running preparation, no active send lease on this thread, and
                // a draft that has not yet been bound to a gateway session.
                return !_disposed && _canEdit && !_state.Preparing
                    && (_threadId is null
                        || !_activeSendThreadIds.Contains(_threadId))
                    && _draft?.GatewaySessionKey is null;
            }
        }
    }
    internal bool RequiresPreparation
    {
        get
        {
            lock (_gate)
            {
                // True when a remembered choice still needs applying, or when the draft must be
                // created with a location that has not been chosen yet.
                return _intent?.Dirty == true || _draftNeedsSelection;
            }
        }
    }

    internal SendLease BeginSend(string threadId)
    {
        SendLease lease;
        lock (_gate)
        {
            // Returns null when disposed, when the thread is not the current one, when
            // disconnected, or when this thread already holds a lease.
            if (_disposed || _threadId != threadId || _epoch is not long current
                || _activeSendThreadIds.Contains(threadId))
            {
                return null;
            }
            long identifier = ++_sendOperationId;
            _activeSendThreadsById.Add(identifier, threadId);
            _activeSendThreadIds.Add(threadId);
            // Whether the send needs preparation is captured now: only drafts without a gateway
            // session and with a dirty intent or a pending selection. When it is true, the lease's
            // IsCurrent later also demands an empty target with ready history.
            lease = new SendLease(this, identifier, threadId, _generation, current,
                _draft?.GatewaySessionKey is null
                && (_intent?.Dirty == true || _draftNeedsSelection));
        }
        // Notify runs after the lock is released, so listeners that read CanEdit see it turned
        // false by the new lease.
        Notify();
        return lease;
    }

    private bool IsCurrentSend(
        long id, string threadId, int generation, long epoch, bool requiresPreparation)
    {
        lock (_gate)
        {
            // Checks the lease id is still active for the same thread, and that neither the
            // generation, the thread nor the epoch (local or gateway) has moved since the lease
            // was issued.
            return !_disposed
                && _activeSendThreadsById.TryGetValue(id, out string activeThreadId)
                && string.Equals(activeThreadId, threadId, StringComparison.Ordinal)
                && _generation == generation
                && _threadId == threadId
                && _epoch == epoch && _gateway.ConnectionEpoch == epoch
                && (!requiresPreparation || (_targetEmpty && _historyReady));
        }
    }

    private void EndSend(long id)
    {
        lock (_gate)
        {
            // Remove fails for an id that has already ended, so repeated calls neither change
            // state nor notify.
            if (!_activeSendThreadsById.Remove(id, out string threadId)) return;
            _activeSendThreadIds.Remove(threadId);
            // The thread is released even after Dispose, but no notification is raised because
            // listeners are gone.
            if (_disposed) return;
        }
        Notify();
    }

    internal void MarkCreatedSession(string sessionKey)
    {
        // Blank keys are ignored, so only meaningful session keys are remembered.
        if (string.IsNullOrWhiteSpace(sessionKey)) return;
        lock (_gate) { _knownCreatedSessionKeys.Add(sessionKey); }
    }

    internal bool IsKnownCreatedSession(string sessionKey)
    {
        lock (_gate) { return _knownCreatedSessionKeys.Contains(sessionKey); }
    }

    /// <summary>
    /// Applies one snapshot of composer facts. It detects a scope change, restores or rebuilds the
    /// intent, tracks history and emptiness transitions, may cancel in-flight preparation, and may
    /// start a catalog refresh. Cancellation, notification and refresh all happen after the lock is
    /// released.
    /// </summary>
    internal void ApplyInputs(ChatComposerInputs inputs)
    {
        bool refreshRequired;
        CancellationTokenSource old = null;
        lock (_gate)
        {
            if (_disposed) return;
            string previousDraftKey = _draft?.Key;
            _draft = inputs.PlacementDraft;
            // A status message belongs to one draft, so it is cleared as soon as a draft with a
            // different key is bound.
            if (previousDraftKey != _draft?.Key && _state.DraftStatusMessage is not null)
                _state = _state with { DraftStatusMessage = null };
            string agentId = inputs.CurrentThread.AgentId ?? "main";
            // The epoch counts only while the state is "connected". A disconnect therefore makes
            // the epoch null, which counts as a scope change below.
            long? epoch =
                inputs.ConnectionState == "connected" ? _gateway.ConnectionEpoch : null;
            if (_threadId != inputs.CurrentThread.Id
                || _agentId != agentId
                || _epoch != epoch)
            {
                // Runtime/settings updates can recreate the panel while the
                // user and agent remain unchanged. Those updates must not wipe
                // an unsent local location or its recovery state.
                _generation++;
                _browseGeneration++;
                _threadId = inputs.CurrentThread.Id;
                _agentId = agentId;
                _epoch = epoch;
                // Picks up the intent previously remembered for this thread and agent, or null.
                // The new state shows its selection, preparing flag and error straight away.
                _intent = _intents.GetValueOrDefault((_threadId, _agentId));
                _state = new ChatPlacementState(
                    Catalog: null,
                    Selection: _intent?.Selection,
                    Loading: false,
                    Preparing: _intent?.Preparing == true,
                    Error: _intent?.Error,
                    Browsing: false,
                    BrowsingLoading: false,
                    Directory: null,
                    // A recreated panel must know which transcript it is
                    // showing before it restores remembered UI. An unsent
                    // durable choice is enough to avoid announcing an
                    // intermediate default location.
                    SelectionIsKnown: _intent?.Selection is not null,
                    GatewayDefaultOnly:
                        _intent?.Error == ChatPlacementError.GatewayDefaultOnly,
                    DraftStatusMessage: null);
                // Any waiter from the previous scope is dropped. The old token source is cancelled
                // only after the lock is released, by CancelAndDispose at the end.
                _materializationHistory = null;
                old = _scopeCancellation;
                _scopeCancellation = new CancellationTokenSource();
            }
            if (_intent is not null)
            {
                // ChatComposerState deliberately reconstructs each immutable
                // draft even for unrelated runtime/settings updates. Keep the
                // pane bound to the draft that owns the selected task;
                // otherwise provider preparation could PATCH missing-session
                // placeholders onto whichever current placeholder was opened
                // mid-send. PersistIntent also stores the selection here.
                _intent.Draft = _draft ?? _intent.Draft;
                // The draft's durable snapshot wins over the in-memory fields, because the draft
                // is what survives pane recreation.
                RestoreIntentFromDraftLocked(_intent);
            }
            // Must be updated before the waiter logic below, which completes or creates the waiter
            // based on this value.
            _historyReady = inputs.PlacementHistoryReady;
            // The transcript projection can make an empty target look new
            // even though the same local drafts collection already knows it
            // has history. Remembered-option readiness is collection state,
            // not a one-frame transcript fact.
            bool targetIsEmpty = inputs.PlacementTargetIsEmpty;
            // Downloaded history for any other row must not unlock a
            // materialization which was waiting for its own zero count.
            if (old is null && _state.Preparing && _targetNew
                && !inputs.PlacementTargetIsNew
                && !_historyReady && targetIsEmpty
                && inputs.CanChangeSessionOptions)
            {
                // A target that was new and is still being prepared, no longer reported as new,
                // still empty and not yet showing history, gets a fresh waiter for
                // WaitForCurrentHistoryAsync. This only happens when the scope did not change in
                // this call.
                _materializationHistory = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
            if (_historyReady)
            {
                // History arrival wakes any waiting preparation. A HistoryPending error then gives
                // way to the intent's own error, which may be null.
                _materializationHistory?.TrySetResult();
                _materializationHistory = null;
                if (_state.Error == ChatPlacementError.HistoryPending)
                    _state = _state with
                    {
                        Error = _intent?.Error
                    };
            }
            // Do not let confirmation that another transcript downloaded
            // history clear this empty thread's new-session presentation
            // state. If the same row is being prepared, preserve that
            // transition even if its own optimistic transcript remains
            // momentarily empty; an existing composer intent also keeps its
            // local Agent State.
            if (_targetNew && !inputs.PlacementTargetIsNew
                && _intent is null)
            {
                // Leaving the new-target state without an intent hides the selection until the
                // catalog or a choice makes it known again.
                _state = _state with { SelectionIsKnown = false };
            }
            _targetNew = inputs.PlacementTargetIsNew;
            // Editing requires visible pickers, permission to change session options, and ready
            // history; CanEdit adds the send and preparation checks.
            _canEdit = inputs.ShowPlacementPickers
                && inputs.CanChangeSessionOptions && _historyReady;
            // Do not drop remembered host options when an in-flight catalog
            // query is cancelled by an unrelated runtime/settings update.
            if (_targetEmpty && _canChangeSessionOptions)
            {
                // The previous target was empty and editable. Preparation is cancelled when it is
                // no longer empty, when history is missing with no waiter, or when options can no
                // longer change. This is skipped if the scope was already replaced in this call.
                if ((!targetIsEmpty
                    || (!_historyReady && _materializationHistory is null)
                    || !inputs.CanChangeSessionOptions)
                    && _state.Preparing && old is null)
                {
                    old = _scopeCancellation;
                    _scopeCancellation = new CancellationTokenSource();
                }
            }
            _targetEmpty = targetIsEmpty;
            if (_intent is null && targetIsEmpty)
            {
                // No intent is in memory but the draft holds a durable one, for example after the
                // pane was recreated. It is rebuilt, registered under this thread and agent, and
                // shown as a known selection.
                ChatPlacementIntentSnapshot durable = _draft?.PlacementIntent;
                if (durable is not null)
                {
                    _intent = new LocationIntent(durable.Selection, _draft)
                    {
                        Dirty = durable.RequiresPreparation,
                        Preparing = durable.Preparing,
                        OutcomeUncertain = durable.OutcomeUncertain,
                        Error = durable.Error
                    };
                    _intents[(_threadId, _agentId)] = _intent;
                    _state = _state with
                    {
                        Selection = durable.Selection,
                        Preparing = durable.Preparing,
                        Error = durable.Error,
                        SelectionIsKnown = true
                    };
                }
            }
            // Computed after any rebuild above, so a restored intent clears the need.
            _draftNeedsSelection = inputs.PlacementRequiresCreation
                && _intent is null
                && targetIsEmpty;
            // A selection already on screen for a draft that still needs one is committed as the
            // intent once history is ready. SetSelection also clears _draftNeedsSelection.
            if (_historyReady && _draftNeedsSelection
                && _state.Selection is ChatPlacementSelection unknown)
            {
                SetSelection(unknown, changed: true);
            }
            _canChangeSessionOptions = inputs.CanChangeSessionOptions;
            // Discovery and browse errors only make sense while editing, so a non-editable pane
            // falls back to the intent's error, or to none.
            if (!_canEdit && _state.Error is ChatPlacementError.DiscoveryFailed
                or ChatPlacementError.BrowseFailed)
            {
                _state = _state with
                {
                    Error = _intent?.Error
                };
            }
            // A catalog load is started only when editable, connected, with no catalog yet, not
            // already loading, and with no error shown.
            refreshRequired = _canEdit && _epoch is not null
                && _state.Catalog is null && !_state.Loading && _state.Error is null;
        }
        CancelAndDispose(old);
        Notify();
        // Fire-and-forget; RefreshAsync reports its own failures through Fail.
        if (refreshRequired) _ = RefreshAsync();
    }

    /// <summary>
    /// Loads the environment catalog for the current agent and merges it into the state. The result
    /// is dropped if the generation or epoch has moved in the meantime.
    /// </summary>
    internal async Task RefreshAsync()
    {
        int generation;
        string agent;
        CancellationToken token;
        lock (_gate)
        {
            // A running load or preparation, or a non-editable pane, makes this a no-op, so
            // repeated triggers do not stack requests.
            if (_disposed || !_canEdit || _state.Loading || _state.Preparing)
                return;
            generation = _generation;
            agent = _agentId;
            token = _scopeCancellation.Token;
            // Discovery is advisory. A previously remembered location must
            // remain visible and, when needed, preparable if Gateway cannot
            // list it.
            _state = _state with
            {
                Loading = true,
                Error = _intent?.Error,
                GatewayDefaultOnly = false
            };
        }
        Notify();
        try
        {
            ChatPlacementCatalog catalog = await _gateway.LoadAsync(agent, token)
                .ConfigureAwait(false);
            // The lambda runs under _gate inside Update, so it may read and modify the intent
            // fields directly.
            Update(generation, state =>
            {
                // A first-use or recovery fallback is already the choice
                // consumed by the composer. A late discovery response must
                // not replace it with a default and contradict the consent
                // or outcome banner.
                if (state.GatewayDefaultOnly) return state with { Loading = false };
                // With no selection yet, the first local environment with the catalog's default
                // workspace becomes the proposed selection. With no local environment, the
                // selection stays null.
                ChatEnvironment local = catalog.Environments.FirstOrDefault(
                    environment => environment.IsLocal);
                ChatPlacementSelection selected = state.Selection;
                if (selected is null && local is not null)
                    selected = new ChatPlacementSelection(local, catalog.DefaultWorkspace);
                else if (selected is not null)
                {
                    // An existing selection takes the catalog's fresh copy of its environment. If
                    // the id is missing, for example selected id "a" when the catalog only lists
                    // "b", the old environment is kept but marked UnavailableOnThisComputer.
                    ChatEnvironment current = catalog.Environments.FirstOrDefault(
                        item => item.Id == selected.Environment.Id);
                    selected = selected with
                    {
                        Environment = current
                            ?? selected.Environment with
                            {
                                Unavailable = ChatEnvironmentUnavailable.UnavailableOnThisComputer
                            }
                    };
                }
                if (_intent is not null && selected is not null)
                    _intent.Selection = selected;
                // The catalog proves discovery works, so a remembered gateway-default fallback
                // error is cleared and persisted.
                if (_intent?.Error == ChatPlacementError.GatewayDefaultOnly)
                {
                    _intent.Error = null;
                    PersistIntent(_intent);
                }
                // A draft still waiting for a location commits the proposed one as a dirty intent,
                // but only with ready history and an empty target.
                if (_draftNeedsSelection && _historyReady && _targetEmpty
                    && selected is not null)
                    SetSelection(selected, changed: true);
                return state with
                {
                    Catalog = catalog, Selection = selected,
                    Loading = false, Error = _intent?.Error,
                    // Preserve unknown identity until a retained, zero-history
                    // placeholder has either a remembered choice or an
                    // explicit current selection. Switching away restores
                    // this private gate for the next empty chat.
                    SelectionIsKnown = state.SelectionIsKnown
                        || _targetNew || _intent?.Dirty == true,
                    GatewayDefaultOnly = false
                };
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error)
        {
            Fail(generation, error, state => state with { Loading = false });
        }
    }

    /// <summary>
    /// Switches the selected environment to a catalog entry by id. The CanEdit property re-enters
    /// _gate, which the reentrant lock allows. Unknown or unselectable ids are ignored.
    /// </summary>
    internal void SelectEnvironment(string id)
    {
        lock (_gate)
        {
            if (!CanEdit || _state.Catalog is not { } catalog
                || _state.Selection is not { } selected) return;
            ChatEnvironment environment = catalog.Environments.FirstOrDefault(item => item.Id == id);
            if (environment?.IsSelectable != true) return;
            // Passing "changed" only when the environment differs keeps reselecting the current
            // one from re-dirtying an intent whose selection is already known.
            SetSelection(selected with { Environment = environment },
                changed: selected.Environment != environment);
        }
        Notify();
    }

    internal void SelectWorkspace(ChatWorkspace workspace)
    {
        lock (_gate)
        {
            if (!CanEdit || _state.Selection is not { } selected
                || _state.Catalog is not { } catalog) return;
            // The id "default" maps to the catalog's default workspace. Other ids must match a
            // listed workspace to be taken from the catalog.
            ChatWorkspace known = workspace.Id == "default"
                ? catalog.DefaultWorkspace
                : catalog.Workspaces.FirstOrDefault(item => item.Id == workspace.Id);
            if (known is not null)
            {
                workspace = known;
            }
            else if (workspace.GitUrl is string gitUrl && IsGitUrl(gitUrl))
            {
                // An unlisted but valid git URL becomes a workspace whose id is "repository:" plus
                // the URL, with the URL as its name and git URL.
                workspace = new ChatWorkspace(
                    "repository:" + gitUrl, gitUrl, null, null, gitUrl);
            }
            else
            {
                ChatPlacementState browser = _state;
                // An unlisted path is accepted only from an open, fully loaded browser, and only
                // when it is the listed directory itself or one of its folders. Anything else is
                // treated as stale and ignored.
                if (browser?.Browsing is true && !browser.BrowsingLoading
                    && browser.Directory is { } directory
                    && (workspace.Path == directory.Path
                        || directory.Folders.Any(folder => folder == workspace)))
                {
                    // The listing already has this reference's kind and trust;
                    // do not overwrite those fields with UI inference.
                }
                else
                {
                    Trace.WriteLine("[chat] Workspace activation ignored because its catalog or folder listing is no longer current.");
                    return;
                }
            }
            SetSelection(selected with { Workspace = workspace },
                changed: selected.Workspace != workspace);
            // Choosing a workspace closes the browser; bumping the browse generation discards any
            // listing still on its way.
            _browseGeneration++;
            _state = _state with
            {
                Browsing = false,
                BrowsingLoading = false,
                Error = _intent?.Error
            };
        }
        Notify();
    }

    /// <summary>
    /// The caller must hold _gate and raise Notify afterwards. The need for a selection is cleared
    /// in every case.
    /// </summary>
    private void SetSelection(ChatPlacementSelection selection, bool changed)
    {
        _draftNeedsSelection = false;
        // An unchanged selection only updates the state, unless it was not yet known, in which
        // case it is committed as a dirty intent too.
        if (changed || !_state.SelectionIsKnown)
        {
            _intent ??= new LocationIntent(selection, _draft);
            _intent.Draft = _draft ?? _intent.Draft;
            _intent.Selection = selection;
            _intent.Dirty = true;
            // An intent whose last preparation outcome is uncertain keeps showing Interrupted even
            // after a new choice.
            _intent.Error = _intent.OutcomeUncertain
                ? ChatPlacementError.Interrupted : null;
            _intents[(_threadId, _agentId)] = _intent;
            PersistIntent(_intent);
        }
        _state = _state with
        {
            Selection = selection,
            Error = _intent?.Error,
            SelectionIsKnown = true,
            GatewayDefaultOnly = false
        };
    }

    /// <summary>
    /// Lets the send go ahead with the gateway's own default location. It is allowed only for the
    /// current empty thread with ready history, a draft that does not use the gateway default
    /// agent, and no uncertain outcome. It also requires either an existing GatewayDefaultOnly
    /// state or a first-use draft with no selection at all.
    /// </summary>
    internal bool TryUseGatewayDefaultLocation(string threadId)
    {
        lock (_gate)
        {
            if (_disposed || _threadId != threadId || !_targetEmpty
                || !_historyReady
                || _draft is not { UsesGatewayDefaultAgent: false }
                || _intent?.OutcomeUncertain == true)
                return false;
            // A no-catalog first use starts with no selection at all. Accept
            // the same explicit Gateway-default consent even before the client
            // has learned/requested that identity. Recovery states do not
            // share this allowance.
            ChatPlacementSelection active = _state.Selection ?? _intent?.Selection;
            bool unknownSelection = active is null && _intent is null
                && _draftNeedsSelection;
            if (!_state.GatewayDefaultOnly && !unknownSelection) return false;
            _state = _state with
            {
                GatewayDefaultOnly = true,
                Error = ChatPlacementError.GatewayDefaultOnly
            };
            if (_intent is not null)
            {
                // A remembered intent stops requiring preparation, so PrepareAsync returns true
                // for it, and the fallback is persisted as the intent's error.
                _intent.Dirty = false;
                _intent.Error = ChatPlacementError.GatewayDefaultOnly;
                PersistIntent(_intent);
            }
        }
        Notify();
        return true;
    }

    /// <summary>
    /// Opens the folder browser and loads a listing for path, where null is passed to the gateway
    /// as is. Results only apply to the browse generation that started them.
    /// </summary>
    internal async Task BrowseAsync(string path = null)
    {
        int generation;
        long epoch;
        CancellationToken token;
        int browseGeneration;
        lock (_gate)
        {
            // A disconnected pane has no epoch to bind the listing to, so nothing is requested.
            if (!CanEdit || _epoch is not long current) return;
            generation = _generation;
            browseGeneration = ++_browseGeneration;
            epoch = current;
            token = _scopeCancellation.Token;
            _state = _state with
            {
                Browsing = true,
                BrowsingLoading = true,
                Directory = null,
                Error = _intent?.Error
            };
        }
        Notify();
        try
        {
            ChatWorkspaceDirectory directory = await _gateway.BrowseAsync(path, epoch, token)
                .ConfigureAwait(false);
            // A newer browse, a selection or a close bumps _browseGeneration, which turns this
            // response into a no-op.
            Update(generation, state => browseGeneration != _browseGeneration
                ? state
                : state with
                {
                    Directory = directory, BrowsingLoading = false
                });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error)
        {
            Trace.WriteLine($"[chat] Workspace browsing failed: {error}");
            // A failed listing keeps the browser open but stops loading. BrowseFailed is shown
            // only when editable and no intent error takes precedence.
            Update(generation, state => browseGeneration != _browseGeneration
                ? state
                : state with
                {
                    BrowsingLoading = false,
                    Error = _intent?.Error
                        ?? (_canEdit ? ChatPlacementError.BrowseFailed : null)
                });
        }
    }

    /// <summary>
    /// Closes the browser and bumps the browse generation so that a pending listing is ignored.
    /// </summary>
    internal void CloseBrowser()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _browseGeneration++;
            _state = _state with
            {
                Browsing = false, BrowsingLoading = false,
                Error = _intent?.Error
            };
        }
        Notify();
    }

    /// <summary>
    /// Ensures the chosen location is applied on the gateway before a send. True means the send may
    /// proceed; false leaves an explanatory error in the state. Checks run under _gate in a fixed
    /// order, then the gateway call and the history wait run outside it, and the finally block
    /// always clears the preparing flag.
    /// </summary>
    internal async Task<bool> PrepareAsync(string threadId, CancellationToken cancellationToken)
    {
        int generation;
        long epoch;
        string agent;
        ChatPlacementSelection snapshot;
        ChatDraft sendDraftSnapshot;
        LocationIntent intent;
        CancellationTokenSource operation;
        lock (_gate)
        {
            // A draft whose creation outcome is unknown cannot be prepared or sent until that is
            // resolved.
            if (_draft?.CreationOutcomeUncertain == true)
            {
                _state = _state with
                {
                    Error = ChatPlacementError.DraftCreationUncertain
                };
                Notify();
                return false;
            }
            // A draft already bound to this thread's gateway session in the same connection epoch
            // needs nothing more.
            if (_draft is { GatewaySessionKey: string created }
                && created == threadId && _threadId == _draft.Key
                && _epoch is long createdEpoch && _gateway.ConnectionEpoch == createdEpoch)
                return true;
            // The draft may have changed since the last ApplyInputs, so the intent is refreshed
            // from its durable snapshot first.
            if (_intent is not null) RestoreIntentFromDraftLocked(_intent);
            // A restarted send can begin before the provider's materialization
            // history notification.  Never treat that placeholder as already
            // materialized or upgrade its required preparation into a no-op.
            if (_targetNew || _materializationHistory is not null)
            {
                if (!_historyReady)
                {
                    _state = _state with
                    {
                        Error = ChatPlacementError.HistoryPending
                    };
                    Notify();
                    return false;
                }
            }
            // Nothing to apply: neither a dirty intent nor a missing selection.
            if (_intent is not { Dirty: true } && !_draftNeedsSelection) return true;
            // Another preparation of the same intent is still running, possibly from a recreated
            // pane.
            if (_intent?.Preparing == true)
            {
                _state = _state with { Error = ChatPlacementError.PreparationPending };
                Notify();
                return false;
            }
            // An uncertain earlier outcome must be retried explicitly; a send does not repeat it
            // silently.
            if (_intent?.OutcomeUncertain == true)
            {
                _state = _state with { Error = ChatPlacementError.Interrupted };
                Notify();
                return false;
            }
            if (_draftNeedsSelection)
            {
                _state = _state with
                {
                    Error = _state.Error ?? ChatPlacementError.NotReady
                };
                Notify();
                return false;
            }
            // Checked again because the draft-selection branch above may have been the only reason
            // to continue.
            if (_intent is not { Dirty: true }) return true;
            if (!IsCurrent(threadId)) return false;
            if (!_historyReady)
            {
                _state = _state with
                {
                    Error = _intent.Error ?? ChatPlacementError.HistoryPending
                };
                Notify();
                return false;
            }
            // A recreated pane may legitimately have no history yet; that
            // preserves continued editing. Both old and new UI contexts stop
            // claiming editability once history is observable.
            if (!_targetEmpty)
            {
                // History is already visible, so the location has been consumed; the stale intent
                // is cleared and the send is refused.
                CancelStaleIntent();
                return false;
            }
            // The thread, the permission to change options, an idle catalog, a matching epoch and
            // a selectable environment are all required, otherwise NotReady unless the intent has
            // its own error.
            if (_threadId != threadId || !_canChangeSessionOptions || _state.Loading
                || _epoch is not long preparationEpoch
                || _gateway.ConnectionEpoch != preparationEpoch
                || _state.Selection is not { Environment.IsSelectable: true } selected)
            {
                _state = _state with
                {
                    Error = _intent.Error ?? ChatPlacementError.NotReady
                };
                Notify();
                return false;
            }
            // Values are captured under the lock, so the gateway call and later checks compare
            // against this exact scope and draft.
            generation = _generation;
            agent = _agentId;
            epoch = preparationEpoch;
            snapshot = selected;
            sendDraftSnapshot = _draft;
            intent = _intent;
            intent.Selection = snapshot;
            intent.Preparing = true;
            intent.Error = null;
            PersistIntent(intent);
            // Either the caller's token or replacement of the scope's token source cancels the
            // gateway call and the history wait.
            operation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, _scopeCancellation.Token);
            _state = _state with { Preparing = true, Error = null };
        }
        Notify();
        bool historyTimedOut = false;
        bool outcomeUncertainCancellation = false;
        try
        {
            // The gateway receives WaitForHistory as a callback and can await the same history
            // gate itself.
            await _gateway.PrepareAsync(
                threadId, agent, snapshot, epoch, operation.Token, WaitForHistory)
                .ConfigureAwait(false);
            // The draft has fulfilled its request-scoped Location mapping even
            // if the visible preparation state is cancelled before the UI can
            // acknowledge the send. Only a retry may resync that mapping.
            sendDraftSnapshot?.RememberGatewaySessionKey(threadId);
            lock (_gate) _knownCreatedSessionKeys.Add(threadId);
            // From here on the gateway has applied the placement. A later cancellation therefore
            // must not mark the outcome uncertain; the catch below keys off this flag.
            outcomeUncertainCancellation = true;
            lock (_gate) ConfirmIntent(intent);
            async Task WaitForHistory(CancellationToken token)
                => await WaitForCurrentHistoryAsync(generation, epoch, token)
                    .ConfigureAwait(false);
            try
            {
                // A TimeoutException comes from WaitAsync in WaitForCurrentHistoryAsync when
                // history does not arrive in time. It shows HistoryPending only if the same intent
                // and generation are still current.
                await WaitForHistory(operation.Token).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                lock (_gate)
                {
                    if (ReferenceEquals(_intent, intent) && generation == _generation)
                        _state = _state with
                        {
                            Error = ChatPlacementError.HistoryPending
                        };
                }
                return false;
            }
            lock (_gate)
            {
                // A scope change during the wait makes this result stale. False is returned
                // without touching the new scope's state.
                if (_disposed || generation != _generation
                    || _gateway.ConnectionEpoch != epoch) return false;
                // The history check ran outside the lock, so emptiness and readiness are checked
                // again here. Visible history means the target is NoLongerEmpty.
                if (!_historyReady || !_targetEmpty)
                {
                     _state = _state with
                     {
                         Error = _targetEmpty
                             ? ChatPlacementError.HistoryPending
                             : ChatPlacementError.NoLongerEmpty
                     };
                     return false;
                }
                _state = _state with { SelectionIsKnown = true };
            }
            return true;
        }
        catch (ChatPlacementNotMutatedException)
        {
            // The gateway reported that nothing changed, so the intent is Interrupted but its
            // outcome is known.
            lock (_gate) InterruptIntent(intent, outcomeUncertain: false);
            return false;
        }
        catch (OperationCanceledException) when (outcomeUncertainCancellation)
        {
            lock (_gate)
            {
                if (!_disposed && generation == _generation
                    && ReferenceEquals(_intent, intent))
                {
                    _state = _state with
                    {
                        Error = _targetEmpty
                            ? _historyReady
                                ? null : ChatPlacementError.HistoryPending
                            : ChatPlacementError.NoLongerEmpty
                    };
                }
            }
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancelled before confirmation: the gateway may or may not have applied it, so the
            // intent becomes uncertain and dirty for retry.
            lock (_gate) InterruptIntent(intent, outcomeUncertain: true);
            return false;
        }
        catch (ChatPlacementOutcomeUncertainException error)
        {
            Trace.WriteLine($"[chat] Location preparation outcome is uncertain: {error}");
            lock (_gate) InterruptIntent(intent, outcomeUncertain: true);
            return false;
        }
        catch (Exception error)
        {
            Trace.WriteLine($"[chat] Location preparation failed: {error}");
            lock (_gate)
            {
                // Preserve the durable selection and retry flag. Do not expose
                // raw host diagnostics or echo non-JSON Gateway text.
                intent.Error = intent.OutcomeUncertain
                    ? ChatPlacementError.PreparationOutcomeUnknown
                    : ChatPlacementError.PersistenceFailed;
                PersistIntent(intent);
            }
            return false;
        }
        finally
        {
            // Runs on every path, including early returns after the gateway call, so Preparing
            // never stays set.
            operation.Dispose();
            lock (_gate)
            {
                intent.Preparing = false;
                if (ReferenceEquals(_intent, intent))
                {
                    // A selection-only retry becomes ready when its epoch's
                    // non-empty history arrives. Keep waiting preparation or
                    // live-state errors precedently; otherwise advertise that
                    // the user must retry rather than silently dropping work.
                    if (_historyReady) _materializationHistory = null;
                    _state = _state with
                    {
                        Preparing = false,
                        Error = _state.Error ?? intent.Error
                    };
                }
                PersistIntent(intent);
            }
            Notify();
        }
    }

    /// <summary>
    /// Returns once the current scope's history is ready. It throws OperationCanceledException when
    /// the scope changes, the target stops being empty, options can no longer change, or no waiter
    /// exists, and a TimeoutException from WaitAsync when one wait exceeds the timeout.
    /// </summary>
    private async Task WaitForCurrentHistoryAsync(
        int generation, long epoch, CancellationToken cancellationToken)
    {
        // Loops because a completed waiter only signals a change; the conditions are checked again
        // under the lock on the next pass.
        while (true)
        {
            Task pending;
            lock (_gate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Any scope change since the wait began is reported as cancellation, which
                // PrepareAsync maps to its cancellation handling.
                if (_disposed || generation != _generation || _epoch != epoch
                    || _gateway.ConnectionEpoch != epoch || !_targetEmpty
                    || !_canChangeSessionOptions)
                    throw new OperationCanceledException(cancellationToken);
                if (_historyReady) return;
                if (_materializationHistory is null)
                    throw new OperationCanceledException(cancellationToken);
                pending = _materializationHistory.Task;
            }
            // A stale waiter must join the present generation, not cancel it.
            // Bound an active materialization at the composer boundary: no UI
            // call waits indefinitely for a transcript that will never arrive.
            await pending.WaitAsync(
                MaterializationHistoryTimeout(), _timeProvider, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the override each time it is called. For example "5000" gives five seconds, while "0",
    /// "-1" or "abc" is traced and falls back to 120 seconds.
    /// </summary>
    private static TimeSpan MaterializationHistoryTimeout()
    {
        string value = Environment.GetEnvironmentVariable(
            "SELVAVIA_CHAT_MATERIALIZATION_HISTORY_TIMEOUT_MS");
        if (value is not null)
        {
            if (int.TryParse(value, out int milliseconds) && milliseconds > 0)
                return TimeSpan.FromMilliseconds(milliseconds);
            Trace.WriteLine("[chat] SELVAVIA_CHAT_MATERIALIZATION_HISTORY_TIMEOUT_MS must be a positive integer; using the default history wait timeout.");
        }
        return TimeSpan.FromMilliseconds(DefaultMaterializationHistoryTimeoutMs);
    }

    // Retain ambiguous intent for an explicit retry. Read the current
    // transcript snapshot rather than a value captured at cancellation/failure;
    // a recreated empty pane can keep the same selection editable.
    private void InterruptIntent(LocationIntent intent, bool outcomeUncertain)
    {
        // Caller must hold _gate. The error is always Interrupted; the outcome flag records
        // whether the gateway may have changed anything.
        intent.OutcomeUncertain = outcomeUncertain;
        intent.Error = ChatPlacementError.Interrupted;
        // When the current intent's history is already visible, the location has been consumed, so
        // it no longer needs preparation. Otherwise an uncertain outcome keeps it dirty for a
        // retry.
        if (ReferenceEquals(_intent, intent) && _historyReady && !_targetEmpty)
        {
            intent.Dirty = false;
        }
        else
        {
            if (outcomeUncertain) intent.Dirty = true;
        }
        PersistIntent(intent);
    }

    /// <summary>
    /// Marks the intent applied and error-free, then persists it. The caller holds _gate.
    /// </summary>
    private void ConfirmIntent(LocationIntent intent)
    {
        intent.Dirty = false;
        intent.OutcomeUncertain = false;
        intent.Error = null;
        PersistIntent(intent);
    }

    /// <summary>
    /// Copies the draft's durable snapshot into the intent, doing nothing when there is none. The
    /// visible state is updated only when this intent is the current one. The caller holds _gate.
    /// </summary>
    private void RestoreIntentFromDraftLocked(LocationIntent intent)
    {
        ChatPlacementIntentSnapshot durable = intent.Draft?.PlacementIntent;
        if (durable is null) return;
        intent.Selection = durable.Selection;
        intent.Dirty = durable.RequiresPreparation;
        intent.OutcomeUncertain = durable.OutcomeUncertain;
        intent.Preparing = durable.Preparing;
        intent.Error = durable.Error;
        if (ReferenceEquals(_intent, intent))
        {
            _state = _state with
            {
                Selection = durable.Selection,
                Preparing = durable.Preparing,
                Error = durable.Error,
                SelectionIsKnown = true
            };
        }
    }

    /// <summary>
    /// Writes a new snapshot of all intent fields into the owning draft. With no draft, the intent
    /// stays in memory only.
    /// </summary>
    private static void PersistIntent(LocationIntent intent)
    {
        intent.Draft?.RememberPlacementIntent(new ChatPlacementIntentSnapshot(
            intent.Selection, intent.Dirty, intent.OutcomeUncertain,
            intent.Preparing, intent.Error));
    }

    /// <summary>
    /// Switches to another thread and resets everything to a blank, disconnected scope until the
    /// next ApplyInputs. A repeat announcement for the same thread is ignored so that in-flight
    /// work survives.
    /// </summary>
    internal void NavigateTo(string threadId)
    {
        CancellationTokenSource old;
        lock (_gate)
        {
            // ChatShellViewModel announces selection again when the visible
            // panes rebuild. Do not cancel unrelated already-applied catalog or
            // directory work for that same local row.
            if (_disposed || _threadId == threadId) return;
            _generation++;
            _threadId = threadId;
            _epoch = null;
            _canEdit = _canChangeSessionOptions = _targetEmpty = _historyReady = _targetNew = false;
            _draftNeedsSelection = false;
            _materializationHistory = null;
            _intent = null;
            // Positional arguments in record order, matching the initial _state field: no catalog
            // or selection and every flag false.
            _state = new ChatPlacementState(null, null, false, false, null, false, false, null, false, false, null);
            old = _scopeCancellation;
            _scopeCancellation = new CancellationTokenSource();
        }
        CancelAndDispose(old);
        Notify();
    }

    /// <summary>
    /// The caller holds _gate. An intent with an uncertain outcome keeps its existing error instead
    /// of NoLongerEmpty.
    /// </summary>
    private void CancelStaleIntent()
    {
        // Once the host transcript shows user-visible history, the location
        // has been consumed. Advisory catalog result transfer and optional
        // non-empty directory browsing must not make that affordance return.
        if (_intent is not null)
        {
            _intent.Dirty = false;
            if (!_intent.OutcomeUncertain)
                _intent.Error = ChatPlacementError.NoLongerEmpty;
        }
        _state = _state with
        {
            Error = _intent?.Error
        };
        Notify();
    }

    /// <summary>
    /// Shows DraftOptionsFailed on error. On success it restores the gateway-default fallback if
    /// active, otherwise the intent's error. Results for a thread other than the current one are
    /// ignored.
    /// </summary>
    internal void ReportDraftOptionsResult(string threadId, Exception error)
    {
        if (error is not null)
            Trace.WriteLine($"[chat] Draft options could not be applied: {error}");
        lock (_gate)
        {
            if (_disposed || _threadId != threadId) return;
            _state = _state with
            {
                Error = error is null
                    ? _state.GatewayDefaultOnly
                        ? ChatPlacementError.GatewayDefaultOnly
                        : _intent?.Error
                    : ChatPlacementError.DraftOptionsFailed
            };
        }
        Notify();
    }

    /// <summary>
    /// An explicit error wins; a null error restores the gateway-default fallback if it is active,
    /// otherwise the intent's error.
    /// </summary>
    internal void ReportDraftCreationResult(
        string threadId, ChatPlacementError? error)
    {
        lock (_gate)
        {
            // Ignore an older draft's persistence result after the pane was
            // retained or recreated for a different row. An uncertain durable
            // create has no retryable placement or send state.
            if (_disposed || _threadId != threadId) return;
            _state = _state with
            {
                Error = error ?? (_state.GatewayDefaultOnly
                    ? ChatPlacementError.GatewayDefaultOnly : _intent?.Error)
            };
        }
        Notify();
    }

    internal void ReportDraftSendStatus(string draftKey, string message)
    {
        // The status is bound to a controller's row, but the DraftStore owns
        // authoritative visibility and delivery-continuation eligibility.
        // Keep it after selection switches and clear it when that draft later
        // becomes current again.
        if (message is not null && string.IsNullOrWhiteSpace(message))
            throw new ArgumentException("Draft status message is required.", nameof(message));
        lock (_gate)
        {
            // The message only applies while the current thread and the bound draft both carry
            // this key.
            if (_disposed || _threadId != draftKey || _draft?.Key != draftKey)
                return;
            _state = _state with { DraftStatusMessage = message };
        }
        Notify();
    }

    /// <summary>
    /// Current means not disposed, same thread, connected, and the local epoch equal to the
    /// gateway's.
    /// </summary>
    internal bool IsCurrent(string threadId)
    {
        lock (_gate) return !_disposed && _threadId == threadId && _epoch is long epoch && _gateway.ConnectionEpoch == epoch;
    }

    internal static bool IsGitUrl(string value)
    {
        string trimmed = value.Trim();
        if (trimmed.Length == 0 || trimmed.Length > 2048
            || trimmed.Any(char.IsWhiteSpace)) return false;
        return Uri.TryCreate(trimmed, UriKind.Absolute, out Uri uri)
                && ((uri.Scheme == "https" && uri.UserInfo.Length == 0)
                    || (uri.Scheme == "ssh" && uri.UserInfo == "git"))
            || Regex.IsMatch(trimmed, @"^git@[^/:\s]+:[^\s]+$", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Traces the error and applies update, then picks the error to show. An active gateway-default
    /// fallback and a first-use draft without a selection both keep or offer GatewayDefaultOnly;
    /// otherwise the intent's error, or DiscoveryFailed when editable.
    /// </summary>
    private void Fail(int generation, Exception error,
        Func<ChatPlacementState, ChatPlacementState> update)
    {
        Trace.WriteLine($"[chat] Location request failed: {error}");
        Update(generation, state =>
        {
            ChatPlacementState failed = update(state);
            // A live discovery failure must never erase an explicit Gateway
            // default recovery affordance. The allowance later stops at real
            // host-side selection/materialization.
            if (state.GatewayDefaultOnly)
                return failed with
                {
                    GatewayDefaultOnly = true,
                    Error = ChatPlacementError.GatewayDefaultOnly
                };
            // The same first-use consent applies after refresh/folder errors.
            // Once the user had an actual selection, an error must not erase
            // that selection or imply permission to discard it.
            if (_draft is { UsesGatewayDefaultAgent: false }
                && _draftNeedsSelection && _intent is null)
                return failed with
                {
                    GatewayDefaultOnly = true,
                    Error = ChatPlacementError.GatewayDefaultOnly
                };
            return failed with
            {
                Error = _intent?.Error
                    ?? (_canEdit ? ChatPlacementError.DiscoveryFailed : null)
            };
        });
    }

    /// <summary>
    /// Applies a state transform under _gate, only if not disposed and the generation and the
    /// gateway's epoch still match this scope, then notifies.
    /// </summary>
    private void Update(int generation, Func<ChatPlacementState, ChatPlacementState> update)
    {
        lock (_gate)
        {
            if (_disposed || generation != _generation || _epoch != _gateway.ConnectionEpoch) return;
            _state = update(_state);
        }
        Notify();
    }

    /// <summary>
    /// Bumps Revision under the lock, then raises Changed on the UI thread, directly when already
    /// there or by enqueueing otherwise. Publish checks _disposed again because Dispose may run
    /// before a queued callback does.
    /// </summary>
    private void Notify()
    {
        lock (_gate)
        {
            if (_disposed) return;
            Revision++;
        }
        void Publish()
        {
            if (_disposed) return;
            Changed?.Invoke();
        }
        if (_dispatcher.HasThreadAccess) Publish();
        else if (!_dispatcher.TryEnqueue(Publish))
            Trace.WriteLine("[chat] Location update could not reach the UI dispatcher.");
    }

    /// <summary>
    /// Idempotent. Bumping the generation makes pending Update calls no-ops, clearing Changed stops
    /// further events, and the scope token source is cancelled outside the lock.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource old;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _generation++;
            Changed = null;
            old = _scopeCancellation;
        }
        CancelAndDispose(old);
    }

    /// <summary>
    /// Null is accepted so callers can pass an unset "old" source unconditionally.
    /// </summary>
    private static void CancelAndDispose(CancellationTokenSource cancellation)
    {
        if (cancellation is null) return;
        cancellation.Cancel();
        cancellation.Dispose();
    }
}
