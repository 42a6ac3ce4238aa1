/*
 * Builds the list of default-model choices for a page from the gateway's current state, adds one
 * local AI entry when a managed install and a local route exist, and writes the user's pick back
 * through the gateway. Activate subscribes to change events from the gateway, the local AI runtime
 * and the gateway source, then starts a refresh. Each of those events goes through ApplyOnUiThread
 * into Recompute, which rebuilds the options and the current and selected ids and raises a blanket
 * property change. ApplyAsync takes either a local-AI path or a cloud path; either path can start
 * or stop the local runtime before writing config through a gateway write handle. Deactivate or
 * Dispose detaches the handlers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelvaVia.Chat;
using SelvaVia.Connection.LocalAi;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

internal sealed class DefaultModelPageViewModel : INavigationAware, IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// Option id of the synthetic local AI entry; OpenLocalAi also uses it as a navigation target.
    /// </summary>
    public const string LocalAiOptionId = "local-ai";
    /// <summary>
    /// Model ids with this prefix, matched case-insensitively, count as the local AI primary: they
    /// are left out of the regular list and map to LocalAiOptionId.
    /// </summary>
    private const string LocalAiPrimaryPrefix = "llamacpp/";

    private readonly IDefaultModelGatewayService _gateway;
    private readonly IPermissionsPageRuntimeSource _gatewaySource;
    private readonly ILocalAiRuntime _localAi;
    private readonly IAppCommands _commands;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Gateway state snapshot; only Recompute replaces it, and the apply paths read it.
    /// </summary>
    private DefaultModelGatewayState _state = DefaultModelGatewayState.Disconnected;
    private IReadOnlyList<DefaultModelOption> _options = [];
    /// <summary>
    /// Id of the option that matches the gateway's effective model, or null when none does.
    /// </summary>
    private string? _currentOptionId;
    /// <summary>
    /// The user's pick; Recompute resets it to the current option when it is null or no longer
    /// listed.
    /// </summary>
    private string? _selectedOptionId;
    private bool _isApplying;
    private string? _error;
    /// <summary>
    /// Set after a successful apply; cleared when the selection changes or a new apply starts.
    /// </summary>
    private bool _statusApplied;
    /// <summary>
    /// Keeps handlers from being attached twice when Activate is called more than once.
    /// </summary>
    private bool _subscribed;
    private bool _disposed;

    public DefaultModelPageViewModel(
        IDefaultModelGatewayService gateway,
        IPermissionsPageRuntimeSource gatewaySource,
        ILocalAiRuntime localAi,
        IAppCommands commands,
        IUiDispatcher dispatcher,
        IModelProviderGatewayService providers)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _gatewaySource = gatewaySource ?? throw new ArgumentNullException(nameof(gatewaySource));
        _localAi = localAi ?? throw new ArgumentNullException(nameof(localAi));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        ArgumentNullException.ThrowIfNull(providers);
        // The provider setup gets a lazy sequence over whatever _state holds when it enumerates,
        // so it follows later recomputes.
        Providers = new ModelProviderSetupViewModel(
            providers,
            () => _state.Models.Select(model => model.Provider).OfType<string>(),
            ModelProviderSetupViewModel.DefaultLoginPollInterval);
        // Any change inside the provider view model is re-raised as a change of the Providers
        // property.
        Providers.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Providers));
        // Builds an initial option list before activation; no events are subscribed yet.
        Recompute();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal bool IsActive { get; private set; }
    public ModelProviderSetupViewModel Providers { get; }
    public IReadOnlyList<DefaultModelOption> Options => _options;
    public string? CurrentOptionId => _currentOptionId;
    public bool IsConnected => _state.IsConnected;
    public bool CanWrite => _state.CanWriteConfig;
    public bool IsApplying => _isApplying;
    public string? Error => _error;
    public bool StatusApplied => _statusApplied;

    /// <summary>
    /// Requires a connected, writable gateway, no apply in progress, and a selection that differs
    /// from the current option. That option must also be listed and not need auth. Selecting an
    /// option with RequiresAuth true, or an id missing from _options, gives false.
    /// </summary>
    public bool CanApply => IsConnected
        && CanWrite
        && !_isApplying
        && _selectedOptionId is not null
        && !string.Equals(_selectedOptionId, _currentOptionId, StringComparison.Ordinal)
        && _options.FirstOrDefault(option => option.Id == _selectedOptionId) is { RequiresAuth: false };

    public string? SelectedOptionId
    {
        get => _selectedOptionId;
        set
        {
            if (string.Equals(_selectedOptionId, value, StringComparison.Ordinal))
            {
                return;
            }
            _selectedOptionId = value;
            _statusApplied = false;
            _error = null;
            // A null name signals that every property may have changed, so CanApply, Error and
            // StatusApplied refresh together.
            OnPropertyChanged(null);
        }
    }

    public void Activate(object? parameter)
    {
        // Activating after Dispose throws.
        ObjectDisposedException.ThrowIf(_disposed, this);
        IsActive = true;
        if (!_subscribed)
        {
            _gateway.Changed += OnSourceChanged;
            _localAi.StateChanged += OnLocalAiChanged;
            _gatewaySource.Changed += OnGatewaySourceChanged;
            _subscribed = true;
        }
        // Recompute first so cached state shows at once; Refresh then asks for fresh gateway state
        // in the background.
        Recompute();
        Refresh();
    }

    public void Deactivate()
    {
        if (_subscribed)
        {
            _gateway.Changed -= OnSourceChanged;
            _localAi.StateChanged -= OnLocalAiChanged;
            _gatewaySource.Changed -= OnGatewaySourceChanged;
            _subscribed = false;
        }
        // Provider setup is deactivated even when no subscription was held.
        Providers.Deactivate();
        IsActive = false;
    }

    public void Refresh()
    {
        // Fire-and-forget; RefreshCoreAsync logs and swallows the expected failure types.
        _ = RefreshCoreAsync();
        Providers.LoadCatalogAsync();
    }

    public void OpenConnection() => _commands.Navigate("connection");
    public void OpenLocalAi() => _commands.Navigate(LocalAiOptionId);

    public async Task<bool> ApplyAsync()
    {
        // Returns false without touching any status field when the preconditions above fail.
        if (!CanApply)
        {
            return false;
        }

        _isApplying = true;
        _error = null;
        _statusApplied = false;
        OnPropertyChanged(nameof(IsApplying));
        OnPropertyChanged(nameof(CanApply));
        try
        {
            // One write handle per apply, passed to whichever branch performs the change.
            IDefaultModelGatewayWrite write = _gateway.BeginWrite();
            if (_selectedOptionId == LocalAiOptionId)
            {
                if (!await UseLocalAiAsync(write))
                {
                    // The helpers set _error before returning false; finally still runs, and this
                    // return value stands.
                    return false;
                }
            }
            else if (_selectedOptionId is not null && !await UseCloudModelAsync(_selectedOptionId, write))
            {
                return false;
            }
            // Reached only when the chosen branch succeeded.
            _statusApplied = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            _error = ex.Message;
        }
        finally
        {
            _isApplying = false;
            // Rebuild from the gateway only while it is still the source in the current snapshot;
            // otherwise just raise a blanket change so IsApplying and CanApply update.
            if (ReferenceEquals(_gatewaySource.Snapshot.Source, _gateway))
            {
                Recompute();
            }
            else
            {
                OnPropertyChanged(null);
            }
        }
        // True only when the try finished without a caught exception; the early returns above
        // already yielded false.
        return _error is null;
    }

    private async Task<bool> UseLocalAiAsync(IDefaultModelGatewayWrite write)
    {
        var primaryModel = _state.PrimaryModel;
        // Parses as null || (!local && valid). A null primary is passed on as the fallback, and so
        // is a non-local id that passes the fallback check; a local AI primary or an id that fails
        // the check is skipped.
        if (primaryModel is null || !IsLocalAiPrimary(primaryModel) && IsValidFallback(primaryModel))
        {
            await _localAi.SetGatewayFallbackModelAsync(primaryModel, default);
        }
        // Success needs the runtime to report Owned with no pending route resolution; the gateway
        // is refreshed either way.
        var snapshot = await _localAi.EnsureStartedAsync();
        await _gateway.RefreshAsync();
        if (snapshot.State != LocalAiRuntimeState.Owned || snapshot.GatewayRouteRequiresResolution)
        {
            _error = snapshot.Detail ?? "Local AI could not start.";
            return false;
        }
        await ClearDefaultAgentModelAsync(write);
        return true;
    }

    private async Task ClearDefaultAgentModelAsync(IDefaultModelGatewayWrite write)
    {
        // The agent default model is cleared only when the state shows one set.
        if (_state.DefaultAgentModel is not null)
        {
            await write.ClearDefaultAgentModelAsync();
        }
    }

    private async Task<bool> UseCloudModelAsync(string modelRef, IDefaultModelGatewayWrite write)
    {
        // The local route counts when the gateway reports it and either the local receipt owns the
        // gateway or a managed install exists.
        var localReceiptRouteAvailable = _state.LocalAiRouteAvailable
            && (_state.LocalAiReceiptOwnsGateway || LocalAiRuntimePresentation.HasManagedInstall(_localAi.Snapshot));
        // While a local route is in play, the cloud id must pass the fallback check, because it is
        // handed to local AI.
        if (localReceiptRouteAvailable && !IsValidFallback(modelRef))
        {
            _error = "Local AI can only hand the Gateway back to a provider/model id with a single slash. Choose a different model.";
            return false;
        }
        // Handback case: this app owns a running local AI and the gateway primary is the local
        // model. The cloud id becomes the fallback and the runtime is stopped; success means the
        // runtime reports Installed with no pending route resolution.
        if (localReceiptRouteAvailable
            && _localAi.Snapshot is { State: LocalAiRuntimeState.Owned, Ownership: LocalAiOwnership.OwnedByThisApp }
            && _state.PrimaryModel is { } currentModel && IsLocalAiPrimary(currentModel))
        {
            await _localAi.SetGatewayFallbackModelAsync(modelRef, default);
            var snapshot = await _localAi.StopAsync(default);
            await _gateway.RefreshAsync();
            if (snapshot.State != LocalAiRuntimeState.Installed || snapshot.GatewayRouteRequiresResolution)
            {
                _error = snapshot.Detail ?? "Local AI could not hand the Gateway back.";
                return false;
            }
            await ClearDefaultAgentModelAsync(write);
        }
        else
        {
            if (localReceiptRouteAvailable)
            {
                // The local route is present but there is no handback: the runtime is given the id
                // as primary and fallback, along with a callback that writes it as primary through
                // the write handle.
                await _localAi.SetGatewayPrimaryAndFallbackModelAsync(
                    modelRef,
                    _ => write.SetPrimaryModelAsync(modelRef));
            }
            else
            {
                // No local route: a plain primary-model write.
                await write.SetPrimaryModelAsync(modelRef);
            }
        }
        return true;
    }

    /// <summary>
    /// Case-insensitive, so "LLAMACPP/x" matches as well.
    /// </summary>
    private static bool IsLocalAiPrimary(string model) =>
        model.StartsWith(LocalAiPrimaryPrefix, StringComparison.OrdinalIgnoreCase);

    private static bool IsValidFallback(string model)
    {
        // Only InvalidDataException from the policy counts as invalid; any other exception escapes
        // to the caller.
        try { LocalAiGatewayModelPolicy.ValidateFallbackModel(model); return true; }
        catch (InvalidDataException) { return false; }
    }

    private async Task RefreshCoreAsync()
    {
        // Expected failure types are logged as warnings and swallowed, because Refresh discards
        // this task.
        try { await _gateway.RefreshAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            Logger.Warn($"Default model refresh failed: {ex.Message}");
        }
    }

    private void Recompute()
    {
        _state = _gateway.Current;
        // Drops entries that are not selectable and local AI primaries; local AI appears only as
        // the single synthetic entry added below.
        var select = _state.Models
            .Where(choice => choice.IsSelectable && !IsLocalAiPrimary(choice.SelectionId))
            .ToArray();
        var options = new List<DefaultModelOption>();
        options.AddRange(select.Select(choice => new DefaultModelOption(
            choice.SelectionId,
            choice.DisplayName,
            string.IsNullOrWhiteSpace(choice.Provider) ? null : ChatModelLabels.FormatProviderName(choice.Provider),
            IsLocalAi: false,
            choice.RequiresAuth)));
        // Unlike UseCloudModelAsync, the managed install is required here; receipt ownership of
        // the gateway alone does not add the option.
        var localReceiptRouteAvailable = LocalAiRuntimePresentation.HasManagedInstall(_localAi.Snapshot)
            && _state.LocalAiRouteAvailable;
        if (localReceiptRouteAvailable)
        {
            options.Add(new DefaultModelOption(
                LocalAiOptionId,
                _localAi.Snapshot.ModelId ?? string.Empty,
                null,
                IsLocalAi: true,
                RequiresAuth: false));
        }

        var previousCurrent = _currentOptionId;
        var effective = _state.EffectiveModel;
        if (effective is not null && IsLocalAiPrimary(effective))
        {
            // An effective local primary maps to the local option only when that option is listed;
            // otherwise nothing is current.
            _currentOptionId = localReceiptRouteAvailable ? LocalAiOptionId : null;
        }
        else if (effective is not null)
        {
            // Resolves the effective model against the selectable choices, falling back to the raw
            // id. If the resolved id is not listed, a placeholder with the raw effective id goes
            // first. Trace: effective "a" resolves to "b", which is not listed, so "a" is
            // inserted; "b" is still absent, so current becomes "a".
            var resolved = ChatModelChoice.ResolveSelectionId(effective, null, select) ?? effective;
            if (!options.Any(option => option.Id == resolved))
            {
                options.Insert(0, new DefaultModelOption(effective, effective, null, IsLocalAi: false, RequiresAuth: false));
            }
            _currentOptionId = options.Any(option => option.Id == resolved) ? resolved : effective;
        }
        else
        {
            _currentOptionId = null;
        }

        // Swaps in the new list only when the current id changed or the contents differ; otherwise
        // the existing list instance is kept.
        if (!string.Equals(previousCurrent, _currentOptionId, StringComparison.Ordinal)
            || !_options.SequenceEqual(options))
        {
            _options = options;
        }
        // The selection survives a recompute while it is still listed; otherwise it snaps to the
        // current option, which may be null.
        if (_selectedOptionId is null || _options.All(option => option.Id != _selectedOptionId))
        {
            _selectedOptionId = _currentOptionId;
        }
        // Provider capabilities are updated from the new state before the blanket notification.
        Providers.UpdateCapabilities();
        OnPropertyChanged(null);
    }

    private void OnSourceChanged(object? sender, EventArgs e) => ApplyOnUiThread(Recompute);

    private void OnLocalAiChanged(object? sender, LocalAiRuntimeSnapshotChangedEventArgs e) =>
        ApplyOnUiThread(Recompute);

    private void OnGatewaySourceChanged(object? sender, PermissionsRuntimeSourceChangedEventArgs e) =>
        ApplyOnUiThread(Recompute);

    /// <summary>
    /// Events can arrive on any thread, so the action runs inline on the UI thread or is queued to
    /// it. The disposed and active check is repeated inside the queued callback, so an event that
    /// lands after Deactivate is dropped.
    /// </summary>
    private void ApplyOnUiThread(Action action)
    {
        if (_disposed || !IsActive)
        {
            return;
        }
        if (_dispatcher.HasThreadAccess)
        {
            action();
        }
        else
        {
            _dispatcher.TryEnqueue(() =>
            {
                if (!_disposed && IsActive)
                {
                    action();
                }
            });
        }
    }

    /// <summary>
    /// Idempotent; detaches handlers through Deactivate, after which Activate throws.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        Deactivate();
        _disposed = true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
