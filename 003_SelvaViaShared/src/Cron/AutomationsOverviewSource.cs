/*
 * Keeps a snapshot of scheduled jobs loaded from a gateway client, tied to one client object and
 * its connection epoch, and raises Changed through the caller-supplied post dispatcher.
 * SetConnection rebinds to a client and subscribes to its cron events. RefreshAsync either starts
 * a paged load in LoadAsync or joins the one already running. Cron events mark the snapshot stale
 * and trigger another refresh, but only after the first refresh. A generation counter, guarded by
 * one lock, lets results from superseded loads be dropped, and refreshAgain makes a running load
 * repeat instead of a second load starting.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace SelvaVia.Shared.Cron;

/// <summary>
/// Owns the Automations route's job catalog for the whole connected session and establishes
/// its freshness without needing the active page to be mounted.
/// </summary>
public sealed class AutomationsOverviewSource : IDisposable
{
    private const string IncompletePageMessage = "The Gateway returned an incomplete automation page.";

    /// <summary>
    /// Consulted on every binding check, so a client replaced elsewhere invalidates loads and
    /// events even before SetConnection runs.
    /// </summary>
    private readonly Func<IOperatorGatewayClient?> currentClient;
    private readonly Action<Action> post;
    private readonly object gate = new();
    private AutomationsOverviewSnapshot state = new();
    private IOperatorGatewayClient? client;
    private long? epoch;
    private EventHandler<JsonElement>? cronHandler;
    /// <summary>
    /// Bumped on rebind, refresh, cron event and dispose; a posted commit applies only while its
    /// captured value still matches.
    /// </summary>
    private long generation;
    private Task? pending;
    private bool refreshAgain;
    private bool activated;
    private bool disposed;

    public AutomationsOverviewSource(Func<IOperatorGatewayClient?> currentClient, Action<Action> post)
    {
        this.currentClient = currentClient;
        this.post = post;
    }

    public event EventHandler<AutomationsOverviewSnapshot>? Changed;

    public AutomationsOverviewSnapshot State
    {
        get
        {
            lock (gate)
            {
                if (!disposed && IsBindingCurrent(client, epoch)) return state;

                // The binding is stale here. If a different client is live, or the same client
                // reconnected under a new epoch, the jobs are dropped and HasLoaded cleared. If no
                // client or a disconnected one is live, the last jobs are kept but reported as
                // neither current nor loading.
                var container = currentClient();
                var staleContainer = container is not null
                    && (!ReferenceEquals(container, client)
                        || container.IsConnectedToGateway
                        && container.SessionMutationConnectionEpoch != epoch);
                return state with
                {
                    Jobs = staleContainer ? ImmutableArray<CronJob>.Empty : state.Jobs,
                    HasLoaded = !staleContainer && state.HasLoaded,
                    IsCurrent = false,
                    IsLoading = false,
                };
            }
        }
    }

    public void SetConnection(IOperatorGatewayClient? client)
    {
        IOperatorGatewayClient? bindingClient;
        long? bindingEpoch;
        lock (gate)
        {
            if (disposed) return;
            // The epoch is read only from a connected client; a disconnected client binds as null,
            // so a later reconnect always counts as a change.
            var incomingEpoch = client is not null && client.IsConnectedToGateway
                ? client.SessionMutationConnectionEpoch
                : null;
            // Same client and epoch is a no-op: no resubscription, no generation bump, no publish.
            if (ReferenceEquals(client, this.client) && incomingEpoch == epoch) return;

            if (this.client is not null && cronHandler is not null) this.client.CronEventReceived -= cronHandler;
            // Bumping generation and clearing pending orphans any running load, whose later commit
            // then fails the generation check.
            generation++;
            refreshAgain = false;
            pending = null;
            // Moving to no client keeps the last jobs with flags and error cleared; binding any
            // client resets to an empty snapshot.
            var retainAuxiliary = client is null
                || ReferenceEquals(client, this.client)
                && incomingEpoch == epoch;
            this.client = client;
            epoch = incomingEpoch;
            this.state = retainAuxiliary
                ? this.state with { IsCurrent = false, IsLoading = false, Error = null }
                : new AutomationsOverviewSnapshot();
            state = state with { Client = client, ConnectionEpoch = incomingEpoch };
            cronHandler = null;
            if (client is not null)
            {
                bindingClient = client;
                bindingEpoch = incomingEpoch;
                // The handler captures the client and epoch at bind time, so events from an
                // earlier binding fail IsBindingCurrent.
                cronHandler = (_, _) => OnCronEvent(bindingClient, bindingEpoch);
                client.CronEventReceived += cronHandler;
            }
        }
        Publish();
    }

    public Task RefreshAsync()
    {
        // Syncing the binding first means a refresh against a replaced client rebinds instead of
        // loading from the old one.
        SetConnection(currentClient());
        TaskCompletionSource completion;
        IOperatorGatewayClient boundClient;
        long boundEpoch, boundGeneration;
        lock (gate)
        {
            // With no connected, epoch-bearing client this completes at once without loading.
            if (disposed || !IsBindingCurrent(client, epoch)) return Task.CompletedTask;
            boundClient = client!;
            boundEpoch = epoch!.Value;
            // From here on cron events may trigger refreshes.
            activated = true;
            state = state with { IsCurrent = false, IsLoading = true, Error = null };
            // Joining a running load sets refreshAgain so it loops once more, and returns the same
            // task so the caller waits for that re-run.
            if (pending is not null && !pending.IsCompleted)
            {
                refreshAgain = true;
                generation++;
                Publish();
                return pending;
            }
            boundGeneration = ++generation;
            refreshAgain = false;
            // Continuations run asynchronously so awaiting callers never execute inline inside
            // LoadAsync's finally block.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            pending = completion.Task;
        }
        Publish();
        _ = LoadAsync(boundClient, boundEpoch, boundGeneration, completion);
        return completion.Task;
    }

    private async Task LoadAsync(IOperatorGatewayClient client, long epoch, long generation, TaskCompletionSource completion)
    {
        try
        {
            while (true)
            {
                ImmutableArray<CronJob> jobs = ImmutableArray<CronJob>.Empty;
                Exception? failure = null;
                try
                {
                    var collected = new List<CronJob>();
                    // Enabled and disabled jobs are paged separately, 200 per request, with the
                    // offset advancing by the count actually received.
                    foreach (var enabled in new[] { CronEnabledFilter.Enabled, CronEnabledFilter.Disabled })
                    {
                        var offset = 0;
                        while (true)
                        {
                            var page = await client.ListCronJobsAsync(new CronListQuery
                            {
                                AgentId = null,
                                Enabled = enabled,
                                SortBy = CronSortBy.NextRunAtMs,
                                Limit = 200,
                                Offset = offset,
                            }, CronGatewayRequests.DefaultTimeoutMs).ConfigureAwait(false);
                            lock (gate)
                            {
                                // A lost binding ends the load silently; the finally still
                                // completes the task, and state is left as SetConnection set it.
                                if (disposed || !IsBindingCurrent(client, epoch)) return;
                            }
                            collected.AddRange(page.Jobs);
                            if (!page.HasMore) break;
                            // A page claiming more results but holding none would repeat the same
                            // offset forever, so it is treated as a failure.
                            if (page.Jobs.Count == 0)
                                throw new InvalidOperationException(IncompletePageMessage);
                            offset += page.Jobs.Count;
                        }
                    }
                    // DistinctBy keeps the first row per Id, so a job seen twice across pages or
                    // filters appears once.
                    jobs = collected.DistinctBy(job => job.Id).ToImmutableArray();
                }
                catch (Exception ex) { failure = ex; }

                lock (gate)
                {
                    if (disposed || !IsBindingCurrent(client, epoch)) return;
                    // A refresh requested during this load discards this result, failure included,
                    // and loops with the latest generation.
                    if (refreshAgain)
                    {
                        refreshAgain = false;
                        generation = this.generation;
                        continue;
                    }
                    pending = null;
                }

                var acceptedGeneration = generation;
                post(() =>
                {
                    lock (gate)
                    {
                        if (disposed || acceptedGeneration != this.generation
                            || !IsBindingCurrent(client, epoch)) return;
                        // Forbidden failures clear the jobs and HasLoaded; other failures keep the
                        // last jobs. Both record the message. Success replaces the whole snapshot
                        // and stamps LastSyncAtMs.
                        state = failure is not null ? state with
                        {
                            Jobs = CronGatewayRequests.IsForbidden(failure) ? ImmutableArray<CronJob>.Empty : state.Jobs,
                            HasLoaded = !CronGatewayRequests.IsForbidden(failure) && state.HasLoaded,
                            IsCurrent = false,
                            IsLoading = false,
                            Error = failure.Message,
                        } : new AutomationsOverviewSnapshot
                        {
                            Jobs = jobs,
                            Client = client,
                            ConnectionEpoch = epoch,
                            HasLoaded = true,
                            IsCurrent = true,
                            LastSyncAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        };
                    }
                    // The State getter re-checks the binding at invoke time.
                    Changed?.Invoke(this, State);
                });
                return;
            }
        }
        finally { completion.TrySetResult(); }
    }

    /// <summary>
    /// True only when the client is connected, has an epoch, and matches this source's client, the
    /// live client and both epochs.
    /// </summary>
    private bool IsBindingCurrent(IOperatorGatewayClient? client, long? epoch)
        => client is not null && client.IsConnectedToGateway
           && epoch is not null
           && ReferenceEquals(client, this.client)
           && ReferenceEquals(client, currentClient())
           && client.SessionMutationConnectionEpoch == epoch
           && this.epoch == epoch;

    private void OnCronEvent(IOperatorGatewayClient client, long? epoch)
    {
        lock (gate)
        {
            if (disposed || !activated || !IsBindingCurrent(client, epoch)) return;
            state = state with { IsCurrent = false };
            // The bump invalidates a finished load whose commit is posted but not yet applied, so
            // the follow-up refresh supersedes it.
            generation++;
            if (pending is not null && !pending.IsCompleted) refreshAgain = true;
        }
        post(() =>
        {
            lock (gate) { if (disposed || !IsBindingCurrent(client, epoch)) return; }
            Changed?.Invoke(this, State);
            // Runs on the dispatcher; joins a running load if there is one.
            _ = RefreshAsync();
        });
    }

    /// <summary>
    /// State is read when the posted action runs, not when Publish is called.
    /// </summary>
    private void Publish() => post(() =>
    {
        lock (gate)
        {
            if (disposed) return;
        }
        Changed?.Invoke(this, State);
    });

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Together with disposed, the bump makes any queued commit or event callback return
            // without effect.
            generation++;
            if (client is not null && cronHandler is not null) client.CronEventReceived -= cronHandler;
            cronHandler = null;
            state = new AutomationsOverviewSnapshot();
        }
    }
}

/// <summary>One row-relative outcome of a user-initiated schedule mutation.</summary>
public sealed record AutomationsNotice(
    AutomationsNoticeKind Kind,
    string JobName,
    string? Reason = null,
    string? Detail = null,
    string? RunId = null)
{
    /// <summary>
    /// Set by initializer rather than the primary constructor; it still takes part in record
    /// equality.
    /// </summary>
    public long Id { get; init; }
    /// <summary>
    /// The four failure kinds always count as errors. RunNotStarted counts only when Reason is
    /// neither "not-due" nor "already-running", so a null Reason is an error.
    /// </summary>
    public bool IsError => Kind is AutomationsNoticeKind.RunFailed
        or AutomationsNoticeKind.RemoveFailed
        or AutomationsNoticeKind.SaveFailed
        or AutomationsNoticeKind.ActionFailed
        || Kind == AutomationsNoticeKind.RunNotStarted && Reason is not ("not-due" or "already-running");

    /// <summary>
    /// &amp;&amp; binds tighter than ||: JobUnavailable is always informational, and RunNotStarted
    /// only when it is not an error, for example with Reason "not-due".
    /// </summary>
    public bool IsInformational => Kind == AutomationsNoticeKind.JobUnavailable
        || Kind == AutomationsNoticeKind.RunNotStarted
        && !IsError;
}
