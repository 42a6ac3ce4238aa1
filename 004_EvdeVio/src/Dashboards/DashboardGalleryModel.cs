/*
 * Loads the paged session list for one agent and publishes each result as an immutable snapshot
 * through the posting delegate, discarding results from loads that have been superseded. Each load
 * captures a new generation number, and Publish applies its snapshot inside the posted callback
 * only if that number is still current and the model is not disposed. Gateway change notifications
 * collapse into one posted refresh. A refresh requested while any load is running is deferred
 * until the last load finishes.
 */
namespace EvdeVio.Dashboards;

using System.Collections.Immutable;
using SelvaVia.Shared;
using SelvaVia.Shared.Dashboards;

/// <summary>Immutable input and result for one Dashboards gallery load.</summary>
internal sealed record DashboardGallerySnapshot(
    DashboardLoadStatus Status,
    ImmutableArray<DashboardSessionRow> Rows,
    string? Error,
    string? AgentId)
{
    public static DashboardGallerySnapshot Initial { get; } = new(
        DashboardLoadStatus.Loading,
        ImmutableArray<DashboardSessionRow>.Empty,
        null,
        null);

    /// <summary>
    /// A default array and an empty array both count as having no rows.
    /// </summary>
    public bool HasRows => !Rows.IsDefaultOrEmpty;
}

/// <summary>Owns current-agent refresh lifetime and stale-result rejection.</summary>
internal sealed class DashboardGalleryModel : IDisposable
{
    private readonly IBoardGatewayClient _client;
    private readonly Action<Action> _post;
    /// <summary>
    /// Incremented by every load and by Dispose; a load whose captured value no longer matches is
    /// stale and publishes nothing.
    /// </summary>
    private int _generation;
    /// <summary>
    /// A 0/1 flag set with Interlocked, so at most one refresh callback sits in the posted queue at
    /// a time.
    /// </summary>
    private int _refreshQueued;
    private int _activeLoads;
    private bool _refreshPending;
    private bool _disposed;
    private readonly object _loadGate = new();

    public DashboardGallerySnapshot Snapshot { get; private set; } =
        DashboardGallerySnapshot.Initial;

    public DashboardGalleryModel(IBoardGatewayClient client, Action<Action> post)
    {
        _client = client;
        _post = post;
        _client.BoardChanged += OnBoardChanged;
        _client.SessionsUpdated += OnSessionsUpdated;
    }

    public event Action<DashboardGallerySnapshot>? Changed;

    public async Task LoadAsync(string? agentId)
    {
        lock (_loadGate) _activeLoads++;
        try
        {
            await LoadCoreAsync(agentId).ConfigureAwait(false);
        }
        finally
        {
            bool runPendingRefresh;
            lock (_loadGate)
            {
                // Only the load that brings the count to zero runs the deferred refresh, and it
                // clears the flag so the refresh is posted once.
                runPendingRefresh = --_activeLoads == 0 && _refreshPending && !_disposed;
                if (runPendingRefresh) _refreshPending = false;
            }
            if (runPendingRefresh) _post(RefreshForBoardChange);
        }
    }

    private async Task LoadCoreAsync(string? agentId)
    {
        int generation = Interlocked.Increment(ref _generation);
        // Rows are kept only for the same agent under ordinal comparison, so Disconnected and
        // Error states still show them. Loading agent "b" after agent "a" starts from an empty
        // list.
        ImmutableArray<DashboardSessionRow> previous = string.Equals(
            Snapshot.AgentId,
            agentId,
            StringComparison.Ordinal)
            ? Snapshot.Rows
            : ImmutableArray<DashboardSessionRow>.Empty;

        if (!_client.IsConnectedToGateway)
        {
            await Publish(generation, new(
                DashboardLoadStatus.Disconnected,
                previous,
                null,
                agentId)).ConfigureAwait(false);
            return;
        }

        if (!BoardAccessPolicy.CanRead(_client))
        {
            await Publish(generation, new(
                DashboardLoadStatus.Unavailable,
                ImmutableArray<DashboardSessionRow>.Empty,
                null,
                agentId)).ConfigureAwait(false);
            return;
        }

        // Loading is published only when there is nothing to show, so a refresh keeps the existing
        // rows visible until Ready replaces them.
        if (previous.IsDefaultOrEmpty)
        {
            await Publish(generation, new(
                DashboardLoadStatus.Loading,
                ImmutableArray<DashboardSessionRow>.Empty,
                null,
                agentId)).ConfigureAwait(false);
        }

        try
        {
            var rows = ImmutableArray.CreateBuilder<DashboardSessionRow>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int offset = 0;
            // The loop reads at most 25 pages and stops early when NextPageOffset returns null.
            for (int page = 0; page < 25; page++)
            {
                DashboardSessionPage? result =
                    await _client.ListDashboardSessionsAsync(agentId, offset, 15000)
                        .ConfigureAwait(false);
                // Each await can be overtaken by a newer load or by Dispose. A stale load stops
                // here without publishing.
                if (generation != _generation) return;
                if (result is null)
                {
                    await Publish(generation, new(
                        DashboardLoadStatus.Unavailable,
                        ImmutableArray<DashboardSessionRow>.Empty,
                        null,
                        agentId)).ConfigureAwait(false);
                    return;
                }

                foreach (DashboardSessionRow row in result.Rows)
                {
                    // Rows are deduplicated by agent ID plus key with a NUL separator, and the
                    // first occurrence is kept.
                    if (seen.Add(row.AgentId + "\0" + row.Key)) rows.Add(row);
                }

                int? nextOffset =
                    DashboardProtocol.NextPageOffset(result, offset);
                if (nextOffset is null) break;
                offset = nextOffset.Value;
            }

            await Publish(generation, new(
                DashboardLoadStatus.Ready,
                rows.ToImmutable(),
                null,
                agentId)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await Publish(generation, new(
                DashboardLoadStatus.Error,
                previous,
                ex.Message,
                agentId)).ConfigureAwait(false);
        }
    }

    private void OnBoardChanged(object? sender, BoardChangedEvent e) => QueueRefresh();
    private void OnSessionsUpdated(object? sender, SessionInfo[]? sessions) => QueueRefresh();

    /// <summary>
    /// Coalesces bursty gateway notifications instead of flooding the UI dispatcher.
    /// </summary>
    private void QueueRefresh()
    {
        if (_disposed || Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        _post(() =>
        {
            Interlocked.Exchange(ref _refreshQueued, 0);
            RefreshForBoardChange();
        });
    }

    private void RefreshForBoardChange()
    {
        if (_disposed) return;
        lock (_loadGate)
        {
            if (_activeLoads > 0)
            {
                // An older fetch can finish after a change notification. Keep one
                // trailing refresh so final On/Off state cannot be overwritten.
                _refreshPending = true;
                return;
            }
        }
        // Only Ready or Error states reload, always for the snapshot's current agent. Loading,
        // Disconnected and Unavailable states ignore change notifications.
        if (Snapshot.Status is DashboardLoadStatus.Ready
            or DashboardLoadStatus.Error) _ = LoadAsync(Snapshot.AgentId);
    }

    private Task Publish(int generation, DashboardGallerySnapshot snapshot)
    {
        // RunContinuationsAsynchronously keeps the awaiting load from resuming inline inside the
        // posted callback.
        var applied = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _post(() =>
        {
            try
            {
                if (_disposed || generation != _generation) return;
                Snapshot = snapshot;
                Changed?.Invoke(snapshot);
            }
            finally
            {
                // Completing the task in finally releases the awaiting load even when the snapshot
                // is dropped as stale or a Changed handler throws.
                applied.TrySetResult();
            }
        });
        return applied.Task;
    }

    /// <summary>
    /// Dispose does not wait for running loads. Bumping the generation makes their later publishes
    /// drop, and clearing Changed detaches all subscribers.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Interlocked.Increment(ref _generation);
        _client.BoardChanged -= OnBoardChanged;
        _client.SessionsUpdated -= OnSessionsUpdated;
        Changed = null;
    }
}
