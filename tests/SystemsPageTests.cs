/*
 * Runs SystemsController and PairingApprovalCoordinator against StubGateway seeded with one online
 * node carrying host stats and one offline node. The first test follows rows, live host stats,
 * selection, a rename and a removal from the gateway into controller state after each refresh. The
 * second plays a second device asking to pair and follows the request from the pairing lists,
 * through UpdateInputs, to its approval.
 */
using EvdeVio.Services;
using EvdeVio.Systems;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>The Systems page's jobs through SystemsController and the pairing approvals, over the real client and the stand-in gateway.</summary>
public sealed class SystemsPageTests
{
    private const string Seed = """
        { "nodes": [
            { "nodeId": "n1", "displayName": "Alpha", "platform": "linux", "connected": true,
              "hostStats": { "cpuCount": 4, "memoryTotalBytes": 8000, "memoryFreeBytes": 2000, "loadAverage": [1, 1, 1] } },
            { "nodeId": "n2", "displayName": "Beta", "platform": "windows", "connected": false } ] }
        """;

    private static SystemRow? Row(SystemsController controller, string nodeId) =>
        controller.State.Rows.FirstOrDefault(row => row.Node?.NodeId == nodeId);

    [Fact]
    public async Task ControllerListsTheSeededMachinesSelectsOneRenamesItAndForgetsAnother()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var controller = new SystemsController(() => SystemsGatewayClient.For(client));
        // Forwards the client's host stats events to the controller; the CpuCount check below
        // waits on them.
        client.NodeHostStatsReceived += (_, update) => controller.ApplyHostStats(update);

        // The controller gets a connected state with the granted scopes, and the test then waits
        // for its first load.
        controller.UpdateInputs(new SystemsInputs { Connected = true, Scopes = client.GrantedOperatorScopes });
        await Wait.Eventually(() => controller.State.HasLoaded);
        Assert.Equal("Alpha", Row(controller, "n1")!.Name);
        Assert.Equal(SystemStatus.Offline, Row(controller, "n2")!.Status);

        // The connected node's live host stats reach its row.
        await Wait.Eventually(() => Row(controller, "n1")?.Measurements?.CpuCount == 4);

        var alpha = Row(controller, "n1")!;
        controller.Select(alpha.Id);
        Assert.Equal("Alpha", controller.State.Selected!.Name);

        // The rename is made on the gateway directly; the selected row picks it up on
        // RefreshAsync.
        Assert.True((await client.NodeRenameAsync("n1", "Gamma")).Success);
        await controller.RefreshAsync();
        Assert.Equal("Gamma", controller.State.Selected!.Name);

        Assert.True((await client.NodePairRemoveAsync("n2")).Success);
        await controller.RefreshAsync();
        Assert.Null(Row(controller, "n2"));
        // Removing the other node leaves the selection on Alpha's row id.
        Assert.Equal(alpha.Id, controller.State.SelectedId);
    }

    [Fact]
    public async Task PairingRequestOfThisDeviceShowsAsPendingUntilApproved()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        var state = new AppState(new InlineDispatcher());
        state.Attach(client);
        var approvals = new PairingApprovalCoordinator(state, () => client);
        var changes = 0;
        approvals.ApprovalsChanged += (_, _) => changes++;
        using var controller = new SystemsController(() => SystemsGatewayClient.For(client));
        // Push is called again after each change so the controller sees the current approvals and
        // pairing list; n9 is declared as this device's own node.
        void Push() => controller.UpdateInputs(new SystemsInputs
        {
            Connected = true,
            Scopes = client.GrantedOperatorScopes,
            PendingApprovals = approvals.Current,
            NodePairList = state.NodePairList,
            OwnNodeIds = ["n9"],
            LocalNodeId = "n9",
        });

        // Plays the node's part: this device asks the gateway to pair.
        await using (var node = new SelvaViaGatewayClient(gateway.Url))
        {
            // A separate client connects, sends node.pair.request for n9 and is disposed before
            // the test goes on.
            await node.ConnectAsync();
            await node.SendWizardRequestAsync("node.pair.request", new { nodeId = "n9", displayName = "Laptop", platform = "windows" }, 5000);
        }
        // The coordinator and the app state read the pairing lists each on their own.
        await Wait.Eventually(() => approvals.Current.Count == 1 && state.NodePairList?.Pending.Count == 1);
        Push();
        var request = Assert.Single(controller.State.PendingApprovals);
        Assert.Equal(("Laptop", PairingApprovalKind.Node, true), (request.DisplayName, request.Kind, request.IsActionable));
        Assert.True(controller.State.OwnNodePending);
        // The count is 2 with one approval and one pending pair entry, and drops to 0 once both
        // are cleared.
        Assert.Equal(2, controller.State.PendingPairingCount);

        await approvals.ApproveAsync(request);
        Assert.Empty(approvals.Current);
        await Wait.Eventually(() => state.NodePairList?.Pending.Count == 0);
        Push();
        Assert.False(controller.State.OwnNodePending);
        Assert.Equal(0, controller.State.PendingPairingCount);
        // After approval n9 appears online in the node list, and ApprovalsChanged was raised at
        // least for the request and for its approval.
        await Wait.Eventually(() => state.Nodes?.Any(n => n.NodeId == "n9" && n.IsOnline) == true);
        Assert.True(changes >= 2);
    }
}
