/*
 * Turns Gateway RPC replies into chat placement choices and applies a chosen environment and
 * workspace to a session. Every call goes through RequestAsync, which refuses to send once the
 * current connection epoch differs from the one captured at the start, so a reconnect mid-flow
 * fails instead of mixing replies from two connections. LoadAsync and PrepareAsync both read the
 * agent's runtime from agents.list first and pass its id to environments.list, so the availability
 * rules in ParseEnvironments match that runtime. PrepareAsync re-checks the selection against
 * fresh data, then creates the session and, for a node, dispatches it, tracking whether a mutating
 * request was admitted so failures can be classed as not mutated or uncertain.
 */
using System.Text.Json;

namespace SelvaVia.Shared;

/// <summary>RPC adapter; every mutating request first runs the optional pre-mutation callback.</summary>
public sealed class GatewayChatPlacementClient : IChatPlacementGateway
{
    /// <summary>
    /// Read afresh on each request; LoadAsync treats null as a disconnected Gateway.
    /// </summary>
    readonly Func<long?> _connectionEpoch;
    /// <summary>
    /// Takes method, parameters, timeout in milliseconds and epoch, in the order RequestAsync
    /// passes them.
    /// </summary>
    readonly Func<string, object?, int, long, Task<JsonElement>> _request;
    internal GatewayChatPlacementClient(Func<long?> connectionEpoch, Func<string, object?, int, long, Task<JsonElement>> request)
    { _connectionEpoch = connectionEpoch; _request = request; }
    public long? ConnectionEpoch => _connectionEpoch();

    public async Task<ChatPlacementCatalog> LoadAsync(string agentId, CancellationToken cancellationToken)
    {
        // Captured once so every request of this load is tied to the same connection.
        var epoch = ConnectionEpoch ?? throw new InvalidOperationException("The Gateway is disconnected.");
        // projects.list and agents.list run together; environments.list must wait because its
        // parameters depend on the agent's runtime.
        var projectsTask = RequestAsync("projects.list", new { }, epoch, cancellationToken);
        var agentsTask = RequestAsync("agents.list", new { }, epoch, cancellationToken);
        await Task.WhenAll(projectsTask, agentsTask).ConfigureAwait(false);
        var runtime = ReadRuntime(await agentsTask, agentId);
        var environments = await RequestAsync("environments.list", EnvironmentParameters(runtime), epoch, cancellationToken).ConfigureAwait(false);
        // ParseCatalog reads the runtime from the agents reply again to filter environments.
        return ParseCatalog(epoch, agentId, environments, await projectsTask, await agentsTask);
    }

    /// <summary>
    /// A null or whitespace path sends no path parameter at all; each entry becomes a workspace
    /// whose id is "folder:" plus its path.
    /// </summary>
    public async Task<ChatWorkspaceDirectory> BrowseAsync(string? path, long connectionEpoch, CancellationToken cancellationToken)
    {
        var parameters = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(path)) parameters["path"] = path;
        var response = await RequestAsync("fs.listDir", parameters, connectionEpoch, cancellationToken).ConfigureAwait(false);
        return new ChatWorkspaceDirectory(
            RequiredString(response, "path"), OptionalString(response, "parent"), RequiredString(response, "home"),
            RequiredArray(response, "entries").EnumerateArray()
                .Select(entry => new ChatWorkspace("folder:" + RequiredString(entry, "path"), RequiredString(entry, "name"), RequiredString(entry, "path")))
                .ToArray());
    }

    public async Task PrepareAsync(string sessionKey, string agentId, ChatPlacementSelection selection, long connectionEpoch, CancellationToken cancellationToken, Func<CancellationToken, Task>? beforeMutation = null)
    {
        // Checks the cached selection before any request is made.
        if (!selection.Environment.IsSelectable) throw new InvalidOperationException("The selected environment is unavailable.");
        // mutationAttempted turns true just before a mutating request is handed to the delegate,
        // mutationApplied once one returns; the catch filters below rely on both.
        var mutationAttempted = false;
        var mutationApplied = false;
        // Catches are tried in order: cancellation before any admission becomes
        // ChatPlacementNotMutatedException, cancellation after admission becomes uncertain; a
        // not-sent error is rethrown as is until a mutation has returned; failures with no
        // mutation attempted, such as the availability checks, propagate unchanged.
        try
        {
            // Agents and environments are fetched again, so an environment that went offline since
            // loading is refused here before anything changes.
            var agents = await RequestAsync("agents.list", new { }, connectionEpoch, cancellationToken).ConfigureAwait(false);
            var runtime = ReadRuntime(agents, agentId);
            var environments = await RequestAsync("environments.list", EnvironmentParameters(runtime), connectionEpoch, cancellationToken).ConfigureAwait(false);
            var environment = ParseEnvironments(environments, runtime).SingleOrDefault(item => item.Id == selection.Environment.Id);
            if (environment?.IsSelectable != true) throw new InvalidOperationException("The selected environment is no longer available. Choose an environment again.");
            var description = await RequestAsync("sessions.describe", new { key = sessionKey, agentId }, connectionEpoch, cancellationToken).ConfigureAwait(false);
            // A null session is accepted; a missing property or any other kind is refused.
            if (!description.TryGetProperty("session", out var session) || session.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null)) throw new InvalidOperationException("The Gateway did not describe the selected session. No location was changed.");
            // Any placement object whose state is not "local", including one with no state, blocks
            // the flow.
            if (session.ValueKind == JsonValueKind.Object && session.TryGetProperty("placement", out var placement) && placement.ValueKind == JsonValueKind.Object && OptionalString(placement, "state") != "local") throw new InvalidOperationException("This session already has an environment placement. Review it in the Gateway before changing location or retrying.");
            var workspace = selection.Workspace;
            // A Git URL is first registered through projects.add; from then on mutationApplied is
            // true, so any later failure, even a validation error, is reported as uncertain. The
            // reply replaces the workspace so the create uses its project id.
            if (workspace.GitUrl is { } gitUrl) { var project = await RequestAsync("projects.add", new { gitUrl }, connectionEpoch, cancellationToken, 120000, () => mutationAttempted = true, beforeMutation).ConfigureAwait(false); mutationApplied = true; workspace = new ChatWorkspace("project:" + RequiredString(project, "id"), RequiredString(project, "displayName"), OptionalString(project, "repoRoot"), RequiredString(project, "id")); }
            var parameters = new Dictionary<string, object?>{["key"]=sessionKey,["agentId"]=agentId,["emitCommandHooks"]=false};
            // Precedence is project id, then cwd; only the workspace with id "default" may send
            // neither.
            if (workspace.ProjectId is { } projectId) parameters["projectId"] = projectId; else if (!string.IsNullOrWhiteSpace(workspace.Path)) parameters["cwd"] = workspace.Path; else if (workspace.Id != "default") throw new InvalidOperationException("The Gateway did not provide a workspace path. Choose a project or browse for a folder.");
            if (!environment.IsLocal) parameters["worktree"] = true;
            // Mutating calls get 120000 ms instead of the default 15000.
            var created = await RequestAsync("sessions.create", parameters, connectionEpoch, cancellationToken, 120000, () => mutationAttempted = true, beforeMutation).ConfigureAwait(false); mutationApplied = true;
            RequireSessionResult(created, sessionKey);
            // A local environment needs no dispatch once the session exists.
            if (environment.IsLocal) return;
            // Id[5..] drops the "node:" prefix that ParseEnvironments requires of every non-local
            // id, e.g. "node:abc" gives "abc".
            var dispatched = await RequestAsync("sessions.dispatch", new { key = sessionKey, agentId, deviceId = environment.Id[5..] }, connectionEpoch, cancellationToken, 120000, () => mutationAttempted = true, beforeMutation).ConfigureAwait(false); mutationApplied = true;
            RequireSessionResult(dispatched, sessionKey);
            // The dispatch reply must carry a placement whose state is "active".
            if (!dispatched.TryGetProperty("placement", out var activePlacement) || OptionalString(activePlacement, "state") != "active") throw new InvalidOperationException("The Gateway has not confirmed the selected environment is ready. No message was sent.");
        }
        catch (ChatPlacementOutcomeUncertainException) { throw; }
        catch (GatewayRequestNotSentException) when (!mutationApplied) { throw; }
        catch (OperationCanceledException exception) when (!mutationApplied && !mutationAttempted) { throw new ChatPlacementNotMutatedException(exception); }
        catch (Exception exception) when (mutationApplied || mutationAttempted) { throw new ChatPlacementOutcomeUncertainException(exception); }
    }

    /// <summary>
    /// The beforeAdmitted callback runs first, then cancellation and epoch are checked, and only
    /// then is onAdmitted invoked, so a request counts as attempted only once past every local
    /// check. The token is not passed to the delegate; after that point only timeoutMs bounds the
    /// call.
    /// </summary>
    async Task<JsonElement> RequestAsync(string method, object? parameters, long epoch, CancellationToken cancellationToken, int timeoutMs = 15000, Action? onAdmitted = null, Func<CancellationToken, Task>? beforeAdmitted = null)
    {
        if (beforeAdmitted != null) await beforeAdmitted(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (ConnectionEpoch != epoch) throw new InvalidOperationException("The Gateway connection changed. Refresh the location choices.");
        onAdmitted?.Invoke();
        return await _request(method, parameters, timeoutMs, epoch).ConfigureAwait(false);
    }

    internal static ChatPlacementCatalog ParseCatalog(long epoch, string agentId, JsonElement environments, JsonElement projects, JsonElement agents)
    {
        var agentEntries = RequiredArray(agents, "agents");
        var agent = agentEntries.EnumerateArray().FirstOrDefault(item => OptionalString(item, "id") == agentId);
        // With no matching agent the default workspace has a null path and an empty name.
        var agentWorkspace = agent.ValueKind == JsonValueKind.Object ? OptionalString(agent, "workspace") : null;
        var workspace = new ChatWorkspace("default", agentWorkspace is null ? "" : FolderName(agentWorkspace), agentWorkspace);
        var projectEntries = RequiredArray(projects, "projects");
        // Drops only projects whose source is "workspace" and whose agentId is this agent; all
        // others become "project:" entries.
        var items = projectEntries.EnumerateArray()
            .Where(project => OptionalString(project, "source") != "workspace" || OptionalString(project, "agentId") != agentId)
            .Select(project => new ChatWorkspace("project:" + RequiredString(project, "id"), RequiredString(project, "displayName"), OptionalString(project, "repoRoot"), RequiredString(project, "id"))).ToList();
        // Only local folders (no execNode) are added, skipping the agent's own workspace and any
        // path already listed, e.g. a recent equal to a project's repoRoot.
        if (projects.TryGetProperty("recents", out var recents) && recents.ValueKind == JsonValueKind.Array)
            foreach (var recent in recents.EnumerateArray())
                if (OptionalString(recent, "kind") == "folder" && OptionalString(recent, "execNode") == null)
                {
                    var folder = RequiredString(recent, "folder");
                    if (folder != agentWorkspace && !items.Any(item => item.Path == folder)) items.Add(new ChatWorkspace("folder:" + folder, RequiredString(recent, "displayName"), folder));
                }
        // A missing identity yields an undefined element, on which OptionalString returns null.
        var identity = agent.ValueKind == JsonValueKind.Object && agent.TryGetProperty("identity", out var value) && value.ValueKind == JsonValueKind.Object ? value : default;
        var agentName = OptionalString(agent, "name") ?? OptionalString(identity, "name");
        return new ChatPlacementCatalog(epoch, agentId, ParseEnvironments(environments, ReadRuntime(agents, agentId)), workspace, items.ToArray(), agentName, OptionalString(identity, "emoji"), OptionalString(identity, "avatarUrl"), OptionalString(identity, "avatar"));
    }

    /// <summary>
    /// With no agent or no agentRuntime, the defaults apply: no id, supported, consumes a worker
    /// slot, needs no command.
    /// </summary>
    static RuntimeRequirement ReadRuntime(JsonElement agents, string agentId)
    {
        var agent = RequiredArray(agents, "agents").EnumerateArray().FirstOrDefault(item => OptionalString(item, "id") == agentId);
        if (agent.ValueKind != JsonValueKind.Object || !agent.TryGetProperty("agentRuntime", out var runtime)) return new();
        // Supported unless the flag is the JSON literal false; a missing flag or the string
        // "false" counts as supported.
        var supported = !runtime.TryGetProperty("devicePlacementSupported", out var runtimeSupported) || runtimeSupported.ValueKind != JsonValueKind.False;
        var consumesWorkerSlot = true;
        var requiresCommand = false;
        if (runtime.TryGetProperty("devicePlacement", out var devicePlacement))
        {
            consumesWorkerSlot = !devicePlacement.TryGetProperty("consumesWorkerSlot", out var value) || value.ValueKind != JsonValueKind.False;
            // A command is required only for a non-empty requiredNodeCommands array.
            requiresCommand = devicePlacement.TryGetProperty("requiredNodeCommands", out var commands) && commands.ValueKind == JsonValueKind.Array && commands.GetArrayLength() > 0;
        }
        return new(OptionalString(runtime, "id"), supported, consumesWorkerSlot, requiresCommand);
    }

    /// <summary>
    /// No runtimeId is sent when the runtime has no id.
    /// </summary>
    static object EnvironmentParameters(RuntimeRequirement runtime) =>
        runtime.Id is { } id ? new Dictionary<string, object?> { ["runtimeId"] = id } : new Dictionary<string, object?>();

    /// <summary>
    /// Keeps local entries and node entries whose id is "node:" plus more. A status other than
    /// "available" gives Offline; an available node then runs checks where later results overwrite
    /// earlier: sessionHost not true gives HostingDisabled, else a missing slot count gives
    /// CapacityUnknown and 0 or less NoCapacity; an uninvocable required command gives
    /// CommandUnavailable; an unsupported runtime gives RuntimeUnsupported. A null runtime keeps
    /// the slot check and skips the command check. An update-required or worker-host-unavailable
    /// issue then overrides everything, local and offline included. E.g. slots 0 with runtime
    /// unsupported gives RuntimeUnsupported.
    /// </summary>
    internal static ChatEnvironment[] ParseEnvironments(JsonElement response, RuntimeRequirement? runtime = null) => RequiredArray(response, "environments").EnumerateArray()
        .Where(item => OptionalString(item, "type") == "local" || (OptionalString(item, "type") == "node" && RequiredString(item, "id") is { Length: > 5 } id && id.StartsWith("node:", StringComparison.Ordinal)))
        .Select(item => { var id = RequiredString(item, "id"); var local = RequiredString(item, "type") == "local"; var unavailable = OptionalString(item, "status") != "available" ? ChatEnvironmentUnavailable.Offline : ChatEnvironmentUnavailable.None; string? message = null; if (!local && unavailable == ChatEnvironmentUnavailable.None) { if (!item.TryGetProperty("sessionHost", out var sessionHost) || sessionHost.ValueKind != JsonValueKind.True) unavailable = ChatEnvironmentUnavailable.HostingDisabled; else { if (runtime?.ConsumesWorkerSlot ?? true) { if (!item.TryGetProperty("workerSlots", out var workerSlots) || !workerSlots.TryGetProperty("available", out var available) || !available.TryGetInt32(out var slots)) unavailable = ChatEnvironmentUnavailable.CapacityUnknown; else if (slots <= 0) unavailable = ChatEnvironmentUnavailable.NoCapacity; } } if ((runtime?.RequiresCommand ?? false) && (!item.TryGetProperty("requiredNodeCommand", out var command) || OptionalString(command, "state") != "invocable")) { unavailable = ChatEnvironmentUnavailable.CommandUnavailable; message = OptionalString(command, "message"); } if (runtime?.Supported == false) unavailable = ChatEnvironmentUnavailable.RuntimeUnsupported; } if (item.TryGetProperty("issues", out var issues) && issues.ValueKind == JsonValueKind.Array) foreach (var issue in issues.EnumerateArray()) { var code = OptionalString(issue, "code"); if (code is "update-required" or "worker-host-unavailable") { unavailable = ChatEnvironmentUnavailable.UpdateRequired; message = OptionalString(issue, "message"); break; } } return new ChatEnvironment(id, OptionalString(item, "label") ?? id, local, unavailable, message); }).ToArray();

    /// <summary>
    /// An absent ok passes; a present ok must be true, and the key must match.
    /// </summary>
    static void RequireSessionResult(JsonElement response, string key)
    {
        if (OptionalString(response, "key") != key || (response.TryGetProperty("ok", out var ok) && ok.ValueKind != JsonValueKind.True)) throw new InvalidOperationException("The Gateway did not confirm the requested session location. No message was sent.");
    }
    /// <summary>
    /// Anything but an object holding an array under that name counts as invalid.
    /// </summary>
    static JsonElement RequiredArray(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.Array ? child : throw new InvalidOperationException($"The Gateway returned an invalid {name} catalog.");
    static string RequiredString(JsonElement value, string name) => OptionalString(value, name) ?? throw new InvalidOperationException($"The Gateway response is missing {name}.");
    /// <summary>
    /// Whitespace-only strings and non-string values count as missing, so RequiredString rejects
    /// them too.
    /// </summary>
    static string? OptionalString(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(child.GetString()) ? child.GetString() : null;
    /// <summary>Return the final segment of a local or remote path regardless of its separators.</summary>
    public static string FolderName(string path) => path.TrimEnd('\\', '/').Split('\\', '/').LastOrDefault() is { Length: > 0 } name ? name : path;
    /// <summary>
    /// Defaults match an agent with no agentRuntime.
    /// </summary>
    internal sealed record RuntimeRequirement(string? Id = null, bool Supported = true, bool ConsumesWorkerSlot = true, bool RequiresCommand = false);
}
