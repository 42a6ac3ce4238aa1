/*
 * Turns gateway event frames into typed client events and parses node and session lists.
 * RaiseEvent dispatches on the event name. Most names raise one event with the raw or parsed
 * payload, and chat frames first pass through a shared stream projection. Names the switch does
 * not handle are tried as pending-approval events and then as systems-inventory changes. The
 * static parsers read loosely typed JSON through Text and the Flag, Number and Time helpers, so
 * missing or mistyped fields become null, false or zero.
 */
using System.Text.Json;
using SelvaVia.Shared.Dashboards;
using SelvaVia.Shared.Systems;

namespace SelvaVia.Shared;

public sealed partial class SelvaViaGatewayClient
{
    /// <summary>
    /// Every use of the projection happens under a lock on it, so concurrent chat frames update it
    /// one at a time.
    /// </summary>
    private readonly GatewayChatStreamProjection _chatStream = new();

    private void RaiseEvent(string name, JsonElement payload)
    {
        switch (name)
        {
            case "chat":
                // A delta whose start was missed is dropped; the final frame carries the whole reply.
                JsonElement? projected;
                // The payload is wrapped as an object with a payload property for the projection
                // and unwrapped from the projected frame; the handshake generation is passed along
                // and the out value is discarded.
                lock (_chatStream) projected = _chatStream.Project(JsonSerializer.SerializeToElement(new { payload }), ServerHandshakeGeneration, out _);
                if (projected is { } frame) ChatEventReceived?.Invoke(this, frame.GetProperty("payload"));
                return;
            case "cron":
                CronEventReceived?.Invoke(this, payload);
                return;
            case "cron.list":
                CronListUpdated?.Invoke(this, payload);
                return;
            case "cron.status":
                CronStatusUpdated?.Invoke(this, payload);
                return;
            case "sessions.updated":
                // The list sits under a sessions property or is the payload itself; anything else
                // gives an empty array.
                SessionsUpdated?.Invoke(this, ParseSessions(payload, "sessions"));
                return;
            case "sessions.changed":
                SessionListChanged?.Invoke(this, new SessionListChange
                {
                    SessionKey = Text(payload, "sessionKey"),
                    AgentId = Text(payload, "agentId"),
                    Reason = Text(payload, "reason"),
                });
                return;
            case "node.hostStats":
                // The event fires only when a node id, a stats property and a successful parse are
                // all present.
                if (Text(payload, "nodeId") is { } nodeId
                    && payload.TryGetProperty("stats", out var stats)
                    && SystemsParser.ParseNodeHostStats(stats) is { } parsed)
                    NodeHostStatsReceived?.Invoke(this, new NodeHostStatsEvent(nodeId, parsed));
                return;
            case "themes.changed":
                // Listeners receive only the event name; no catalog data is passed.
                ThemeCatalogInvalidated?.Invoke(this, name);
                return;
            case "board.changed":
                // Board and progress-card events are dropped when DashboardProtocol cannot parse
                // them.
                if (DashboardProtocol.ParseBoardChanged(payload) is { } changed) BoardChanged?.Invoke(this, changed);
                return;
            case "board.command":
                if (DashboardProtocol.ParseBoardCommand(payload) is { } command) BoardCommandReceived?.Invoke(this, command);
                return;
            case "progressCard.changed":
                if (DashboardProtocol.ParseProgressCardChanged(payload) is { } progress) ProgressCardChanged?.Invoke(this, progress);
                return;
            case "question.requested" or "question.resolved":
                RaiseQuestion(name, payload);
                return;
            case "node.invoke.request":
                NodeInvokeRequested?.Invoke(this, payload);
                return;
            // Unlike the other cases, this one breaks instead of returning, so after
            // NodePairingResolved the name also goes through the approval check and, because it
            // starts with node., can raise SystemsInventoryChanged.
            case "node.pair.resolved":
                NodePairingResolved?.Invoke(this, payload);
                break;
            case "taskSuggestions.changed":
                TaskSuggestionsInvalidated?.Invoke(this, EventArgs.Empty);
                return;
        }
        // Approval events that fail to parse are dropped, and the name is not then treated as an
        // inventory change.
        if (GatewayPendingApprovalParser.TryGetEventKind(name, out var kind, out var requested))
        {
            if (requested && GatewayPendingApprovalParser.TryParse(kind, payload, out var approval) && approval is not null)
                PendingApprovalRequested?.Invoke(this, approval);
            else if (!requested && GatewayPendingApprovalParser.TryParseResolvedId(payload, out var id))
                PendingApprovalResolved?.Invoke(this, id);
            return;
        }
        // Any node., device.pair. or environments. event, or presence, marks the systems inventory
        // as changed.
        if (name.StartsWith("node.", StringComparison.Ordinal) || name.StartsWith("device.pair.", StringComparison.Ordinal) || name is "presence" || name.StartsWith("environments.", StringComparison.Ordinal))
            SystemsInventoryChanged?.Invoke(this, name);
    }

    /// <summary>Reads a node.list reply: a bare array or an object with a "nodes" array.</summary>
    public static IReadOnlyList<GatewayNodeInfo>? ParseNodeListPayload(JsonElement payload)
    {
        // A payload that is neither an array nor an object with a nodes array leaves items as
        // default, whose kind is Undefined, so the method returns null rather than an empty list.
        var items = payload.ValueKind == JsonValueKind.Array
            ? payload
            : payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array
                ? nodes
                : default;
        if (items.ValueKind != JsonValueKind.Array) return null;
        var result = new List<GatewayNodeInfo>();
        foreach (var item in items.EnumerateArray())
        {
            // Entries without a non-empty nodeId are skipped.
            if (Text(item, "nodeId") is not { Length: > 0 } nodeId) continue;
            var displayName = Text(item, "displayName");
            // Online prefers connected over online and defaults to false; approved and paired both
            // map to Approved, and unknown values map to Unknown; a blank display name leaves
            // HasExplicitDisplayName false.
            result.Add(new GatewayNodeInfo
            {
                NodeId = nodeId,
                DisplayName = displayName,
                HasExplicitDisplayName = !string.IsNullOrWhiteSpace(displayName),
                Platform = Text(item, "platform"),
                DeviceFamily = Text(item, "deviceFamily"),
                IsOnline = Flag(item, "connected") ?? Flag(item, "online") ?? false,
                Capabilities = Strings(item, "caps"),
                Commands = Strings(item, "commands"),
                DisabledCommands = Strings(item, "disabledCommands"),
                PathEnv = Text(item, "pathEnv"),
                ConnectedAt = Time(item, "connectedAtMs"),
                LastSeen = Time(item, "lastSeenAtMs"),
                LastSeenReason = Text(item, "lastSeenReason"),
                ApprovalState = Text(item, "approval") switch
                {
                    "approved" or "paired" => GatewayNodeApprovalState.Approved,
                    "pending" => GatewayNodeApprovalState.Pending,
                    "rejected" => GatewayNodeApprovalState.Rejected,
                    _ => GatewayNodeApprovalState.Unknown,
                },
                HostStats = item.TryGetProperty("hostStats", out var stats) ? SystemsParser.ParseNodeHostStats(stats) : null,
            });
        }
        return result;
    }

    /// <summary>
    /// Never returns null: a missing list gives an empty array, and entries without a key are
    /// dropped.
    /// </summary>
    internal static SessionInfo[] ParseSessions(JsonElement payload, string property)
    {
        var items = payload.ValueKind == JsonValueKind.Array
            ? payload
            : payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(property, out var list) ? list : default;
        if (items.ValueKind != JsonValueKind.Array) return Array.Empty<SessionInfo>();
        return items.EnumerateArray().Select(ParseSession).OfType<SessionInfo>().ToArray();
    }

    /// <summary>
    /// A session needs a non-empty key; token counts default to 0 and flags to false.
    /// </summary>
    internal static SessionInfo? ParseSession(JsonElement item)
    {
        if (Text(item, "key") is not { Length: > 0 } key) return null;
        var session = new SessionInfo
        {
            Key = key,
            SessionId = Text(item, "sessionId"),
            AgentId = Text(item, "agentId"),
            IsMain = Flag(item, "isMain") ?? false,
            Kind = Text(item, "kind"),
            Channel = Text(item, "channel"),
            Category = Text(item, "category"),
            Status = Text(item, "status"),
            HasActiveRun = Flag(item, "hasActiveRun") ?? false,
            AbortedLastRun = Flag(item, "abortedLastRun") ?? false,
            LastRunError = Text(item, "lastRunError"),
            UpdatedAt = Time(item, "updatedAt"),
            CreatedAt = Number(item, "createdAt"),
            Label = Text(item, "label"),
            DisplayName = Text(item, "displayName"),
            DerivedTitle = Text(item, "derivedTitle"),
            Archived = Flag(item, "archived") ?? false,
            ArchivedAt = Number(item, "archivedAt"),
            Pinned = Flag(item, "pinned") ?? false,
            PinnedAt = Number(item, "pinnedAt"),
            Unread = Flag(item, "unread") ?? false,
            Color = Text(item, "color"),
            Icon = Text(item, "icon"),
            Model = Text(item, "model"),
            Provider = Text(item, "modelProvider"),
            ThinkingLevel = Text(item, "thinkingLevel"),
            ReasoningLevel = Text(item, "reasoningLevel"),
            VerboseLevel = Text(item, "verboseLevel"),
            FastMode = Text(item, "fastMode"),
            InputTokens = Number(item, "inputTokens") ?? 0,
            OutputTokens = Number(item, "outputTokens") ?? 0,
            TotalTokens = Number(item, "totalTokens") ?? 0,
            ContextTokens = Number(item, "contextTokens") ?? 0,
            PlacementState = Text(item, "placementState"),
            PlacementRecoveryAction = Text(item, "placementRecoveryAction"),
            Placement = SystemsParser.ParseSessionPlacement(item),
            ExecNode = Text(item, "execNode"),
            ParentSessionKey = Text(item, "parentSessionKey"),
        };
        // Owner and worktree are set only when present as JSON objects; otherwise they are left
        // unset.
        if (item.TryGetProperty("owner", out var owner) && owner.ValueKind == JsonValueKind.Object)
            session.Owner = new SessionOwnerInfo { Type = Text(owner, "type"), Id = Text(owner, "id"), Label = Text(owner, "label") };
        if (item.TryGetProperty("worktree", out var worktree) && worktree.ValueKind == JsonValueKind.Object)
            session.Worktree = new SessionWorktreeInfo { Id = Text(worktree, "id"), Branch = Text(worktree, "branch"), RepoRoot = Text(worktree, "repoRoot") };
        return session;
    }

    private static bool? Flag(JsonElement element, string name) => Cron.CronJsonReader.Bool(element, name);

    /// <summary>
    /// Accepts only finite JSON numbers and truncates toward zero: 12.9 becomes 12, -3.7 becomes
    /// -3, and a numeric string gives null.
    /// </summary>
    private static long? Number(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number)
            ? (long)number
            : null;

    /// <summary>
    /// Clamps to 0 through int.MaxValue: -5 becomes 0, 3000000000 becomes 2147483647, and a missing
    /// field becomes 0.
    /// </summary>
    private static int Count(JsonElement element, string name)
        => (int)Math.Clamp(Number(element, name) ?? 0, 0, int.MaxValue);

    /// <summary>
    /// Zero, negative or missing values give null; 1000 becomes one second after the Unix epoch, in
    /// UTC.
    /// </summary>
    private static DateTime? Time(JsonElement element, string name)
        => Number(element, name) is { } ms && ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime : null;
}
