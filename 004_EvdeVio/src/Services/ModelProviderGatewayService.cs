/*
 * Exposes model-provider administration over an operator Gateway connection. It reports which
 * provider features the server advertises, loads the provider auth catalog, stores API keys, adds
 * custom providers through a hash-guarded config patch, and runs sign-in wizards. Every operation
 * resolves the client through the injected getter and requires it to be connected, handshaken and
 * admin-scoped. Sign-in runs through BoundLogin, which pins the client instance, gateway ID and
 * connection epoch when it is created and retires itself once any of them changes. Successful
 * changes are followed by asking the client for the model list and config again.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.SetupEngine;
using EvdeVio.Presentation;

namespace EvdeVio.Services;

internal sealed class ModelProviderGatewayService : IModelProviderGatewayService
{
    /// <summary>
    /// Both timeout variables are read from the environment on every request, so a change takes
    /// effect without a restart; unset or invalid values fall back to the defaults below.
    /// </summary>
    private const string RequestTimeoutVariable = "SELVAVIA_MODEL_PROVIDER_REQUEST_TIMEOUT_MS";
    private const string LoginTimeoutVariable = "SELVAVIA_MODEL_PROVIDER_LOGIN_TIMEOUT_MS";
    private const int DefaultRequestTimeoutMs = 30_000;
    /// <summary>
    /// 1,200,000 ms is 20 minutes per sign-in step, against 30 seconds for ordinary requests.
    /// </summary>
    private const int DefaultLoginStepTimeoutMs = 1_200_000;
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, so wizard results
    /// deserialize from camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions WizardJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The three getters are invoked on each use rather than cached, so a reconnect or gateway
    /// switch is seen by the next call and by BoundLogin.IsCurrent.
    /// </summary>
    private readonly Func<IOperatorGatewayClient?> _getClient;
    private readonly Func<string?> _getActiveGatewayId;
    private readonly Func<string?> _getConnectedGatewayId;

    public ModelProviderGatewayService(
        Func<IOperatorGatewayClient?> getClient,
        Func<string?> getActiveGatewayId,
        Func<string?> getConnectedGatewayId)
    {
        _getClient = getClient ?? throw new ArgumentNullException(nameof(getClient));
        _getActiveGatewayId = getActiveGatewayId ?? throw new ArgumentNullException(nameof(getActiveGatewayId));
        _getConnectedGatewayId = getConnectedGatewayId
            ?? throw new ArgumentNullException(nameof(getConnectedGatewayId));
    }

    public ModelProviderCapabilities Capabilities
    {
        get
        {
            // Without a connected admin client no feature is offered, even if the server
            // advertises the methods.
            var client = ConnectedAdmin();
            if (client is null)
            {
                return ModelProviderCapabilities.None;
            }

            var methods = client.AdvertisedServerMethods;
            // Names are compared ordinally and case-sensitively; for example, a server advertising
            // models.authStatus and models.authLogin but not wizard.cancel gets CanSignIn false.
            bool Has(string method) => methods.Contains(method, StringComparer.Ordinal);
            return new ModelProviderCapabilities(
                CanSetApiKey: Has("models.authStatus") && Has("models.authSetApiKey"),
                CanSignIn: Has("models.authStatus") && Has("models.authLogin")
                    && Has("wizard.next") && Has("wizard.cancel"),
                CanAddCustom: Has("config.get") && Has("config.patch"));
        }
    }

    public async Task<IReadOnlyList<ModelProviderCatalogEntry>> LoadCatalogAsync()
    {
        // RequireClient throws InvalidOperationException when no connected admin client exists.
        var client = RequireClient();
        var payload = await client.SendWizardRequestAsync(
            "models.authStatus", new { }, RequestTimeoutMs()).ConfigureAwait(false);
        return ModelProviderWire.ParseAuthStatus(payload);
    }

    public async Task<string?> SetApiKeyAsync(string provider, string apiKey)
    {
        var client = RequireClient();
        var payload = await client.SendWizardRequestAsync(
            "models.authSetApiKey",
            new { provider, apiKey },
            RequestTimeoutMs()).ConfigureAwait(false);
        // The refresh finishes before the warning is read, so a refresh failure propagates instead
        // of the warning.
        await RefreshModelsAsync(client).ConfigureAwait(false);
        // A warning is returned only when the payload is an object with a string "warning"; any
        // other shape yields null.
        return payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("warning", out var warning)
            && warning.ValueKind == JsonValueKind.String
                ? warning.GetString()
                : null;
    }

    public async Task AddCustomProviderAsync(CustomModelProviderDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var client = RequireClient();
        // Attempt 0 patches against the snapshot hash; if the Gateway reports a stale hash,
        // attempt 1 re-reads the config and tries once more.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var snapshotPayload = await client.SendWizardRequestAsync(
                "config.get", new { }, RequestTimeoutMs()).ConfigureAwait(false);
            if (!GatewayConfigEnvelope.TryRead(snapshotPayload, out var config, out var baseHash))
            {
                throw new InvalidDataException("The Gateway returned an unreadable configuration.");
            }
            // The existence check runs again on the retry, so an ID added between attempts is
            // reported as ProviderIdInUse.
            if (ModelProviderWire.ProviderExists(config, draft.ProviderId))
            {
                throw new ModelProviderValidationException(CustomProviderValidationError.ProviderIdInUse, $"The provider ID {draft.ProviderId} is already in use.");
            }
            var patch = ModelProviderWire.BuildCustomProviderPatch(draft);
            var patchElement = JsonSerializer.SerializeToElement(patch);
            var result = await client.PatchConfigDetailedAsync(
                patchElement, baseHash, RequestTimeoutMs()).ConfigureAwait(false);
            if (result.Ok)
            {
                await RefreshModelsAsync(client).ConfigureAwait(false);
                return;
            }
            // Any non-stale rejection, or a stale hash on the second attempt, ends the loop with
            // the Gateway's error text.
            if (!result.LooksLikeStaleBaseHash || attempt == 1)
            {
                throw new InvalidOperationException(result.Error ?? "The Gateway rejected the provider.");
            }
        }
    }

    public IModelProviderLogin BeginLogin()
    {
        var client = RequireClient();
        var activeGatewayId = _getActiveGatewayId();
        // The active and connected gateway IDs must match ordinally; active "a" with connected
        // "b", or no active ID, refuses to start sign-in.
        if (activeGatewayId is null
            || !string.Equals(
                _getConnectedGatewayId(),
                activeGatewayId,
                StringComparison.Ordinal))
        {
            throw new ModelProviderConnectionChangedException();
        }
        return new BoundLogin(client, activeGatewayId, this);
    }

    private sealed class BoundLogin : IModelProviderLogin
    {
        /// <summary>
        /// A fresh session ID per login, sent with every wizard call of this login.
        /// </summary>
        private readonly string _sessionId = Guid.NewGuid().ToString();

        private readonly IOperatorGatewayClient _client;
        private readonly string _gatewayId;
        private readonly ModelProviderGatewayService _owner;
        /// <summary>
        /// Connection epoch captured at creation; every wizard request is sent on the connection
        /// with this epoch.
        /// </summary>
        private readonly long _epoch;
        /// <summary>
        /// Volatile so that a retirement set on one thread is seen by IsCurrent on others; nothing
        /// resets it.
        /// </summary>
        private volatile bool _retired;

        public BoundLogin(
            IOperatorGatewayClient client,
            string gatewayId,
            ModelProviderGatewayService owner)
        {
            _client = client;
            _gatewayId = gatewayId;
            _owner = owner;
            var epoch = client.SessionMutationConnectionEpoch;
            // Without an epoch the login cannot be pinned to a connection, so it is refused before
            // any request.
            if (epoch is null)
            {
                throw new ModelProviderConnectionChangedException();
            }
            _epoch = epoch.Value;
            RequireCurrent();
        }

        /// <summary>
        /// True only while the login is not retired, the getter still returns this exact client,
        /// that client is connected with the same epoch, and both active and connected gateway IDs
        /// still equal the bound one.
        /// </summary>
        public bool IsCurrent =>
            !_retired &&
            ReferenceEquals(_client, _owner._getClient()) &&
            _client.IsConnectedToGateway &&
            _client.SessionMutationConnectionEpoch == _epoch &&
            string.Equals(
                _owner._getActiveGatewayId(),
                _gatewayId,
                StringComparison.Ordinal) &&
            string.Equals(
                _owner._getConnectedGatewayId(),
                _gatewayId,
                StringComparison.Ordinal);

        public Task<GatewayAiSetupWizardResult> StartAsync(string authChoice) =>
            SendStepAsync("models.authLogin",
                new { sessionId = _sessionId, authChoice });

        /// <summary>
        /// A null stepId sends a bare advance; otherwise the answer carries the stepId, plus
        /// "value" only when one is supplied, so an absent value is omitted instead of sent as
        /// null.
        /// </summary>
        public Task<GatewayAiSetupWizardResult> NextAsync(
            string? stepId,
            JsonElement? value)
        {
            if (stepId is null)
            {
                return SendStepAsync("wizard.next", new { sessionId = _sessionId });
            }

            var parameters = new Dictionary<string, object?>
            {
                ["stepId"] = stepId
            };
            if (value is { } supplied)
            {
                parameters["value"] = supplied;
            }
            return SendStepAsync("wizard.next", new
            {
                sessionId = _sessionId,
                answer = parameters
            });
        }

        /// <summary>
        /// Cancel uses the short request timeout and returns the Gateway's status string, or null
        /// when the payload has no string "status".
        /// </summary>
        public async Task<string?> CancelAsync()
        {
            var payload = await SendAsync(
                "wizard.cancel",
                new { sessionId = _sessionId },
                RequestTimeoutMs()).ConfigureAwait(false);
            return payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("status", out var status)
                && status.ValueKind == JsonValueKind.String
                    ? status.GetString()
                    : null;
        }

        private async Task<GatewayAiSetupWizardResult> SendStepAsync(
            string method,
            object parameters)
        {
            var payload = await SendAsync(method, parameters, LoginStepTimeoutMs()).ConfigureAwait(false);
            // A JSON null payload deserializes to null and is reported as an empty sign-in result.
            var result = JsonSerializer.Deserialize<GatewayAiSetupWizardResult>(
                payload,
                WizardJson) ?? throw new InvalidDataException(
                    "The Gateway returned an empty sign-in result.");
            // A cloud provider becomes usable only when its models are listed.
            if (result is { Done: true, Status: "done" } && IsCurrent)
            {
                await RefreshModelsAsync(_client).ConfigureAwait(false);
            }
            return result;
        }

        private async Task<JsonElement> SendAsync(
            string method,
            object parameters,
            int timeoutMs)
        {
            // Checked before sending, so a stale login fails fast and retires itself.
            RequireCurrent();
            try
            {
                return await _client.SendWizardRequestOnConnectionAsync(
                    method,
                    parameters,
                    _epoch,
                    timeoutMs).ConfigureAwait(false);
            }
            catch (InvalidOperationException) when (!IsCurrent)
            {
                _retired = true;
                throw new ModelProviderConnectionChangedException();
            }
        }

        private void RequireCurrent()
        {
            if (IsCurrent)
            {
                return;
            }
            // Retirement is permanent, so later calls fail even if the original connection state
            // returns.
            _retired = true;
            throw new ModelProviderConnectionChangedException();
        }
    }

    private static async Task RefreshModelsAsync(IOperatorGatewayClient client)
    {
        // The model list is requested before the config, one after the other.
        await client.RequestModelsListAsync().ConfigureAwait(false);
        await client.RequestConfigAsync().ConfigureAwait(false);
    }

    private IOperatorGatewayClient? ConnectedAdmin()
    {
        var client = _getClient();
        // Returns null unless the client is connected, holds a handshake snapshot and was granted
        // admin scope.
        return client is { IsConnectedToGateway: true, HasHandshakeSnapshot: true } &&
            OperatorScopeHelper.HasAdminScope(client.GrantedOperatorScopes)
                ? client
                : null;
    }

    private IOperatorGatewayClient RequireClient() =>
        ConnectedAdmin() ??
        throw new InvalidOperationException("Connect to a Gateway with administrator access first.");

    private static int RequestTimeoutMs() =>
        ReadTimeout(RequestTimeoutVariable, DefaultRequestTimeoutMs);

    private static int LoginStepTimeoutMs() =>
        ReadTimeout(LoginTimeoutVariable, DefaultLoginStepTimeoutMs);

    /// <summary>
    /// Unset returns the default; "45000" returns 45000; "0", "-5" or "abc" log a warning and
    /// return the default.
    /// </summary>
    private static int ReadTimeout(string variable, int defaultMs)
    {
        var raw = Environment.GetEnvironmentVariable(variable);
        if (raw is null)
        {
            return defaultMs;
        }
        if (int.TryParse(raw, out var milliseconds) && milliseconds > 0)
        {
            return milliseconds;
        }
        Logger.Warn(
            $"{variable} must be a positive integer; using the default model provider timeout.");
        return defaultMs;
    }
}
