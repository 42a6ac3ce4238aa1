using System.Collections.Immutable;
using SelvaVia.Shared;
using SelvaVia.Shared.Themes;
using EvdeVio.Presentation;
using EvdeVio.Services;

namespace EvdeVio.Theming;

/// <summary>
/// Serves the Gateway's authored stylesheet palettes and falls back to the
/// compiled table per built-in id. The whole served set is one cache entry, so
/// an incomplete set can never partially replace the last complete set. Every
/// display mutation belongs to one connection generation: no cross-connection
/// writes, and none after Dispose.
/// </summary>
internal sealed partial class GatewayBuiltinThemeResolver : IGatewayBuiltinThemes, IBuiltinThemeSource, IDisposable
{
    internal const string TimeoutEnvironmentVariable = "SELVAVIA_THEME_RESOLVE_TIMEOUT_MS";
    /// <summary>
    /// Unparsable, zero or negative values fall back: "0" or "abc" gives 30 000 ms.
    /// </summary>
    internal const int DefaultTimeoutMs = 30_000;

    private readonly IUiDispatcher _dispatcher;
    private readonly IGatewayThemeCatalog _catalog;
    private readonly IBuiltinThemeProbe _probe;
    private readonly IServedBuiltinThemeCache _cache;
    private IOperatorGatewayClient? _client;
    private string? _gatewayId;
    private long? _epoch;
    private readonly object _gate = new();
    private int _generation;
    private int _reconcileSequence;
    private CancellationTokenSource? _running;
    private ServedThemeCacheEntry? _entry;
    private bool _resolvedThisConnection;
    private ServedBuiltinThemeSet? _current;

    /// <summary>One connection's resolution; detached, never for Dispose to await.</summary>
    internal Task Pending { get; private set; } = Task.CompletedTask;

    public GatewayBuiltinThemeResolver(IUiDispatcher dispatcher,
        IGatewayThemeCatalog catalog, IBuiltinThemeProbe probe, IServedBuiltinThemeCache cache)
    {
        _dispatcher = dispatcher;
        _catalog = catalog;
        _probe = probe;
        _cache = cache;
        // A launch before the first connection still opens on the last served
        // palettes rather than flashing the compiled fallback.
        _current = Safe(() => _cache.TryLoadLast()?.ToSet());
        // Subscribed for the resolver's lifetime; Dispose removes it.
        _catalog.Changed += OnCatalogChanged;
    }

    /// <summary>The last cached served set over the compiled table, without the Gateway.</summary>
    internal static IBuiltinThemeSource? LastCached(IServedBuiltinThemeCache cache)
        => Safe(() => cache.TryLoadLast()?.ToSet())?.Over(BuiltinGatewayThemes.Table);

    public event EventHandler? Changed;

    public ServedBuiltinThemeSet? Current { get { lock (_gate) return _current; } }

    public bool TryGet(string id, out ResolvedTheme theme)
        => (Current?.Over(BuiltinGatewayThemes.Table) ?? BuiltinGatewayThemes.Table).TryGet(id, out theme);

    public IReadOnlyList<ResolvedTheme> Available
    {
        get
        {
            var served = Current;
            // Served themes first, then table themes the served set lacks: served [a], table [a,
            // b] gives [a (served), b].
            return served is null
                ? BuiltinGatewayThemes.All
                : [.. served.Themes, .. BuiltinGatewayThemes.All.Where(theme => !served.TryGet(theme.Id, out _))];
        }
    }

    /// <summary>
    /// Called after every snapshot reconciliation. A replacement client or a new
    /// mutation-epoch generation starts one fresh connection-scoped resolve and
    /// cancels the old one; otherwise the same attempt is retained.
    /// </summary>
    public void SetConnection(IOperatorGatewayClient? client, string? gatewayId)
    {
        // A client that is not connected counts as none, so a disconnect also supersedes the
        // running resolve.
        var connected = client?.IsConnectedToGateway == true ? client : null;
        var epoch = connected?.SessionMutationConnectionEpoch;
        CancellationTokenSource? superseded;
        int generation;
        CancellationToken connection;
        lock (_gate)
        {
            // Same client, gateway and epoch: keep the attempt already running.
            if (ReferenceEquals(connected, _client) && gatewayId == _gatewayId && epoch == _epoch)
                return;
            _client = connected;
            _gatewayId = gatewayId;
            _epoch = epoch;
            // Bumping the generation makes any earlier resolve's Publish return false.
            generation = ++_generation;
            superseded = _running;
            // No token source while disconnected. Reconcile also returns early because _client is
            // null.
            _running = connected is null ? null : new CancellationTokenSource();
            connection = _running?.Token ?? CancellationToken.None;
            // Reconcile stays idle until this connection's first publish.
            _resolvedThisConnection = false;
        }
        // Outside the lock: a superseded resolve's pending dispatcher continuation
        // must never be able to take the lock back from this method.
        superseded?.Cancel();
        if (connected is not null)
            Pending = ResolveAsync(connected, generation, RequestedIds(_catalog.GatewayBuiltins), connection);
    }

    /// <summary>The compiled table's complete id list, order-preserving.</summary>
    private static IReadOnlyList<string> TableIds => [.. BuiltinGatewayThemes.All.Select(theme => theme.Id)];

    /// <summary>The set this connection asks about, compiled table first.</summary>
    private static IReadOnlyList<string> RequestedIds(
        IReadOnlyList<GatewayThemeDescriptor>? descriptors)
        => [.. TableIds.Concat(descriptors?.Select(descriptor => descriptor.Id) ?? [])
            .Distinct(StringComparer.Ordinal)];

    /// <summary>A cached set only when it covers every requested id.</summary>
    private ServedThemeCacheEntry? Cached(string key, IReadOnlyList<string> ids)
    {
        var hit = Safe(() => _cache.TryLoad(key));
        // Partial coverage is a miss: an entry that attempted [a, b] cannot serve a request for
        // [a, b, c].
        if (hit is null || !ids.All(hit.AttemptedIds.Contains)) return null;
        return hit with
        {
            Descriptors = Descriptors() ?? hit.Descriptors,
        };
    }

    private ImmutableArray<GatewayThemeDescriptor>? Descriptors()
    {
        var catalog = _catalog.GatewayBuiltins;
        // Null means no catalog yet, which differs from an empty catalog.
        return catalog is null ? null : [.. catalog];
    }

    /// <summary>
    /// The single place a resolved set becomes visible or leaves memory: the
    /// generation check and both writes under one lock. A new connection
    /// supersedes an in-flight resolve, so it cannot resurrect an earlier
    /// connection's palettes; the set is saved for the next launch.
    /// </summary>
    private bool Publish(int generation, ServedThemeCacheEntry? entry, string outcome,
        int? reconcileSequence = null)
    {
        var set = entry?.ToSet();
        lock (_gate)
        {
            // A newer Reconcile invalidates an older one's descriptor publish, as a new connection
            // invalidates both.
            if (generation != _generation || (reconcileSequence is { } sequence && sequence != _reconcileSequence))
                return false;
            _entry = entry;
            _current = set;
            _resolvedThisConnection = true;
            // Saving inside the lock keeps cache writes in the same order as publishes.
            if (entry is not null) Save(entry);
        }
        var effective = set is { } s
            ? $"Built-in palettes from the Gateway ({s.Themes.Length} themes, {outcome}, build {s.Key})."
            : $"Built-in palettes from the bundled table: {outcome}.";
        Logger.Info("[Themes] " + effective);
        // Raised outside the lock, so handlers may read Current without deadlock.
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Names and branding tags may arrive after the open-time catalog. Repair
    /// only the changed descriptors over the last complete palette set, and
    /// resolve again only when the catalog asks for ids the set never covered.
    /// </summary>
    private void OnCatalogChanged(object? sender, EventArgs e) => Reconcile();

    private void Reconcile()
    {
        ServedThemeCacheEntry entry;
        IOperatorGatewayClient client;
        int generation;
        int reconcileSequence;
        ImmutableArray<GatewayThemeDescriptor>? descriptors;
        IReadOnlyList<string> ids;
        lock (_gate)
        {
            // Nothing to repair until this connection has published a set.
            if (_client is not { } connectedClient || !_resolvedThisConnection || _entry is null) return;
            client = connectedClient;
            entry = _entry;
            generation = _generation;
            // Taken under the lock, so a later Reconcile call makes this one stale.
            reconcileSequence = ++_reconcileSequence;
        }
        descriptors = Descriptors();
        ids = RequestedIds(descriptors);
        if (!ids.All(entry.AttemptedIds.Contains))
        {
            CancellationToken connection;
            lock (_gate)
            {
                // Re-checked because the lock was released while the catalog was read.
                if (generation != _generation || reconcileSequence != _reconcileSequence || _running is null ||
                    !_resolvedThisConnection) return;
                // Cleared so further Reconcile calls return early until the new resolve publishes.
                _resolvedThisConnection = false;
                connection = _running.Token;
            }
            Pending = ResolveAsync(client, generation, ids, connection);
            return;
        }
        // Order matters: a reordered catalog counts as a change and republishes.
        if (descriptors is not { } next || SameDescriptors(next, entry.Descriptors)) return;
        Publish(generation, entry with { Descriptors = descriptors },
            "names and branding from the Gateway catalog", reconcileSequence);
    }

    private static bool SameDescriptors(ImmutableArray<GatewayThemeDescriptor> next,
        ImmutableArray<GatewayThemeDescriptor>? previous)
        => previous is { } existing && next.Length == existing.Length &&
            next.Zip(existing).All(pair =>
                pair.First.Id == pair.Second.Id && pair.First.Name == pair.Second.Name &&
                pair.First.Description == pair.Second.Description && pair.First.Branding == pair.Second.Branding);

    private void Save(ServedThemeCacheEntry entry)
    {
        try { _cache.Save(entry); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            Logger.Warn($"[Themes] Could not cache the Gateway's built-in palettes ({ex.GetType().Name}).");
        }
    }

    /// <summary>A cache read can be corrupt, truncated or blocked; none of those may end the resolve.</summary>
    private static T? Safe<T>(Func<T?> read) where T : class
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static int TimeoutMs() =>
        int.TryParse(Environment.GetEnvironmentVariable(TimeoutEnvironmentVariable), out var ms) && ms > 0
        ? ms : DefaultTimeoutMs;

    private void RaiseChanged()
    {
        if (_dispatcher.HasThreadAccess) Changed?.Invoke(this, EventArgs.Empty);
        else _dispatcher.TryEnqueue(() => Changed?.Invoke(this, EventArgs.Empty));
    }

    public void Dispose()
    {
        // Unsubscribe first so no new Reconcile starts while shutting down.
        _catalog.Changed -= OnCatalogChanged;
        CancellationTokenSource? running;
        lock (_gate)
        {
            running = _running;
            _running = null;
            // The bump makes every later Publish fail, whichever generation it carries.
            _generation++;
        }
        // Both the in-flight resolve and the catalog snapshot stop; a late
        // dispatched completion cannot select a palette afterwards.
        running?.Cancel();
    }
}
