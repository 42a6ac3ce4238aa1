/*
 * Starts and stops a child server process on the loopback address for the model chosen in
 * settings, reports its state as snapshots, and rewrites the gateway's agent model config to point
 * at that server or away from it. Every state-changing public method takes the single-slot
 * semaphore and reads fresh settings and files through ReadAsync. It then passes the result
 * through Publish, so Snapshot and StateChanged always agree. All gateway edits go through
 * PatchGatewayAsync, which reads the config with its hash, builds a patch from it and retries once
 * on a stale hash. SwitchModelAsync chains the other public methods instead of holding the
 * semaphore across them, because the semaphore is not reentrant.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelvaVia.Shared;
using SelvaVia.Shared.Inference;

namespace SelvaVia.Connection.LocalAi;

/// <summary>
/// Runs the local inference server its settings name on the selected GGUF model, on loopback only,
/// and routes the gateway's primary model to it through the config patch ("llamacpp/&lt;id&gt;" with
/// the provider's base URL); stopping hands the primary back to the stored fallback. The server is
/// ready when /health answers and /v1/models lists the model.
/// </summary>
internal sealed class LocalAiRuntime : ILocalAiRuntime, ILocalAiModelSwitcher
{
    /// <summary>
    /// Used as the timeout of both the config read and the patch request. One attempt can therefore
    /// take up to a minute, and the retry path up to two.
    /// </summary>
    private const int GatewayTimeoutMs = 30_000;
    /// <summary>
    /// The deadline is checked only after each probe, so a start can run past it by one probe and
    /// one delay.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// These delegates are called on every operation rather than cached, so a model saved through
    /// _saveSettings is seen by the next ReadAsync.
    /// </summary>
    private readonly Func<LocalAiRuntimeSettings> _settings;
    private readonly Action<LocalAiRuntimeSettings> _saveSettings;
    private readonly Func<IOperatorGatewayClient?> _getClient;
    /// <summary>
    /// The five-second limit applies to each readiness probe request; a timed-out probe surfaces as
    /// TaskCanceledException, which ServesAsync counts as not ready.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Serialises start, stop and refresh. SemaphoreSlim is not reentrant, so a method holding it
    /// must never await another public method that also waits on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The process this instance started; non-null and not exited is exactly what ReadAsync reports
    /// as Owned.
    /// </summary>
    private Process? _server;

    public LocalAiRuntime(
        Func<LocalAiRuntimeSettings> settings,
        Action<LocalAiRuntimeSettings> saveSettings,
        Func<IOperatorGatewayClient?> getClient)
    {
        _settings = settings;
        _saveSettings = saveSettings;
        _getClient = getClient;
    }

    /// <summary>
    /// Stays NotInstalled until the first published snapshot replaces it, whatever is on disk.
    /// </summary>
    public LocalAiRuntimeSnapshot Snapshot { get; private set; } =
        new(LocalAiRuntimeState.NotInstalled, LocalAiOwnership.None, LocalAiModelEvidence.None);

    /// <summary>
    /// Raised by Publish on the calling thread while the semaphore is held, once per published
    /// snapshot, even when nothing changed.
    /// </summary>
    public event EventHandler<LocalAiRuntimeSnapshotChangedEventArgs>? StateChanged;

    public async Task<LocalAiRuntimeSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return Publish(await ReadAsync(null, false, cancellationToken).ConfigureAwait(false)); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The server is started only when not already Owned, but the route patch is sent every time.
    /// Calling this on a running server therefore re-routes the gateway without restarting
    /// anything.
    /// </summary>
    public async Task<LocalAiRuntimeSnapshot> EnsureStartedAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = _settings();
            var current = await ReadAsync(null, false, cancellationToken).ConfigureAwait(false);
            // NotInstalled means the settings have no server path or the file there does not
            // exist.
            if (current.State == LocalAiRuntimeState.NotInstalled)
                return Publish(current with { Detail = "Local AI is not installed: no local AI server is set up." });
            // Requiring AvailableSelected is what lets StartServerAsync look the model up with
            // First.
            if (current.ModelEvidence.State != LocalAiModelAvailabilityState.AvailableSelected)
                return Publish(current with { Detail = "No local model is selected." });
            // A non-null string from StartServerAsync is the failure reason. The gateway is then
            // left untouched, and the snapshot carries the reason with the route flag false.
            if (current.State != LocalAiRuntimeState.Owned
                && await StartServerAsync(settings, current.ModelEvidence, cancellationToken).ConfigureAwait(false) is { } failure)
                return Publish(await ReadAsync(failure, false, cancellationToken).ConfigureAwait(false));

            // Only InvalidOperationException and TimeoutException become a snapshot detail.
            // Cancellation and other exceptions propagate after the semaphore is released, with
            // the server left running.
            string? routeFailure = null;
            try
            {
                await PatchGatewayAsync(_ => RoutePatch(settings), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                routeFailure = ex.Message;
            }
            // The second argument marks the snapshot's gateway route as unresolved whenever the
            // patch failed.
            return Publish(await ReadAsync(routeFailure, routeFailure is not null, cancellationToken).ConfigureAwait(false));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The server is always stopped before the handback is tried. A missing gateway or missing
    /// fallback becomes the snapshot detail instead of keeping the server alive.
    /// </summary>
    public async Task<LocalAiRuntimeSnapshot> StopAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            StopServer();
            string? failure = null;
            try
            {
                // HandbackPatch returns null when the primary is not a local model, and then no
                // patch is sent.
                await PatchGatewayAsync(HandbackPatch, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                failure = ex.Message;
            }
            return Publish(await ReadAsync(failure, failure is not null, cancellationToken).ConfigureAwait(false));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs without the semaphore, and its patch ignores the current config. A non-null model is
    /// validated before any gateway request. For example, "m" sends
    /// {"agents":{"defaults":{"model":{"fallbacks":["m"]}}}}, while null writes a JSON null for
    /// fallbacks.
    /// </summary>
    public Task SetGatewayFallbackModelAsync(string? model, CancellationToken cancellationToken)
    {
        if (model is not null)
            LocalAiGatewayModelPolicy.ValidateFallbackModel(model);
        return PatchGatewayAsync(_ => ModelPatch(new JsonObject
        {
            ["fallbacks"] = model is null ? null : new JsonArray(model),
        }), cancellationToken);
    }

    public async Task SetGatewayPrimaryAndFallbackModelAsync(
        string model,
        Func<CancellationToken, Task> writePrimary,
        CancellationToken cancellationToken = default)
    {
        // The fallback write must succeed before writePrimary is invoked; if it throws, the
        // primary is never written.
        await SetGatewayFallbackModelAsync(model, cancellationToken).ConfigureAwait(false);
        await writePrimary(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the semaphore only around StopServer. RefreshAsync and EnsureStartedAsync take it
    /// themselves, so other callers may run between the steps.
    /// </summary>
    public async Task<LocalAiRuntimeSnapshot> SwitchModelAsync(
        string modelId,
        IProgress<LocalAiModelSwitchProgress> progress,
        CancellationToken cancellationToken)
    {
        var settings = _settings();
        var current = await RefreshAsync(cancellationToken).ConfigureAwait(false);
        // An empty model list makes All true, so this also reports failure when the folder holds
        // no readable models.
        if (current.ModelEvidence.Models.All(model => model.Id != modelId))
        {
            progress.Report(new(LocalAiModelSwitchPhase.Failed, modelId, $"The model {modelId} is not in the models folder."));
            return current;
        }
        // When no server was running, only the setting changes and the gateway is not touched.
        var wasRunning = current.State == LocalAiRuntimeState.Owned;
        if (wasRunning)
        {
            progress.Report(new(LocalAiModelSwitchPhase.Stopping, modelId));
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { StopServer(); }
            finally { _gate.Release(); }
        }
        _saveSettings(settings with { ModelId = modelId });
        if (!wasRunning)
        {
            progress.Report(new(LocalAiModelSwitchPhase.Completed, modelId));
            return await RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        progress.Report(new(LocalAiModelSwitchPhase.Starting, modelId));
        var snapshot = await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        // Completed requires both a running server and a resolved gateway route; a started server
        // with a failed patch still reports Failed.
        progress.Report(new(
            snapshot is { State: LocalAiRuntimeState.Owned, GatewayRouteRequiresResolution: false }
                ? LocalAiModelSwitchPhase.Completed
                : LocalAiModelSwitchPhase.Failed,
            modelId,
            snapshot.Detail));
        return snapshot;
    }

    private LocalAiRuntimeSnapshot Publish(LocalAiRuntimeSnapshot snapshot)
    {
        Snapshot = snapshot;
        StateChanged?.Invoke(this, new LocalAiRuntimeSnapshotChangedEventArgs(snapshot));
        return snapshot;
    }

    /// <summary>
    /// Rebuilds the snapshot from scratch each call, re-reading settings and the models folder. A
    /// live process wins over installation. For example, an existing server file with no process
    /// gives Installed, CompatibleInstalled and a null endpoint.
    /// </summary>
    private async Task<LocalAiRuntimeSnapshot> ReadAsync(string? detail, bool routeUnresolved, CancellationToken cancellationToken)
    {
        var settings = _settings();
        var evidence = await ReadEvidenceAsync(settings, cancellationToken).ConfigureAwait(false);
        var running = _server is { HasExited: false };
        var installed = settings.ServerPath is { } path && File.Exists(path);
        return new LocalAiRuntimeSnapshot(
            running ? LocalAiRuntimeState.Owned : installed ? LocalAiRuntimeState.Installed : LocalAiRuntimeState.NotInstalled,
            running ? LocalAiOwnership.OwnedByThisApp : installed ? LocalAiOwnership.CompatibleInstalled : LocalAiOwnership.None,
            evidence,
            settings.ModelId,
            detail,
            routeUnresolved,
            running ? Endpoint(settings) : null);
    }

    /// <summary>Every .gguf file of the models folder whose header the GGUF reader can read.</summary>
    private static async Task<LocalAiModelEvidence> ReadEvidenceAsync(LocalAiRuntimeSettings settings, CancellationToken cancellationToken)
    {
        // A null or missing models folder yields None rather than an empty Unavailable list.
        if (settings.ModelsDirectory is not { } directory || !Directory.Exists(directory))
            return LocalAiModelEvidence.None;
        var models = new List<LocalAiModelFile>();
        // Ordinal sorting gives the same model order whatever order the file system enumerates in.
        foreach (var file in Directory.EnumerateFiles(directory, "*.gguf").Order(StringComparer.Ordinal))
        {
            try
            {
                await using var stream = File.OpenRead(file);
                var metadata = await GgufMetadataReader.ReadAsync(stream, cancellationToken).ConfigureAwait(false);
                models.Add(new LocalAiModelFile(
                    Path.GetFileNameWithoutExtension(file), file, stream.Length, metadata.Name, metadata.ContextLength));
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // Not a readable model; it is not offered.
            }
        }
        // Ids are file names without extension, compared case-sensitively. With a.gguf and b.gguf,
        // ModelId "b" gives AvailableSelected, and ModelId "c" gives AvailableUnselected.
        var state = models.Count == 0
            ? LocalAiModelAvailabilityState.Unavailable
            : models.Any(model => model.Id == settings.ModelId)
                ? LocalAiModelAvailabilityState.AvailableSelected
                : LocalAiModelAvailabilityState.AvailableUnselected;
        return new LocalAiModelEvidence(state, models);
    }

    /// <summary>Returns null once the server serves the model, else why it does not.</summary>
    private async Task<string?> StartServerAsync(LocalAiRuntimeSettings settings, LocalAiModelEvidence evidence, CancellationToken cancellationToken)
    {
        // First throws if no listed model has the settings' id; the caller checked
        // AvailableSelected first.
        var model = evidence.Models.First(candidate => candidate.Id == settings.ModelId);
        // ArgumentList passes each entry as one argument, so a model path containing spaces
        // reaches the server intact.
        var start = new ProcessStartInfo(settings.ServerPath!) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "-m", model.Path, "--host", "127.0.0.1", "--port", settings.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), "--alias", model.Id })
            start.ArgumentList.Add(argument);
        try
        {
            // Process.Start may return null, which skips the loop and ends at the generic message
            // below.
            _server = Process.Start(start);
        }
        catch (Win32Exception ex)
        {
            return $"The local AI server could not start: {ex.Message}";
        }
        var deadline = DateTime.UtcNow + StartTimeout;
        // Each round checks for exit, probes readiness, checks the deadline and waits 200 ms.
        // Cancellation during the delay throws, leaving the process running and _server set.
        while (_server is { } server)
        {
            if (server.HasExited)
            {
                // StopServer on an exited process only clears the field and disposes it.
                StopServer();
                return "The local AI server stopped before it was ready.";
            }
            if (await ServesAsync(Endpoint(settings), model.Id, cancellationToken).ConfigureAwait(false))
                return null;
            if (DateTime.UtcNow > deadline)
            {
                StopServer();
                return "The local AI server did not become ready.";
            }
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }
        return "The local AI server could not start.";
    }

    /// <summary>
    /// Ready means /health returns a success code and /v1/models lists the id. For example,
    /// {"data":[{"id":"x"}]} with modelId "x" gives true, and a missing "data" array gives false.
    /// </summary>
    private async Task<bool> ServesAsync(string endpoint, string modelId, CancellationToken cancellationToken)
    {
        try
        {
            using var health = await _http.GetAsync(endpoint + "/health", cancellationToken).ConfigureAwait(false);
            if (!health.IsSuccessStatusCode)
                return false;
            // GetStringAsync throws HttpRequestException on a non-success status, which lands in
            // the catch below as not ready.
            using var models = JsonDocument.Parse(await _http.GetStringAsync(endpoint + "/v1/models", cancellationToken).ConfigureAwait(false));
            return models.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
                && data.EnumerateArray().Any(entry => entry.TryGetProperty("id", out var id) && id.GetString() == modelId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // This also swallows caller cancellation; the loop's following Task.Delay then throws
            // on the cancelled token.
            return false;
        }
    }

    private void StopServer()
    {
        if (_server is not { } server)
            return;
        // The field is cleared before killing, so later reads report no running server even if
        // Kill throws.
        _server = null;
        if (!server.HasExited)
        {
            // Kills the whole process tree, then blocks the calling thread with no timeout until
            // the server exits.
            server.Kill(entireProcessTree: true);
            server.WaitForExit();
        }
        server.Dispose();
    }

    /// <summary>
    /// Formatting the port with the invariant culture keeps the URL's digits independent of the
    /// user's locale.
    /// </summary>
    private static string Endpoint(LocalAiRuntimeSettings settings) =>
        $"http://127.0.0.1:{settings.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    private static JsonObject RoutePatch(LocalAiRuntimeSettings settings)
    {
        var patch = ModelPatch(new JsonObject { ["primary"] = LocalAiGatewayModelPolicy.PrimaryModelFor(settings.ModelId!) });
        patch["models"] = new JsonObject
        {
            ["providers"] = new JsonObject
            {
                [LocalAiGatewayModelPolicy.ProviderId] = new JsonObject
                {
                    ["baseUrl"] = Endpoint(settings) + "/v1",
                    ["api"] = "openai-completions",
                    ["auth"] = "none",
                    ["models"] = new JsonArray(new JsonObject { ["id"] = settings.ModelId, ["name"] = $"{settings.ModelId} (Local AI)" }),
                },
            },
        };
        return patch;
    }

    /// <summary>Null (nothing to change) unless the primary is a local model; then it becomes the first fallback.</summary>
    private static JsonObject? HandbackPatch(JsonElement config)
    {
        // Any missing or non-object level of agents.defaults.model leaves the default element,
        // whose kind is Undefined. That counts as nothing to hand back.
        var model = config.TryGetProperty("agents", out var agents) && agents.ValueKind == JsonValueKind.Object
            && agents.TryGetProperty("defaults", out var defaults) && defaults.ValueKind == JsonValueKind.Object
            && defaults.TryGetProperty("model", out var value) && value.ValueKind == JsonValueKind.Object
                ? value
                : default;
        // The provider prefix is matched case-insensitively. A primary that is not a string makes
        // GetString throw InvalidOperationException, which StopAsync turns into the snapshot
        // detail.
        if (model.ValueKind != JsonValueKind.Object
            || !model.TryGetProperty("primary", out var primary)
            || primary.GetString()?.StartsWith(LocalAiGatewayModelPolicy.ProviderId + "/", StringComparison.OrdinalIgnoreCase) != true)
            return null;
        // Only the first fallback is used, and the fallbacks array is left as it is. For example,
        // fallbacks ["x","y"] sets the primary to "x".
        if (!model.TryGetProperty("fallbacks", out var fallbacks) || fallbacks.ValueKind != JsonValueKind.Array
            || fallbacks.GetArrayLength() == 0 || fallbacks[0].GetString() is not { } fallback)
            throw new InvalidOperationException("The Gateway has no fallback model to hand back to.");
        return ModelPatch(new JsonObject { ["primary"] = fallback });
    }

    private static JsonObject ModelPatch(JsonObject model) =>
        new() { ["agents"] = new JsonObject { ["defaults"] = new JsonObject { ["model"] = model } } };

    /// <summary>
    /// Reads the config and patches it against the hash that was read; a stale hash gets one fresh
    /// read and retry. A null patch changes nothing.
    /// </summary>
    private async Task PatchGatewayAsync(Func<JsonElement, JsonObject?> build, CancellationToken cancellationToken)
    {
        // A null or disconnected client throws the same exception type the callers catch, so a
        // missing gateway becomes a detail message, not a crash.
        if (_getClient() is not { IsConnectedToGateway: true } client)
            throw new InvalidOperationException("Connect to a Gateway to route its model to local AI.");
        // A second attempt happens only when the first patch was rejected for a stale base hash.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Cancellation is checked only between attempts, because the gateway requests
            // themselves take no token.
            cancellationToken.ThrowIfCancellationRequested();
            var envelope = await client.SendWizardRequestAsync("config.get", new { }, GatewayTimeoutMs).ConfigureAwait(false);
            // The reply may wrap the config under "config" or be the config itself. The hash comes
            // from "baseHash" if present, else "hash", else null.
            var config = envelope.TryGetProperty("config", out var inner) ? inner : envelope;
            var hash = envelope.TryGetProperty("baseHash", out var baseHash) ? baseHash.GetString()
                : envelope.TryGetProperty("hash", out var plainHash) ? plainHash.GetString() : null;
            // The patch is rebuilt from the config just read, so a retry decides again from the
            // current values.
            if (build(config) is not { } patch)
                return;
            var result = await client.PatchConfigDetailedAsync(
                JsonSerializer.SerializeToElement(patch), hash, GatewayTimeoutMs).ConfigureAwait(false);
            if (result.Ok)
                return;
            if (!result.LooksLikeStaleBaseHash || attempt == 1)
                throw new InvalidOperationException(result.Error ?? "The Gateway rejected the model change.");
        }
    }
}
