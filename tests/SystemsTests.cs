/*
 * Checks how a gateway's system inventory becomes rows on the systems list. Environments, nodes
 * and presence beacons are folded into one row per system, and clients that no row claims come
 * last. InstanceMerger removes duplicate beacons and gives each one a presence status.
 * BuildRelations attaches sessions to rows by placement, then exec binding, then the gateway.
 * Placement states are read from JSON, and SystemsFreshness decides when measurements are only
 * last-known. The Node, Beacon and Session helpers build inputs against one fixed Now, so every
 * beacon age is an exact number of seconds.
 */
using System.Text.Json;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using Xunit;

namespace SelvaVia.Tests;

public sealed class SystemsTests
{
    /// <summary>
    /// Fixed UTC instant shared by beacon timestamps and every NowUtc option, so agoSeconds is
    /// exactly the age the merger and projection compute.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    private static GatewayNodeInfo Node(string id, bool online = true, string? name = null, bool explicitName = false) => new()
    {
        NodeId = id,
        DisplayName = name,
        HasExplicitDisplayName = explicitName,
        IsOnline = online,
        Platform = "linux 6.1",
    };

    /// <summary>
    /// Timestamp is agoSeconds before Now, and Roles is never null. The lowercase platform lets a
    /// test check how the row formats it.
    /// </summary>
    private static PresenceEntry Beacon(string? instanceId, string? deviceId = null, string? host = null, string? mode = null,
        string[]? roles = null, double agoSeconds = 10, int? lastInput = null, string? reason = null) => new()
    {
        InstanceId = instanceId,
        DeviceId = deviceId,
        Host = host,
        Mode = mode,
        Roles = roles ?? [],
        Timestamp = Now.AddSeconds(-agoSeconds),
        LastInputSeconds = lastInput,
        Reason = reason,
        Platform = "windows 11",
    };

    /// <summary>
    /// Placement info exists only when a state is given. The null-forgiving operators let missing
    /// or blank env, runner and exec values reach the code under test unchanged.
    /// </summary>
    private static SystemsSessionRef Session(string key, SessionPlacementState? state = null, string? env = null, string? runner = null, string? exec = null)
        => new(key, "Title " + key, state is { } s ? new SessionPlacementInfo(s, env!, runner!) : null!, exec!);

    [Fact]
    public void ProjectionBuildsEnvironmentRowsThenUnclaimedClients()
    {
        // The destroyed worker environment yields no row. The gateway's empty MachineName leaves
        // its row unnamed. The beacon with no instance id carries the local host name in a
        // different case.
        SystemsInventorySnapshot snapshot = new()
        {
            Environments =
            [
                new SystemEnvironment { Id = "gateway", Type = "local", Status = SystemStatus.Online },
                new SystemEnvironment { Id = "node:n1", Type = "node", Status = SystemStatus.Online },
                new SystemEnvironment { Id = "node:n2", Type = "node", Status = SystemStatus.Offline, Label = "Build box" },
                new SystemEnvironment { Id = "w1", Type = "worker", Worker = new WorkerMetadata("p", "q", "destroyed", "", "", null) },
            ],
            Nodes = [Node("n1", name: "alpha", explicitName: true), Node("n2", online: false)],
            Presence =
            [
                Beacon("gw", host: "gwhost", mode: "gateway"),
                Beacon("tray-1", deviceId: "n1", host: "alpha-host", roles: ["node"]),
                Beacon(null, host: "MyBox"),
                Beacon("browser-7", host: "laptop", mode: "webchat", agoSeconds: 900),
            ],
            SystemInfo = new GatewaySystemInfo { MachineName = "", Measurements = new HostMeasurements { CpuCount = 4, MemoryTotalBytes = 8 } },
        };

        // LocalNodeId "N2" and LocalHost "mybox" differ in case from "n2" and "MyBox", yet both
        // match below, so these comparisons ignore case. s1 binds to node n2; s2 has no placement
        // and no exec, so it falls to the gateway.
        var rows = SystemsProjection.Project(snapshot, [Session("s1", exec: "n2"), Session("s2")], new SystemsProjectionOptions
        {
            LocalNodeId = "N2",
            LocalHost = "mybox",
            NowUtc = Now,
        });

        // Environment rows keep input order and unclaimed clients follow. The gateway claims gw,
        // node:n1 claims tray-1 through DeviceId n1, and node:n2 absorbs the identityless beacon,
        // so only browser-7 is left and gets the "client:" prefix.
        Assert.Equal(["gateway", "node:n1", "node:n2", "client:browser-7"], rows.Select(row => row.Id));
        Assert.Equal([SystemKind.Gateway, SystemKind.Node, SystemKind.Node, SystemKind.Client], rows.Select(row => row.Kind));
        // Names come from different places per kind: none for the gateway (empty machine name),
        // the node's explicit display name, the environment Label, and the beacon host.
        Assert.Equal([null, "alpha", "Build box", "laptop"], rows.Select(row => row.Name));
        Assert.Equal([false, false, true, false], rows.Select(row => row.IsThisDevice));
        Assert.Equal("gw", rows[0].Instance!.Key);
        Assert.Equal(8, rows[0].Measurements!.MemoryTotalBytes);
        Assert.Equal("tray-1", rows[1].Instance!.Key);
        // tray-1 carries the node role and names device n1, so it can manage that node.
        Assert.True(rows[1].CanManageNode);
        // The identityless beacon from this machine is folded into the local node's row.
        Assert.True(rows[2].Instance!.CanManageNode);
        // s1's exec "n2" anchors it to node:n2, and s2 with nothing set anchors to the gateway.
        Assert.Equal("s1", Assert.Single(rows[2].Sessions).Session.Key);
        Assert.Equal("s2", Assert.Single(rows[0].Sessions).Session.Key);
        // browser-7 is 900 seconds old; the status theory below already marks a 301-second beacon
        // Stale.
        Assert.Equal(SystemStatus.Offline, rows[3].Status);
        // The beacon's lowercase platform string is shown capitalized.
        Assert.Equal("Windows 11", rows[3].Platform);
    }

    [Fact]
    public void LegacyListingSynthesizesNodeRowsAndKeepsPresenceClients()
    {
        // A null Environments list takes the legacy path: a gateway row and one row per node are
        // built from Nodes alone.
        SystemsInventorySnapshot snapshot = new()
        {
            Environments = null!,
            Nodes = [Node("n1", name: "derived")],
            Presence = [Beacon("app-1", host: "phone", lastInput: 5)],
        };

        // With GatewayConnected false the synthesized gateway row is Offline.
        var rows = SystemsProjection.Project(snapshot, [], new SystemsProjectionOptions { NowUtc = Now, GatewayConnected = false });

        Assert.Equal(["gateway", "node:n1", "client:app-1"], rows.Select(row => row.Id));
        Assert.Equal(SystemStatus.Offline, rows[0].Status);
        // A synthesized environment has no Label, so the row name falls back to the node's display
        // name even though it is not explicit.
        Assert.Null(rows[1].Environment!.Label);
        Assert.Equal("derived", rows[1].Name);
        // app-1 is 10 seconds old with input 5 seconds ago, so it counts as observed activity and
        // its row is Online.
        Assert.Equal(SystemStatus.Online, rows[2].Status);
        Assert.Equal(PresenceStatus.ObservedActivity, rows[2].Instance!.Status);
    }

    /// <summary>
    /// Fresh with no input reads Connected. Input 30 seconds ago is activity, but input 600 seconds
    /// ago is too old to count. Age 301 is Stale despite recent input, and a "disconnect" reason
    /// wins over a fresh age and recent input.
    /// </summary>
    [Theory]
    [InlineData(10, null, null, PresenceStatus.Connected)]
    [InlineData(10, 30, null, PresenceStatus.ObservedActivity)]
    [InlineData(10, 600, null, PresenceStatus.Connected)]
    [InlineData(301, 1, null, PresenceStatus.Stale)]
    [InlineData(10, 1, "disconnect", PresenceStatus.Disconnected)]
    public void BeaconStatusFollowsAgeReasonAndInput(double agoSeconds, int? lastInput, string? reason, PresenceStatus expected)
    {
        var instance = Assert.Single(InstanceMerger.Merge([], [Beacon("a", agoSeconds: agoSeconds, lastInput: lastInput, reason: reason)],
            new InstanceMergeOptions { NowUtc = () => Now }));

        Assert.Equal(expected, instance.Status);
    }

    [Fact]
    public void MergeKeepsNewestBeaconAndAddsNodeInstanceUnlessAManagingBeaconReportsIt()
    {
        // Two "a" beacons reach one instance, and the 5-second one supplies host "newer". The
        // duplicate n1 node and the whitespace-host beacon with no id produce nothing.
        var merged = InstanceMerger.Merge(
            [Node("n1"), Node("n2", online: false), Node("n1", name: "duplicate")],
            [
                Beacon("a", deviceId: "n1", roles: ["node"], agoSeconds: 50),
                Beacon("a", deviceId: "n1", roles: ["node"], host: "newer", agoSeconds: 5),
                Beacon("b", deviceId: "n2", roles: ["operator"]),
                Beacon(null, host: "  "),
            ],
            new InstanceMergeOptions { NowUtc = () => Now, LocalNodeId = "n2" });

        // n1 gets no node instance because beacon "a" manages it. b, an operator, does not manage
        // n2, so n2 is appended as its own instance.
        Assert.Equal(["a", "b", "n2"], merged.Select(instance => instance.Key));
        Assert.Equal("newer", merged[0].DisplayName);
        Assert.False(merged[1].CanManageNode);
        // b and the appended n2 instance refer to the same node object.
        Assert.Same(merged[1].Node, merged[2].Node);
        // The offline node reads Disconnected, can manage itself, and is this instance because
        // LocalNodeId is n2.
        Assert.Equal((PresenceStatus.Disconnected, true, true), (merged[2].Status, merged[2].CanManageNode, merged[2].IsThisInstance));
    }

    /// <summary>
    /// Expected values are "row=Kind" pairs. NotRequested ignores env and binds exec, and Requested
    /// yields nothing even with an exec. Transitioning moves to env, Active adds both placement and
    /// runner rows, Reclaimed with blank exec yields nothing, and only a session without placement
    /// and with blank exec falls back to the gateway.
    /// </summary>
    [Theory]
    [InlineData(SessionPlacementState.NotRequested, "env", null, "n9", "node:n9=ExecBinding")]
    [InlineData(SessionPlacementState.Requested, "env", null, "n9", "")]
    [InlineData(SessionPlacementState.Transitioning, "env", null, null, "env=Move")]
    [InlineData(SessionPlacementState.Active, "env", "dev", null, "env=Placement,node:dev=Runner")]
    [InlineData(SessionPlacementState.Reclaimed, null, "dev", " ", "")]
    [InlineData(null, null, null, "  ", "gateway=Gateway")]
    public void RelationsAnchorSessionsByPlacementThenExecThenGateway(SessionPlacementState? state, string? env, string? runner, string? exec, string expected)
    {
        var relations = SystemsProjection.BuildRelations([Session("s", state, env, runner, exec)]);

        Assert.Equal(expected, string.Join(",", relations.SelectMany(pair => pair.Value.Select(relation => $"{pair.Key}={relation.Kind}"))));
    }

    /// <summary>
    /// Lowercase wire states map to the enum, and an unrecognized state becomes Unknown rather than
    /// failing. Environment and runner may be absent.
    /// </summary>
    [Theory]
    [InlineData("""{"placement":{"state":"provisioning","environmentId":"e","runner":{"deviceId":"d"}}}""", SessionPlacementState.Provisioning)]
    [InlineData("""{"placement":{"state":"reclaimed"}}""", SessionPlacementState.Reclaimed)]
    [InlineData("""{"placement":{"state":"odd"}}""", SessionPlacementState.Unknown)]
    public void PlacementStatesParseFromTheWire(string json, SessionPlacementState expected)
    {
        Assert.Equal(expected, SystemsParser.ParseSessionPlacement(JsonDocument.Parse(json).RootElement)!.State);
    }

    /// <summary>
    /// Only the row that is connected, whose source has not failed, that is online and was measured
    /// one minute ago counts as live. Each other case breaks exactly one of these, and six minutes
    /// is already too old.
    /// </summary>
    [Theory]
    [InlineData(true, false, SystemStatus.Online, 1, false)]
    [InlineData(false, false, SystemStatus.Online, 1, true)]
    [InlineData(true, true, SystemStatus.Online, 1, true)]
    [InlineData(true, false, SystemStatus.Offline, 1, true)]
    [InlineData(true, false, SystemStatus.Online, 6, true)]
    public void MeasurementsAreLastKnownWhenTheirSourceIsNotLive(bool connected, bool sourceFailed, SystemStatus status, int ageMinutes, bool expected)
    {
        var now = new DateTimeOffset(Now);
        var row = new SystemRow { Id = "n1", Kind = SystemKind.Node, Status = status, MeasuredAt = now.AddMinutes(-ageMinutes) };
        Assert.Equal(expected, SystemsFreshness.IsLastKnown(row, connected, sourceFailed, now));
    }
}
