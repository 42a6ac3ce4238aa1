/*
 * Keeps the Gateway's file-transfer policy matched to this node's sandbox state, and publishes the
 * outcome as a status. RequestSync coalesces callers into one background drain loop, and each pass
 * of that loop runs SyncOnceAsync. SyncOnceAsync checks the connection snapshot and admin scope,
 * then keys the attempt by gateway id, node id and connection epoch, and reuses a cached result
 * for the same key and client. When the node enforces its sandbox, ApplyAsync reads the config,
 * plans a patch, writes it against the read base hash, and polls until the saved revision is
 * applied. All mutable state is guarded by one lock, and a null result means the connection
 * changed mid-sync, which leaves the published status untouched.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.FileTransfer;
using EvdeVio.Presentation;

namespace EvdeVio.Services;

/// <summary>
/// Brings the Gateway's file-transfer policy in line with this node. When the
/// node enforces its sandbox, the Gateway is asked to forward this node's file
/// requests, and the sync waits until the saved config is applied. When file
/// commands run uncontained, the Gateway keeps its own file policy.
/// </summary>
internal sealed class GatewayFileAccessPolicySync
{
    /// <summary>
    /// ReadPositive reads these variables again on each use, so a changed value affects the next
    /// sync; an unset variable uses the default.
    /// </summary>
    private const string RequestTimeoutVariable = "SELVAVIA_GATEWAY_FILE_POLICY_TIMEOUT_MS";
    private const int DefaultRequestTimeoutMs = 15000;
    private const string WriteTimeoutVariable = "SELVAVIA_GATEWAY_FILE_POLICY_WRITE_TIMEOUT_MS";
    private const int DefaultWriteTimeoutMs = 60000;
    private const string ApplyWaitVariable = "SELVAVIA_GATEWAY_FILE_POLICY_APPLY_WAIT_MS";
    private const int DefaultApplyWaitMs = 60000;
    /// <summary>
    /// At the 5-second retry interval, 12 retries give an unknown sandbox state about a minute per
    /// connection key before retries stop.
    /// </summary>
    private const int MaxUnknownSandboxRetries = 12;
    /// <summary>
    /// Log lines show only the last 12 characters of each revision hash.
    /// </summary>
    private const int RevisionSuffixLength = 12;

    /// <summary>
    /// With the default 60000 ms apply wait, this interval gives MaxApplyPolls 60000 / 2000 = 30
    /// polls.
    /// </summary>
    private static readonly TimeSpan ApplyPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan UnknownSandboxRetryInterval = TimeSpan.FromSeconds(5);

    private readonly Func<TimeSpan, Task> _delay;
    private readonly Func<IOperatorGatewayClient> _getClient;
    private readonly Func<GatewayConnectionSnapshot> _getSnapshot;
    /// <summary>
    /// Returns null while the node's sandbox state is not yet known, which starts the bounded retry
    /// loop.
    /// </summary>
    private readonly Func<bool?> _nodeEnforcesSandbox;
    private readonly ISelvaViaLogger _logger;
    /// <summary>
    /// _pending is set by every request and cleared when a drain pass starts; _running is true
    /// while a drain loop exists.
    /// </summary>
    private bool _pending;
    private bool _running;
    /// <summary>
    /// These three fields cache the last outcome for one key and client instance, so repeated
    /// requests on the same connection return it without contacting the Gateway again.
    /// </summary>
    private string? _attemptKey;
    private IOperatorGatewayClient? _attemptClient;
    private GatewayFileAccessSyncStatus? _attemptStatus;
    private GatewayFileAccessSyncStatus _status;
    /// <summary>
    /// Counts unknown-sandbox retries per key; _unknownRetryScheduled allows only one delayed retry
    /// in flight.
    /// </summary>
    private string? _unknownRetryKey;
    private int _unknownRetries;
    private bool _unknownRetryScheduled;
    /// <summary>
    /// Guards every mutable field; no await happens while it is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The current drain loop's task, which is handed to every RequestSync caller while that loop
    /// runs.
    /// </summary>
    private Task _drain = Task.CompletedTask;

    public GatewayFileAccessPolicySync(
        Func<IOperatorGatewayClient> getClient,
        Func<GatewayConnectionSnapshot> getSnapshot,
        Func<bool?> nodeEnforcesSandbox,
        ISelvaViaLogger logger,
        Func<TimeSpan, Task>? delay = null)
    {
        _getClient = getClient ?? throw new ArgumentNullException(nameof(getClient));
        _getSnapshot = getSnapshot ?? throw new ArgumentNullException(nameof(getSnapshot));
        _nodeEnforcesSandbox = nodeEnforcesSandbox ?? throw new ArgumentNullException(nameof(nodeEnforcesSandbox));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Tests can inject a delay; otherwise this uses Task.Delay.
        _delay = delay ?? (interval => Task.Delay(interval));
    }

    public GatewayFileAccessSyncStatus Status
    {
        get
        {
            lock (_gate)
            {
                return _status;
            }
        }
    }

    /// <summary>
    /// Request a sync for the current Gateway process. Requests coalesce so a
    /// disconnect/reconnect loop cannot stack writes; a request made while a
    /// sync is running is acted on again afterwards. Internal failures are
    /// returned as status, never as an exception.
    /// </summary>
    public Task RequestSync()
    {
        lock (_gate)
        {
            // Setting _pending under the lock makes a running drain loop do one more pass. For
            // example, three requests during one pass produce exactly one extra pass.
            _pending = true;
            if (!_running)
            {
                _running = true;
                // Task.Run starts the loop off the caller's thread, so the caller does not run the
                // sync itself up to its first await.
                _drain = Task.Run(DrainAsync);
            }

            return _drain;
        }
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            lock (_gate)
            {
                // The _pending check and the exit happen under one lock, so a request that arrives
                // just after the exit sees _running false and starts a new loop instead of being
                // lost.
                if (!_pending)
                {
                    _running = false;
                    break;
                }

                // _pending is cleared before the pass, so requests made during the pass set it
                // again and cause another pass.
                _pending = false;
            }

            GatewayFileAccessSyncStatus? status;
            try
            {
                status = await SyncOnceAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warn($"[file-policy] Gateway file access sync failed ({ex.GetType().Name})");
                status = GatewayFileAccessSyncStatus.Failed;
            }

            // A null status means the connection changed during the pass, so the previous status
            // is kept.
            if (status is { } syncStatus)
                SetStatus(syncStatus);
        }
    }

    private async Task<GatewayFileAccessSyncStatus?> SyncOnceAsync()
    {
        var snapshot = _getSnapshot();
        // If any of these conditions fails, the result is NotApplicable and is not cached, so the
        // next request evaluates the snapshot again.
        if (snapshot is null
            || snapshot.OperatorState != RoleConnectionState.Connected
            || snapshot.NodeState != RoleConnectionState.Connected
            || snapshot.NodePairingStatus != PairingStatus.Paired
            || string.IsNullOrEmpty(snapshot.NodeDeviceId)
            || string.IsNullOrEmpty(snapshot.GatewayId))
        {
            return GatewayFileAccessSyncStatus.NotApplicable;
        }

        var client = _getClient();
        // The captured epoch goes with every later request; ConnectionStillCurrent compares
        // against it to detect a reconnect.
        if (client is not { IsConnectedToGateway: true,
                SessionMutationConnectionEpoch: { } epoch })
            return GatewayFileAccessSyncStatus.NotApplicable;
        // This check comes before the cache lookup, so NeedsConfigAccess is never cached and is
        // re-evaluated on each request.
        if (!OperatorScopeHelper.HasAdminScope(client.GrantedOperatorScopes))
            return GatewayFileAccessSyncStatus.NeedsConfigAccess;

        // For example, gateway "g1", node "n1" and epoch 7 give the key "g1\nn1\n7".
        var key = string.Join(
            '\n',
            snapshot.GatewayId,
            snapshot.NodeDeviceId,
            epoch.ToString(CultureInfo.InvariantCulture));
        lock (_gate)
        {
            // The cache is used only when the client instance is also the same one; a new client
            // object with an identical key runs the sync again.
            if (key == _attemptKey
                && ReferenceEquals(client, _attemptClient)
                && _attemptStatus is { } cached)
                return cached;
        }

        var enforcesSandbox = _nodeEnforcesSandbox();
        // An unknown sandbox state is not cached, so each scheduled retry asks again.
        if (enforcesSandbox is null)
        {
            ScheduleUnknownSandboxRetry(key);
            return GatewayFileAccessSyncStatus.NotApplicable;
        }

        if (enforcesSandbox == false)
        {
            _logger.Info("[file-policy] File commands run uncontained on this Windows version; the Gateway keeps its own file policy");
            // Caching here means the same connection does not log this message again.
            return Cached(GatewayFileAccessSyncStatus.NotApplicable, key, client);
        }

        try
        {
            var result = await ApplyAsync(client, epoch, snapshot.GatewayId, snapshot.NodeDeviceId).ConfigureAwait(false);
            // A null result from ApplyAsync means the connection changed, and it is not cached.
            return result is { } applied ? Cached(applied, key, client) : null;
        }
        catch (Exception ex)
        {
            // A failure caused by a reconnect yields null instead of caching Failed for the old
            // key.
            if (!ConnectionStillCurrent(client, epoch))
                return null;

            _logger.Warn($"[file-policy] Gateway file access sync failed ({ex.GetType().Name})");
            return Cached(GatewayFileAccessSyncStatus.Failed, key, client);
        }
    }

    private void ScheduleUnknownSandboxRetry(string key)
    {
        lock (_gate)
        {
            // A new key resets the counter, so each connection gets its own 12 retries.
            if (_unknownRetryKey != key)
            {
                _unknownRetryKey = key;
                _unknownRetries = 0;
            }

            if (_unknownRetryScheduled || _unknownRetries >= MaxUnknownSandboxRetries)
                return;

            _unknownRetries++;
            _unknownRetryScheduled = true;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _delay(UnknownSandboxRetryInterval).ConfigureAwait(false);
            }
            finally
            {
                // The flag is cleared before RequestSync runs, so the pass that follows can
                // schedule the next retry.
                lock (_gate)
                    _unknownRetryScheduled = false;
            }

            RequestSync();
        });
    }

    private async Task<GatewayFileAccessSyncStatus?> ApplyAsync(
        IOperatorGatewayClient client, long epoch, string gatewayId, string nodeId)
    {
        var timeoutMs = RequestTimeoutMs();
        var readBackOnly = false;

        // There are at most two rounds, and the second round runs only after a rejected patch.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            string? displayName = null;
            JsonElement response;
            try
            {
                // The node list is fetched only when the current config needs this node's display
                // name to build the plan.
                response = await client.SendWizardRequestOnConnectionAsync("config.get", new { }, epoch, timeoutMs).ConfigureAwait(false);
                if (GatewayConfigEnvelope.TryRead(response, out var currentConfig, out _)
                    && GatewayFileAccessPolicy.NeedsDisplayName(currentConfig, nodeId))
                {
                    var nodes = await client.SendWizardRequestOnConnectionAsync("node.list", new { }, epoch, timeoutMs).ConfigureAwait(false);
                    displayName = GatewayDisplayName(nodes, nodeId);
                }
            }
            catch (Exception) when (!ClientStillCurrent(client, epoch, gatewayId, nodeId))
            {
                // This is reached only when the filter found that the connection changed; any
                // other exception propagates to SyncOnceAsync, which logs it and caches Failed.
                return null;
            }

            // The awaits above may have spanned a reconnect, so the connection is checked again
            // before the response is trusted.
            if (!ClientStillCurrent(client, epoch, gatewayId, nodeId))
                return null;
            // baseHash from this read is sent with the patch, so the Gateway can reject a write
            // made against a stale base.
            if (!GatewayConfigEnvelope.TryRead(response, out var config, out var baseHash))
                return GatewayFileAccessSyncStatus.Failed;

            // Plan kinds not listed in this switch fall through to the patch path.
            var plan = GatewayFileAccessPolicy.Plan(config, nodeId, displayName);
            switch (plan.Kind)
            {
                case GatewayFileAccessPlanKind.Allowed:
                    // Passing the response already read lets the first check run without a delay
                    // or a new request.
                    return await WaitForApplicationAsync(response).ConfigureAwait(false);
                case GatewayFileAccessPlanKind.MigrationRequired:
                    return GatewayFileAccessSyncStatus.MigrationRequired;
                case GatewayFileAccessPlanKind.UnsupportedPolicyVersion:
                    _logger.Warn("[file-policy] The Gateway's file-transfer policyVersion is not one Companion supports; leaving it unchanged");
                    return GatewayFileAccessSyncStatus.Failed;
                case GatewayFileAccessPlanKind.Invalid:
                    return GatewayFileAccessSyncStatus.Failed;
            }

            // A round that only reads back after a non-stale rejection still finds the plan not
            // Allowed, so it fails.
            if (readBackOnly)
                return GatewayFileAccessSyncStatus.Failed;

            ConfigPatchResult patchResult;
            try
            {
                // The write uses its own timeout, 60000 ms by default, instead of the request
                // timeout.
                patchResult = await client.PatchConfigOnConnectionAsync(
                    JsonSerializer.SerializeToElement(plan.Patch),
                    baseHash,
                    epoch,
                    WriteTimeoutMs()).ConfigureAwait(false);
            }
            catch (Exception) when (!ClientStillCurrent(client, epoch, gatewayId, nodeId))
            {
                return null;
            }

            if (patchResult.Ok)
            {
                // Passing null makes the wait loop skip the first check and fetch config.get
                // immediately.
                var confirmed = await WaitForApplicationAsync(null).ConfigureAwait(false);
                // Any non-null outcome, including PendingApplication or Failed, triggers the
                // refresh while the connection is unchanged.
                if (confirmed.HasValue && ClientStillCurrent(client, epoch, gatewayId, nodeId))
                {
                    try
                    {
                        await client.RequestConfigAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // The status fields stay best-effort; a failed refresh does not
                        // change the confirmed result.
                        _logger.Warn($"[file-policy] Config refresh after the write failed ({ex.GetType().Name})");
                    }
                }

                return confirmed;
            }

            if (!ClientStillCurrent(client, epoch, gatewayId, nodeId))
                return null;
            // A rejection in the second round is final.
            if (attempt == 1)
                return GatewayFileAccessSyncStatus.Failed;

            // Another config writer changed the base between our read and write;
            // reread and replan once. Any other rejection only reads back.
            readBackOnly = !patchResult.LooksLikeStaleBaseHash;
        }

        return GatewayFileAccessSyncStatus.Failed;

        // Captures client, epoch, the ids and timeoutMs from ApplyAsync. Each pass checks the
        // envelope, stops when it runs out of polls or time, delays only if it had an envelope,
        // then fetches a new one.
        async Task<GatewayFileAccessSyncStatus?> WaitForApplicationAsync(JsonElement? latest)
        {
            var started = Stopwatch.GetTimestamp();
            var wait = TimeSpan.FromMilliseconds(ReadPositive(ApplyWaitVariable, DefaultApplyWaitMs));
            for (var polls = 0; ; polls++)
            {
                if (latest is { } envelope)
                {
                    var applied = IsApplied(envelope);
                    // Both true and null count as applied; null means the envelope carries no
                    // revision fields to compare.
                    if (applied != false)
                    {
                        if (applied is null)
                            _logger.Info("[file-policy] Gateway does not report its applied config revision; treating saved as applied");

                        // The applied config must still plan as Allowed without a display name,
                        // otherwise the result is Failed.
                        if (!GatewayConfigEnvelope.TryRead(envelope, out var appliedConfig, out _)
                            || GatewayFileAccessPolicy.Plan(appliedConfig, nodeId, null).Kind != GatewayFileAccessPlanKind.Allowed)
                        {
                            _logger.Warn("[file-policy] The applied Gateway config no longer allows this node's file requests");
                            return GatewayFileAccessSyncStatus.Failed;
                        }

                        _logger.Info("[file-policy] Gateway forwards this node's file requests; the Node Sandbox decides access");
                        return GatewayFileAccessSyncStatus.Synced;
                    }
                }

                // The saved and applied revisions are logged only on the first pass.
                if (polls == 0 && latest is { } saved)
                {
                    _logger.Info($"[file-policy] Gateway config saved but not yet applied (saved={Revision(saved, "configRevisionHash")} applied={Revision(saved, "appliedConfigHash")})");
                }

                var remaining = wait - Stopwatch.GetElapsedTime(started);
                // With the defaults, this allows up to 30 polls or 60 seconds, whichever comes
                // first.
                if (polls >= MaxApplyPolls() || remaining <= TimeSpan.Zero)
                    return NotYetApplied(polls);

                if (latest.HasValue)
                {
                    // The delay is clipped to the remaining time, so the wait never overshoots the
                    // budget.
                    await _delay(remaining < ApplyPollInterval ? remaining : ApplyPollInterval).ConfigureAwait(false);
                    remaining = wait - Stopwatch.GetElapsedTime(started);
                    if (remaining <= TimeSpan.Zero)
                        return NotYetApplied(polls);
                }

                if (!ClientStillCurrent(client, epoch, gatewayId, nodeId))
                    return null;

                // The poll timeout is kept between 1 ms and the request timeout. For example, 800
                // ms remaining with a 15000 ms timeout gives 800.
                var pollTimeoutMs = (int)Math.Clamp(remaining.TotalMilliseconds, 1d, timeoutMs);
                try
                {
                    latest = await client.SendWizardRequestOnConnectionAsync("config.get", new { }, epoch, pollTimeoutMs).ConfigureAwait(false);
                }
                catch (Exception) when (!ClientStillCurrent(client, epoch, gatewayId, nodeId))
                {
                    return null;
                }
                catch (TimeoutException)
                {
                    // A timed-out fetch counts as a check and ends the wait as PendingApplication.
                    return NotYetApplied(polls + 1);
                }

                if (!ClientStillCurrent(client, epoch, gatewayId, nodeId))
                    return null;
            }
        }

        GatewayFileAccessSyncStatus NotYetApplied(int checks)
        {
            _logger.Warn($"[file-policy] Gateway saved the file access policy but has not applied it after {checks} checks");
            return GatewayFileAccessSyncStatus.PendingApplication;
        }
    }

    /// <summary>
    /// Current means the same client instance as the provider returns now, still connected, with
    /// the same epoch.
    /// </summary>
    private bool ConnectionStillCurrent(IOperatorGatewayClient client, long epoch)
        => ReferenceEquals(client, _getClient())
            && client.IsConnectedToGateway
            && client.SessionMutationConnectionEpoch == epoch;

    /// <summary>
    /// This also requires the snapshot to name the same gateway and node as when the sync started.
    /// </summary>
    private bool ClientStillCurrent(IOperatorGatewayClient client, long epoch, string gatewayId, string nodeId)
    {
        if (!ConnectionStillCurrent(client, epoch))
            return false;

        var snapshot = _getSnapshot();
        return snapshot.GatewayId == gatewayId && snapshot.NodeDeviceId == nodeId;
    }

    private static string? GatewayDisplayName(JsonElement payload, string nodeId)
    {
        // Accepts either an object with a nodes property or a bare array.
        var nodes = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("nodes", out var list)
            ? list
            : payload;
        if (nodes.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The Gateway returned an invalid node list.");

        foreach (var node in nodes.EnumerateArray())
        {
            if (node.ValueKind == JsonValueKind.Object
                && node.TryGetProperty("nodeId", out var id)
                && id.ValueKind == JsonValueKind.String
                && id.GetString() == nodeId)
            {
                // The first entry whose nodeId matches decides the result; a missing or blank name
                // gives null.
                return node.TryGetProperty("displayName", out var name)
                    && name.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(name.GetString())
                        ? name.GetString()
                        : null;
            }
        }

        return null;
    }

    private static string Revision(JsonElement envelope, string name)
    {
        if (!envelope.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return "none";

        var text = value.GetString()!;
        // For example, a 40-character hash is logged as its last 12 characters.
        return text.Length <= RevisionSuffixLength
            ? text
            : text.Substring(text.Length - RevisionSuffixLength);
    }

    internal static bool? IsApplied(JsonElement envelope)
    {
        if (envelope.ValueKind != JsonValueKind.Object
            || !envelope.TryGetProperty("configRevisionHash", out var saved)
            || saved.ValueKind != JsonValueKind.String
            || !envelope.TryGetProperty("appliedConfigHash", out var applied))
        {
            // Returns null when there is no string saved revision or no applied property;
            // otherwise true only when both hashes match ordinally and applied is a string.
            return null;
        }

        return applied.ValueKind == JsonValueKind.String
            && string.Equals(applied.GetString(), saved.GetString(), StringComparison.Ordinal);
    }

    private GatewayFileAccessSyncStatus Cached(
        GatewayFileAccessSyncStatus status, string key, IOperatorGatewayClient client)
    {
        lock (_gate)
        {
            _attemptKey = key;
            _attemptClient = client;
            // All three cache fields are written under one lock, so SyncOnceAsync's lookup never
            // sees a mixed entry.
            _attemptStatus = status;
        }

        return status;
    }

    private void SetStatus(GatewayFileAccessSyncStatus status)
    {
        lock (_gate)
        {
            // An unchanged status is not stored or logged again.
            if (_status == status)
                return;
            _status = status;
        }

        // Only states other than Synced and the enum default produce a warning.
        if (status != GatewayFileAccessSyncStatus.Synced && status != default)
            _logger.Warn($"[file-policy] Gateway file access sync status={status}");
    }

    private int RequestTimeoutMs() => ReadPositive(RequestTimeoutVariable, DefaultRequestTimeoutMs);

    private int WriteTimeoutMs() => ReadPositive(WriteTimeoutVariable, DefaultWriteTimeoutMs);

    /// <summary>
    /// At least one poll, even when the configured wait is shorter than the
    /// poll interval.
    /// </summary>
    private int MaxApplyPolls()
        => Math.Max(1, ReadPositive(ApplyWaitVariable, DefaultApplyWaitMs) / (int)ApplyPollInterval.TotalMilliseconds);

    private int ReadPositive(string variable, int defaultValue)
    {
        var text = Environment.GetEnvironmentVariable(variable);
        if (text is null)
            return defaultValue;
        // A set but non-numeric, zero or negative value logs this warning on every read.
        if (int.TryParse(text, out var value) && value > 0)
            return value;
        _logger.Warn($"{variable} must be a positive integer; using the default.");
        return defaultValue;
    }
}
