/*
 * Wraps the Gateway's request methods in typed calls for cron jobs, sessions, chat history,
 * worktrees, config, usage, nodes, speech and dashboards. Each method builds a parameter object,
 * sends it through SendWizardRequestAsync, SendRequestAsync or OptionalAsync, and reads the reply
 * with the Text, Flag, Number, Count and Strings helpers. Missing reply fields fall back to empty
 * strings, false, zero or null. Some operations turn an unknown-method reply into an "unsupported"
 * result instead of an exception. The create, config-patch, usage and node operations also turn
 * other gateway failures into result values. All of these calls need a completed ConnectAsync,
 * because SendRequestAsync refuses to send unless the status is Connected.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SelvaVia.Shared.Cron;
using SelvaVia.Shared.Dashboards;
using SelvaVia.Shared.Sessions;
using SelvaVia.Shared.Usage;

namespace SelvaVia.Shared;

public sealed partial class SelvaViaGatewayClient
{
    /// <summary>
    /// The cron calls pass this client to CronGatewayRequests and return what it returns; only
    /// ListCronJobsAsync lets the caller choose the timeout.
    /// </summary>
    public Task<CronListPage> ListCronJobsAsync(CronListQuery query, int timeoutMs = CronGatewayRequests.DefaultTimeoutMs)
        => CronGatewayRequests.ListAsync(this, query, timeoutMs);

    public Task<CronJob> GetCronJobAsync(string id) => CronGatewayRequests.GetAsync(this, id);

    public Task<CronSchedulerStatus> GetCronStatusAsync() => CronGatewayRequests.StatusAsync(this);

    public Task<CronRunsPage> ListCronRunsAsync(CronRunsQuery query) => CronGatewayRequests.RunsAsync(this, query);

    public Task<CronJob> AddCronJobDetailedAsync(JsonObject definition) => CronGatewayRequests.AddAsync(this, definition);

    /// <summary>
    /// expectedRevision is passed on so the gateway can check the job's revision when it applies
    /// the patch.
    /// </summary>
    public Task<CronJob> UpdateCronJobDetailedAsync(string id, string expectedRevision, JsonObject patch)
        => CronGatewayRequests.UpdateAsync(this, id, expectedRevision, patch);

    public Task RemoveCronJobDetailedAsync(string id, string expectedRevision)
        => CronGatewayRequests.RemoveAsync(this, id, expectedRevision);

    public async Task<CronRunResult> RunCronJobDetailedAsync(string id, bool force, int timeoutMs)
    {
        // force selects mode "force" and otherwise "due". Any failure reply or transport error
        // reaches the caller as an exception, because this call does not catch.
        var payload = await SendWizardRequestAsync("cron.run", new JsonObject { ["id"] = id, ["mode"] = force ? "force" : "due" }, timeoutMs).ConfigureAwait(false);
        // A missing accepted or enqueued flag counts as false; runId, reason and error stay null
        // when absent.
        return new CronRunResult(
            Flag(payload, "accepted") ?? false,
            Flag(payload, "enqueued") ?? false,
            Text(payload, "runId"),
            Text(payload, "reason"),
            Text(payload, "error"));
    }

    public async Task<SessionListPage> ListSessionsPageAsync(SessionListQuery query)
    {
        // An unknown-method reply makes OptionalAsync return null, so an older gateway yields a
        // page marked unsupported instead of throwing.
        if (await OptionalAsync("sessions.list", query.ToParameters()).ConfigureAwait(false) is not { } payload)
            return new SessionListPage { IsSupported = false };
        var sessions = ParseSessions(payload, "sessions");
        // The total comes from "total", or from "count" when "total" is missing.
        var total = Number(payload, "total") ?? Number(payload, "count");
        var nextOffset = Number(payload, "nextOffset");
        // The range checks keep the int casts from wrapping. For example, a total of -1 or
        // 3000000000 becomes a null TotalCount rather than a bogus count.
        return new SessionListPage
        {
            Sessions = sessions,
            TotalCount = total is >= 0 and <= int.MaxValue ? (int)total : null,
            HasMore = Flag(payload, "hasMore") ?? false,
            NextOffset = nextOffset is >= 0 and <= int.MaxValue ? (int)nextOffset : null,
        };
    }

    /// <summary>Reloads the tracked sessions and publishes them through SessionsUpdated.</summary>
    public async Task RequestSessionsAsync()
    {
        // The query is fixed: unknown sessions included, at most 200 rows, and no page source
        // parameter. Failures propagate, so SessionsUpdated fires only after a successful reply.
        var payload = await SendWizardRequestAsync("sessions.list",
            new SessionListQuery { IncludeUnknown = true, Limit = 200 }.ToParameters(includePageSource: false), DefaultTimeoutMs).ConfigureAwait(false);
        SessionsUpdated?.Invoke(this, ParseSessions(payload, "sessions"));
    }

    /// <summary>Sessions whose metadata matches (sessions.list), or message hits (sessions.search), in the search scope.</summary>
    public async Task<GatewaySearchResult> SearchSessionsAsync(string query, bool messages, CancellationToken cancellationToken)
    {
        // The parameters start from the search scope serialized to a JSON object. The text goes
        // under "query" for a message search and under "search" for a metadata listing.
        var parameters = JsonSerializer.SerializeToNode(GatewaySearchProtocol.Scope())!.AsObject();
        parameters[messages ? "query" : "search"] = query;
        // The row limit and, just below, the timeout also depend on the kind of search.
        // SearchRequestAsync turns a request that was never sent into
        // HubSearchClientUnavailableException.
        parameters["limit"] = messages ? GatewaySearchProtocol.MessageLimit : GatewaySearchProtocol.CatalogPageSize;
        var payload = await SearchRequestAsync(messages ? "sessions.search" : "sessions.list", parameters,
            messages ? GatewaySearchProtocol.MessageTimeoutMilliseconds : GatewaySearchProtocol.CatalogTimeoutMilliseconds,
            cancellationToken).ConfigureAwait(false);
        var sessions = ParseSessions(payload, "sessions");
        // A metadata listing has no transcript hits, so it pairs the sessions with an empty hit
        // list.
        return messages ? GatewaySearchProtocol.ParseTranscript(payload, sessions) : new GatewaySearchResult(sessions, []);
    }

    /// <summary>
    /// This search always asks for message hits and cannot be cancelled. Null options are still
    /// written into the request as JSON nulls.
    /// </summary>
    public Task<SessionSearchResult> SearchSessionLogsAsync(SessionSearchRequest request)
        => SearchAsync(new Dictionary<string, object?>
        {
            ["query"] = request.Query,
            ["agentId"] = request.AgentId,
            ["includeGlobal"] = request.IncludeGlobal,
            ["includeUnknown"] = request.IncludeUnknown,
            ["limit"] = request.MaximumResults,
            ["messages"] = true,
        }, CancellationToken.None);

    /// <summary>
    /// The parameters are sent as given; an unknown-method reply yields a result marked
    /// unsupported.
    /// </summary>
    private async Task<SessionSearchResult> SearchAsync(Dictionary<string, object?> parameters, CancellationToken cancellationToken)
    {
        if (await OptionalAsync("sessions.search", parameters, cancellationToken: cancellationToken).ConfigureAwait(false) is not { } payload)
            return new SessionSearchResult { IsSupported = false };
        // A hit without a non-empty sessionKey is dropped. The other hit fields default to "" or
        // 0, and a missing or non-array "results" gives no hits.
        var hits = payload.TryGetProperty("results", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray()
                .Where(static hit => Text(hit, "sessionKey") is { Length: > 0 })
                .Select(static hit => new SessionSearchHit(Text(hit, "sessionKey")!, Text(hit, "messageId") ?? "",
                    Text(hit, "role") ?? "", Number(hit, "timestamp") ?? 0, Text(hit, "snippet") ?? ""))
                .ToArray()
            : Array.Empty<SessionSearchHit>();
        return new SessionSearchResult
        {
            Hits = hits,
            Sessions = ParseSessions(payload, "sessions"),
            Indexing = Flag(payload, "indexing") ?? false,
            Truncated = Flag(payload, "truncated") ?? false,
            ArchivedTranscriptsExcluded = Count(payload, "archivedTranscriptsExcluded"),
        };
    }

    /// <summary>
    /// Chat history has no "unsupported" result form; callers must catch NotSupportedException.
    /// </summary>
    public async Task<ChatHistoryInfo> RequestChatHistoryAsync(string sessionKey)
    {
        JsonElement payload;
        try
        {
            payload = await SendWizardRequestAsync("chat.history", new Dictionary<string, object?> { ["sessionKey"] = sessionKey }, DefaultTimeoutMs).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (IsUnknownMethodError(ex.Message))
        {
            // Only the unknown-method case is translated. Timeouts, lost connections and other
            // failure replies propagate unchanged.
            throw new NotSupportedException("The Gateway does not serve chat history.", ex);
        }
        // Non-object entries in "messages" are skipped before parsing.
        var messages = payload.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.Object).Select(ParseChatMessage).ToArray()
            : Array.Empty<ChatMessageInfo>();
        return new ChatHistoryInfo
        {
            SessionKey = Text(payload, "sessionKey") ?? sessionKey,
            SessionId = Text(payload, "sessionId"),
            Messages = messages,
            HasMore = Flag(payload, "hasMore") ?? false,
        };
    }

    /// <summary>A chat message: its text and the text, toolCall and toolResult blocks of its content, in order.</summary>
    internal static ChatMessageInfo ParseChatMessage(JsonElement item) => new()
    {
        Id = Text(item, "id"),
        Role = Text(item, "role") ?? "",
        Text = Text(item, "text") ?? "",
        TimestampMs = Number(item, "timestamp"),
        Content = item.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array
            ? content.EnumerateArray().Select(block => ParseContentPart(block, Text(item, "id"))).OfType<ChatMessageContentPartInfo>().ToArray()
            : Array.Empty<ChatMessageContentPartInfo>(),
    };

    /// <summary>A toolCall block is {id, name, arguments, parentId?}; a toolResult block {toolCallId, name?, text, isError?, truncated?}.</summary>
    private static ChatMessageContentPartInfo? ParseContentPart(JsonElement block, string? messageId)
    {
        // The name and cloned arguments are read before the type is checked. Cloning lets Args
        // outlive the parsed document. A missing tool name reads as "tool".
        var name = Text(block, "name") ?? "tool";
        JsonElement? args = block.TryGetProperty("arguments", out var arguments) ? arguments.Clone() : null;
        var isError = Flag(block, "isError") ?? false;
        // Block types other than text, toolCall and toolResult map to null, which ParseChatMessage
        // filters out with OfType. The messageId links a tool result back to its message.
        return Text(block, "type") switch
        {
            "text" => new() { Kind = ChatMessageContentPartKind.Text, Text = Text(block, "text") },
            "toolCall" => new() { Kind = ChatMessageContentPartKind.Tool, Tool = new ChatToolContentInfo
            {
                Kind = ChatToolContentKind.ToolCall, ToolName = name, CallId = Text(block, "id"), ParentCallId = Text(block, "parentId"),
                Args = args, HandoffInput = ChatToolHandoff.ReadInput(name, args), ActivityFacts = ChatToolActivityFacts.Read(block),
            } },
            "toolResult" => new() { Kind = ChatMessageContentPartKind.Tool, Tool = new ChatToolContentInfo
            {
                Kind = ChatToolContentKind.ToolResult, ToolName = name, CallId = Text(block, "toolCallId"), ResultMessageId = messageId,
                Text = Text(block, "text"), IsError = isError, OutputTruncated = Flag(block, "truncated") ?? false,
                HandoffReceipt = ChatToolHandoff.ReadReceipt(block, isError), ActivityFacts = ChatToolActivityFacts.Read(block),
            } },
            _ => null,
        };
    }

    /// <summary>
    /// Every failure path returns a result rather than throwing.
    /// </summary>
    public async Task<SessionCreateResult> CreateSessionAsync(SessionCreateRequest request)
    {
        // Null request fields are still sent, as JSON nulls.
        var parameters = new Dictionary<string, object?>
        {
            ["key"] = request.Key,
            ["agentId"] = request.AgentId,
            ["parentSessionKey"] = request.ParentSessionKey,
            ["succeedsParent"] = request.SucceedsParent,
            ["fork"] = request.Fork,
            ["forkFrom"] = request.ForkFrom,
            ["emitCommandHooks"] = request.EmitCommandHooks,
        };
        try
        {
            var payload = await SendWizardRequestAsync("sessions.create", parameters, DefaultTimeoutMs).ConfigureAwait(false);
            // The reply's key wins; the requested key is the fallback when the gateway returns
            // none.
            return new SessionCreateResult { Ok = true, Key = Text(payload, "key") ?? request.Key, SessionId = Text(payload, "sessionId") };
        }
        catch (InvalidOperationException ex) when (IsUnknownMethodError(ex.Message))
        {
            return new SessionCreateResult { IsSupported = false };
        }
        catch (GatewayRequestOutcomeUnknownException)
        {
            // The request went out but the connection dropped before the reply, so the session may
            // or may not exist. Callers should check before retrying.
            return new SessionCreateResult { OutcomeUncertain = true };
        }
        catch (GatewayRequestNotSentException ex)
        {
            return new SessionCreateResult { Error = ex.Message };
        }
        catch (InvalidOperationException ex)
        {
            return new SessionCreateResult { Error = ex.Message };
        }
    }

    public async Task<bool> ResetSessionAsync(string sessionKey)
    {
        var payload = await SendWizardRequestAsync("sessions.reset", new Dictionary<string, object?> { ["key"] = sessionKey }, DefaultTimeoutMs).ConfigureAwait(false);
        // A reply without an "ok" flag counts as success; only an explicit false reports failure.
        return Flag(payload, "ok") ?? true;
    }

    public async Task<SessionDeleteOutcome> DeleteSessionDetailedAsync(SessionDeleteRequest request)
    {
        var payload = await SendWizardRequestAsync("sessions.delete", new Dictionary<string, object?>
        {
            ["key"] = request.Key,
            ["agentId"] = request.AgentId,
            ["expectedSessionId"] = request.ExpectedSessionId,
            ["archivedOnly"] = request.ArchivedOnly,
        }, DefaultTimeoutMs).ConfigureAwait(false);
        // A preserved worktree is reported only when the object carries an "id" string; its other
        // fields default to "".
        PreservedWorktreeInfo? preserved = payload.TryGetProperty("preservedWorktree", out var worktree) && Text(worktree, "id") is { } id
            ? new PreservedWorktreeInfo(id, Text(worktree, "branch") ?? "", Text(worktree, "path") ?? "", Text(worktree, "reason") ?? "")
            : null;
        return new SessionDeleteOutcome(Text(payload, "key") ?? request.Key, Flag(payload, "deleted") ?? false, preserved);
    }

    public async Task<IReadOnlyList<WorktreeRecord>?> ListWorktreesAsync()
    {
        // Null means the gateway does not know worktrees.list, as distinct from an empty list.
        var payload = await OptionalAsync("worktrees.list", new Dictionary<string, object?>()).ConfigureAwait(false);
        if (payload is not { } value) return null;
        var items = value.TryGetProperty("worktrees", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : default;
        // Entries that ParseWorktree rejects, those without a non-empty id, are left out.
        return items.Select(ParseWorktree).OfType<WorktreeRecord>().ToArray();
    }

    public async Task<WorktreeRecord?> CreateWorktreeAsync(string repo, string? name, string? baseRef)
    {
        var payload = await SendWizardRequestAsync("worktrees.create", new Dictionary<string, object?>
        {
            ["repo"] = repo,
            ["name"] = name,
            ["baseRef"] = baseRef,
        }, DefaultTimeoutMs).ConfigureAwait(false);
        // Null when the reply has no "worktree" property or the worktree has no id.
        return payload.TryGetProperty("worktree", out var worktree) ? ParseWorktree(worktree) : null;
    }

    public async Task<WorktreeRemoveResult?> RemoveWorktreeAsync(string id, bool force)
    {
        var payload = await SendWizardRequestAsync("worktrees.remove", new Dictionary<string, object?> { ["id"] = id, ["force"] = force }, DefaultTimeoutMs).ConfigureAwait(false);
        // A payload that is not an object, including an absent one, gives null instead of a
        // result.
        return payload.ValueKind == JsonValueKind.Object
            ? new WorktreeRemoveResult(Flag(payload, "removed") ?? false, Text(payload, "snapshotError"))
            : null;
    }

    public async Task<WorktreeRecord?> RestoreWorktreeAsync(string id)
    {
        var payload = await SendWizardRequestAsync("worktrees.restore", new Dictionary<string, object?> { ["id"] = id }, DefaultTimeoutMs).ConfigureAwait(false);
        return payload.TryGetProperty("worktree", out var worktree) ? ParseWorktree(worktree) : null;
    }

    public async Task<WorktreeGcResult> RunWorktreeGcAsync(string? jobId = null)
    {
        // A null jobId is sent as a JSON null. The reported job id falls back to the requested one
        // and then to "".
        var payload = await SendWizardRequestAsync("worktrees.gc", new Dictionary<string, object?> { ["jobId"] = jobId }, DefaultTimeoutMs).ConfigureAwait(false);
        // Only issues whose "reason" is a string are kept.
        var issues = payload.TryGetProperty("issues", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(static issue => Text(issue, "reason")).OfType<string>().ToArray()
            : Array.Empty<string>();
        return new WorktreeGcResult(
            Text(payload, "jobId") ?? jobId ?? "",
            Text(payload, "state") ?? "",
            Text(payload, "outcome"),
            Text(payload, "error"),
            Strings(payload, "removed"),
            Count(payload, "orphansDeleted"),
            Count(payload, "snapshotsPruned"),
            issues);
    }

    public async Task<WorktreeBranchList?> ListWorktreeBranchesAsync(string repo)
    {
        var payload = await OptionalAsync("worktrees.branches", new Dictionary<string, object?> { ["repo"] = repo }).ConfigureAwait(false);
        // Unlike ListWorktreesAsync, which returns null, an unknown method here throws
        // NotSupportedException.
        if (payload is not { } value) throw new NotSupportedException("The Gateway does not list worktree branches.");
        return new WorktreeBranchList
        {
            Branches = value.TryGetProperty("branches", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(static branch => Text(branch, "name")).OfType<string>().Select(static name => new WorktreeBranch(name)).ToArray()
                : [],
            DefaultBranch = Text(value, "defaultBranch"),
            HeadBranch = Text(value, "headBranch"),
            RepositoryStatus = Text(value, "repositoryStatus"),
            BranchesUnavailable = Flag(value, "branchesUnavailable") ?? false,
        };
    }

    /// <summary>
    /// The reply is discarded: the task only reports whether config.get and models.list succeeded.
    /// </summary>
    public Task RequestConfigAsync() => SendWizardRequestAsync("config.get", new Dictionary<string, object?>(), DefaultTimeoutMs);

    public Task RequestModelsListAsync() => SendWizardRequestAsync("models.list", new Dictionary<string, object?>(), DefaultTimeoutMs);

    /// <summary>
    /// The two entry points differ only in the epoch. Null lets the patch go out on any live
    /// connection; a value makes SendRequestAsync refuse it once the connection has changed.
    /// </summary>
    public Task<ConfigPatchResult> PatchConfigDetailedAsync(JsonElement patch, string? baseHash, int timeoutMs)
        => PatchConfigAsync(patch, baseHash, null, timeoutMs);

    public Task<ConfigPatchResult> PatchConfigOnConnectionAsync(JsonElement patch, string? baseHash, long connectionEpoch, int timeoutMs)
        => PatchConfigAsync(patch, baseHash, connectionEpoch, timeoutMs);

    /// <summary>A rejected patch is a result, not an exception; a stale base hash is told apart by its message.</summary>
    private async Task<ConfigPatchResult> PatchConfigAsync(JsonElement patch, string? baseHash, long? connectionEpoch, int timeoutMs)
    {
        try
        {
            // baseHash is sent even when null.
            await SendRequestAsync("config.patch", new Dictionary<string, object?> { ["patch"] = patch, ["baseHash"] = baseHash },
                connectionEpoch, TimeSpan.FromMilliseconds(timeoutMs), CancellationToken.None).ConfigureAwait(false);
            return new ConfigPatchResult(true);
        }
        catch (InvalidOperationException ex) when (ex is not GatewayRequestNotSentException && GatewayRequestErrors.Code(ex) is not null)
        {
            // The third value marks a stale base: the message mentions "baseHash", in any case.
            return new ConfigPatchResult(false, ex.Message, ex.Message.Contains("baseHash", StringComparison.OrdinalIgnoreCase));
        }
    }

    public async Task<UsageReadResult<SessionsUsageReport>> GetSessionsUsageAsync(SessionsUsageQuery query, int timeoutMs, CancellationToken cancellationToken)
        => await ReadUsageAsync("sessions.usage", query.ToParameters(), timeoutMs, UsageJsonParser.ParseSessionsUsage, cancellationToken).ConfigureAwait(false);

    public async Task<UsageReadResult<ProviderUsageSummary>> GetProviderUsageAsync(int timeoutMs, CancellationToken cancellationToken)
        => await ReadUsageAsync("usage.status", new Dictionary<string, object?>(), timeoutMs, UsageJsonParser.ParseProviderUsage, cancellationToken).ConfigureAwait(false);

    private async Task<UsageReadResult<T>> ReadUsageAsync<T>(string method, object parameters, int timeoutMs, Func<JsonElement, T> parse, CancellationToken cancellationToken)
        where T : class
    {
        // This checks the connection before sending; the not-sent handler below covers a
        // connection that drops between the check and the send.
        if (!IsConnectedToGateway) return UsageReadResult<T>.Disconnected();
        try
        {
            var payload = await SendRequestAsync(method, parameters, null, TimeSpan.FromMilliseconds(timeoutMs), cancellationToken).ConfigureAwait(false);
            return UsageReadResult<T>.Ok(parse(payload));
        }
        catch (GatewayRequestNotSentException)
        {
            return UsageReadResult<T>.Disconnected();
        }
        catch (InvalidOperationException ex) when (IsUnknownMethodError(ex.Message))
        {
            return UsageReadResult<T>.Unsupported();
        }
        catch (InvalidOperationException ex) when (GatewayRequestErrors.Code(ex) is "FORBIDDEN" or "UNAUTHORIZED")
        {
            return UsageReadResult<T>.Forbidden(ex.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or GatewayRequestOutcomeUnknownException)
        {
            return UsageReadResult<T>.Failed(ex.Message);
        }
    }

    /// <summary>Refreshes the node inventory and tells listeners it changed.</summary>
    public async Task RequestNodesAsync()
    {
        // The node.list reply is discarded. SystemsInventoryChanged fires only after success, with
        // the method name as its argument, so listeners can reload.
        await SendWizardRequestAsync("node.list", new Dictionary<string, object?>(), DefaultTimeoutMs).ConfigureAwait(false);
        SystemsInventoryChanged?.Invoke(this, "node.list");
    }

    public Task<NodeOperationResult> NodeRenameAsync(string nodeId, string displayName)
        => NodeOperationAsync("node.rename", new Dictionary<string, object?> { ["nodeId"] = nodeId, ["displayName"] = displayName });

    public Task<NodeOperationResult> NodePairRemoveAsync(string nodeId)
        => NodeOperationAsync("node.pair.remove", new Dictionary<string, object?> { ["nodeId"] = nodeId });

    /// <summary>
    /// A failure of the listed kinds becomes an unsuccessful result carrying the exception message.
    /// Cancellation cannot occur because no token is passed.
    /// </summary>
    private async Task<NodeOperationResult> NodeOperationAsync(string method, Dictionary<string, object?> parameters)
    {
        try
        {
            await SendWizardRequestAsync(method, parameters, DefaultTimeoutMs).ConfigureAwait(false);
            return new NodeOperationResult(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or GatewayRequestOutcomeUnknownException)
        {
            return new NodeOperationResult(false, ex.Message);
        }
    }

    public async Task<GatewaySpeechAudio> SynthesizeSpeechAsync(string text, string? voice, long connectionEpoch, CancellationToken cancellationToken)
    {
        // Access is checked first, so a call that fails it never reaches the socket.
        GatewaySpeech.RequireAccess(this, connectionEpoch);
        // The request is tied to the caller's connection epoch and bounded by the synthesis
        // timeout and the caller's token.
        var payload = await SendBoundedRequestOnConnectionAsync("tts.speak", new Dictionary<string, object?> { ["text"] = text, ["voice"] = voice },
            connectionEpoch, TimeSpan.FromMilliseconds(GatewaySpeech.SynthesisTimeoutMs), cancellationToken).ConfigureAwait(false);
        return GatewaySpeech.ParseAudio(payload);
    }

    public async Task<DashboardSessionPage> ListDashboardSessionsAsync(string? agentId, int offset = 0, int timeoutMs = DefaultTimeoutMs)
    {
        // Dashboard calls build their parameters and parse their replies through
        // DashboardProtocol. This client only sends the request and enforces the timeout.
        var payload = await SendWizardRequestAsync("sessions.list", DashboardProtocol.BuildSessionListParams(agentId, offset), timeoutMs).ConfigureAwait(false);
        return DashboardProtocol.ParseSessionPage(payload, ParseSession);
    }

    public async Task<BoardSnapshot> GetBoardAsync(BoardSessionTarget target, int timeoutMs = DefaultTimeoutMs)
    {
        var payload = await SendWizardRequestAsync("board.get", DashboardProtocol.BuildBoardParams(target), timeoutMs).ConfigureAwait(false);
        return DashboardProtocol.ParseBoardSnapshot(payload);
    }

    public async Task<BoardProgressCard?> GetProgressCardAsync(ProgressCardTarget target, int timeoutMs = DefaultTimeoutMs)
    {
        var payload = await SendWizardRequestAsync("progressCard.get", DashboardProtocol.BuildProgressCardParams(target), timeoutMs).ConfigureAwait(false);
        // The session key is trimmed before it is passed to the parser.
        return DashboardProtocol.ParseProgressCard(payload, target.SessionKey.Trim());
    }

    /// <summary>Null when the gateway does not know the method.</summary>
    private async Task<JsonElement?> OptionalAsync(string method, object parameters, long? connectionEpoch = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the unknown-method failure becomes null. Other failures and timeouts still
            // throw, and every call uses DefaultTimeoutMs.
            return await SendRequestAsync(method, parameters, connectionEpoch, TimeSpan.FromMilliseconds(DefaultTimeoutMs), cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (IsUnknownMethodError(ex.Message))
        {
            return null;
        }
    }

    /// <summary>
    /// A record needs a non-empty id. A missing name falls back to the id, missing text becomes "",
    /// and missing times become 0, except removedAt, which stays null while the worktree exists.
    /// </summary>
    private static WorktreeRecord? ParseWorktree(JsonElement item)
        => Text(item, "id") is { Length: > 0 } id
            ? new WorktreeRecord(id, Text(item, "name") ?? id, Text(item, "repoRoot") ?? "", Text(item, "path") ?? "",
                Text(item, "branch") ?? "", Text(item, "baseRef") ?? "", Text(item, "ownerKind") ?? "", Text(item, "ownerId") ?? "",
                Number(item, "createdAt") ?? 0, Number(item, "lastActiveAt") ?? 0, Number(item, "removedAt"))
            : null;
}
