/*
 * Reports and changes the gateway's default model. RefreshAsync builds a fresh
 * DefaultModelGatewayState, or Disconnected, stores it in Current and raises Changed. BeginWrite
 * pins the current client and its connection epoch into a Write; each write operation rereads
 * config.get on that epoch, builds a patch from that config, sends it with the hash that read
 * returned, and then refreshes. A change of client, epoch or gateway id between refresh and write
 * surfaces as DefaultModelGatewayChangedException.
 */
using System.Text.Json;
using SelvaVia.Chat;
using SelvaVia.Connection;
using SelvaVia.Shared;
using EvdeVio.Presentation;

namespace EvdeVio.Services;

/// <summary>
/// The default model over the connected gateway: models.list for the roster, config.get (and
/// agents.list for the default agent) for the primary model and the default agent's override, and
/// config.patch on the connection the write began on. Local AI listens on this machine's loopback,
/// so only a gateway reached at a loopback URL has a route to it.
/// </summary>
internal sealed class DefaultModelGatewayService : IDefaultModelGatewayService
{
    /// <summary>
    /// Timeout for each gateway request, 30 seconds.
    /// </summary>
    private const int RequestTimeoutMs = 30_000;
    private readonly Func<IOperatorGatewayClient?> _getClient;
    private readonly Func<GatewayConnectionSnapshot> _getConnection;

    public DefaultModelGatewayService(Func<IOperatorGatewayClient?> getClient, Func<GatewayConnectionSnapshot> getConnection)
    {
        _getClient = getClient;
        _getConnection = getConnection;
    }

    public DefaultModelGatewayState Current { get; private set; } = DefaultModelGatewayState.Disconnected;

    public event EventHandler? Changed;

    public async Task RefreshAsync()
    {
        // A missing or unconnected client publishes Disconnected instead of throwing.
        if (_getClient() is not { IsConnectedToGateway: true } client)
        {
            Publish(DefaultModelGatewayState.Disconnected);
            return;
        }
        // Captured before the awaits, so the URL and gateway id are those of the moment the
        // refresh began.
        var connection = _getConnection();
        // A failing request propagates to the caller and leaves Current unchanged.
        var models = await client.SendWizardRequestAsync("models.list", new { }, RequestTimeoutMs).ConfigureAwait(false);
        // Read without an epoch; the hash is not needed for display.
        var (config, _, agentId) = await ReadConfigAsync(client, null).ConfigureAwait(false);
        // Writing is offered only with the admin scope and an advertised config.patch; Local AI is
        // offered only for an absolute gateway URL with a loopback host, and a LAN host does not
        // qualify.
        Publish(new DefaultModelGatewayState(
            IsConnected: true,
            CanWriteConfig: OperatorScopeHelper.HasAdminScope(client.GrantedOperatorScopes)
                && client.AdvertisedServerMethods.Contains("config.patch", StringComparer.Ordinal),
            ParseModels(models),
            GatewayConfigEnvelope.ReadPrimaryModel(config),
            LocalAiRouteAvailable: Uri.TryCreate(connection.GatewayUrl, UriKind.Absolute, out var url) && url.IsLoopback,
            DefaultAgentModel: GatewayConfigEnvelope.ReadAgentPrimaryModel(config, agentId),
            GatewayId: connection.GatewayId));
    }

    public IDefaultModelGatewayWrite BeginWrite()
    {
        var client = _getClient() ?? throw new InvalidOperationException("Connect to a Gateway first.");
        // Refuses a write when the client has no connection epoch or the connected gateway differs
        // from the one Current describes, so a change can't go to a gateway the user hasn't been
        // shown.
        if (client.SessionMutationConnectionEpoch is not { } epoch
            || !string.Equals(_getConnection().GatewayId, Current.GatewayId, StringComparison.Ordinal))
        {
            throw new DefaultModelGatewayChangedException();
        }
        return new Write(this, client, epoch);
    }

    private void Publish(DefaultModelGatewayState state)
    {
        Current = state;
        // Raised on whichever thread finished the refresh, since the awaits don't resume on the
        // caller's context.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static async Task<(JsonElement Config, string? Hash, string? DefaultAgentId)> ReadConfigAsync(
        IOperatorGatewayClient client, long? epoch)
    {
        // With an epoch the read must travel over that connection; without one, the current
        // connection serves.
        var envelope = epoch is { } connection
            ? await client.SendWizardRequestOnConnectionAsync("config.get", new { }, connection, RequestTimeoutMs).ConfigureAwait(false)
            : await client.SendWizardRequestAsync("config.get", new { }, RequestTimeoutMs).ConfigureAwait(false);
        if (!GatewayConfigEnvelope.TryRead(envelope, out var config, out var hash))
        {
            throw new InvalidOperationException("The Gateway returned an unreadable configuration.");
        }
        // agents.list is asked only when the gateway advertises it, and not on the pinned epoch;
        // otherwise null is passed to ResolveDefaultAgentId.
        JsonElement? agents = client.AdvertisedServerMethods.Contains("agents.list", StringComparer.Ordinal)
            ? await client.SendWizardRequestAsync("agents.list", new { }, RequestTimeoutMs).ConfigureAwait(false)
            : null;
        return (config, hash, GatewayConfigEnvelope.ResolveDefaultAgentId(config, agents));
    }

    /// <summary>Entries without a string id are skipped; the name falls back to the id.</summary>
    private static IReadOnlyList<ChatModelChoice> ParseModels(JsonElement payload)
    {
        // A missing or non-array "models" yields an empty roster.
        if (!payload.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        string? Text(JsonElement model, string name) =>
            model.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // An entry {"id":"a"} gives name "a", provider null and no context window; a non-integer
        // contextWindow also becomes null.
        return [.. models.EnumerateArray()
            .Where(model => model.ValueKind == JsonValueKind.Object && Text(model, "id") is not null)
            .Select(model => new ChatModelChoice(
                Text(model, "id")!,
                Text(model, "name") ?? Text(model, "id")!,
                Text(model, "provider"),
                ContextWindow: model.TryGetProperty("contextWindow", out var window) && window.TryGetInt32(out var tokens) ? tokens : null))];
    }

    /// <summary>
    /// A write stays on the client and connection epoch it began on; once either changes, it throws
    /// DefaultModelGatewayChangedException and sends nothing.
    /// </summary>
    private sealed class Write(DefaultModelGatewayService owner, IOperatorGatewayClient client, long epoch) : IDefaultModelGatewayWrite
    {
        public async Task SetPrimaryModelAsync(string modelRef)
        {
            var (config, hash, agentId) = await ReadAsync().ConfigureAwait(false);
            // With no default agent the patch is built with an empty agent id.
            await PatchAsync(GatewayConfigEnvelope.BuildPrimaryPatch(config, modelRef, agentId ?? string.Empty), hash).ConfigureAwait(false);
        }

        public async Task ClearDefaultAgentModelAsync()
        {
            var (config, hash, agentId) = await ReadAsync().ConfigureAwait(false);
            // Sends nothing when no default agent resolves or the builder returns no patch.
            if (agentId is not null && GatewayConfigEnvelope.BuildClearAgentModelPatch(config, agentId) is { } patch)
            {
                await PatchAsync(patch, hash).ConfigureAwait(false);
            }
        }

        private Task<(JsonElement Config, string? Hash, string? DefaultAgentId)> ReadAsync()
        {
            // Checked before every read, so a Write kept across a reconnect throws instead of
            // using the new connection.
            if (!ReferenceEquals(owner._getClient(), client) || client.SessionMutationConnectionEpoch != epoch)
            {
                throw new DefaultModelGatewayChangedException();
            }
            return ReadConfigAsync(client, epoch);
        }

        private async Task PatchAsync(System.Text.Json.Nodes.JsonObject patch, string? hash)
        {
            ConfigPatchResult result;
            try
            {
                // The patch travels on the pinned epoch together with the hash from the preceding
                // read.
                result = await client.PatchConfigOnConnectionAsync(
                    JsonSerializer.SerializeToElement(patch), hash, epoch, RequestTimeoutMs).ConfigureAwait(false);
            }
            catch (GatewayRequestNotSentException)
            {
                // A request that never left is mapped to the same exception as a client or epoch
                // change.
                throw new DefaultModelGatewayChangedException();
            }
            if (!result.Ok)
            {
                throw new InvalidOperationException(result.Error ?? "The Gateway rejected the model change.");
            }
            // Only a patch the gateway accepted reaches this refresh, which republishes Current.
            await owner.RefreshAsync().ConfigureAwait(false);
        }
    }
}
