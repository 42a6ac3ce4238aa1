namespace SelvaVia.Shared.Systems;

/// <summary>
/// Folds the gateway inventory plus presence (and now sessions) into display-ready
/// <see cref="SystemRow"/>s, and decides the default row for a fresh connection.
/// Pure — the UI layer supplies the <see cref="SystemsInventorySnapshot"/>
/// and the active sessions.
/// </summary>
public static class SystemsProjection
{
    /// <summary>Synthesized node environment id — <c>node:&lt;NodeId&gt;</c>.</summary>
    public const string NodeIdPrefix = "node:";

    /// <summary>The gateway host row's environment id, and the routing sentinel for gateway-hosted sessions.</summary>
    public const string GatewayId = "gateway";

    /// <summary>Synthesized id for a client with no paired node — <c>client:&lt;InstanceKey&gt;</c>.</summary>
    public const string ClientIdPrefix = "client:";

    /// <summary>
    /// The full <see cref="SystemRow"/> projection. The authoritative set
    /// is <see cref="SystemEnvironment"/>s: a hosted environment is a row whatever its status,
    /// and is never merged away. Presence corroborates — it fills device details the
    /// environment row lacks and drives that device's <see cref="SystemRow.IsThisDevice"/> —
    /// it does not decide which rows exist. Older gateways that omit environments get them
    /// synthesized from the nodes/instances below (tolerance for the skew, not the contract).
    /// </summary>
    /// <param name="snapshot">Raw gateway inventory.</param>
    /// <param name="sessions">Active sessions, for relations and placement display names.</param>
    /// <param name="options">Local device context and gateway fact labels.</param>
    /// <returns>The environment rows, followed by the unclaimed client rows.</returns>
    public static IReadOnlyList<SystemRow> Project(
        SystemsInventorySnapshot snapshot,
        IReadOnlyList<SystemsSessionRef> sessions,
        SystemsProjectionOptions? options = null)
    {
        // Only the snapshot is checked here; a null sessions list is passed straight to
        // BuildRelations.
        ArgumentNullException.ThrowIfNull(snapshot);
        options ??= new SystemsProjectionOptions();

        // Relations are keyed by environment id, so each row below picks up its sessions with a
        // single lookup on its own id.
        var relations = BuildRelations(sessions);

        // Node ids match ordinally. If the listing repeats an id, TryAdd keeps the first entry and
        // drops the later ones.
        Dictionary<string, GatewayNodeInfo> nodesById = new(StringComparer.Ordinal);
        foreach (GatewayNodeInfo node in snapshot.Nodes)
        {
            nodesById.TryAdd(node.NodeId, node);
        }

        var instances = InstanceMerger.Merge(snapshot.Nodes, snapshot.Presence, new InstanceMergeOptions
        {
            LocalNodeId = options.LocalNodeId,
            LocalHost = options.LocalHost,
            NowUtc = () => options.NowUtc - options.GatewayClockOffset,
        });

        // The authoritative environment set, with a legacy fallback for
        // gateways that omit `environments`: synthesize one node environment per NodeInfo and
        // let the presence path below supply local clients.
        IReadOnlyList<SystemEnvironment> environments = snapshot.Environments ?? SynthesizeLegacyEnvironments(snapshot, options);

        // Claims are tracked by reference, so two merged instances with equal contents still count
        // as separate claims.
        HashSet<MergedInstance> claimed = new(ReferenceEqualityComparer.Instance);
        // Upper bound on the rows: every environment plus every instance appearing as an orphan.
        List<SystemRow> rows = new(environments.Count + instances.Count);

        foreach (SystemEnvironment environment in environments)
        {
            // A destroyed or failed worker gets no row at all. Any other worker state, or an
            // offline status, still yields a row.
            if (environment.Worker is { State: "destroyed" or "failed" })
            {
                continue;
            }
            // The reserved gateway id wins over the environment type. Any type other than "node"
            // becomes a client row.
            SystemKind kind = environment.Id == GatewayId ? SystemKind.Gateway :
                environment.Type == "node" ? SystemKind.Node : SystemKind.Client;
            string? nodeId = environment.NodeId;
            GatewayNodeInfo? node = kind == SystemKind.Node && nodeId != null
                ? nodesById.GetValueOrDefault(nodeId)
                : null;

            // The gateway row takes the first gateway instance not yet claimed. Other rows take
            // the best instance for their node id, or none when the environment has no node id.
            MergedInstance? instance = kind == SystemKind.Gateway
                ? instances.FirstOrDefault(i => i.IsGateway && !claimed.Contains(i))
                : nodeId == null ? null : BestInstanceForNode(instances, nodeId);
            // Every instance reporting this node is shown by this row — including ones that
            // carry no capabilities (a fallback client's heartbeat must not surface a second
            // row for the same machine).
            foreach (MergedInstance related in instances.Where(i => ReferenceEquals(i, instance)
                         || (nodeId != null && string.Equals(i.Node?.NodeId, nodeId, StringComparison.Ordinal))))
            {
                claimed.Add(related);
            }

            GatewaySystemInfo? systemInfo = environment.Id == GatewayId ? snapshot.SystemInfo : null;
            // Rows with no anchored sessions get an empty list, never null.
            IReadOnlyList<SessionRelation> rowRelations = relations.GetValueOrDefault(environment.Id) ?? Array.Empty<SessionRelation>();

            // Host measurements: the gateway from snapshot.systemInfo; a node from
            // its pushed stats. The listing's nodes.list already carries the newest pushed sample
            // per node (the gateway overlays it server-side), but a host whose pushes arrive over a
            // channel the listing can't see — notably the operator's own device reporting to itself
            // in (near-)real time — must still win, so the fresher of the two is taken; local
            // presence clients take the observer's own stats. Samples older than the gateway's
            // retention cap come pre-filtered out of the listing, so this never displays a host
            // that stopped reporting.
            HostMeasurements? measurements = null;
            DateTimeOffset? measuredAt = null;
            // Only the gateway row carries systemInfo, so only it reads the snapshot's
            // measurements. Every other row uses node stats.
            if (systemInfo != null)
            {
                measurements = systemInfo.Measurements;
                measuredAt = snapshot.SystemInfoSampledAt;
            }
            else
            {
                NodeHostStats? listed = node?.HostStats;
                NodeHostStats? pushed = nodeId != null ? options.HostStats?.GetValueOrDefault(nodeId) : null;
                NodeHostStats? freshest = Newest(listed, pushed);
                if (freshest != null)
                {
                    measurements = freshest.Measurements;
                    // Shifts the gateway-clock timestamp to local time. With an offset of +2 s, a
                    // sample stamped 10:00:00 on the gateway shows as 10:00:02.
                    measuredAt = freshest.UpdatedAt + options.GatewayClockOffset;
                }
            }

            // Platform falls back in order: the gateway's OS label (blank counts as missing), then
            // the environment, node and instance platforms. IsThisDevice also matches on the local
            // node id, ignoring case.
            rows.Add(new SystemRow
            {
                Id = environment.Id,
                Kind = kind,
                Status = environment.Status,
                Environment = environment,
                Node = node,
                Instance = instance,
                SystemInfo = systemInfo,
                Sessions = rowRelations,
                Name = ResolveName(environment, systemInfo, node, rowRelations),
                Platform = PlatformLabels.Pretty(NonEmpty(systemInfo?.OsLabel) ?? environment.Platform ?? node?.Platform ?? instance?.Platform, node?.DeviceFamily ?? instance?.DeviceFamily),
                IsThisDevice = instance?.IsThisInstance == true || (nodeId != null && string.Equals(nodeId, options.LocalNodeId, StringComparison.OrdinalIgnoreCase)),
                Measurements = measurements,
                MeasuredAt = measuredAt,
            });
        }

        // Everything on the presence registry that maps to no environment row: on a current
        // gateway that is only gateway-is-local residue (an identityless fallback client whose
        // machine owns a node environment — claimed above); environment-less stragglers cover
        // gateways that predate the contract. `nodes.list` instances carry no `instanceId`
        // (logged record); a presence-only row keys by its presence instanceId,
        // else by device identity.
        foreach (MergedInstance orphan in instances)
        {
            if (claimed.Contains(orphan)
                // The gateway already occupies its reserved row; a synthetic client row for it is
                // the duplicate.
                || orphan.IsGateway)
            {
                continue;
            }
            // A NodeInfo always has an environment row when the listing is current; only on
            // the skew path does a node-backed instance get a client row of its own.
            if (orphan.Node != null && snapshot.Environments != null)
            {
                continue;
            }
            var row = new SystemRow
            {
                Id = ClientIdPrefix + orphan.Key,
                Kind = SystemKind.Client,
                // Only Connected and ObservedActivity count as online. Every other presence status
                // shows offline.
                Status = orphan.Status is PresenceStatus.Connected or PresenceStatus.ObservedActivity ? SystemStatus.Online : SystemStatus.Offline,
                Instance = orphan,
                Name = orphan.DisplayName,
                Platform = PlatformLabels.Pretty(orphan.Platform, orphan.DeviceFamily),
                IsThisDevice = orphan.IsThisInstance,
            };
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// On equal timestamps the listed sample is kept. A pushed sample wins only when it is strictly
    /// newer.
    /// </summary>
    private static NodeHostStats? Newest(NodeHostStats? listed, NodeHostStats? pushed)
    {
        if (listed == null)
        {
            return pushed;
        }
        if (pushed != null && listed.UpdatedAt < pushed.UpdatedAt)
        {
            return pushed;
        }
        return listed;
    }

    /// <summary>
    /// A row's presentational status with the cached-snapshot rule applied:
    /// while the gateway WebSocket is down every row renders offline, whatever the cached
    /// snapshot was. The only sanctioned in-row lie.
    /// </summary>
    /// <param name="row">The projected row.</param>
    /// <param name="gatewayConnected">Whether the gateway WebSocket is up.</param>
    /// <returns>The status to show.</returns>
    public static SystemStatus EffectiveStatus(SystemRow row, bool gatewayConnected) =>
        gatewayConnected ? row.Status : SystemStatus.Offline;

    /// <summary>
    /// Synthesizes one node environment per <see cref="GatewayNodeInfo"/> when the gateway
    /// object omits <c>environments</c> (a pre-contract gateway), plus the gateway row. Local
    /// clients flow in through the orphan path.
    /// </summary>
    /// <param name="snapshot">Raw gateway inventory.</param>
    /// <param name="options">Local device context and gateway fact labels.</param>
    /// <returns>The synthesized provisional environment rows.</returns>
    private static IReadOnlyList<SystemEnvironment> SynthesizeLegacyEnvironments(SystemsInventorySnapshot snapshot, SystemsProjectionOptions options)
    {
        // A legacy listing reports no gateway status, so the gateway row takes its status from the
        // local connection state.
        var environments = new List<SystemEnvironment>
        {
            new() { Id = GatewayId, Type = "local", Status = options.GatewayConnected ? SystemStatus.Online : SystemStatus.Offline }
        };
        foreach (GatewayNodeInfo node in snapshot.Nodes)
        {
            // The label stays null unless the node has an explicit display name, so ResolveName
            // falls through to the bare node name.
            environments.Add(new SystemEnvironment
            {
                Id = NodeIdPrefix + node.NodeId,
                Type = "node",
                Label = node.HasExplicitDisplayName ? node.DisplayName : null,
                Status = node.IsOnline ? SystemStatus.Online : SystemStatus.Offline,
                Platform = node.Platform,
                Capabilities = node.Capabilities,
                InvocableCommands = node.Commands,
                LastConnectedAt = node.ConnectedAt is { } at ? new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)) : null,
                LastSeenAt = node.LastSeen is { } seen ? new DateTimeOffset(DateTime.SpecifyKind(seen, DateTimeKind.Utc)) : null,
                LastSeenReason = node.LastSeenReason,
            });
        }
        return environments;
    }

    /// <summary>
    /// The richest instance claiming the node — the macOS shell wins a co-located row over the
    /// Windows tray.
    /// </summary>
    /// <param name="instances">Merged instance candidates.</param>
    /// <param name="nodeId">Target node id.</param>
    /// <returns>The best candidate, or null.</returns>
    private static MergedInstance? BestInstanceForNode(IReadOnlyList<MergedInstance> instances, string nodeId)
    {
        // Prefers an instance that can manage the node, then one with presence, then the newest
        // timestamp; a missing timestamp sorts last. LINQ ordering is stable, so full ties keep
        // merge order.
        return instances
            .Where(i => string.Equals(i.Node?.NodeId, nodeId, StringComparison.Ordinal))
            .OrderByDescending(i => i.CanManageNode)
            .ThenByDescending(i => i.Presence != null)
            .ThenByDescending(i => i.Timestamp ?? DateTime.MinValue)
            .FirstOrDefault();
    }

    /// <summary>
    /// Maps each session (by environment id) to the sessions it anchors: a managed session
    /// keys by its placement's envId; a session with no placement falls back
    /// to its exec-node binding, else <c>gateway</c>.
    /// </summary>
    /// <param name="sessions">Active sessions.</param>
    /// <returns>Env-id → relations map.</returns>
    public static Dictionary<string, IReadOnlyList<SessionRelation>> BuildRelations(IReadOnlyList<SystemsSessionRef> sessions)
    {
        Dictionary<string, List<SessionRelation>> map = new(StringComparer.Ordinal);
        void Add(string id, SessionRelationKind kind, SystemsSessionRef session)
        {
            if (!map.TryGetValue(id, out List<SessionRelation>? list))
            {
                map[id] = list = new List<SessionRelation>();
            }
            list.Add(new SessionRelation(kind, session));
        }

        foreach (SystemsSessionRef session in sessions)
        {
            SessionPlacementInfo? placement = session.Placement;
            // NotRequested is handled as if there were no placement and falls through to the exec
            // or gateway anchor.
            if (placement != null && placement.State != SessionPlacementState.NotRequested)
            {
                // A Requested placement adds no relation. The continue below stops it falling back
                // to exec or gateway, so the session anchors to no row.
                if (placement.State != SessionPlacementState.Requested)
                {
                    // `requested` is not an anchor follow: the gateway allocates
                    // the envId at bind time, so the value present while requested is a
                    // pre-enriched client guess — following it would show the candidate node's
                    // rows before the broker result lands (an env id passes shape validation),
                    // and a denied/failed/expired request exits the follow silently.
                    if (placement.EnvironmentId != null)
                    {
                        // Transitioning appears as a Move; every other non-requested state with an
                        // env id appears as a Placement.
                        Add(placement.EnvironmentId, placement.State == SessionPlacementState.Transitioning
                            ? SessionRelationKind.Move : SessionRelationKind.Placement, session);
                    }
                    if (placement.State == SessionPlacementState.Active && placement.RunnerDeviceId != null)
                    {
                        // The host device backs the Runner clause.
                        Add(NodeIdPrefix + placement.RunnerDeviceId, SessionRelationKind.Runner, session);
                    }
                }
                continue;
            }
            // Trimmed first, so a whitespace-only exec node anchors to the gateway rather than to
            // "node:".
            string? exec = session.ExecNode?.Trim();
            if (!string.IsNullOrEmpty(exec))
            {
                Add(NodeIdPrefix + exec, SessionRelationKind.ExecBinding, session);
            }
            else
            {
                Add(GatewayId, SessionRelationKind.Gateway, session);
            }
        }
        // Rebuilt so values expose the read-only interface; the ordinal comparer is carried over.
        return map.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<SessionRelation>)pair.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Overlay name priority: machine name → label/alias → a session title
    /// visibly anchored here → the bare node name → raw env id; the gateway row keeps the
    /// localized resource string (null). A managed worker's own label/alias is first-class
    /// (the mount form's authored name), never demoted to the environment id.
    /// </summary>
    /// <param name="environment">The authoritative environment.</param>
    /// <param name="systemInfo">Gateway facts, when this row is the gateway.</param>
    /// <param name="node">The node metadata, when matched.</param>
    /// <param name="sessions">Sessions anchored here.</param>
    /// <returns>The overlay name.</returns>
    private static string? ResolveName(SystemEnvironment environment, GatewaySystemInfo? systemInfo, GatewayNodeInfo? node, IReadOnlyList<SessionRelation> sessions)
    {
        // A blank machine name counts as missing; the label and the explicit display name are used
        // as given.
        string? overlay = NonEmpty(systemInfo?.MachineName) ?? environment.Label ?? (node?.HasExplicitDisplayName == true ? node.DisplayName : null);
        if (overlay != null)
        {
            return overlay;
        }
        if (environment.Id == GatewayId)
        {
            // Null tells the caller to substitute the localized gateway name.
            return null;
        }
        if (environment.Worker != null)
        {
            // The "sess:<key>" pairing may outlive the session (present at Destroying); fall back to the provider default.
            if (sessions.FirstOrDefault(r => r.Kind == SessionRelationKind.Placement)?.Session is { } placed)
            {
                return placed.Title;
            }
            if (environment.Worker.ProfileId is { } profile)
            {
                // For example, provider "p" with profile "q" gives "p · q".
                return $"{environment.Worker.ProviderId} · {profile}";
            }
        }
        // An empty display name falls back to the raw environment id.
        return node?.DisplayName is { Length: > 0 } name ? name : environment.Id;
    }

    /// <summary>
    /// The tertiary machine-detail line: a truncated identity, never an owner-pair.
    /// </summary>
    /// <param name="id">Environment id.</param>
    /// <returns>Up to six characters following the id's last colon.</returns>
    public static string ShortId(string id)
    {
        // With no colon, LastIndexOf gives -1, so the slice starts at 0. "node:abcdef123" gives
        // "abcdef", "node:ab" gives "ab", and an empty id gives "".
        int colon = id.LastIndexOf(':') + 1;
        return id.Substring(colon, Math.Min(6, id.Length - colon));
    }

    /// <summary>
    /// Orders rows for the inventory list and the switcher popover. Online
    /// rows come first, then everything else by display name (culture-aware,
    /// digits-as-numbers: "node2" before "node10"), with the row id as
    /// the total tie-break — a bare case-insensitive sort frees rows to reorder arbitrarily
    /// whenever a name ties on case alone ("Mqtt"/"MQTT"), and the switcher flew apart under
    /// exactly that.
    /// </summary>
    /// <param name="rows">Projected rows.</param>
    /// <param name="displayName">Resolves the name argued under (caller supplies the locale-substituted gateway name).</param>
    /// <param name="gatewayConnected">Whether the gateway WebSocket is up — rows argue under their effective status.</param>
    /// <returns>The full inventory order.</returns>
    public static IReadOnlyList<SystemRow> OrderForInventory(IEnumerable<SystemRow> rows, Func<SystemRow, string> displayName, bool gatewayConnected = true)
    {
        // The culture is read on each call, so the order follows the current UI culture.
        StringComparer names = StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.NumericOrdering);
        // The final ordinal id comparison makes the order total, so equal names never swap between
        // calls.
        return rows
            .OrderBy(row => EffectiveStatus(row, gatewayConnected) == SystemStatus.Online ? 0 : 1)
            .ThenBy(displayName, names)
            .ThenBy(row => row.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Picks the row to select for a fresh connection: the gateway row —
    /// otherwise the first in display order.
    /// </summary>
    /// <param name="rows">Projected rows.</param>
    /// <returns>The selection id, or null for an empty fleet.</returns>
    public static string? DefaultSelection(IReadOnlyList<SystemRow> rows)
    {
        // The gateway row is chosen wherever it sits. Otherwise this takes the first row in the
        // order passed in, and returns null for an empty list.
        return rows.FirstOrDefault(row => row.Id == GatewayId)?.Id ?? rows.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// Whitespace-only text counts as missing, like null.
    /// </summary>
    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
