/*
 * Drives model-provider setup through a gateway service. It mirrors the service's capabilities,
 * loads a provider catalog, saves API keys, adds custom providers, and runs an interactive sign-in
 * wizard. Each state change ends in one PropertyChanged event with a null property name, so
 * bindings re-read every property. Catalog loads carry a generation number, so a response that
 * arrives after a newer load or a capability loss is dropped. A sign-in session lives in _login.
 * Every async step checks that the session is still the same reference before it touches state,
 * and steps owned by the gateway are polled until a client step appears, the session ends, or it
 * times out.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SelvaVia.SetupEngine;

namespace EvdeVio.Presentation;

internal sealed class ModelProviderSetupViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Public default for callers. The constructor does not apply it and uses whatever interval it
    /// is given.
    /// </summary>
    public static readonly TimeSpan DefaultLoginPollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Measured by _loginClock from the start of a sign-in and checked only inside the poll loop,
    /// so a session waiting on a client answer never times out.
    /// </summary>
    private static readonly TimeSpan LoginSessionTimeout = TimeSpan.FromMinutes(25);
    /// <summary>
    /// Any step whose type is not in this list, compared ordinally, makes ApplyLoginResult fail the
    /// session with UnsupportedStep.
    /// </summary>
    private static readonly string[] SupportedStepTypes = ["note", "text", "select", "multiselect", "confirm", "progress", "action"];

    private readonly IModelProviderGatewayService _service;
    /// <summary>
    /// Called on every custom-provider add. It supplies ids beyond the catalog for the collision
    /// check.
    /// </summary>
    private readonly Func<IEnumerable<string>> _knownProviderIds;
    private readonly TimeSpan _loginPollInterval;
    /// <summary>
    /// Incremented by each catalog load and when gateway providers become unavailable. A load whose
    /// captured value no longer matches discards its result.
    /// </summary>
    private long _catalogGeneration;
    /// <summary>
    /// Null when no sign-in is running. Async continuations compare against this field by reference
    /// so that results for a replaced or ended session are ignored.
    /// </summary>
    private IModelProviderLogin? _login;
    private string? _selectedProviderId;
    private string? _selectedLoginOptionId;
    /// <summary>
    /// Restarted when a sign-in begins and reset when it ends.
    /// </summary>
    private readonly Stopwatch _loginClock = new();

    public ModelProviderSetupViewModel(
        IModelProviderGatewayService service,
        Func<IEnumerable<string>> knownProviderIds,
        TimeSpan loginPollInterval)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _knownProviderIds = knownProviderIds ?? throw new ArgumentNullException(nameof(knownProviderIds));
        _loginPollInterval = loginPollInterval;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ModelProviderCapabilities Capabilities { get; private set; } = ModelProviderCapabilities.None;
    public IReadOnlyList<ModelProviderCatalogEntry> Catalog { get; private set; } = [];
    public ModelProviderCatalogState CatalogState { get; private set; }
    public string? CatalogErrorDetail { get; private set; }
    public string? SelectedProviderId
    {
        get => _selectedProviderId;
        set
        {
            if (string.Equals(_selectedProviderId, value, StringComparison.Ordinal)) return;
            _selectedProviderId = value;
            // A new provider selects its first login option, or null when it has none or sign-in
            // is unavailable, and clears any status message.
            SelectedLoginOptionId = LoginOptions.FirstOrDefault()?.Id;
            ClearStatus();
            Notify();
        }
    }
    /// <summary>
    /// Looked up by ordinal id on every read. It is null when the selected id is absent from the
    /// current catalog.
    /// </summary>
    public ModelProviderCatalogEntry? SelectedProvider =>
        Catalog.FirstOrDefault(entry => string.Equals(entry.Provider, _selectedProviderId, StringComparison.Ordinal));
    /// <summary>
    /// Empty whenever sign-in is not allowed, even if the provider lists options.
    /// </summary>
    public IReadOnlyList<ModelProviderLoginOption> LoginOptions =>
        Capabilities.CanSignIn ? SelectedProvider?.LoginOptions ?? [] : [];
    public string? SelectedLoginOptionId
    {
        get => _selectedLoginOptionId;
        set
        {
            if (string.Equals(_selectedLoginOptionId, value, StringComparison.Ordinal)) return;
            _selectedLoginOptionId = value;
            Notify();
        }
    }
    public bool IsBusy { get; private set; }
    public ModelProviderStatus Status { get; private set; }
    public string? StatusSubject { get; private set; }
    public string? StatusDetail { get; private set; }
    public CustomProviderValidationError ValidationError { get; private set; }
    public bool CanSaveApiKey => !IsBusy && !LoginActive && Capabilities.CanSetApiKey && SelectedProvider?.ApiKeySupported == true;
    /// <summary>
    /// The selected option id must belong to the current provider's options, so an id left stale by
    /// a catalog refresh disables sign-in.
    /// </summary>
    public bool CanStartLogin => !IsBusy && !LoginActive && Capabilities.CanSignIn && LoginOptions.Any(option => option.Id == _selectedLoginOptionId);
    public bool CanAddCustom => !IsBusy && !LoginActive && Capabilities.CanAddCustom;
    public bool LoginActive { get; private set; }
    public string? LoginTitle { get; private set; }
    public GatewayAiSetupWizardStep? LoginStep { get; private set; }
    public GatewayAiSetupPhase LoginPhase { get; private set; }
    public bool LoginBusy { get; private set; }
    public bool LoginCancelling { get; private set; }
    public ModelProviderLoginError LoginError { get; private set; }
    public string? LoginErrorDetail { get; private set; }

    public void UpdateCapabilities()
    {
        // A session the service no longer treats as current is ended as interrupted before
        // capabilities are compared.
        var retired = _login is { IsCurrent: false };
        if (retired)
            RetireLogin();

        var previous = Capabilities;
        var capabilities = _service.Capabilities;
        // With unchanged capabilities, a notification is needed only if retiring a session changed
        // login state.
        if (previous == capabilities)
        {
            if (retired)
                Notify();
            return;
        }
        Capabilities = capabilities;

        // Bumping the generation here makes any in-flight load drop its result instead of
        // refilling the cleared catalog.
        if (!capabilities.CanUseGatewayProviders)
        {
            _catalogGeneration++;
            Catalog = [];
            CatalogState = ModelProviderCatalogState.Unavailable;
            CatalogErrorDetail = null;
        }

        Notify();
        // Only the change from unavailable to available starts a load. The load is not awaited.
        if (!previous.CanUseGatewayProviders && capabilities.CanUseGatewayProviders)
            _ = LoadCatalogAsync();
    }

    public void Deactivate()
    {
        // Not awaited. CancelLoginQuietlyAsync swallows the expected failures.
        if (_login is not null) _ = CancelLoginQuietlyAsync();
    }

    public async Task LoadCatalogAsync()
    {
        if (!Capabilities.CanUseGatewayProviders)
        {
            CatalogState = ModelProviderCatalogState.Unavailable;
            Notify();
            return;
        }
        // Captured so that the checks after the await can tell whether a newer load or a
        // capability loss has happened.
        var generation = ++_catalogGeneration;
        CatalogState = ModelProviderCatalogState.Loading;
        CatalogErrorDetail = null;
        Notify();
        try
        {
            var loaded = await _service.LoadCatalogAsync();
            // A stale result returns without notifying, leaving the newer operation's state in
            // place.
            if (generation != _catalogGeneration) return;
            // The existing list instance is kept when the contents match, so Catalog only changes
            // on a real difference.
            if (!CatalogEquals(Catalog, loaded))
                Catalog = loaded;
            CatalogState = Catalog.Count == 0
                ? ModelProviderCatalogState.Empty : ModelProviderCatalogState.Loaded;
            // The selection is repaired through the fields, not the setters, so status is not
            // cleared and the single Notify below covers it. For example, if the selected provider
            // vanished from the new catalog, the first entry and its first option are selected.
            if (SelectedProvider is null)
            {
                _selectedProviderId = Catalog.FirstOrDefault()?.Provider;
                _selectedLoginOptionId = LoginOptions.FirstOrDefault()?.Id;
            }
            else if (!LoginOptions.Any(option => option.Id == _selectedLoginOptionId))
            {
                _selectedLoginOptionId = LoginOptions.FirstOrDefault()?.Id;
            }
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // A failure from a stale load is ignored like a stale success.
            if (generation != _catalogGeneration) return;
            CatalogState = ModelProviderCatalogState.Failed;
            CatalogErrorDetail = ex.Message;
        }
        Notify();
    }

    public async Task<bool> SaveApiKeyAsync(string apiKey)
    {
        // A null or all-whitespace key returns false without calling the service.
        var key = apiKey?.Trim() ?? string.Empty;
        if (!CanSaveApiKey || key.Length == 0 || SelectedProvider is not { } provider)
            return false;
        // BeginOperation sets IsBusy, which turns off every Can* guard until the finally block
        // clears it.
        BeginOperation();
        try
        {
            // The service's reply becomes the status detail. A blank reply turns into null in
            // SetStatus.
            var detail = await _service.SetApiKeyAsync(provider.Provider, key);
            SetStatus(ModelProviderStatus.ApiKeySaved, provider.DisplayName, detail);
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            SetStatus(ModelProviderStatus.RequestFailed, provider.DisplayName, ex.Message);
            return false;
        }
        finally { IsBusy = false; Notify(); }
        // Refresh the catalog after a successful save. Its own failure is
        // reflected in the catalog state and does not turn the save into a
        // reported request failure.
        await LoadCatalogAsync();
        return true;
    }

    public async Task<bool> AddCustomProviderAsync(
        string providerId,
        string baseUrl,
        string? api,
        string? apiKey,
        string? modelIdsText)
    {
        if (!CanAddCustom) return false;
        // Trim before validating, so the collision check below matches what is
        // ultimately sent and no padded whitespace reaches the provider ids.
        var draft = new CustomModelProviderDraft(
            (providerId ?? string.Empty).Trim(),
            (baseUrl ?? string.Empty).Trim(),
            api,
            string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim(),
            ModelProviderWire.ParseModelIds(modelIdsText));
        // Catalog ids plus the externally known ids, enumerated lazily inside Validate.
        var knownProviderIds = Catalog
            .Select(entry => entry.Provider)
            .Concat(_knownProviderIds());
        var error = ModelProviderWire.Validate(draft, knownProviderIds);
        // A local validation failure returns before BeginOperation, so IsBusy is never set.
        if (error != CustomProviderValidationError.None)
        {
            SetInvalid(error);
            Notify();
            return false;
        }
        BeginOperation();
        try
        {
            await _service.AddCustomProviderAsync(draft);
            // Unlike an API key save, a successful add does not reload the catalog.
            SetStatus(ModelProviderStatus.CustomProviderAdded, draft.ProviderId, null);
            return true;
        }
        catch (ModelProviderValidationException ex)
        {
            // A rejection from the service maps to the same Invalid status as a local validation
            // failure.
            SetInvalid(ex.Error);
            return false;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            SetStatus(ModelProviderStatus.RequestFailed, draft.ProviderId, ex.Message);
            return false;
        }
        finally { IsBusy = false; Notify(); }
    }

    public async Task StartLoginAsync()
    {
        if (!CanStartLogin) return;
        var option = LoginOptions.FirstOrDefault(o => o.Id == _selectedLoginOptionId);
        if (option is null) return;
        IModelProviderLogin login;
        // If BeginLogin fails, no session exists. The failure is reported with the option label as
        // its subject.
        try { login = _service.BeginLogin(); }
        catch (Exception ex) when (IsExpected(ex))
        {
            SetStatus(ModelProviderStatus.RequestFailed, option.Label, ex.Message);
            Notify();
            return;
        }
        _login = login;
        _loginClock.Restart();
        ClearStatus();
        LoginActive = true;
        LoginTitle = option.Label;
        LoginStep = null;
        LoginBusy = true;
        // Failed is the in-flight phase. Because SubmitLoginAnswerAsync requires Waiting, answers
        // are blocked until ApplyLoginResult sets Waiting again.
        LoginPhase = GatewayAiSetupPhase.Failed;
        ClearLoginError();
        Notify();
        await RunLoginRequestAsync(login, () => login.StartAsync(option.Id));
        // Polling continues only while the first result leaves a gateway-owned step waiting.
        await PollGatewayStepsAsync(login);
    }

    public async Task SubmitLoginAnswerAsync(string stepId, JsonElement? value)
    {
        // An answer is accepted only for the step currently shown, while it waits and nothing is
        // in flight, and only for client-executed steps. Progress and gateway steps advance by
        // polling.
        if (_login is not { } login || LoginBusy || LoginPhase != GatewayAiSetupPhase.Waiting ||
            LoginStep is not { } step || step.Id != stepId || step.Type == "progress" ||
            step.Executor == "gateway")
            return;
        if (!login.IsCurrent)
        {
            RetireLogin();
            Notify();
            return;
        }
        LoginBusy = true;
        LoginPhase = GatewayAiSetupPhase.Failed;
        ClearLoginError();
        Notify();
        await RunLoginRequestAsync(login, () => login.NextAsync(stepId, value));
        await PollGatewayStepsAsync(login);
    }

    /// <summary>
    /// Re-fetches the current step with a null answer. Unlike a submit, it leaves LoginPhase
    /// unchanged while the request runs.
    /// </summary>
    public async Task RefreshLoginAsync()
    {
        if (_login is not { } login || LoginBusy) return;
        if (!login.IsCurrent)
        {
            RetireLogin();
            Notify();
            return;
        }
        LoginBusy = true;
        ClearLoginError();
        Notify();
        await RunLoginRequestAsync(login, () => login.NextAsync(null, null));
        await PollGatewayStepsAsync(login);
    }

    public async Task CancelLoginAsync()
    {
        // LoginCancelling blocks re-entry. Cancelling is still allowed while a request or poll is
        // busy.
        if (_login is not { } login || LoginCancelling) return;
        if (!login.IsCurrent)
        {
            RetireLogin();
            Notify();
            return;
        }
        LoginCancelling = true;
        Notify();
        try
        {
            var status = await login.CancelAsync();
            // If the session was replaced or ended during the cancel request, its outcome is
            // dropped.
            if (!ReferenceEquals(_login, login))
                return;
            // Only the literal "cancelled" ends the session. Any other reply keeps it open with
            // CancelUnconfirmed, so the user can try again.
            if (status == "cancelled")
            {
                EndLogin(ModelProviderStatus.SignInCancelled, null);
                return;
            }
            LoginPhase = GatewayAiSetupPhase.Failed;
            SetLoginError(ModelProviderLoginError.CancelUnconfirmed, null);
        }
        catch (ModelProviderConnectionChangedException)
        {
            // A changed connection ends the session as interrupted rather than reporting an error.
            if (ReferenceEquals(_login, login))
                RetireLogin();
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            if (!ReferenceEquals(_login, login))
                return;
            LoginPhase = GatewayAiSetupPhase.Failed;
            SetLoginError(ModelProviderLoginError.Request, ex.Message);
        }
        finally
        {
            LoginCancelling = false;
            Notify();
        }
    }

    private async Task CancelLoginQuietlyAsync()
    {
        try { await CancelLoginAsync(); }
        catch (Exception ex) when (IsExpected(ex)) { }
    }

    /// <summary>
    /// Runs one wizard request and applies the result only while the session is still current.
    /// Expected failures mark the session Failed with a Request error. Other exceptions propagate
    /// to the caller.
    /// </summary>
    private async Task RunLoginRequestAsync(
        IModelProviderLogin login,
        Func<Task<GatewayAiSetupWizardResult>> request)
    {
        try
        {
            var result = await request();
            if (ReferenceEquals(_login, login)) ApplyLoginResult(result);
        }
        catch (ModelProviderConnectionChangedException)
        {
            if (ReferenceEquals(_login, login))
                RetireLogin();
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            if (!ReferenceEquals(_login, login))
                return;
            LoginPhase = GatewayAiSetupPhase.Failed;
            SetLoginError(ModelProviderLoginError.Request, ex.Message);
        }
    }

    /// <summary>The loop stops once this session is replaced or ended.</summary>
    private async Task PollGatewayStepsAsync(IModelProviderLogin login)
    {
        try
        {
            // Keeps polling while the step is null, a progress step, or executed by the gateway.
            while (ReferenceEquals(_login, login) &&
                LoginActive && LoginPhase == GatewayAiSetupPhase.Waiting && IsGatewayOwned(LoginStep))
            {
                // Checked before each poll. With the 500 ms default, that allows about 3000 polls
                // in 25 minutes, before counting request time.
                if (_loginClock.Elapsed > LoginSessionTimeout)
                {
                    LoginPhase = GatewayAiSetupPhase.Failed;
                    SetLoginError(ModelProviderLoginError.TimedOut, null);
                    return;
                }
                // LoginBusy stays true through the delay, which blocks submit and refresh.
                LoginBusy = true;
                Notify();
                await Task.Delay(_loginPollInterval);
                // The session may have been cancelled or replaced during the delay.
                if (!ReferenceEquals(_login, login)) break;
                await RunLoginRequestAsync(login, () => login.NextAsync(null, null));
            }
        }
        finally
        {
            // Busy is cleared only for this session or when none is left, so a newer session's
            // busy flag is untouched.
            if (ReferenceEquals(_login, login) || _login is null)
            {
                LoginBusy = false;
                Notify();
            }
        }
    }

    private void ApplyLoginResult(GatewayAiSetupWizardResult result)
    {
        if (!result.Done)
        {
            // A missing status counts as running.
            var running = result.Status is null or "running";
            // A non-running status fails the session, as does a step with a blank id, an unknown
            // type, or an executor other than null, "client" or "gateway". A null step passes and
            // is polled as gateway-owned.
            if (!running || result.Step is { } step &&
                (string.IsNullOrWhiteSpace(step.Id) || !SupportedStepTypes.Contains(step.Type, StringComparer.Ordinal) ||
                 step.Executor is not null and not ("client" or "gateway")))
            {
                LoginPhase = GatewayAiSetupPhase.Failed;
                SetLoginError(ModelProviderLoginError.UnsupportedStep, null);
                return;
            }
            LoginStep = result.Step;
            LoginPhase = GatewayAiSetupPhase.Waiting;
            ClearLoginError();
            return;
        }
        switch (result.Status)
        {
            case "done":
                // When the gateway must restart, the sign-in is reported as delayed instead of
                // completed.
                EndLogin(result.ModelActivation?.GatewayRestartRequired == true
                        ? ModelProviderStatus.SignInDelayed : ModelProviderStatus.SignInCompleted,
                    null);
                // The reload is not awaited. Its result is applied through the generation check.
                LoadCatalogAsync();
                break;
            case "cancelled":
                EndLogin(ModelProviderStatus.SignInCancelled, null);
                break;
            default:
                EndLogin(ModelProviderStatus.SignInFailed, result.Error);
                break;
        }
    }

    /// <summary>
    /// LoginTitle is left in place so that the final status names the option the user chose. It
    /// does not notify; every caller does.
    /// </summary>
    private void EndLogin(ModelProviderStatus status, string? detail)
    {
        _login = null;
        _loginClock.Reset();
        LoginActive = false;
        LoginStep = null;
        LoginBusy = false;
        LoginPhase = GatewayAiSetupPhase.Idle;
        ClearLoginError();
        SetStatus(status, LoginTitle, detail);
    }

    private void RetireLogin() =>
        EndLogin(ModelProviderStatus.SignInInterrupted, null);

    /// <summary>
    /// A null step counts as gateway-owned, so polling continues until a real step arrives.
    /// </summary>
    private static bool IsGatewayOwned(GatewayAiSetupWizardStep? step) =>
        step is null || step.Type == "progress" || step.Executor == "gateway";

    private void BeginOperation()
    {
        IsBusy = true;
        ClearStatus();
        Notify();
    }

    private void SetStatus(ModelProviderStatus status, string? subject, string? detail)
    {
        Status = status;
        StatusSubject = subject;
        StatusDetail = string.IsNullOrWhiteSpace(detail) ? null : detail;
        ValidationError = CustomProviderValidationError.None;
    }

    private void SetInvalid(CustomProviderValidationError error)
    {
        SetStatus(ModelProviderStatus.Invalid, null, null);
        // Assigned after SetStatus because SetStatus resets ValidationError to None.
        ValidationError = error;
    }

    private void ClearStatus() => SetStatus(ModelProviderStatus.None, null, null);
    private void SetLoginError(ModelProviderLoginError error, string? detail)
    {
        LoginError = error;
        LoginErrorDetail = detail;
    }
    private void ClearLoginError() => SetLoginError(ModelProviderLoginError.None, null);

    /// <summary>
    /// Value equality over the observable result of a refresh.
    /// </summary>
    private static bool CatalogEquals(
        IReadOnlyList<ModelProviderCatalogEntry> left, IReadOnlyList<ModelProviderCatalogEntry> right)
    {
        // The comparison is order-sensitive: the same entries in a different order count as a
        // change. LoginOptions use the option type's default equality.
        if (left.Count != right.Count) return false;
        for (var i = 0; i < left.Count; i++)
        {
            var leftEntry = left[i];
            var rightEntry = right[i];
            if (leftEntry.Provider != rightEntry.Provider || leftEntry.DisplayName != rightEntry.DisplayName ||
                leftEntry.ApiKeySupported != rightEntry.ApiKeySupported || leftEntry.IsConfigured != rightEntry.IsConfigured ||
                !leftEntry.LoginOptions.SequenceEqual(rightEntry.LoginOptions))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Only these exception types are reported as failures. Any other type propagates to the
    /// caller.
    /// </summary>
    private static bool IsExpected(Exception ex) =>
        ex is InvalidOperationException or TimeoutException or InvalidDataException or JsonException or NotSupportedException;
    /// <summary>
    /// A null property name signals that all properties changed.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
