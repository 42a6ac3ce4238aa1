/*
 * Describes the operator's gateway client as one interface, with the connection status and result
 * records it uses. Its calls are grouped by area: raw JSON requests, cron jobs, sessions,
 * worktrees, config, usage, nodes and speech. State properties expose the handshake, the granted
 * scopes and the advertised methods. Events push cron, approval, session, systems, theme and chat
 * updates. The OnConnection variants, and a few other calls, take a connection epoch alongside
 * their usual arguments.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SelvaVia.Shared.Cron;
using SelvaVia.Shared.Sessions;
using SelvaVia.Shared.Systems;
using SelvaVia.Shared.Usage;

namespace SelvaVia.Shared;

/// <summary>
/// Disconnected is first, so an unset status reads as Disconnected.
/// </summary>
public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Error,
}

public sealed record CronRunResult(bool Accepted, bool Enqueued, string? RunId, string? Reason, string? Error);

/// <summary>
/// Only Ok is required: new ConfigPatchResult(true) is a success with no error and the stale-hash
/// flag false.
/// </summary>
public sealed record ConfigPatchResult(bool Ok, string? Error = null, bool LooksLikeStaleBaseHash = false);

public sealed record NodeOperationResult(bool Success, string? ErrorMessage = null);

public sealed record NodeHostStatsEvent(string NodeId, NodeHostStats Stats);

/// <summary>
/// Example: new SessionSearchRequest("deploy") leaves AgentId null, keeps IncludeGlobal and
/// IncludeUnknown true, and caps results at 50.
/// </summary>
public sealed record SessionSearchRequest(
    string Query,
    string? AgentId = null,
    bool IncludeGlobal = true,
    bool IncludeUnknown = true,
    int MaximumResults = 50);

public interface IOperatorGatewayClient
{
    bool IsConnectedToGateway { get; }
    bool HasHandshakeSnapshot { get; }
    /// <summary>
    /// ServerHandshakeGeneration is always a long, while the session mutation epoch is nullable, so
    /// callers must handle it being absent.
    /// </summary>
    long ServerHandshakeGeneration { get; }
    long? SessionMutationConnectionEpoch { get; }
    IReadOnlyList<string> GrantedOperatorScopes { get; }
    IReadOnlyList<string> AdvertisedServerMethods { get; }
    IReadOnlyList<string> AdvertisedServerCapabilities { get; }
    string? AuthenticatedSigningDeviceId { get; }
    string? MainSessionKey { get; }

    event EventHandler<ConnectionStatus>? StatusChanged;
    /// <summary>
    /// Cron and chat events hand over the raw JsonElement for the handler to read. The other events
    /// carry typed values or an id string.
    /// </summary>
    event EventHandler<JsonElement>? CronEventReceived;
    event EventHandler<JsonElement>? CronListUpdated;
    event EventHandler<JsonElement>? CronStatusUpdated;
    event EventHandler<GatewayPendingApproval>? PendingApprovalRequested;
    event EventHandler<string>? PendingApprovalResolved;
    event EventHandler<SessionInfo[]>? SessionsUpdated;
    event EventHandler<SessionListChange>? SessionListChanged;
    event EventHandler<string>? SystemsInventoryChanged;
    event EventHandler<NodeHostStatsEvent>? NodeHostStatsReceived;
    event EventHandler<string>? ThemeCatalogInvalidated;
    event EventHandler<JsonElement>? ChatEventReceived;

    /// <summary>
    /// The general request takes a timeout in milliseconds and returns the raw JSON result. The
    /// other three add an epoch, a TimeSpan with a cancellation token, or a token alone.
    /// </summary>
    Task<JsonElement> SendWizardRequestAsync(string method, object? parameters, int timeoutMs);
    Task<JsonElement> SendWizardRequestOnConnectionAsync(string method, object? parameters, long connectionEpoch, int timeoutMs);
    Task<JsonElement> SendBoundedRequestOnConnectionAsync(string method, object? parameters, long connectionEpoch, TimeSpan timeout, CancellationToken cancellationToken);
    Task<JsonElement> ReadSearchCatalogAsync(string method, object? parameters, CancellationToken cancellationToken);

    /// <summary>
    /// Cron listing takes a query and a timeout that defaults to a CronGatewayRequests constant.
    /// Among the other cron calls, only running a job takes a timeout.
    /// </summary>
    Task<CronListPage> ListCronJobsAsync(CronListQuery query, int timeoutMs = CronGatewayRequests.DefaultTimeoutMs);
    Task<CronJob> GetCronJobAsync(string id);
    Task<CronSchedulerStatus> GetCronStatusAsync();
    Task<CronRunsPage> ListCronRunsAsync(CronRunsQuery query);
    Task<CronJob> AddCronJobDetailedAsync(JsonObject definition);
    /// <summary>
    /// Update and remove both pass an expected revision string along with the job id.
    /// </summary>
    Task<CronJob> UpdateCronJobDetailedAsync(string id, string expectedRevision, JsonObject patch);
    Task RemoveCronJobDetailedAsync(string id, string expectedRevision);
    Task<CronRunResult> RunCronJobDetailedAsync(string id, bool force, int timeoutMs);

    Task<SessionListPage> ListSessionsPageAsync(SessionListQuery query);
    Task RequestSessionsAsync();
    Task<GatewaySearchResult> SearchSessionsAsync(string query, bool messages, CancellationToken cancellationToken);
    Task<SessionSearchResult> SearchSessionLogsAsync(SessionSearchRequest request);
    Task<ChatHistoryInfo> RequestChatHistoryAsync(string sessionKey);
    Task<SessionCreateResult> CreateSessionAsync(SessionCreateRequest request);
    Task<bool> ResetSessionAsync(string sessionKey);
    Task<SessionDeleteOutcome> DeleteSessionDetailedAsync(SessionDeleteRequest request);

    Task<IReadOnlyList<WorktreeRecord>?> ListWorktreesAsync();
    Task<WorktreeRecord?> CreateWorktreeAsync(string repo, string? name, string? baseRef);
    Task<WorktreeRemoveResult?> RemoveWorktreeAsync(string id, bool force);
    Task<WorktreeRecord?> RestoreWorktreeAsync(string id);
    Task<WorktreeGcResult> RunWorktreeGcAsync(string? jobId = null);
    Task<WorktreeBranchList?> ListWorktreeBranchesAsync(string repo);

    Task RequestConfigAsync();
    Task<ConfigPatchResult> PatchConfigDetailedAsync(JsonElement patch, string? baseHash, int timeoutMs);
    /// <summary>
    /// Config patches take a base hash, which may be null; the OnConnection form also takes an
    /// epoch.
    /// </summary>
    Task<ConfigPatchResult> PatchConfigOnConnectionAsync(JsonElement patch, string? baseHash, long connectionEpoch, int timeoutMs);
    Task RequestModelsListAsync();

    Task<UsageReadResult<SessionsUsageReport>> GetSessionsUsageAsync(SessionsUsageQuery query, int timeoutMs, CancellationToken cancellationToken);
    Task<UsageReadResult<ProviderUsageSummary>> GetProviderUsageAsync(int timeoutMs, CancellationToken cancellationToken);

    Task RequestNodesAsync();
    Task<NodeOperationResult> NodeRenameAsync(string nodeId, string displayName);
    Task<NodeOperationResult> NodePairRemoveAsync(string nodeId);

    Task<GatewaySpeechAudio> SynthesizeSpeechAsync(string text, string? voice, long connectionEpoch, CancellationToken cancellationToken);
}
