/*
 * Tracks the themes offered by the connected Gateway and publishes them after the local built-in
 * themes as one option list, plus the Gateway's current theme, built-in descriptors and appearance
 * preferences. SetConnection swaps the client, bumps a generation counter, clears published state
 * when the connection itself changed, and starts a refresh; invalidation events from the current
 * client start further refreshes. Each refresh runs two coalesced workers, one for preferences and
 * one for the catalog, so overlapping requests collapse into a single extra pass. The catalog pass
 * lists themes and publishes the current theme first, then reads custom definitions with bounded
 * concurrency and publishes them; results from an older generation or an older pass are dropped.
 * All shared fields are read and written under one lock, and Changed is raised on the UI
 * dispatcher.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using SelvaVia.Shared;
using SelvaVia.Shared.Themes;
using EvdeVio.Presentation;
using EvdeVio.Services;

namespace EvdeVio.Theming;

/// <summary>The connected Gateway's offered themes, presented as one ordered option list for both
/// UI entry points.</summary>
internal sealed class GatewayThemeCatalog : IGatewayThemeCatalog
{
    /// <summary>
    /// Read by TimeoutMs on every request, so a change to the variable takes effect on the next
    /// call.
    /// </summary>
    internal const string TimeoutEnvironmentVariable = "SELVAVIA_THEME_CATALOG_TIMEOUT_MS";
    internal const int DefaultTimeoutMs = 10_000;

    // A 24-theme Gateway plus its current theme must not create an unbounded protocol burst.
    private const int MaxConcurrentDefinitionReads = 4;

    /// <summary>
    /// Coalescing state for one kind of refresh: Completion is non-null while a worker runs, and
    /// Pending records that another request arrived during that run, so the worker loops once more
    /// instead of a second worker starting. Any number of requests during one run collapse into one
    /// extra pass.
    /// </summary>
    private sealed class RefreshSlot
    {
        public bool Pending;
        public TaskCompletionSource? Completion;
    }

    /// <summary>
    /// Guards every mutable field below; no await and no Changed raise happens while it is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly IUiDispatcher _dispatcher;
    private IOperatorGatewayClient? _client;
    private string? _gatewayId;
    /// <summary>
    /// A new epoch on the same client and Gateway id makes in-flight work stale without clearing
    /// what is already published.
    /// </summary>
    private long? _epoch;
    /// <summary>
    /// _generation increments on every connection change and marks older results stale;
    /// _refreshSequence numbers catalog passes and _appliedSequence holds the highest one applied,
    /// so a slower older pass can't overwrite a newer one within a generation.
    /// </summary>
    private int _generation, _refreshSequence, _appliedSequence;
    /// <summary>
    /// Replaced with fresh slots on each generation so requests for the new connection never join
    /// or extend a worker still running for the old one.
    /// </summary>
    private RefreshSlot _catalogRefresh = new(), _preferencesRefresh = new();
    private IReadOnlyList<GatewayThemeOption> _gatewayOptions = [];
    private GatewayThemeOption? _gatewayCurrent;
    private GatewayAppearancePreferences? _gatewayPreferences;
    /// <summary>
    /// Stays null until a list succeeds on this connection, keeping "not known yet" apart from an
    /// empty list.
    /// </summary>
    private IReadOnlyList<GatewayThemeDescriptor>? _gatewayBuiltins;

    public GatewayThemeCatalog(IUiDispatcher dispatcher) => _dispatcher = dispatcher;

    public event EventHandler? Changed;

    public IReadOnlyList<GatewayThemeDescriptor>? GatewayBuiltins
    {
        get
        {
            lock (_gate)
                return _gatewayBuiltins;
        }
    }

    public GatewayAppearancePreferences? GatewayPreferences
    {
        get
        {
            lock (_gate)
                return _gatewayPreferences;
        }
    }

    /// <summary>
    /// Builds a new list on each call, local built-ins first and then the Gateway's readable custom
    /// themes, so a caller's copy never changes under it.
    /// </summary>
    public IReadOnlyList<GatewayThemeOption> Options
    {
        get
        {
            lock (_gate)
            {
                var options = new List<GatewayThemeOption>();
                options.AddRange(BuiltinOptions);
                options.AddRange(_gatewayOptions);
                return options;
            }
        }
    }

    public GatewayThemeOption? GatewayCurrent
    {
        get
        {
            lock (_gate)
                return _gatewayCurrent;
        }
    }

    /// <summary>
    /// Local built-ins carry no definition and no Gateway id; their modes are copied into a new
    /// array.
    /// </summary>
    private static IEnumerable<GatewayThemeOption> BuiltinOptions =>
        BuiltinGatewayThemes.All.Select(theme => new GatewayThemeOption(new GatewayThemeDescriptor(
            theme.Id,
            theme.Name,
            theme.Description,
            GatewayThemeSource.Builtin,
            [.. theme.Modes.ToArray()],
            null), null, null));

    /// <summary>
    /// Only a client reporting IsConnectedToGateway is kept, so a disconnected client is handled
    /// like null. Example: same client and Gateway id with a new epoch bumps the generation, resets
    /// both slots and refreshes but keeps the published options; a different Gateway id also clears
    /// everything and raises Changed if anything was shown.
    /// </summary>
    public void SetConnection(IOperatorGatewayClient? client, string? gatewayId)
    {
        var connectedClient = client is { IsConnectedToGateway: true } ? client : null;
        var epoch = connectedClient?.SessionMutationConnectionEpoch;
        var surfaceChanged = false;
        IOperatorGatewayClient? previous;
        lock (_gate)
        {
            var sameConnection = ReferenceEquals(connectedClient, _client) && gatewayId == _gatewayId;
            // Nothing at all changed, so no generation bump and no refresh.
            if (sameConnection && epoch == _epoch)
                return;
            previous = _client;
            _client = connectedClient;
            _gatewayId = gatewayId;
            _epoch = epoch;
            ++_generation;
            _catalogRefresh = new();
            _preferencesRefresh = new();
            if (!sameConnection)
            {
                // Changed is raised only when a value that was visible is actually cleared.
                surfaceChanged = _gatewayOptions.Count > 0 || _gatewayCurrent is not null ||
                    _gatewayPreferences is not null || _gatewayBuiltins is not null;
                _gatewayOptions = [];
                _gatewayCurrent = null;
                _gatewayPreferences = null;
                _gatewayBuiltins = null;
            }
        }
        // The handler moves only when the client object changes, so a new epoch or Gateway id on
        // the same client keeps one subscription; this runs outside the lock.
        if (!ReferenceEquals(previous, connectedClient))
        {
            if (previous is not null)
                previous.ThemeCatalogInvalidated -= OnThemeCatalogInvalidated;
            if (connectedClient is not null)
                connectedClient.ThemeCatalogInvalidated += OnThemeCatalogInvalidated;
        }
        if (surfaceChanged)
            RaiseChanged();
        if (connectedClient is not null)
            RefreshAsync();
    }

    private void OnThemeCatalogInvalidated(object? sender, string eventName)
    {
        lock (_gate)
        {
            // Invalidations from a client that has since been replaced are ignored.
            if (!ReferenceEquals(sender, _client))
                return;
        }
        RefreshAsync();
    }

    public Task RefreshAsync()
    {
        int generation; RefreshSlot catalogRefresh, preferencesRefresh;
        // Generation and both slots are taken in one lock step so the two queued refreshes belong
        // to the same connection.
        lock (_gate)
        {
            generation = _generation;
            catalogRefresh = _catalogRefresh;
            preferencesRefresh = _preferencesRefresh;
        }
        // The returned task finishes when both workers finish, including any extra pass they were
        // asked to run.
        return Task.WhenAll(
            QueueRefresh(generation, preferencesRefresh, RefreshPreferencesAsync),
            QueueRefresh(generation, catalogRefresh, RefreshOnceAsync));
    }

    /// <summary>
    /// A stale generation gets a completed task. If a worker already runs in this slot it is marked
    /// pending and its task is returned; otherwise a new completion is stored and a worker starts.
    /// </summary>
    private Task QueueRefresh(
        int generation,
        RefreshSlot slot,
        Func<int, Task<bool>> read)
    {
        TaskCompletionSource completion;
        lock (_gate)
        {
            if (generation != _generation)
                return Task.CompletedTask;
            if (slot.Completion is not null)
            {
                slot.Pending = true;
                return slot.Completion.Task;
            }
            completion = slot.Completion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Faults reach callers through completion, so the worker's own task is discarded.
        _ = RunRefreshesAsync(generation, slot, completion, read);
        return completion.Task;
    }

    private async Task RunRefreshesAsync(
        int generation,
        RefreshSlot slot,
        TaskCompletionSource completion,
        Func<int, Task<bool>> read)
    {
        try
        {
            bool pendingWork;
            do
            {
                var changed = await read(generation).ConfigureAwait(false);
                lock (_gate)
                {
                    // Deciding to stop and clearing Completion happen in the same lock step, so a
                    // later QueueRefresh starts a new worker rather than joining one that is about
                    // to finish.
                    pendingWork = generation == _generation && slot.Pending;
                    slot.Pending = false;
                    if (!pendingWork)
                        slot.Completion = null;
                }
                // Raised after each pass and outside the lock, so handlers may call back into this
                // catalog.
                if (changed)
                    RaiseChanged();
            } while (pendingWork);
            completion.SetResult();
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                // If the failure came from a Changed handler after the slot was released, a newer
                // worker may already own the slot; this check leaves its state alone.
                if (ReferenceEquals(slot.Completion, completion))
                {
                    slot.Completion = null;
                    slot.Pending = false;
                }
            }
            completion.SetException(exception);
        }
    }

    private bool IsCurrent(int generation)
    {
        lock (_gate)
            return generation == _generation;
    }

    /// <summary>
    /// One catalog pass; its sequence number is taken under the lock together with the client, so
    /// the two TryApply calls below are ordered against other passes.
    /// </summary>
    private async Task<bool> RefreshOnceAsync(int generation)
    {
        IOperatorGatewayClient? client;
        string? gatewayId;
        int sequence;
        lock (_gate)
        {
            if (generation != _generation)
                return false;
            client = _client;
            gatewayId = _gatewayId;
            sequence = ++_refreshSequence;
        }
        // An unsupported or disconnected client counts as "no change", not an error.
        if (client is not { IsConnectedToGateway: true } || !Supports(client))
            return false;

        GatewayThemeList list;
        IReadOnlyList<GatewayThemeOption> definitions;
        try
        {
            var listResult = await client.SendWizardRequestAsync(
                "themes.list", new { }, TimeoutMs()).ConfigureAwait(false);
            list = GatewayThemeProtocol.ParseList(listResult);

            IReadOnlyList<GatewayThemeOption> existing;
            lock (_gate)
                existing = _gatewayOptions;
            // The first apply passes options: null, keeping the existing custom options while
            // updating the current theme and built-ins, with the current definition looked up
            // among those existing options. Changed fires right away so the current theme shows
            // before definitions load.
            if (!TryApply(
                generation, sequence, options: null,
                CurrentOption(list, gatewayId, existing), BuiltinDescriptors(list)))
                return false;
            RaiseChanged();
            definitions = await ReadDefinitionsAsync(
                client, list, gatewayId, generation).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A Gateway without the feature, an older protocol, a timeout or a disconnect
            // leaves the local catalog in charge; refresh retries on reconnect/invalidation.
            Logger.Warn(
                $"[Themes] Gateway theme catalog unavailable ({exception.GetType().Name}).");
            return false;
        }

        // Same sequence as the first apply, which TryApply allows. Example: pass 3 applies its
        // list, pass 4 applies its list, then pass 3's definitions arrive; 3 < 4 so they are
        // dropped.
        return TryApply(
            generation, sequence, definitions,
            CurrentOption(list, gatewayId, definitions), BuiltinDescriptors(list));
    }

    /// <summary>
    /// Only the Gateway's own built-in entries, copied into a new list.
    /// </summary>
    private static IReadOnlyList<GatewayThemeDescriptor> BuiltinDescriptors(GatewayThemeList list)
    {
        var descriptors = new List<GatewayThemeDescriptor>();
        descriptors.AddRange(
            list.Themes.Where(descriptor => descriptor.Source == GatewayThemeSource.Builtin));
        return descriptors;
    }

    private bool TryApply(
        int generation,
        int sequence,
        IReadOnlyList<GatewayThemeOption>? options,
        GatewayThemeOption? current,
        IReadOnlyList<GatewayThemeDescriptor> builtins)
    {
        lock (_gate)
        {
            // An equal sequence is allowed so one pass can apply its list and later its
            // definitions.
            if (generation != _generation || sequence < _appliedSequence)
                return false;
            _appliedSequence = sequence;
            if (options is not null)
                _gatewayOptions = options;
            _gatewayCurrent = current;
            _gatewayBuiltins = builtins;
        }
        return true;
    }

    /// <summary>
    /// Preferences have no sequence; comparing with the stored value keeps Changed quiet when the
    /// read returns the same thing. A null read replacing a stored value counts as a change.
    /// </summary>
    private async Task<bool> RefreshPreferencesAsync(int generation)
    {
        IOperatorGatewayClient? client;
        lock (_gate)
            client = generation == _generation ? _client : null;
        if (client is not { IsConnectedToGateway: true } || !Supports(client))
            return false;

        var preferences = await ReadPreferencesAsync(client).ConfigureAwait(false);
        lock (_gate)
        {
            if (generation != _generation || Equals(preferences, _gatewayPreferences))
                return false;
            _gatewayPreferences = preferences;
            return true;
        }
    }

    /// <summary>
    /// Returns null when the method isn't advertised, the reply doesn't parse, or the request
    /// fails; failures are logged and never thrown.
    /// </summary>
    private static async Task<GatewayAppearancePreferences?> ReadPreferencesAsync(
        IOperatorGatewayClient client)
    {
        if (!client.AdvertisedServerMethods.Contains(
            "users.prefs.get", StringComparer.Ordinal))
            return null;
        try
        {
            var result = await client.SendWizardRequestAsync(
                "users.prefs.get",
                GatewayAppearancePreferences.Request,
                TimeoutMs()).ConfigureAwait(false);
            if (GatewayAppearancePreferences.TryParse(result, out var preferences))
                return preferences;
            Logger.Info("[Themes] The Gateway has no profile preferences for this connection.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Logger.Warn(
                $"[Themes] Gateway appearance preferences unavailable ({exception.GetType().Name}).");
        }
        return null;
    }

    /// <summary>
    /// Requires the themes.list method and at least one of the three operator scopes, each matched
    /// exactly.
    /// </summary>
    internal static bool Supports(IOperatorGatewayClient client) =>
        client.AdvertisedServerMethods.Contains("themes.list", StringComparer.Ordinal) &&
        client.GrantedOperatorScopes.Any(scope =>
            scope is "operator.admin" or "operator.read" or "operator.write");

    /// <summary>
    /// Gateway built-ins are skipped. Each read waits for one of the semaphore slots and checks the
    /// generation after acquiring, so reads queued behind a reconnect are skipped. Null results are
    /// dropped and list order is kept; the semaphore is disposed only after all reads have released
    /// it.
    /// </summary>
    private async Task<IReadOnlyList<GatewayThemeOption>> ReadDefinitionsAsync(
        IOperatorGatewayClient client,
        GatewayThemeList list,
        string gatewayId,
        int generation)
    {
        var timeout = TimeoutMs();
        using var slots = new SemaphoreSlim(MaxConcurrentDefinitionReads);
        var reads = list.Themes.Where(descriptor => descriptor.Source != GatewayThemeSource.Builtin)
            .Select(async descriptor =>
            {
                await slots.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (!IsCurrent(generation))
                        return null;
                    return await ReadDefinitionAsync(
                        client, descriptor, gatewayId, timeout).ConfigureAwait(false);
                }
                finally
                {
                    slots.Release();
                }
            });
        var definitions = new List<GatewayThemeOption>();
        definitions.AddRange((await Task.WhenAll(reads).ConfigureAwait(false))
            .OfType<GatewayThemeOption>());
        return definitions;
    }

    private static async Task<GatewayThemeOption?> ReadDefinitionAsync(
        IOperatorGatewayClient client,
        GatewayThemeDescriptor descriptor,
        string gatewayId,
        int timeout)
    {
        JsonElement definitionResult;
        try
        {
            definitionResult = await client.SendWizardRequestAsync(
                "themes.get", new { id = descriptor.Id }, timeout).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException && client.IsConnectedToGateway)
        {
            Logger.Warn(
                $"[Themes] Skipped a Gateway theme whose definition could not be read ({exception.GetType().Name}).");
            return null;
        }
        try
        {
            // The response must name the requested id and carry a definition.
            if (!GatewayThemeProtocol.TryParseGet(definitionResult, out var responseDescriptor, out var definition) ||
                responseDescriptor.Id != descriptor.Id || definition is null)
            {
                // A Gateway ignores the requested id only on a contract bug; drop that theme rather
                // than naming its palette after another theme.
                return null;
            }
            // The palette is resolved against the descriptor and only a readable result is
            // offered; anything else falls through to the contrast warning.
            var resolved = ThemePaletteExpander.Resolve(descriptor, definition);
            if (ThemeLegibility.IsReadable(resolved))
                return new GatewayThemeOption(descriptor, definition, gatewayId);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Logger.Warn(
                $"[Themes] Skipped a Gateway theme whose definition could not be parsed ({exception.GetType().Name}).");
            return null;
        }
        Logger.Warn(
            "[Themes] Skipped a Gateway theme whose text contrast is below 3:1.");
        return null;
    }

    /// <summary>
    /// A Gateway built-in current theme carries no definition. A custom one prefers the definition
    /// inlined in the list, then the one from a matching offered option, and otherwise is returned
    /// without a definition.
    /// </summary>
    private static GatewayThemeOption? CurrentOption(
        GatewayThemeList list,
        string gatewayId,
        IEnumerable<GatewayThemeOption> offered)
    {
        var selected = list.Current;
        if (selected is null)
            return null;
        GatewayThemeDefinition? definition = null;
        if (selected.Source != GatewayThemeSource.Builtin)
        {
            definition = list.CurrentDefinition;
            if (definition is null)
            {
                if (offered.FirstOrDefault(option => option.Id == selected.Id) is { } matched)
                    definition = matched.Definition;
            }
        }
        return new GatewayThemeOption(selected, definition, gatewayId);
    }

    /// <summary>
    /// Example: "2500" gives 2500; unset, "abc", "0" or "-1" gives 10000.
    /// </summary>
    private static int TimeoutMs() =>
        int.TryParse(Environment.GetEnvironmentVariable(TimeoutEnvironmentVariable), out var ms) &&
        ms > 0
            ? ms
            : DefaultTimeoutMs;

    /// <summary>
    /// Handlers always run on the UI thread: directly when already there, otherwise queued through
    /// the dispatcher.
    /// </summary>
    private void RaiseChanged()
    {
        if (_dispatcher.HasThreadAccess)
            Changed?.Invoke(this, EventArgs.Empty);
        else
            _dispatcher.TryEnqueue(() => Changed?.Invoke(this, EventArgs.Empty));
    }
}
