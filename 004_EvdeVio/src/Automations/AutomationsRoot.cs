/*
 * Renders the automations page from the shared store's immutable snapshot, and sends every
 * mutation back to the store. Render subscribes to the store's Changed and NoticeRaised events and
 * mirrors the snapshot into local state. It then builds the header, banners, summary tiles, agenda
 * and inventory from that snapshot through the static render helpers below. Editor sessions carry
 * a process-wide nonce. ChangeEditor and CloseEditor run on the UI dispatcher and ignore callbacks
 * whose nonce no longer matches the open session. Unsaved forms are kept as drafts in a
 * per-Application in-memory table keyed by route scope. Reveal clears the search, asks the store
 * to reveal a job, and scrolls to that job's row once the row has been measured.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using SelvaVia.Shared.Cron;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Automations;

using Controls = Microsoft.UI.Xaml.Controls;

/// <summary>
/// Full redesigned cron automation surface. The component renders immutable data
/// and delegates all protocol/mutation work to the shared <see cref="AutomationsStore"/>.
/// </summary>
internal sealed class AutomationsRoot : Component<AutomationsRootProps>
{
    /// <summary>
    /// Process-wide counter bumped with Interlocked.Increment in OpenEditor, so each editor session
    /// gets a new value. It is static, so nonces stay distinct across remounts of this component.
    /// Callbacks from an editor that has closed or been replaced carry an old nonce, and
    /// ChangeEditor and CloseEditor drop them.
    /// </summary>
    private static long s_editorNonce;
    // One in-memory draft table per application; drafts are never persisted.
    private static readonly ConditionalWeakTable<Application, Dictionary<string, EditorSession>> SessionDrafts = new();
    /// <summary>
    /// Typed search text shows in the box at once. It reaches the store only after 300 ms with no
    /// newer keystroke, enforced by the searchToken check in the inventory search handler.
    /// </summary>
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Joins the route scope and the draft key with a slash; scope "a" and key "b" give "a/b".
    /// Equal draft keys under different scopes therefore never share an entry in the
    /// application-wide draft table.
    /// </summary>
    internal static string DraftEntryKey(EditorSession session) => session.Scope + "/" + session.DraftKey;
    /// <summary>
    /// Cap applied in the Noticed handler. When a fourth notice arrives, the oldest non-error toast
    /// is dropped. If every queued toast is an error, nothing is removed and the queue grows past
    /// three.
    /// </summary>
    private const int MaxVisibleToasts = 3;

    /// <summary>
    /// Null means the value has not loaded, and renders as an em dash. Other values get
    /// culture-specific digit grouping, e.g. 1234 becomes "1,234" under en-US.
    /// </summary>
    internal static string FormatCount(int? value) =>
        value?.ToString("N0", CultureInfo.CurrentCulture) ?? "—";

    /// <summary>
    /// Builds the whole page on each render: hooks and refs first, then local callbacks that close
    /// over them, then the content chosen from the snapshot, then the dialog, toasts and
    /// announcement region layered in one grid cell.
    /// </summary>
    public override Element Render()
    {
        // scrollRef gates row reveal until the ScrollView has loaded. pageRef is the root grid,
        // used to close flyouts and popups before a dialog opens.
        var scrollRef = UseElementRef<Controls.ScrollView>();
        var pageRef = UseElementRef<Controls.Grid>();
        var announce = UseAnnounce();
        var look = new AutomationsLook(UseReducedMotion(), UseHighContrast());
        // Holds the native confirmation dialog while it is open; OnClosed resets it to null.
        var confirmDialogRef = UseRef<Controls.ContentDialog?>(null);
        // Last measured element for each job id. Entries are held weakly, so an unloaded row can
        // be collected. Reveal reads this map to scroll to a row that measured before the store
        // finished revealing it.
        var measuredRows = UseRef(new Dictionary<string, WeakReference<FrameworkElement>>(StringComparer.Ordinal));
        // Id of the selected job that has already been scrolled into view. RegisterRow checks it
        // so a row scrolls once per reveal, not on every later size change.
        var revealedSelection = UseRef<string?>(null);
        // Id that the most recent Reveal call asked for. RegisterRow scrolls only when this id,
        // the store's selected id and the measured row all agree.
        var pendingReveal = UseRef<string?>(null);
        // Refreshed on every render. The Reveals registration attached once in an effect always
        // calls the current Reveal closure instead of the one captured at attach time.
        var revealRef = UseRef<Func<string, bool, Task<AutomationRevealOutcome>>?>(null);
        // Pending confirmation. The Confirm override below sets it, and the confirmation dialog's
        // OnClosed clears it.
        var (confirm, setConfirm) = UseState<ConfirmRequest?>(null, true);
        // Copies the incoming host with two callbacks that need this component's refs. Everything
        // rendered below receives this copy, not Props.Host.
        var host = Props.Host with
        {
            RevealElement = target => target.DispatcherQueue.TryEnqueue(
                DispatcherQueuePriority.Low, () =>
                {
                    // Geometry must be measured after the ScrollView has viewport
                    // space; measuring during render happens before that layout.
                    if (target.IsLoaded && scrollRef.Current is { IsLoaded: true })
                        PageHero.RevealAndHighlight(target, look.ReduceMotion);
                }),
            Confirm = async request =>
            {
                // Close open flyouts and popups before the confirmation takes focus.
                if (pageRef.Current is { } f)
                    await AutomationsVisuals.CloseTransientSurfacesAsync(f);
                // Setting the request makes the next render show the confirmation dialog, unless
                // an editor dialog is open, which takes precedence.
                setConfirm(request);
                return await request.Result.Task;
            }
        };
        var store = host.Store;
        var t = host.Text;
        // Seeded from the store's current snapshot; after that, the store subscription effect
        // keeps it current.
        var (state, setState) = UseState(store.State, true);
        // Toasts live outside the snapshot; the queue is bounded.
        var (toasts, setToasts) = UseState(ImmutableArray<AutomationsNotice>.Empty, true);
        // Notices raised in quick succession chain off this ref, not the array captured at render.
        // Two notices arriving before a re-render therefore both land in the queue.
        var toastRef = UseRef(toasts);
        toastRef.Current = toasts; // read INSIDE Changed; never captured stale
        // With nothing selected, the marker resets so the same job can be scrolled to again the
        // next time it is selected.
        if (state.SelectedJobId is null) revealedSelection.Current = null;
        // null means closed; the nonce marks which session an editor instance reports to.
        var (editor, setEditor) = UseState<EditorSession?>(null, false);
        // Mirrors editor for code that runs outside render: dispatcher callbacks, the editor's
        // live-session getter, and the unmount cleanup. PublishEditor updates both together.
        var editorRef = UseRef<EditorSession?>(null);
        editorRef.Current = editor;
        // Local drafts survive open/close and remounts for the whole app session
        // but are never persisted. The key includes the route scope, so a draft
        // never bleeds into a session against a different endpoint.
        var drafts = SessionDrafts.GetValue(Application.Current, _ =>
            new Dictionary<string, EditorSession>(StringComparer.Ordinal));
        // Each render reads the scope from the host. Sessions opened afterwards are stamped with
        // it, and DraftEntryKey uses it.
        var draftScope = host.DraftScope();
        // Captured during render, on the UI thread. Enqueue later uses it to marshal callbacks
        // that arrive from background continuations.
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        // Text shown in the search box. It can run ahead of the store's query until the debounce
        // fires.
        var (search, setSearch) = UseState("", false);
        // Incremented on every keystroke, every reveal and every store-driven query change. A
        // debounced push fires only if its captured token is still the current one.
        var searchToken = UseRef(0);
        // Agenda group keys, plus the literal "Earlier", whose lists are shown in full instead of
        // the preview count.
        var (expandedGroups, setExpandedGroups) = UseState(ImmutableHashSet<string>.Empty, false);
        // Ids of jobs whose inventory expander is open. A selected job is added by the effect
        // below.
        var (expanded, setExpandedJobs) = UseState(ImmutableHashSet<string>.Empty, false);
        // The expander toggle and the selection effect build on this ref instead of the captured
        // set, so two changes in one frame both survive.
        var expandedJobsRef = UseRef(expanded);
        expandedJobsRef.Current = expanded;
        // For each job id, the last snapshot in which that job's runs were loaded. Expanded rows
        // that are no longer selected can then still show their own runs.
        var runDetails = UseRef(new Dictionary<string, AutomationsSnapshot>(StringComparer.Ordinal));
        // Job ids expanded at least once. RenderInventory adds to this set while rendering and
        // keeps those detail components mounted after collapse.
        var visitedDetails = UseRef(new HashSet<string>(StringComparer.Ordinal));
        // Previous render's agent filter, connected flag and read-denied flag, compared below to
        // decide whether cached run details still belong to the current source.
        var snapshotIdentity = UseRef((AgentFilter: state.AgentFilter, Connected: state.Connected, ReadDenied: state.ReadDenied));
        // A different agent, reconnect, or read-denied snapshot is a different
        // source of truth. Never carry a prior agent's exact detail data forward.
        if (snapshotIdentity.Current.AgentFilter != state.AgentFilter || state.ReadDenied || (!snapshotIdentity.Current.Connected && state.Connected))
            runDetails.Current.Clear();
        // Recorded only after the comparison above. Losing the connection alone keeps the cache;
        // only a disconnected-to-connected change, an agent filter change, or a read-denied
        // snapshot clears it.
        snapshotIdentity.Current = (state.AgentFilter, state.Connected, state.ReadDenied);
        // Caches the snapshot only when its runs query targets the selected job and has finished
        // loading. A snapshot that is still loading, or that holds another job's runs, is never
        // stored as this job's detail.
        if (state.SelectedJobId is { } selectedId &&
            state.RunsQuery.JobId == selectedId &&
            state.RunsLoaded)
        {
            runDetails.Current[selectedId] = state;
        }
        // Re-runs whenever the selected id changes; the empty string stands for no selection. The
        // id is added through the ref and then published, so an expansion made earlier in the same
        // frame is kept.
        UseEffect(() =>
        {
            // A selected automation is always shown expanded.
            if (state.SelectedJobId is { } selected)
            {
                expandedJobsRef.Current = expandedJobsRef.Current.Add(selected);
                setExpandedJobs(expandedJobsRef.Current);
            }
        }, state.SelectedJobId ?? "");
        // Page width and XamlRoot window width, both seeded with 1000 until the first SizeChanged.
        // Page width drives the width tier and column layout; window width drives the dialog
        // width.
        var (hostSize, setHostSize) = UseState((PageWidth: 1000d, WindowWidth: 1000d), false);
        var viewport = host.Viewport;
        // Top inset from the host viewport. The effect below keeps it current and re-subscribes
        // when a different viewport object is supplied.
        var (topInset, setTopInset) = UseState(viewport.TopInset, false);
        UseEffect(() =>
        {
            void Changed(object? _, double inset) => setTopInset(inset);
            viewport.Changed += Changed;
            // Subscribe-then-read: an event raised before this subscription
            // must not leave the page on a stale inset.
            setTopInset(viewport.TopInset);
            // Unsubscribes on cleanup or viewport change, so a replaced viewport no longer writes
            // into this page.
            return () => viewport.Changed -= Changed;
        }, viewport);
        // The width tier selects header, filter-rail and row layouts; Narrow also passes down to
        // the editor and row headers.
        var tier = PageResponsiveLayout.TierFor(hostSize.PageWidth);
        var narrow = tier == PageWidthTier.Narrow;
        var contentWidth = PageResponsiveLayout.ContentWidth(hostSize.PageWidth);
        var twoColumns = PageResponsiveLayout.UseTwoColumns(contentWidth);
        // Window width minus the dialog margin, clamped to the range from 0 to DialogMaxWidth. A
        // window narrower than the margin yields 0, not a negative width.
        var dialogWidth = Math.Min(AutomationsVisuals.DialogMaxWidth, Math.Max(0d, hostSize.WindowWidth - AutomationsVisuals.DialogWindowMargin));
        // Bound to the store instance. If the host supplies another store, handlers move to it and
        // the old subscriptions are removed in cleanup.
        UseEffect(() =>
        {
            void Changed(object? _, AutomationsSnapshot snapshot) => setState(snapshot);
            void Noticed(object? _, AutomationsNotice notice)
            {
                // Example: queue [info1, error, info2] receives info3; the length becomes 4, which
                // exceeds 3, so info1 is removed, leaving [error, info2, info3].
                var next = toastRef.Current.Add(notice);
                if (next.Length > MaxVisibleToasts)
                    for (var i = 0; i < next.Length; i++)
                        if (!next[i].IsError) { next = next.RemoveAt(i); break; }
                toastRef.Current = next;
                setToasts(next);
            }
            store.Changed += Changed;
            store.NoticeRaised += Noticed;
            // Read after subscribing, so a change raised between render and subscription is not
            // lost.
            setState(store.State);
            return () =>
            {
                store.Changed -= Changed;
                store.NoticeRaised -= Noticed;
                // Nulling the ref on teardown makes any dispatcher callback still queued for the
                // editor find no session and return.
                editorRef.Current = null;
            };
        }, store);
        UseEffect(() => {
            // Outside reveal requests always widen to all agents. If no Reveal closure is
            // registered yet, they resolve to Failed instead of throwing.
            var reg = host.Reveals.Attach(id => revealRef.Current?.Invoke(id, true) ?? Task.FromResult(AutomationRevealOutcome.Failed));
            return reg.Dispose;
        }, store);
        // Runs once per notice id, with 0 when there is none. Each store notice is announced once,
        // flagged as an error when the notice says so.
        UseEffect(() => {
            if (state.Notice is { } notice)
                announce.Announce(t.Notice(notice).Message, notice.IsError);
        }, state.Notice?.Id ?? 0L);
        // Also keyed on the agent filter, so switching agents re-syncs the box and cancels pending
        // typing even when the query string itself is unchanged.
        UseEffect(() =>
        {
            // The store's query wins; any pending debounced search is dropped.
            searchToken.Current++;
            setSearch(state.ListQuery.Query);
        }, state.ListQuery.Query, state.AgentFilter ?? "");

        // Sets the ref before the state, so closures that run before the next render already see
        // the new session or null.
        void PublishEditor(EditorSession? next)
        {
            editorRef.Current = next;
            setEditor(next);
        }

        // Closes open flyouts and popups, then starts a session with a fresh nonce and the current
        // draft scope. If a draft exists under the same scope and key, that draft is resumed
        // instead of the new form.
        void OpenEditor(EditorMode mode, CronJobForm form, CronJob? source) =>
            SelvaVia.Shared.AsyncEventHandlerGuard.Run(async () =>
            {
                if (pageRef.Current is { } page)
                    await AutomationsVisuals.CloseTransientSurfacesAsync(page);
                var session = new EditorSession(mode, form, source, Interlocked.Increment(ref s_editorNonce)) { Scope = draftScope };
                if (drafts.TryGetValue(DraftEntryKey(session), out var draft))
                {
                    // The restored draft takes the new nonce so callbacks from the new editor
                    // match it. Saving is cleared because the earlier save never completed. It is
                    // stored back under its key, so CloseEditor's lookup by nonce finds it.
                    session = draft with { Nonce = session.Nonce, Saving = false, RestoredDraft = true };
                    drafts[DraftEntryKey(session)] = session;
                }
                PublishEditor(session);
            }, null, "Open automation editor", null);

        // Runs the action inline when already on the UI thread, otherwise posts it to the
        // dispatcher captured at render. Editor state is therefore only read and written on the UI
        // thread.
        void Enqueue(Action action)
        {
            if (dispatcher.HasThreadAccess)
            {
                action();
                return;
            }
            dispatcher.TryEnqueue(() => action());
        }

        // Applies an edit only to the session whose nonce matches. After the change, a form that
        // compares equal to its initial form has its draft removed; any other form is stored as
        // the draft, so returning to the original values leaves no draft behind.
        void ChangeEditor(long nonce, Func<EditorSession, EditorSession> change) => Enqueue(() =>
        {
            // A background edit racing a close reads null and is a no-op.
            var current = editorRef.Current;
            if (current is null || current.Nonce != nonce)
                return;
            var next = change(current);
            if (next.Form == next.InitialForm)
                drafts.Remove(DraftEntryKey(next));
            else
                drafts[DraftEntryKey(next)] = next;
            PublishEditor(next);
        });

        // On save, any draft carrying this nonce is dropped first, even if the editor has already
        // been closed or replaced. If the session is still current: a save removes its draft and
        // reveals the saved job; a cancel with a changed form keeps it as a draft with Saving
        // cleared; an unchanged form leaves the table alone. The dialog then closes.
        void CloseEditor(long nonce, string? savedId) => Enqueue(() =>
        {
            // A successful save discards the draft recorded for this session.
            if (savedId is not null)
            {
                // Enumerating a dictionary yields KeyValuePair values, so FirstOrDefault returns
                // one with a null Key when no draft carries this nonce.
                var saved = drafts.FirstOrDefault(entry => entry.Value.Nonce == nonce);
                if (saved.Key is not null)
                    drafts.Remove(saved.Key);
            }
            var current = editorRef.Current;
            if (current is null || current.Nonce != nonce)
                return;
            if (savedId is not null)
                drafts.Remove(DraftEntryKey(current));
            else if (current.Form != current.InitialForm)
                drafts[DraftEntryKey(current)] = current with { Saving = false };
            PublishEditor(null);
            // Reveals the saved job across all agents, so a job saved under another agent still
            // comes into view.
            if (savedId is not null)
                _ = Reveal(savedId, true);
        });

        // Scrolls a job into view: drops any search filter, records the target, asks the store to
        // reveal it, and if that succeeds scrolls to the row once it is measured. The outcome is
        // returned so external Reveals callers learn the result.
        async Task<AutomationRevealOutcome> Reveal(string id, bool widenToAllAgents)
        {
            // Bumping the token cancels a pending debounced search, and clearing the text keeps
            // the filter from hiding the target. Resetting revealedSelection lets RegisterRow
            // scroll again even if this id was revealed before.
            searchToken.Current++;
            setSearch("");
            revealedSelection.Current = null;
            pendingReveal.Current = id;
            var outcome = await store.RevealAsync(id, widenToAllAgents);
            if (outcome == AutomationRevealOutcome.Revealed)
                // If the row already measured, reveal it here; otherwise its own
                // size callback does it.
                Enqueue(() =>
                {
                    // Only a row that is still alive and loaded is used; otherwise the row's own
                    // SizeChanged calls RegisterRow once it appears.
                    if (measuredRows.Current.TryGetValue(id, out var weak) &&
                        weak.TryGetTarget(out var row) && row.IsLoaded)
                        RegisterRow(row, id);
                });
            return outcome;
        }

        // Used by the agenda and summary tiles. It keeps the current agent filter instead of
        // widening, and ignores the returned outcome.
        void RevealSelected(string id) => _ = Reveal(id, false);

        // Called on every size change of an inventory row. It always records the element, but
        // scrolls only when the job is selected, was the pending reveal target, and has not yet
        // been revealed. Example: with "x" selected and pending and nothing revealed, the first
        // call scrolls and marks "x"; later calls from expansion growth return early.
        void RegisterRow(FrameworkElement row, string id)
        {
            measuredRows.Current[id] = new(row);
            if (store.State.SelectedJobId != id || pendingReveal.Current != id || revealedSelection.Current == id)
                return;
            revealedSelection.Current = id;
            host.RevealElement?.Invoke(row);
        }

        // Removes one toast by id through the ref, so several dismissals in one frame compose.
        void DismissToast(long id)
        {
            var remaining = toastRef.Current.Where(notice => notice.Id != id).ToImmutableArray();
            toastRef.Current = remaining;
            setToasts(remaining);
            // Dismissing the store's own mirror must round-trip to it too.
            if (store.State.Notice?.Id == id)
                store.DismissNotice();
        }

        // Reassigned on every render, so the Reveals registration always reaches the closure over
        // the current state.
        revealRef.Current = Reveal;
        // New uses the default agent from the current snapshot, Edit starts from the job itself,
        // and Clone gets a name built from the CloneName text with the source job's name.
        var actions = new AutomationsActions(
            () => OpenEditor(EditorMode.Create, CronJobForm.CreateDefault(state.DefaultAgentId), null),
            job => OpenEditor(EditorMode.Edit, CronJobForm.FromJob(job), job),
            job => OpenEditor(EditorMode.Clone, CronJobForm.FromClone(job, t.Format("CloneName", job.Name)), job));

        // Arm order matters. Read-denied beats everything. Disconnected with no list shows
        // nothing, leaving the message to the banners. Loading without an error shows four
        // placeholder rows, and a load error shows a retry hero. A loaded, empty, unfiltered list
        // shows the empty hero. Anything else shows agenda and inventory, so an empty filtered
        // list reaches the inventory's no-match text.
        Element content = state switch
        {
            { ReadDenied: true } => AutomationsVisuals.Hero("\uE72E", t["ReadDenied_Title"], t["Redesign_ReadDenied"], "AutomationsReadDenied"),
            { Connected: false, ListLoaded: false } => Empty(),
            { ListLoaded: false, ListError: null } => VStack(8, Enumerable.Range(0, 4).Select(i =>
                    AutomationsVisuals.Surface(HStack(12,
                        Border(Empty()).Size(40, 40).CornerRadius(8).Background(Theme.SubtleFill),
                        VStack(8,
                            Border(Empty()).Height(16).Width(240).Background(Theme.SubtleFill),
                            Border(Empty()).Height(12).Width(160).Background(Theme.SubtleFill))), 16)
                    .WithKey(i.ToString())).ToArray())
                .AutomationName(t["Loading"]).AutomationId("AutomationsListLoading"),
            { ListLoaded: false, ListError: { } listError } => AutomationsVisuals.Hero("\uEA39", t["ListError_Title"], listError, "AutomationsListError",
                AutomationsVisuals.GlyphButton("\uE72C", t["Retry"], store.Refresh, "AutomationsRetry", true, false)),
            { ListLoaded: true, Jobs.Count: 0, IsFiltered: false } => VStack(16,
                RenderAgentFilter(host, state),
                AutomationsVisuals.Hero("\uE787", t["Empty_Title"], t[state.CanManage ? "Empty_Body" : "Empty_ReadOnlyBody"], "AutomationsEmpty",
                    state.CanManage
                        ? AutomationsVisuals.GlyphButton("\uE710", t["NewAutomation"], actions.New, "AutomationsEmptyNew", state.Connected, true)
                        : Empty(),
                    AutomationsVisuals.GlyphButton("\uE8BD", t["Review_OpenChat"], () => host.OpenChat("agent:" + state.DefaultAgentId + ":main"), "AutomationsEmptyChat", true, false)),
                AutomationsVisuals.Secondary(t["Review_EmptyWebCaption"], 13)
                    .TextAlignment(TextAlignment.Center).HAlign(HorizontalAlignment.Center)),
            _ => VStack(32,
                RenderAgenda(host, state, expandedGroups, key => setExpandedGroups(expandedGroups.Contains(key) ? expandedGroups.Remove(key) : expandedGroups.Add(key)), RevealSelected, look, !twoColumns),
                RenderInventory(host, state, search,
                    value =>
                    {
                        // Example: typing "a" takes token 5 and "b" takes token 6. After 300 ms,
                        // the first continuation sees 5 ≠ 6 and does nothing, so only "ab" is
                        // sent. The continuation runs on the UI context and reads
                        // store.State.ListQuery at fire time, keeping any other filter changed in
                        // between.
                        setSearch(value);
                        var token = ++searchToken.Current;
                        _ = Task.Delay(SearchDebounce).ContinueWith(_ =>
                        {
                            if (token == searchToken.Current)
                                store.SetQuery(store.State.ListQuery with { Query = value });
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    },
                    actions, look, tier, twoColumns,
                    RegisterRow,
                    expanded,
                    (id, open) =>
                    {
                        // Opening a row selects that job. Closing clears the selection only if
                        // this row is the selected one, so collapsing another row leaves the
                        // current selection alone.
                        expandedJobsRef.Current = open ? expandedJobsRef.Current.Add(id) : expandedJobsRef.Current.Remove(id);
                        setExpandedJobs(expandedJobsRef.Current);
                        if (open)
                            store.Select(id);
                        else if (store.State.SelectedJobId == id)
                            store.Select(null);
                    },
                    runDetails.Current,
                    visitedDetails.Current))
        };

        // Keyed placeholder, so switching between no dialog, editor and confirmation is treated as
        // a different element each time.
        Element dialog = Empty().WithKey("dialog-empty");
        // The editor takes precedence. A confirmation requested while it is open stays in state,
        // and its dialog appears after the editor closes.
        if (editor is { } currentEditor)
        {
            // Keyed by the session nonce, not its data, so a save refreshing
            // the job doesn't remount and lose editor state.
            var editorNonce = currentEditor.Nonce;
            // The editor is enabled only when the user can manage jobs and the store is connected.
            // The getter returns the live session only while its nonce still matches, and null
            // once it is closed or replaced.
            var editorContent = Component<AutomationEditor, AutomationEditorProps>(new AutomationEditorProps(
                    host, currentEditor, state.DefaultAgentId, state.CanManage && state.Connected,
                    () => editorRef.Current is { } current && current.Nonce == editorNonce ? current : null,
                    change => ChangeEditor(editorNonce, change),
                    savedId => CloseEditor(editorNonce, savedId))
                { Narrow = narrow })
                .Height(AutomationsVisuals.EditorHeight);
            // Closing the dialog counts as a cancel. After a save, CloseEditor has already nulled
            // the ref, so this second call finds no session and returns.
            dialog = (ContentDialog("", editorContent.WithKey($"editor-{editorNonce}"), "")
                    with { IsOpen = true, OnClosed = _ => CloseEditor(editorNonce, null) })
                    .Set(native =>
                    {
                        AutomationProperties.SetAutomationId(native, "AutomationEditorDialog");
                        ConfigureDialogWidth(native, dialogWidth);
                        // The form's heading is the dialog's name.
                        AutomationProperties.SetName(native, currentEditor.Mode == EditorMode.Edit
                            ? t.Format("Editor_EditTitle", currentEditor.Source?.Title ?? currentEditor.Form.Name)
                            : currentEditor.Mode == EditorMode.Clone
                                ? t.Format("Review_CopyAsNewTitle", currentEditor.Source?.Title ?? currentEditor.Form.Name)
                                : t["NewAutomation"]);
                    })
                    .WithKey($"editor-dialog-{editorNonce}");
        }
        else if (confirm is { } pending)
        {
            // Primary button text comes from the request, the close button reads Cancel, and no
            // button is the default.
            dialog = (ContentDialog("", RenderConfirmation(pending, dialogWidth), pending.Primary) with
                {
                    IsOpen = true,
                    CloseButtonText = t["Cancel"],
                    DefaultButton = Controls.ContentDialogButton.None,
                    OnClosed = result =>
                    {
                        // TrySetResult does not throw if the result is already set. Only the
                        // Primary result counts as confirmation; Cancel, Escape and any other
                        // close resolve false.
                        confirmDialogRef.Current = null;
                        pending.Result.TrySetResult(result == Controls.ContentDialogResult.Primary);
                        setConfirm(null);
                    }
                })
                .Set(native =>
                {
                    // Keyboard focus lands on the button that closes without losing data.
                    confirmDialogRef.Current = native;
                    // Dialog width, automation id, name and help text are set on the native
                    // control each time the element is applied.
                    DialogInitialFocus.FocusCloseButton(native);
                    ConfigureDialogWidth(native, dialogWidth);
                    AutomationProperties.SetAutomationId(native, "AutomationsConfirmDialog");
                    AutomationProperties.SetName(native, pending.Title);
                    AutomationProperties.SetHelpText(native, pending.Body);
                    // Every confirmation's primary button uses the accent style, destructive or
                    // not; destructiveness changes only the header and the live setting.
                    native.PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"];
                    if (pending.Destructive)
                    {
                        // A destructive confirmation is announced assertively.
                        AutomationProperties.SetLocalizedControlType(native, t["Popup_AlertType"]);
                        AutomationProperties.SetLiveSetting(native, AutomationLiveSetting.Assertive);
                    }
                })
                .WithKey(pending.Id);
        }
        // Connected: the header block holds the summary tiles and the banners move into the
        // content column. Disconnected: the banners sit directly under the header and no tiles are
        // shown.
        var header = RenderHeader(host, state, actions, look, tier);
        var banners = RenderBanners(host, state);
        var pageHeader = state.Connected
            ? VStack(12, header,
                RenderSummaryTiles(host, state, look, hostSize.PageWidth, RevealSelected))
            : VStack(12, header, banners);
        var pageContent = state.Connected ? VStack(24, banners, content) : VStack(24, content);
        // Only the newest toast, the last in the queue, gets the flag set to true. The stack takes
        // the host's current theme, since it sits outside the themed scroll content.
        var toastStack = VStack(8, toasts.Select((notice, i) =>
            Component<AutomationToast, AutomationToastProps>(new AutomationToastProps(notice, t, i == toasts.Length - 1, DismissToast))
                .WithKey($"toast-{notice.Id}")).ToArray())
            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Bottom).MaxWidth(AutomationsVisuals.ToastMaxWidth)
            .Margin(20)
            .Set(native => native.RequestedTheme = host.ActualTheme())
            .WithKey("toasts");
        // One star row and one star column, so the scroll view, toasts, dialog and announcer all
        // share the same cell and the later elements draw over the content.
        return Grid([GridSize.Star()], [GridSize.Star()],
            ScrollView(VStack(24,
                    PageHero.WithMotion(pageHeader, look.ReduceMotion, true).Width(contentWidth)
                        .HAlign(HorizontalAlignment.Center).Padding(0, 24, 0, 0).WithKey("page-header"),
                    PageHero.WithMotion(pageContent, look.ReduceMotion, true).Width(contentWidth)
                        .HAlign(HorizontalAlignment.Center)
                        .Margin(PageResponsiveLayout.HorizontalPadding(tier), 0, PageResponsiveLayout.HorizontalPadding(tier), 24)
                ).Width(hostSize.PageWidth).HAlign(HorizontalAlignment.Stretch))
                .Margin(0, topInset, 0, 0)
                .AutomationName(t["Title"])
                .AutomationId("CronPageMarker")
                .Ref(scrollRef)
                .WithKey("page-scroll"),
            // Toasts float over the content, never inside the scroll flow.
            toastStack,
            dialog,
            announce.Region
                .LiveRegion((state.Notice?.IsError ?? false) ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite)
                .AutomationId("AutomationAnnouncements")
                .WithKey("announcements"))
            .OnSizeChanged((sender, args) =>
            {
                // Zero widths, as reported while collapsed or unloaded, are ignored so the last
                // real size is kept. Window width comes from the XamlRoot and falls back to the
                // page width.
                if (args.NewSize.Width > 0)
                    setHostSize((args.NewSize.Width, ((FrameworkElement)sender).XamlRoot is { } xamlRoot ? xamlRoot.Size.Width : args.NewSize.Width));
            })
            .AutomationId("AutomationsRoot")
            .Ref(pageRef);
    }

    /// <summary>
    /// Setting both min and max resources pins the dialog to exactly the computed width.
    /// </summary>
    private static void ConfigureDialogWidth(Controls.ContentDialog dialog, double width)
    {
        dialog.Resources["ContentDialogMaxWidth"] = width;
        dialog.Resources["ContentDialogMinWidth"] = width;
    }

    /// <summary>
    /// The facts panel appears only when the request has facts. Each fact's automation id and key
    /// carry its index, e.g. "AutomationConfirmationFact:0". The stack is capped at 420 wide.
    /// </summary>
    private static Element RenderConfirmation(ConfirmRequest request, double width) => VStack(16,
        AutomationsVisuals.DialogHeader(request.Glyph, request.Title, request.Destructive, "AutomationConfirmationTitle"),
        AutomationsVisuals.Secondary(request.Body, 14).AutomationId("AutomationConfirmationBody"),
        request.Facts.Count == 0 ? Empty() : Border(VStack(8, request.Facts.Select((fact, i) =>
            AutomationsVisuals.Fact(fact.Label, fact.Value, $"AutomationConfirmationFact:{i}").WithKey($"fact-{i}")).ToArray()))
            .Padding(12).CornerRadius(6).Background(Theme.SubtleFill)
    ).MaxWidth(420);

    /// <summary>
    /// Builds the title, a one-line answer, a scope kicker and an action row. The answer follows a
    /// priority chain: disconnected state, unloaded overview, scheduler off, nothing scheduled, a
    /// failing job with a next run, then counts of jobs needing attention.
    /// </summary>
    private static Element RenderHeader(AutomationsHost host, AutomationsSnapshot state, AutomationsActions actions, AutomationsLook look, PageWidthTier tier)
    {
        var t = host.Text;
        var overview = state.OverviewJobs;
        // Failing and auto-disabled jobs both count as needing attention. OrderBy on the nullable
        // next-run time places nulls first, so a failing job with no next run can be picked ahead
        // of one with a time.
        var needsYou = overview.Count(job => job.IsFailing || job.IsAutoDisabled);
        var firstFailure = overview.Where(job => job.IsFailing || job.IsAutoDisabled).OrderBy(j => j.State.NextRunAtMs).FirstOrDefault();
        // Example: two failing jobs, the first by order having no next run, give the
        // "Redesign_NeedYou" text with 2. The "Redesign_Next" text appears only when the chosen
        // failing job has a next-run time.
        var headline = !state.Connected
            ? state.LastSeenAtMs is { } seen
                ? t.Format("Redesign_LastSeen", t.DateTime(seen))
                : t["Disconnected_BannerBody"]
            : state.OverviewLoaded
                ? state.Status?.Enabled is false
                    ? t["SchedulerOff_Title"]
                    : overview.Count == 0
                        ? t["Review_NothingScheduled"]
                        : firstFailure?.State.NextRunAtMs is { } next
                            ? t.Format("Redesign_Next", firstFailure.Title, t.NextUpTime(next))
                            : needsYou is 0
                                ? t["Redesign_OnSchedule"]
                                : needsYou == 1 ? t["Redesign_NeedYouOne"] : t.Format("Redesign_NeedYou", needsYou)
                : t["Redesign_SchedulerUnknown"];
        // Jobs without an owner count under the default agent, so they add at most one distinct
        // agent.
        var agentCount = overview.Select(job => job.Owner ?? state.DefaultAgentId).Distinct().Count();
        // Once the overview loads, the kicker summarises active jobs (enabled and not
        // auto-disabled), off jobs, and agent count. Before that it names the agent filter. A
        // blank result hides the kicker.
        var scope = state.OverviewLoaded
            ? t.InventorySummary(overview.Count(job => job.Enabled && !job.IsAutoDisabled), overview.Count(job => !job.Enabled || job.IsAutoDisabled), agentCount)
            : t.AgentScope(state.AgentFilter);
        Element? scopeKicker = string.IsNullOrWhiteSpace(scope) ? null : AutomationsVisuals.Secondary(scope, 14).AutomationId("AutomationsAgentScope");
        Element actionsRow = HStack(8,
            // Only the wide tier shows the web action inline; narrower tiers
            // move it into the overflow menu.
            tier == PageWidthTier.Wide
                ? AutomationsVisuals.GlyphButton("\uE8A7", t["OpenInWeb"], () => host.OpenWeb(null), "AutomationsOpenWeb", state.Connected, false)
                : Empty(),
            state.CanManage && !state.ReadDenied
                ? AutomationsVisuals.GlyphButton("\uE710", t["NewAutomation"], actions.New, "AutomationsNew", true, true)
                : Empty(),
            AutomationsVisuals.IconButton("\uE72C", t["Refresh"], host.Store.Refresh, "AutomationsRefresh", state.Connected),
            tier != PageWidthTier.Wide
                ? Button(AutomationsVisuals.Glyph("\uE712", 16),
                    () => { }).AutomationId("AutomationsHeaderMore")
                    .AutomationName(t.Format("MoreActionsFor", t["Title"]))
                    .ToolTip(t.Format("MoreActionsFor", t["Title"]))
                    .WithKey("AutomationsHeaderMore")
                    .WithFlyout(MenuItems(MenuItem(t["OpenInWeb"], () => host.OpenWeb(null))))
                    .Set(native =>
                    {
                        // Names both the flyout and its presenter with the same label, bases the
                        // presenter on the themed style when that resource exists, and disables
                        // the menu items while disconnected.
                        if (native.Flyout is not Controls.MenuFlyout flyout)
                            return;
                        var label = t.Format("MoreActionsFor", t["Title"]);
                        AutomationProperties.SetName(flyout, label);
                        flyout.MenuFlyoutPresenterStyle = new Style(typeof(Controls.MenuFlyoutPresenter))
                        {
                            BasedOn = Application.Current.Resources.TryGetValue("ThemedMenuFlyoutPresenterStyle", out var style)
                                ? style as Style : null
                        };
                        flyout.MenuFlyoutPresenterStyle.Setters.Add(new Setter(AutomationProperties.NameProperty, label));
                        foreach (var item in flyout.Items.OfType<Controls.MenuFlyoutItem>())
                        {
                            item.IsEnabled = state.Connected;
                        }
                    })
                : Empty())
            .HAlign(HorizontalAlignment.Left)
            .AutomationId("AutomationsHeaderActions");
        return PageHero.Header("AutomationsMast", "\uE787", t["Title"],
            "AutomationsHeadline", TextBlock(headline)
                .FontSize(14).Foreground(Theme.SecondaryText)
                .TextWrapping(TextWrapping.WrapWholeWords).MaxLines(2)
                .AutomationId("AutomationsHeroAnswer"),
            scopeKicker,
            actionsRow,
            tier == PageWidthTier.Narrow,
            look.ReduceMotion,
            look.HighContrast,
            null,
            null,
            "cron",
            false);
    }

    /// <summary>
    /// Four tiles: scheduler, running now, failing and off. Until the overview loads, counts are
    /// null and show as dashes. Running counts jobs that report running or that the snapshot tracks
    /// as running. The failing tile is clickable only when a failing job exists, and reveals the
    /// first in overview order.
    /// </summary>
    private static Element RenderSummaryTiles(AutomationsHost host, AutomationsSnapshot state,
        AutomationsLook look, double pageWidth, Action<string> reveal)
    {
        var t = host.Text;
        var overview = state.OverviewJobs;
        var overviewLoaded = state.OverviewLoaded;
        int? running = overviewLoaded ? overview.Count(job => job.IsRunning || state.IsRunning(job.Id)) : null;
        var needsYou = overviewLoaded
            ? overview.Where(job => job.IsFailing || job.IsAutoDisabled).ToArray()
            : Array.Empty<CronJob>();
        var firstFailure = needsYou.FirstOrDefault();
        int? failing = overviewLoaded ? needsYou.Length : null;
        var failingLabel = t["State_Failing"] + ": " + FormatCount(failing);
        // Scheduler on maps to the success tone, off to critical, and unknown status to neutral.
        var schedulerTone = state.Status?.Enabled is true ? PageHeroTone.Success
            : state.Status?.Enabled is false ? PageHeroTone.Critical : PageHeroTone.Neutral;
        var schedulerValue = state.Status?.Enabled is { } enabled ? enabled ? t["Redesign_On"] : t["Scheduler_Off"] : t["Redesign_SchedulerUnknown"];
        PageHeroTile[] tiles =
        [
            new PageHeroTile(t["Redesign_Scheduler"], schedulerValue, "\uE787", "AutomationsTileScheduler",
                schedulerTone, true, null, null, true),
            new PageHeroTile(t["Review_RunningNow"], FormatCount(running), "\uE768", "AutomationsTileRunning",
                running > 0 ? PageHeroTone.Accent : PageHeroTone.Neutral, false, null, null, true),
            new PageHeroTile(t["State_Failing"], FormatCount(failing), "\uEA39", "AutomationsTileFailing", PageHeroTone.Critical, false,
                () =>
                {
                    if (firstFailure is not null)
                        reveal(firstFailure.Id);
                },
                failingLabel, firstFailure is not null),
            new PageHeroTile(t["Redesign_Off"], FormatCount(overviewLoaded ? state.PausedCount : null), "\uE769", "AutomationsTilePaused",
                PageHeroTone.Neutral, false, null, null, true)
        ];
        return PageHero.SummaryTiles("AutomationsSummaryTiles", t["Title"], tiles, pageWidth, look.ReduceMotion, look.HighContrast);
    }

    // Banners report real conditions only; each has at most one fix action.
    private static Element RenderBanners(AutomationsHost host, AutomationsSnapshot state)
    {
        var t = host.Text;
        var banners = new List<Element>();
        // Disconnected gets a warning with a single action that opens the connection.
        if (!state.Connected)
        {
            banners.Add((InfoBar(t["Disconnected_BannerTitle"], t["Disconnected_BannerBody"]) with
            {
                Severity = Controls.InfoBarSeverity.Warning,
                IsClosable = false,
                ActionButtonContent = t["OpenConnection"],
                OnActionButtonClick = host.OpenConnection
            }).AutomationId("AutomationsOpenConnection"));
        }
        if (state.Connected && !state.CanManage && !state.ReadDenied)
        {
            // Suppressed while the read-denied state owns the page: one cause, one banner.
            banners.Add((InfoBar(null, t["ReadOnly"]) with
            {
                IsClosable = false
            }).AutomationId("AutomationsReadOnlyBanner"));
        }
        // A scheduler that is off is only reported while connected, because the status is stale
        // otherwise.
        if (state.Connected && state.Status?.Enabled is false)
        {
            banners.Add((InfoBar(t["SchedulerOff_Title"], t["SchedulerOff_Body"]) with
            {
                Severity = Controls.InfoBarSeverity.Error,
                IsClosable = false
            }).AutomationId("AutomationsSchedulerOffBanner"));
        }
        // Uses the first non-null of the list, overview and status errors. The banner appears only
        // after the list has loaded, since before that the error hero covers it, and never while
        // read-denied.
        if (state.ListLoaded && (state.ListError ?? state.OverviewError ?? state.StatusError) is { } refreshError && !state.ReadDenied)
        {
            banners.Add((InfoBar(t["Redesign_RefreshFailed"], refreshError) with
            {
                Severity = Controls.InfoBarSeverity.Warning,
                IsClosable = false,
                ActionButtonContent = t["Retry"],
                OnActionButtonClick = () => host.Store.Refresh()
            }).AutomationId("AutomationsRefreshWarning"));
        }
        // With no banners the result is an empty element, so no spacing is added.
        return banners.Count == 0 ? Empty() : VStack(8, banners.ToArray());
    }

    /// <summary>
    /// A null count omits the pill. The inventory passes null while more pages exist, because a
    /// partial count would mislead.
    /// </summary>
    private static Element Heading(AutomationsText t, string key, int? count) => HStack(12,
        TextBlock(t[key]).FontSize(20).FontWeight(FontWeights.SemiBold),
        count is { } value ? CountPill(value) : Empty()
    );

    /// <summary>
    /// Neutral rounded pill holding the number, used by both heading styles.
    /// </summary>
    private static Element CountPill(int count) => Border(TextBlock(count.ToString()).FontSize(12).FontWeight(FontWeights.SemiBold)
        .TextWrapping(TextWrapping.NoWrap).Foreground(Theme.SecondaryText).Center())
        .Padding(8, 2).CornerRadius(10).VAlign(VerticalAlignment.Center)
        .Background(Theme.SystemNeutralBackground);

    /// <summary>
    /// Unlike Heading, group headings always show their full job count, even when the preview shows
    /// fewer rows.
    /// </summary>
    private static Element GroupHeading(AutomationsText text, string key, int count) => HStack(8,
        TextBlock(text[key]).FontSize(14).FontWeight(FontWeights.SemiBold),
        CountPill(count));

    /// <summary>
    /// Wraps the agenda in its own component, so the agenda's measured width lives in that
    /// component's state.
    /// </summary>
    private static Element RenderAgenda(AutomationsHost host, AutomationsSnapshot state,
        ImmutableHashSet<string> expanded, Action<string> toggle, Action<string> reveal, AutomationsLook look, bool narrow) => Component<AutomationAgenda, AutomationAgendaProps>(
        new(host, state, expanded, toggle, reveal, look));

    private sealed record AutomationAgendaProps(AutomationsHost Host, AutomationsSnapshot State,
        ImmutableHashSet<string> Expanded, Action<string> Toggle, Action<string> Reveal, AutomationsLook Look);

    private sealed class AutomationAgenda : Component<AutomationAgendaProps>
    {
        // Observes its rendered width and passes it to the agenda body, which
        // decides how many rows fit on the first page.
        public override Element Render()
        {
            // Width starts at 0 until the first nonzero SizeChanged; the body lays out against
            // that value until then.
            var (width, setWidth) = UseState(0d, false);
            var props = Props;
            return Border(RenderAgendaBody(props.Host, props.State, props.Expanded, props.Toggle, props.Reveal, props.Look, width))
                .OnSizeChanged((_, args) =>
                {
                    if (args.NewSize.Width > 0)
                        setWidth(args.NewSize.Width);
                });
        }
    }

    /// <summary>
    /// Nothing renders until the overview loads. While disconnected with a last-seen time, the
    /// agenda is computed as of that moment, not the current time. A single upcoming job gets a
    /// focused card; otherwise groups are previewed under a shared row budget, alongside summaries
    /// and an Earlier-today column.
    /// </summary>
    private static Element RenderAgendaBody(AutomationsHost host, AutomationsSnapshot state,
        ImmutableHashSet<string> expanded, Action<string> toggle, Action<string> reveal, AutomationsLook look, double width)
    {
        var t = host.Text;
        if (!state.OverviewLoaded)
            return Empty();
        var now = !state.Connected && state.LastSeenAtMs is { } seen
            ? DateTimeOffset.FromUnixTimeMilliseconds(seen)
            : DateTimeOffset.Now;
        var agenda = CronAgenda.Create(state.OverviewJobs, now, TimeZoneInfo.Local);
        // Exactly one upcoming automation gets a focused card instead of a list.
        if (agenda.Groups.Sum(g => g.Jobs.Count) == 1 && agenda.Repeating.Count == 0 &&
            agenda.WaitingForEvents.Count == 0 && agenda.EarlierToday.Count == 0)
        {
            // Single cannot throw here, because the condition above ensured the groups hold
            // exactly one job in total.
            var next = agenda.Groups.SelectMany(g => g.Jobs).Single();
            // A job that is not running and has a next-run time shows that time and its schedule;
            // otherwise only the schedule.
            var nextDetail = !next.IsRunning && next.State.NextRunAtMs is { } nextRunMs
                ? t.FriendlyDateTime(nextRunMs) + " · " + t.Schedule(next.Schedule)
                : t.Schedule(next.Schedule);
            return AutomationsVisuals.Surface(VStack(12,
                    !state.Connected && state.LastSeenAtMs is { } lastSeen
                        ? TextBlock(t.Format("Designer_ScheduleAsOf", t.Clock(lastSeen))).FontSize(20).FontWeight(FontWeights.SemiBold)
                        : Empty(),
                    HStack(12,
                        AutomationsVisuals.Glyph("\uE823", 24, Theme.AccentText),
                        VStack(4,
                            AutomationsVisuals.Secondary(next.IsRunning ? t["State_Running"] : t["NextRun"], 12),
                            TextBlock(next.Title).FontSize(20).FontWeight(FontWeights.SemiBold),
                            AutomationsVisuals.Secondary(nextDetail, 13))),
                    Button(t["Redesign_SeeRuns"], () => reveal(next.Id))
                        .IsEnabled(state.Connected).AutomationName(t["Redesign_SeeRuns"])
                        .HAlign(HorizontalAlignment.Left)
                        .AutomationId("AutomationAgenda:" + next.Id),
                    Empty()), 16)
                .AutomationId("AutomationsAgenda");
        }
        // Row budget: compact layouts allow up to 3 rows per group and 4 overall; wider ones allow
        // 4 and 6. Example, compact, groups of 5, 4 and 2: the first shows 3 (budget 1 left), the
        // second 1 (budget 0), the third 0 with a show-all link. A lone job is still shown when
        // the budget is spent.
        var sections = new List<Element>();
        var compact = PageResponsiveLayout.Snap(width) < 1000;
        var groupCells = compact ? 3 : 4;
        var remainingCells = compact ? 4 : 6;
        foreach (var group in agenda.Groups)
        {
            var count = expanded.Contains(group.Key)
                ? group.Jobs.Count
                : Math.Min(group.Jobs.Count, Math.Min(groupCells, remainingCells));
            // A lone job is always shown.
            if (group.Jobs.Count == 1)
                count = 1;
            // Expanded groups and lone jobs also consume budget, clamped at zero, so later groups
            // shrink accordingly.
            remainingCells = Math.Max(0, remainingCells - count);
            // The running group uses the running-now text key; every other group key maps to a
            // Redesign_Group_ text key.
            var heading = group.Key == "Running" ? "Review_RunningNow" : $"Redesign_Group_{group.Key}";
            sections.Add(GroupHeading(t, heading, group.Jobs.Count).Margin(0, 12, 0, 4).AutomationId($"AutomationAgendaGroup:{group.Key}"));
            string? previousTime = null;
            foreach (var job in group.Jobs.Take(count))
            {
                // Running rows show the running label. Other rows show the clock time of the job's
                // next run.
                var nextRun = group.Key == "Running"
                    ? t["State_Running"]
                    : t.Clock(job.State.NextRunAtMs!.Value);
                // Consecutive rows at the same time show a continuation mark.
                var timeLabel = previousTime == nextRun ? "┊" : nextRun;
                // Holds the full label, so two rows at "09:00" show "09:00" then the continuation
                // mark, and a third at "09:00" shows the mark again.
                previousTime = nextRun;
                sections.Add(Button(Grid([GridSize.Px(100), GridSize.Auto, GridSize.Star(), GridSize.Auto],
                        [GridSize.Auto],
                        (group.Key == "Running"
                            ? HStack(4, AutomationsVisuals.BreathingDot(Theme.Accent, !look.ReduceMotion, 6), AutomationsVisuals.Secondary(nextRun, 13))
                            : (Element)AutomationsVisuals.Secondary(timeLabel, 13))
                            .VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                        AutomationsVisuals.AgentAvatar(job.Owner ?? state.DefaultAgentId).Margin(0, 0, 12, 0).Grid(0, 1, 1, 1),
                        VStack(2,
                                AutomationsVisuals.SingleLine(job.Title, 14).FontWeight(FontWeights.SemiBold),
                                AutomationsVisuals.SingleLine((job.Owner ?? state.DefaultAgentId) + " · " + t.Schedule(job.Schedule), 12).Foreground(Theme.SecondaryText))
                            .Grid(0, 2, 1, 1),
                        job.IsFailing
                            ? AutomationsVisuals.Secondary(t["Redesign_FailedLast"], 12).Foreground(Theme.SystemCritical).Grid(0, 3, 1, 1)
                            : Empty().Grid(0, 3, 1, 1)),
                        () => reveal(job.Id))
                    .IsEnabled(state.Connected)
                    .HorizontalContentAlignment(HorizontalAlignment.Stretch).HAlign(HorizontalAlignment.Stretch)
                    .ApplyStyle("SubtleButtonStyle")
                    .AutomationName($"{job.Title}. {nextRun}")
                    .AutomationId($"AutomationAgenda:{job.Id}").WithKey($"agenda-{job.Id}"));
            }
            // A link appears when rows are hidden or the group is expanded. It reads "show fewer"
            // when expanded, "show all N" when no rows fit, and "show more" otherwise.
            if (count < group.Jobs.Count || expanded.Contains(group.Key))
                sections.Add(HyperlinkButton(expanded.Contains(group.Key) ? t["Designer_ShowFewer"]
                        : count == 0 ? t.Format("Designer_ShowAll", group.Jobs.Count) : t["Designer_ShowMore"],
                    (Uri?)null, () => toggle(group.Key)).ItemStatus(t[expanded.Contains(group.Key) ? "Designer_Expanded" : "Designer_Collapsed"])
                    .AutomationId($"AutomationAgendaMore:{group.Key}"));
        }
        // No upcoming groups at all shows a nothing-soon line instead of an empty list.
        if (agenda.Groups.Count == 0)
            sections.Add(AutomationsVisuals.Secondary(t["Redesign_NothingSoon"], 14));
        // Up to two repeating jobs are listed inline, joined with "; "; three or more are
        // summarised by count.
        if (agenda.Repeating.Count > 0)
            sections.Add(AutomationsVisuals.Secondary(agenda.Repeating.Count <= 2
                    ? string.Join("; ", agenda.Repeating.Select(j => j.Title + ": " + t.Schedule(j.Schedule)))
                    : t.Format("Redesign_Repeating", agenda.Repeating.Count), 13).Margin(0, 8, 0, 0));
        if (agenda.WaitingForEvents.Count > 0)
            sections.Add(AutomationsVisuals.Secondary(t.Format("Redesign_WaitEvents", agenda.WaitingForEvents.Count), 13));
        var earlierRows = new List<Element>();
        // The Earlier-today preview shows 3 rows in compact layouts or 5 otherwise, unless the
        // "Earlier" key is in the same expanded set the groups use.
        var earlierPreview = expanded.Contains("Earlier") ? agenda.EarlierToday.Count : Math.Min(compact ? 3 : 5, agenda.EarlierToday.Count);
        if (earlierPreview > 0)
        {
            earlierRows.Add(GroupHeading(t, "Redesign_Earlier", agenda.EarlierToday.Count).Margin(0, 0, 0, 8).AutomationId("AutomationEarlierHeading"));
            foreach (var job in agenda.EarlierToday.Take(earlierPreview))
            {
                // Tint and glyph both come from the last run status.
                var (tint, glyph) = AutomationsVisuals.RunTone(job.State.LastRunStatus);
                earlierRows.Add(Button(VStack(4,
                            HStack(8, AutomationsVisuals.Glyph(glyph, 14, tint), TextBlock(job.Title).TextWrapping(TextWrapping.Wrap)),
                            AutomationsVisuals.Secondary(t.Clock(job.State.LastRunAtMs!.Value), 12).Margin(22, 0, 0, 0)),
                        () => reveal(job.Id))
                    .IsEnabled(state.Connected).ApplyStyle("SubtleButtonStyle")
                    .HAlign(HorizontalAlignment.Stretch).HorizontalContentAlignment(HorizontalAlignment.Left)
                    .AutomationName(job.Title + ". " + t.RunStatus(job.State.LastRunStatus))
                    .AutomationId("AutomationEarlier:" + job.Id).WithKey(job.Id));
            }
            if (earlierPreview < agenda.EarlierToday.Count || expanded.Contains("Earlier"))
                earlierRows.Add(HyperlinkButton(t[expanded.Contains("Earlier") ? "Designer_ShowFewer" : "Designer_ShowMore"],
                    (Uri?)null, () => toggle("Earlier")).ItemStatus(t[expanded.Contains("Earlier") ? "Designer_Expanded" : "Designer_Collapsed"])
                    .AutomationId("AutomationAgendaMore:Earlier"));
        }
        // Disconnected shows unknown, connected shows on or off from the status, and a missing
        // status shows the plain unknown text.
        var schedulerStatus = !state.Connected
            ? t["Redesign_SchedulerUnknown"]
            : state.Status?.Enabled is { } on
                ? on ? t["Review_SchedulerOn"] : t["Scheduler_Off"]
                : t["Unknown"];
        // The rows are prebuilt buttons and headings, so selection is turned off and the container
        // style removes padding and stretches content.
        var listElement = (ListView(null, null, sections.ToArray()) with { SelectionMode = Controls.ListViewSelectionMode.None })
            .Set(native =>
            {
                // Row containers stretch to the full width and add no padding.
                native.Padding = new Thickness(0);
                native.ItemContainerStyle = new Style(typeof(Controls.ListViewItem))
                {
                    Setters =
                    {
                        new Setter(Controls.Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                        new Setter(Controls.Control.PaddingProperty, new Thickness(0)),
                    }
                };
            }).AutomationId("AutomationsAgendaList");
        // Without earlier rows, the list stands alone. Below AgendaColumnsMinWidth, the earlier
        // rows stack under it. Otherwise the two sit side by side, each at least 320 wide.
        Element body;
        if (earlierRows.Count == 0)
            body = listElement;
        else if (PageResponsiveLayout.Snap(width) < AutomationsVisuals.AgendaColumnsMinWidth)
            body = VStack(16, listElement, VStack(8, earlierRows.ToArray())).AutomationId("AutomationsAgendaBody");
        else
            body = Grid([GridSize.Star(), GridSize.Star()], [GridSize.Auto],
                    listElement.MinWidth(320).Margin(0, 0, 8, 0).Grid(0, 0, 1, 1),
                    VStack(8, earlierRows.ToArray()).MinWidth(320).Margin(8, 0, 0, 0).Grid(0, 1, 1, 1))
                .AutomationId("AutomationsAgendaBody");
        // The title reads "as of" the last-seen clock when disconnected. It reads next-run when
        // exactly one job is upcoming and nothing repeats, a case that reaches here when waiting
        // or earlier-today jobs blocked the focused card. Otherwise it reads coming-up.
        var schedulerTitle = !state.Connected && state.LastSeenAtMs is { } seenAt
            ? t.Format("Designer_ScheduleAsOf", t.Clock(seenAt))
            : t[agenda.Groups.Sum(g => g.Jobs.Count) == 1 && agenda.Repeating.Count == 0 ? "NextRun" : "Redesign_ComingUp"];
        // The dot is green only when connected with the scheduler on, red only when connected with
        // it off, and neutral otherwise.
        var statusTint = state.Connected && state.Status?.Enabled is true ? Theme.SystemSuccess
            : state.Connected && state.Status?.Enabled is false ? Theme.SystemCritical
            : Theme.SecondaryText;
        return AutomationsVisuals.Surface(VStack(12,
                Grid([GridSize.Star(), GridSize.Auto], [GridSize.Auto],
                    TextBlock(schedulerTitle).FontSize(20).FontWeight(FontWeights.SemiBold).Grid(0, 0, 1, 1),
                    HStack(6,
                        AutomationsVisuals.StatusDot(statusTint, 8),
                        AutomationsVisuals.Secondary(schedulerStatus, 13))
                        .VAlign(VerticalAlignment.Center).Grid(0, 1, 1, 1)),
                body), 16)
            .AutomationId("AutomationsAgenda");
    }

    /// <summary>
    /// The expander and header arrive prebuilt, and the row adds the header hook and the chat
    /// column. RegisterRow links size changes back to Reveal.
    /// </summary>
    private sealed record AutomationInventoryRowProps(
        ExpanderElement Expander,
        Element Header,
        Element? Chat,
        string JobId,
        Action<FrameworkElement, string> RegisterRow);

    // A row component keeps the chat button vertically centred on the
    // expander header; the measurement is idempotent once layout settles.
    private sealed class AutomationInventoryRow : Component<AutomationInventoryRowProps>
    {
        /// <summary>
        /// A top margin of headerCenter minus half this size (20) lines the button's centre up with
        /// the header's centre.
        /// </summary>
        private const double ChatButtonSize = 40;

        public override Element Render()
        {
            var rowRef = UseElementRef<Controls.Grid>();
            var headerRef = UseRef<FrameworkElement?>(null);
            var (headerCenter, setHeaderCenter) = UseState(0d, false);
            // Maps the header's vertical midpoint into row coordinates and snaps it to physical
            // pixels. Example: at scale 1.5, y 23.4 becomes round(35.1) / 1.5 ≈ 23.33. State
            // changes only when the centre moves by more than 0.5, so sub-pixel jitter cannot
            // cause a re-render loop.
            void MeasureHeaderCenter()
            {
                // Does nothing until the row and a header with nonzero height exist and the header
                // is attached to a XamlRoot.
                if (rowRef.Current is not { } row ||
                    headerRef.Current is not { ActualHeight: > 0 } header ||
                    header.XamlRoot is not { } xamlRoot)
                {
                    return;
                }

                var scale = xamlRoot.RasterizationScale;
                var point = header.TransformToVisual(row)
                    .TransformPoint(new global::Windows.Foundation.Point(0, header.ActualHeight / 2));
                var center = Math.Round(point.Y * scale) / scale;
                if (Math.Abs(center - headerCenter) > 0.5)
                    setHeaderCenter(center);
            }

            // The header element comes from the SizeChanged sender, because the header element is
            // built here, not held by a ref.
            void MeasureHeader(object sender)
            {
                headerRef.Current = (FrameworkElement)sender;
                MeasureHeaderCenter();
            }

            var header = Props.Header.AutomationId("AutomationRowHeader:" + Props.JobId)
                .OnSizeChanged((sender, _) => MeasureHeader(sender));
            // Two columns: the expander fills the remaining width, and a fixed 48 px column holds
            // the chat button or an empty placeholder.
            return Grid([GridSize.Star(), GridSize.Px(48)], [GridSize.Auto],
                    (Props.Expander with { HeaderContent = header }).Grid(0, 0, 1, 1),
                    Props.Chat is null ? Empty().Grid(0, 1, 1, 1) : Props.Chat.Size(ChatButtonSize, ChatButtonSize)
                        .Margin(8, Math.Max(0, headerCenter - 20), 0, 0)
                        .VAlign(VerticalAlignment.Top).Grid(0, 1, 1, 1))
                .Ref(rowRef)
                .OnSizeChanged((sender, args) =>
                {
                    // A row registers for reveal only once it has real width and height, so a
                    // collapsed or unmeasured row is never scrolled to.
                    if (args.NewSize.Height > 0 && args.NewSize.Width > 0)
                        Props.RegisterRow((FrameworkElement)sender, Props.JobId);
                    // Expansion grows the row after the initial header
                    // measurement, so re-center on every size change.
                    MeasureHeaderCenter();
                })
                .AutomationId("AutomationCard:" + Props.JobId);
        }
    }

    /// <summary>
    /// Builds the filter rail and the job list split into scheduled and off sections, each row an
    /// expander with lazily mounted detail. It ends with a count line and, when more pages exist, a
    /// load-more button.
    /// </summary>
    private static Element RenderInventory(AutomationsHost host, AutomationsSnapshot state, string search,
        Action<string> onSearch, AutomationsActions actions, AutomationsLook look, PageWidthTier tier, bool twoColumns,
        Action<FrameworkElement, string> registerRow,
        ImmutableHashSet<string> expanded, Action<string, bool> toggle,
        IReadOnlyDictionary<string, AutomationsSnapshot> detailSnapshots, HashSet<string> visited)
    {
        var t = host.Text;
        var store = host.Store;
        var narrow = tier == PageWidthTier.Narrow;
        // Each row decides which snapshot its detail sees, what its accessible name and status
        // say, and which session its chat button opens.
        Element RenderRow(CronJob job)
        {
            // Once expanded, the detail stays mounted; collapsing only hides it.
            var isExpanded = expanded.Contains(job.Id);
            // Mutates the shared visited set during render, so the detail mounted now stays
            // mounted after the row collapses.
            if (isExpanded)
                visited.Add(job.Id);
            // The selected row uses the live snapshot. Other rows use their cached snapshot with
            // live connection, permission and busy fields overlaid. Failing both, they use the
            // live snapshot with runs marked unloaded and errors cleared, so the selected job's
            // runs or errors never show under another job.
            var detailState = state.SelectedJobId == job.Id
                ? state
                : detailSnapshots.TryGetValue(job.Id, out var exact)
                    ? exact with
                    {
                        // Connection and permission can change between requests;
                        // controls derive enabled state from the freshest values.
                        Connected = state.Connected,
                        CanManage = state.CanManage,
                        LastSeenAtMs = state.LastSeenAtMs,
                        LastKnownCanManage = state.LastKnownCanManage,
                        BusyJobIds = state.BusyJobIds,
                        RunningJobIds = state.RunningJobIds
                    }
                    : state with
                    {
                        RunsLoaded = false,
                        RunsError = null,
                        SelectedError = null
                    };
            // Prefers the snapshot's selected job when it is this job, falling back to the list
            // entry.
            var detailJob = detailState.SelectedJobId == job.Id ? detailState.SelectedJob ?? job : job;
            var rowRunning = job.IsRunning;
            // Shows the queued label when the snapshot tracks the job as running but the job
            // itself does not yet report running.
            var rowState = !rowRunning && state.IsRunning(job.Id)
                ? t["Toast_RunQueued"]
                : t.JobState(job, rowRunning);
            // Auto-disabled outranks failing. The attention text and the last error feed only the
            // accessible name, not the visible header.
            var rowAttention = job.IsAutoDisabled
                ? t["Scheduler_Off"]
                : job.IsFailing
                    ? t["State_Failing"]
                    : null;
            // The detail component is created only after the first expansion. Its key includes the
            // job id, so moving between rows never reuses another job's detail.
            var expander = Expander(job.Title,
                    visited.Contains(job.Id)
                        ? Component<AutomationDetail, AutomationDetailProps>(new AutomationDetailProps(host, detailState, detailJob, actions) { Narrow = !twoColumns })
                            .WithKey("detail-" + job.Id)
                        : Empty(),
                    isExpanded,
                    value => toggle(job.Id, value))
                    .HAlign(HorizontalAlignment.Stretch).HorizontalContentAlignment(HorizontalAlignment.Stretch)
                    .AutomationName($"{job.Title}. {t.AgentScope(job.Owner)}. {rowState}. " +
                                    (rowAttention is null ? "" : rowAttention + ". " + job.State.LastError + ". ") +
                                    t.Schedule(job.Schedule))
                    .ItemStatus(state.SelectedJobId == job.Id ? t["Selected"] : rowState)
                    .AutomationId("AutomationExpander:" + job.Id);
            // When runs are loaded for this job, the first run with a session key is preferred;
            // otherwise the job's own session key. No key means no chat button.
            var rowSession = state.RunsQuery.JobId == job.Id
                ? state.Runs.FirstOrDefault(run => !string.IsNullOrWhiteSpace(run.SessionKey))?.SessionKey ?? job.SessionKey
                : job.SessionKey;
            return Component<AutomationInventoryRow, AutomationInventoryRowProps>(
                    new(expander,
                        RenderRowHeader(host, state, job, narrow, tier == PageWidthTier.Wide, look),
                        string.IsNullOrWhiteSpace(rowSession) ? null
                            : AutomationsVisuals.ChatButton(host, rowSession, job.Title, "AutomationRowChat:" + job.Id),
                        job.Id,
                        registerRow))
                .WithKey("row-" + job.Id);
        }

        // Status: three equal scope segments (All / On / Off).
        var segments = new[]
        {
            SelectorBarItem(t.CountLabel("Redesign_All", state.InventoryTotal), null),
            SelectorBarItem(t.CountLabel("Redesign_On", state.ActiveCount), null),
            SelectorBarItem(t.CountLabel("Redesign_Off", state.PausedCount), null)
        };
        // Maps the store's enabled filter to a segment index: Enabled is 1, Disabled is 2,
        // anything else All at 0.
        var enabledSelection = state.ListQuery.Enabled switch { CronEnabledFilter.Enabled => 1, CronEnabledFilter.Disabled => 2, _ => 0 };
        // Selecting a segment sends the reverse mapping to the store, keeping the other list query
        // fields.
        var segmentRail = SelectorBar(segments, enabledSelection, index => store.SetQuery(state.ListQuery with
        {
            Enabled = index switch { 1 => CronEnabledFilter.Enabled, 2 => CronEnabledFilter.Disabled, _ => CronEnabledFilter.All }
        })).AutomationId("AutomationsStatusFilter");

        var agentRail = RenderAgentFilter(host, state);
        // The same handler serves both text changes and query submission, so either path goes
        // through the debounce.
        var searchBox = (AutoSuggestBox(search, onSearch, onSearch) with
        {
            PlaceholderText = t["Search_Placeholder"],
            QueryIcon = FontIcon("\uE721")
        }).MinWidth(240);

        // In the wide tier the box is capped at 360 and aligned right; elsewhere it stretches.
        var searchRail = searchBox.MaxWidth(tier == PageWidthTier.Wide ? 360d : double.PositiveInfinity)
            .HAlign(tier == PageWidthTier.Wide ? HorizontalAlignment.Right : HorizontalAlignment.Stretch)
            .VAlign(VerticalAlignment.Center).AutomationName(t["Search_Placeholder"]).AutomationId("AutomationsSearch");
        // Uses the scoped total when the snapshot provides one, falling back to the overall total.
        var segmentTotal = state.ScopedTotal ?? state.Total;

        // Small, unfiltered inventories only need the agent picker; otherwise
        // status, agent and search are laid out per width tier.
        Element filterRail;
        // The lifted comparison is false when the total is null. Example: a null or 3-job total,
        // with no filter and a single agent scope, shows only the agent picker.
        if (!(segmentTotal > 5) && !state.IsFiltered && !state.IsAllAgents)
            filterRail = VStack(0, agentRail);
        else if (tier == PageWidthTier.Wide)
            filterRail = Grid([GridSize.Auto, GridSize.Auto, GridSize.Star()],
                [GridSize.Auto],
                segmentRail.Grid(0, 0, 1, 1),
                agentRail.Margin(8, 0, 8, 0).Grid(0, 1, 1, 1),
                searchRail.Grid(0, 2, 1, 1));
        else if (!narrow)
            filterRail = Grid([GridSize.Auto, GridSize.Star()],
                [GridSize.Auto, GridSize.Auto],
                segmentRail.Grid(0, 0, 1, 1),
                agentRail.Margin(8, 0, 0, 0).Grid(0, 1, 1, 1),
                searchRail.Margin(0, 12, 0, 0).Grid(1, 0, 1, 2));
        else
            filterRail = Grid([GridSize.Star()],
                [GridSize.Auto, GridSize.Auto, GridSize.Auto],
                segmentRail.Grid(0, 0, 1, 1),
                agentRail.Margin(0, 12, 0, 0).Grid(1, 0, 1, 1),
                searchRail.Margin(0, 12, 0, 0).Grid(2, 0, 1, 1));

        // Jobs split by effective enablement: auto-disabled jobs go to the off section even when
        // enabled. Empty sections are skipped, and section counts are hidden while more pages
        // exist.
        var rows = new List<Element>();
        bool Matches(CronJob j, bool enabled) => (j.Enabled && !j.IsAutoDisabled) == enabled;
        foreach (var enabled in new[] { true, false })
        {
            var set = state.Jobs.Where(j => Matches(j, enabled)).ToArray();
            if (set.Length == 0) continue;
            rows.Add(Heading(t, enabled ? "Redesign_Scheduled" : "Redesign_Off", state.HasMore ? null : set.Length).Margin(0, 12, 0, 8));
            rows.Add(VStack(8, set.Select(RenderRow).ToArray()).AutomationId(enabled ? "AutomationsScheduledList" : "AutomationsPausedList"));
        }
        // No job in either section leaves only the no-match line.
        if (rows.Count == 0)
            rows.Add(AutomationsVisuals.Secondary(t["List_NoMatch"], 14).AutomationId("AutomationsListEmpty"));
        // Shows loaded versus total, with a dash when the total is unknown.
        rows.Add(AutomationsVisuals.Secondary(t.Format("List_Count", state.Jobs.Count, (object?)state.Total ?? "—"), 12).AutomationId("AutomationsListCount"));
        // While a page is loading, the button shows the loading text and is disabled; it is also
        // disabled while disconnected.
        if (state.HasMore)
            rows.Add(Button(state.ListLoadingMore ? t["Loading"] : t["LoadMore"], () => store.LoadListAsync(true))
                .AutomationName(t["LoadMore"]).IsEnabled(state.Connected && !state.ListLoadingMore).AutomationId("AutomationsLoadMore"));

        return VStack(12,
                Heading(t, "Redesign_AllAutomations", state.InventoryTotal),
                filterRail.AutomationId("AutomationsFilters"),
                VStack(8, rows.ToArray())).AutomationId("AutomationsInventory");
    }

    // Narrow rows stack the meta column under the labels; wider rows keep
    // the next-run and last-run text in a right-aligned column.
    private static Element RenderRowHeader(AutomationsHost host, AutomationsSnapshot state, CronJob job,
        bool narrow, bool wide, AutomationsLook look)
    {
        var t = host.Text;
        var rowRunning = job.IsRunning;
        // Queued means the snapshot tracks the job as running while the job itself does not report
        // running; running takes precedence.
        var rowQueued = !rowRunning && state.IsRunning(job.Id);
        // Time-based jobs that aren't enabled, or have no next run time, show "—".
        var nextRun = job.Enabled && job.State.NextRunAtMs is { } nextRunMs
            ? t.Clock(nextRunMs)
            : job.Schedule.Kind is CronScheduleKind.At or CronScheduleKind.Every or CronScheduleKind.Cron or CronScheduleKind.UnixInterval
                ? "—"
                : t["Review_OnEvent"];
        // Precedence: queued, running, auto-disabled, failing, then the relative time of the last
        // run, and never-run when there has been none.
        var lastRun = rowQueued
            ? t["Toast_RunQueued"]
            : rowRunning
                ? t["Review_RunningNow"]
                : job.IsAutoDisabled
                    ? t["Redesign_AutoDisabled"]
                    : job.IsFailing
                        ? t["Review_Error"]
                        : job.State.LastRunAtMs is { } ranAt ? t.Format("Review_LastRun", t.Relative(ranAt)) : t["NeverRun"];
        // Running or queued uses the accent glyph, failing or auto-disabled the critical one. A
        // past run uses the run-status glyph, tinted by that tone only when the run was skipped. A
        // job that has never run gets a neutral glyph.
        var (iconTint, statusGlyph) = rowRunning || rowQueued
            ? (Theme.AccentText, "\uE768")
            : job.IsFailing || job.IsAutoDisabled
                ? (Theme.SystemCritical, "\uEA39")
                : job.State.LastRunAtMs is not null
                    ? (job.State.LastRunStatus == "skipped" ? AutomationsVisuals.RunTone("skipped").Item1 : Theme.SecondaryText,
                        AutomationsVisuals.RunTone(job.State.LastRunStatus).Item2)
                    : (Theme.SecondaryText, "\uE823");

        // Narrow rows add a second grid row and put the meta column under the labels,
        // left-aligned.
        var columns = narrow
            ? new[] { GridSize.Auto, GridSize.Star() }
            : new[] { GridSize.Auto, GridSize.Star(), GridSize.Auto };
        var rows = narrow ? new[] { GridSize.Auto, GridSize.Auto } : new[] { GridSize.Auto };
        return Microsoft.UI.Reactor.Factories.Grid(columns, rows,
            AutomationsVisuals.AgentAvatar(job.Owner ?? state.DefaultAgentId)
                .Margin(0, 0, 12, 0).Grid(0, 0, 1, 1),
            Component<AutomationsVisuals.AutomationRowLabels, AutomationsVisuals.AutomationRowLabelsProps>(new AutomationsVisuals.AutomationRowLabelsProps(
                        job.Title,
                        (job.Owner ?? state.DefaultAgentId) + " · " + t.Schedule(job.Schedule),
                        wide && AutomationsVisuals.IsAdvanced(job) ? t["Redesign_Advanced"] : null,
                        job.Id, job.IsFailing, job.IsAutoDisabled, job.State.LastError,
                        job.State.AutoDisabled?.ConsecutiveErrors ?? job.State.ConsecutiveErrors, t, look.ReduceMotion))
                .Grid(0, 1, 1, 1),
            VStack(4,
                    AutomationsVisuals.SingleLine(nextRun, 12).TextAlignment(narrow ? TextAlignment.Left : TextAlignment.Right),
                    HStack(4,
                            AutomationsVisuals.Glyph(statusGlyph, 11, iconTint),
                            AutomationsVisuals.SingleLine(lastRun, 12).Foreground(iconTint))
                        .HAlign(narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right))
                .Margin(narrow ? 0 : 12, narrow ? 8 : 0, 0, 0)
                .AutomationId("AutomationRowMeta:" + job.Id)
                .Grid(narrow ? 1 : 0, narrow ? 1 : 2, 1, 1));
    }

    // Page-scope agent picker: the first entry clears the agent filter.
    private static Element RenderAgentFilter(AutomationsHost host, AutomationsSnapshot state)
    {
        // Option 0 is the all-agents entry, and agent options are offset by one. A filter naming
        // an agent missing from the list gives IndexOf -1, so all-agents (0) appears selected.
        var t = host.Text;
        var agents = state.FilterAgents(host.KnownAgents());
        var options = new[] { t["Filter_AllAgents"] }.Concat(agents).ToArray();
        var selected = state.AgentFilter is null
            ? 0
            : Array.IndexOf(agents.ToArray(), state.AgentFilter) + 1;
        return
            ComboBox(options, selected, i =>
            {
                // A negative index means the selection was cleared, not that a choice was made, so
                // the filter is left unchanged.
                if (i < 0) return;
                host.Store.SetAgentFilter(i == 0 ? null : agents[i - 1]);
            })
                .MinWidth(140).MaxWidth(240)
                .HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center)
                .AutomationName(t.Format("AgentFilterFor", t.AgentScope(state.AgentFilter)))
                .AutomationId("AutomationsAgentFilter");
    }
}
