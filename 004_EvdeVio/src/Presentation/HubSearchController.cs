/*
 * Runs an interactive hub search. It merges local items from a captured context with remote
 * catalog and session results fetched through the context's client, and exposes results grouped by
 * kind plus a status string per group. Each SetQuery bumps Generation, cancels the previous load
 * and starts a debounced LoadAsync. Remote results and statuses come back only through Post, which
 * runs on the UI dispatcher and drops work whose generation or context has gone stale. Publish
 * rebuilds Results and raises Changed, but only after Open. A payload cache and a map of refused
 * methods outlive single queries and are cleared when the captured context changes.
 */
using System.Security;
using System.Text.Json;
using SelvaVia.Shared;

namespace EvdeVio.Presentation;

internal sealed class HubSearchController : IDisposable
{
    private Func<HubSearchContext> _capture;
    private IUiDispatcher _dispatcher;
    private Action<string> _reportFailure;
    private TimeSpan? _debounce;
    private const int DefaultDebounceMilliseconds = 200;
    private const int DefaultCacheMilliseconds = 30000;
    /// <summary>
    /// Remote items keyed by server method name; emptied on every SetQuery.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<HubSearchItem>> _remote = new();
    /// <summary>
    /// Per-group status; a group with no entry has finished loading without problems.
    /// </summary>
    private readonly Dictionary<HubSearchGroup, string> _states = new();
    /// <summary>
    /// Payloads keyed by method name. Access is locked because Read checks it from the load task,
    /// while writes arrive through Post on the dispatcher.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset At, JsonElement Payload)> _cache = new();
    private CancellationTokenSource? _pending;
    private HubSearchContext? _context;
    /// <summary>
    /// Snapshot of context fields taken in SetQuery; SameContext compares against these.
    /// </summary>
    private long _handshake;
    private string _access = "";
    private bool _connected;
    private int _profileRevision;
    /// <summary>
    /// Remembers methods that failed as "Denied" or "Unavailable", so later queries skip them until
    /// the context changes.
    /// </summary>
    private readonly Dictionary<string, string> _unavailable = new();
    private bool _open;
    private object? _owner;
    /// <summary>
    /// Per-group cap on published results; Open resets it and ShowMore raises it.
    /// </summary>
    private int _limit = HubSearch.GroupLimit;
    public HubSearchController(
        Func<HubSearchContext> capture,
        IUiDispatcher dispatcher,
        Action<string> reportFailure,
        TimeSpan? debounce = null)
    {
        _capture = capture;
        _dispatcher = dispatcher;
        _reportFailure = reportFailure;
        _debounce = debounce;
        Query = "";
        Results = Array.Empty<HubSearchMatch>();
    }

    internal long Generation { get; private set; }
    internal string Query { get; private set; }
    internal IReadOnlyList<HubSearchMatch> Results { get; private set; }
    internal bool HasMoreResults { get; private set; }
    /// <summary>
    /// Builds a new list on each read.
    /// </summary>
    internal IReadOnlyList<HubSearchStatus> Statuses => [.. _states.Select(pair => new HubSearchStatus(pair.Key, pair.Value))];

    internal event Action? Changed;

    internal void Open(object? owner = null)
    {
        // When no owner is given, the controller owns itself, so Close with any outside owner is
        // ignored.
        _owner = owner ?? this;
        _open = true;
        _limit = HubSearch.GroupLimit;
        // Clears remote results and statuses; an empty query returns before any load starts.
        SetQuery("");
    }

    internal bool IsOwner(object owner) => _open && _owner == owner;

    internal void Refresh()
    {
        if (!_open) return;
        var next = _capture();
        // A changed context reruns the query, which clears the caches and fetches again. Otherwise
        // the new context, for example with updated local items, is just republished.
        if (!SameContext(next))
        {
            SetQuery(Query);
            return;
        }
        _context = next;
        Publish();
    }

    internal void Retry()
    {
        if (_open) SetQuery(Query);
    }

    internal void ShowMore()
    {
        // Adds five per group on each call; Publish does nothing while closed.
        _limit += 5;
        Publish();
    }

    internal void SetQuery(string query)
    {
        // Stops the previous debounce or fetches; their late posts would be dropped by the
        // generation check anyway.
        _pending?.Cancel();
        _pending?.Dispose();
        _pending = new();
        Query = query.Trim();
        Generation++;
        _remote.Clear();
        _states.Clear();
        var context = _capture();
        // Compared against the previous context before it is replaced. The first call always
        // clears, because no context is stored yet.
        if (!SameContext(context))
        {
            lock (_cache) _cache.Clear();
            lock (_unavailable) _unavailable.Clear();
        }
        _context = context;
        _handshake = context.Client?.ServerHandshakeGeneration ?? 0;
        _access = context.Access;
        _connected = context.Connected;
        _profileRevision = context.ProfileRevision;
        Publish();
        if (Query.Length == 0) return;
        // The offline marker is shown on the Messages group only.
        if (!context.Connected)
        {
            _states[HubSearchGroup.Messages] = "Offline";
            Publish();
            return;
        }
        if (Query.Length > 4096)
        {
            _states[HubSearchGroup.Messages] = "TooLong";
            Publish();
            return;
        }
        foreach (var group in new[]
        {
            HubSearchGroup.Settings, HubSearchGroup.Agents, HubSearchGroup.Models,
            HubSearchGroup.Automations, HubSearchGroup.Skills
        }) _states[group] = "Loading";
        // Chats and Messages are searched only for queries of two or more characters, matching the
        // check in LoadAsync.
        if (Query.Length >= 2)
        {
            _states[HubSearchGroup.Chats] = "Loading";
            _states[HubSearchGroup.Messages] = "Loading";
        }
        Publish();
        _ = LoadAsync(context, Generation, Query, _pending.Token);
    }

    /// <summary>
    /// The caller's generation must still be current, the context unchanged, and the item still
    /// among the published Results.
    /// </summary>
    internal bool CanActivate(long generation, HubSearchItem item) =>
        _open && generation == Generation && _context != null &&
        SameContext(_capture()) && Results.Any(result => result.Item == item);

    internal void Close(object? owner = null)
    {
        if (owner != null && !IsOwner(owner)) return;
        _open = false;
        _owner = null;
        // Bumping Generation makes Post discard anything already queued.
        Generation++;
        _pending?.Cancel();
        Results = Array.Empty<HubSearchMatch>();
    }

    /// <summary>
    /// Returns false while no context is stored. The client must be the same instance, not just an
    /// equal one.
    /// </summary>
    private bool SameContext(HubSearchContext next) =>
        _context is { } current && ReferenceEquals(current.Client, next.Client) &&
        current.AgentId == next.AgentId &&
        _handshake == (next.Client?.ServerHandshakeGeneration ?? 0) && _access == next.Access &&
        _connected == next.Connected && _profileRevision == next.ProfileRevision;

    private void Publish()
    {
        if (!_open || _context == null) return;
        // Finds every match, then keeps at most _limit per group. With 12 Settings matches and a
        // limit of 5, five are kept and HasMoreResults becomes true.
        var matches = HubSearch.Find(
            _context.LocalItems.Concat(_remote.Values.SelectMany(items => items)), Query,
            int.MaxValue);
        Results = matches.GroupBy(match => match.Item.Group)
            .SelectMany(group => group.Take(_limit)).ToArray();
        HasMoreResults = matches.Count > Results.Count;
        Changed?.Invoke();
    }

    private void Post(long generation, HubSearchContext context, Action action)
    {
        // Staleness is checked when the dispatcher runs the action, not when it is queued. If
        // queuing fails, the action is lost and only the failure is reported.
        if (!_dispatcher.TryEnqueue(() =>
        {
            if (!_open || generation != Generation || !SameContext(_capture())) return;
            action();
            Publish();
        })) _reportFailure("dispatcher-unavailable");
    }

    private async Task LoadAsync(
        HubSearchContext context, long generation, string query, CancellationToken ct)
    {
        try
        {
            // A debounce given to the constructor wins. Otherwise the environment value is clamped
            // to 0–2000 ms, defaulting to 200. Cancelling during the delay ends in the filtered
            // catch below.
            await Task.Delay(_debounce ?? TimeSpan.FromMilliseconds(
                Timing("SELVAVIA_SEARCH_DEBOUNCE_MS", DefaultDebounceMilliseconds, 0, 2000)), ct).ConfigureAwait(false);
            // cron.list sends the query to the server and is never cached; the other catalogs are
            // cached.
            var jobs = new List<Task>
            {
                Read("config.schema", HubSearchGroup.Settings, null, true),
                Read("agents.list", HubSearchGroup.Agents, null, true),
                Read("models.list", HubSearchGroup.Models, null, true),
                Read("cron.list", HubSearchGroup.Automations,
                    new { includeDisabled = true, query, limit = 200, offset = 0, sortBy = "name", sortDir = "asc" }, false),
            };
            // Skills need an agent id; without one the group shows SelectAgent instead of loading.
            if (context.AgentId.Length > 0)
                jobs.Add(Read("skills.status", HubSearchGroup.Skills,
                    new { agentId = context.AgentId }, true));
            else Post(generation, context, () => _states[HubSearchGroup.Skills] = "SelectAgent");
            if (query.Length >= 2)
            {
                jobs.Add(Sessions(false));
                jobs.Add(Sessions(true));
            }
            await Task.WhenAll(jobs).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }

        // Parsed as (!strict && no advertised methods) || method listed. So a client that
        // advertises nothing is treated as supporting every method unless strict is set.
        bool IsAdvertised(string method, bool strict = false) =>
            !strict && context.Client.AdvertisedServerMethods.Count == 0 ||
                context.Client.AdvertisedServerMethods.Contains(method);

        // Cache entries are keyed by method alone. The agentId sent to skills.status is part of
        // SameContext, so an agent change clears the cache on the next SetQuery.
        Task Read(string method, HubSearchGroup group, object? parameters, bool cache) =>
            ReadFrom(method, group, async () =>
            {
                var fetch = false;
                JsonElement payload = default;
                lock (_cache)
                {
                    var cached = _cache.GetValueOrDefault(method);
                    // A missing entry has an Undefined ValueKind and forces a fetch. The TTL is
                    // clamped to 0–600000 ms, defaulting to 30000.
                    if (cache && cached.Payload.ValueKind != default &&
                        DateTimeOffset.UtcNow - cached.At <
                        TimeSpan.FromMilliseconds(Timing(
                            "SELVAVIA_SEARCH_CACHE_TTL_MS",
                            DefaultCacheMilliseconds, 0, 600000)))
                        payload = cached.Payload;
                    else fetch = true;
                }
                if (fetch)
                {
                    payload = await context.Client.ReadSearchCatalogAsync(
                        method, parameters, ct).ConfigureAwait(false);
                    // Storing through Post keeps payloads from a stale generation or context out
                    // of the cache.
                    if (cache) Post(generation, context, () =>
                    {
                        lock (_cache) _cache[method] = (DateTimeOffset.UtcNow, payload);
                    });
                }
                // The config schema has its own parser, which reports truncation through an out
                // flag.
                if (method == "config.schema")
                {
                    var items = HubSearchCatalog.Config(payload, out var partial);
                    if (partial) Post(generation, context, () => _states[group] = "Partial");
                    return items;
                }
                // A true hasMore flag marks the group Partial while still returning what arrived.
                if (payload.TryGetProperty("hasMore", out var more) &&
                    more.ValueKind == JsonValueKind.True)
                    Post(generation, context, () => _states[group] = "Partial");
                return HubSearchCatalog.ParseCatalog(method, payload, context.AgentId);
            });

        Task Sessions(bool messages) =>
            ReadFrom(
                messages ? "sessions.search" : "sessions.list", messages
                    ? HubSearchGroup.Messages : HubSearchGroup.Chats,
                () => SessionsAsync(context, generation, query, ct, messages));

        // Checks run in this order: a remembered refusal, then the advertised-method check, then
        // the fetch. On success, Loading is removed only if it is still the status, so a Partial
        // posted earlier stays.
        async Task ReadFrom(
            string method, HubSearchGroup group,
            Func<Task<IReadOnlyList<HubSearchItem>>> read)
        {
            string? unavailable;
            lock (_unavailable) _unavailable.TryGetValue(method, out unavailable);
            if (unavailable != null)
            {
                Post(generation, context, () => _states[group] = unavailable);
                return;
            }
            if (!IsAdvertised(method))
            {
                Post(generation, context, () => _states[group] = "Unavailable");
                return;
            }
            try
            {
                var items = await read().ConfigureAwait(false);
                Post(generation, context, () =>
                {
                    _remote[method] = items;
                    if (_states.GetValueOrDefault(group) == "Loading") _states.Remove(group);
                });
            }
            catch (Exception exception)
            {
                // Cancellation maps to TimedOut, but a cancellation caused by a newer query is
                // discarded by Post. Any unlisted exception counts as Denied.
                var state = exception switch
                {
                    HubSearchClientUnavailableException => "Unavailable",
                    OperationCanceledException => "TimedOut",
                    SecurityException => "Denied",
                    IOException => "Unavailable",
                    JsonException or InvalidOperationException => "Partial",
                    _ => "Denied",
                };
                Post(generation, context, () =>
                {
                    // Denied and Unavailable are also remembered per method, so the next query
                    // does not call again.
                    _states[group] = state;
                    if (state is "Denied" or "Unavailable")
                        lock (_unavailable) _unavailable[method] = state;
                });
            }
        }
    }

    private async Task<IReadOnlyList<HubSearchItem>> SessionsAsync(
        HubSearchContext context, long generation, string query, CancellationToken ct,
        bool messages)
    {
        var result = await context.Client.SearchSessionsAsync(query, messages, ct).ConfigureAwait(false);
        // DistinctBy keeps the first entry per key: server sessions, then the context's sessions,
        // then bare entries built from hits.
        var sessions = result.Sessions.Concat(context.Sessions).Concat(result.Hits.Select(hit =>
            new SessionInfo { Key = hit.SessionKey })).DistinctBy(session => session.Key).ToArray();
        if (result.Indexing || result.Truncated || result.ArchivedExcluded > 0)
            Post(generation, context, () => _states[messages ? HubSearchGroup.Messages : HubSearchGroup.Chats] = "Partial");
        // Chats list only the server's sessions; the merged set is used just to resolve message
        // hits.
        if (!messages) return HubSearch.Sessions(result.Sessions, true).ToArray();
        // Hits whose session key is missing from this lookup are dropped.
        var byKey = HubSearch.Sessions(sessions, false).ToDictionary(item => item.Target.Value, StringComparer.Ordinal);
        return result.Hits.Where(hit => byKey.ContainsKey(hit.SessionKey)).Select(hit =>
        {
            var item = byKey[hit.SessionKey];
            // A hit whose session metadata also matches the query moves to Chats and keeps its
            // subtitle; otherwise it goes to Messages with the snippet.
            var metadata = HubSearch.Find(new[] { item }, query, 5).Count > 0;
            // Splitting on null separators breaks on any whitespace, so runs of whitespace
            // collapse to single spaces.
            var snippet = string.Join(" ", hit.Snippet.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (snippet.Length > 160)
            {
                // The cut is at 160 characters, or 159 when index 159 is a high surrogate so the
                // pair is not split. A 200-character snippet becomes 160 characters plus an
                // ellipsis.
                var cut = char.IsHighSurrogate(snippet[159]) ? 159 : 160;
                snippet = snippet[..cut] + "…";
            }
            return item with { Group = metadata ? HubSearchGroup.Chats : HubSearchGroup.Messages,
                Subtitle = metadata ? item.Subtitle : snippet, ServerMatch = true, Score = hit.Score };
        }).ToArray();
    }

    /// <summary>
    /// A missing or unparsable value gives the fallback; otherwise the value is clamped, so "5000"
    /// for the debounce yields 2000.
    /// </summary>
    private static int Timing(string name, int fallback, int min, int max) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var value)
            ? Math.Clamp(value, min, max) : fallback;

    public void Dispose()
    {
        // Close cancels pending work first; then the token is disposed, the cache emptied and
        // subscribers dropped.
        Close();
        _pending?.Dispose();
        _pending = null;
        lock (_cache) _cache.Clear();
        Changed = null;
    }
}
