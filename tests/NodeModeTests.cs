/*
 * These tests drive node mode end to end against StubGateway. Each test gets its own temp root
 * holding the settings, identity and registry files, plus a sandbox executor backed by the
 * FileWorker built next to the test assembly. The FileCapability served by NodeService routes
 * through that executor. The tests cover three cases: invokes are refused until pairing is
 * approved, a tokenless gateway start creates a device id and stores it, and the node moves to the
 * gateway the operator client switches to.
 */
using System.Text.Json;
using EvdeVio.Services;
using SelvaVia.Connection;
using SelvaVia.FileWorker;
using SelvaVia.Shared;
using SelvaVia.Shared.FileTransfer;
using SelvaVia.Shared.Mxc;
using SelvaVia.Shared.Telemetry;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>Node mode end to end: the node service on the stand-in gateway, an operator's node.invoke, the real FileWorker.</summary>
public sealed class NodeModeTests : IAsyncDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so every test gets a fresh root and fresh stores.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("selvavia-node-").FullName;
    private readonly NodeSandboxExecutor executor;
    private readonly GatewayRegistry registry;
    private readonly DeviceIdentityStore identity;
    private readonly GatewayConnectionManager connection;
    private readonly NodeService node;

    public NodeModeTests()
    {
        // The policy store reads this settings object through its lambda, which caps transfers at
        // 1 MiB.
        var settings = new SettingsData { SandboxMaxTransferBytes = 1024 * 1024 };
        executor = new NodeSandboxExecutor(new NodeSandboxPolicyStore(() => settings), () => Path.Combine(root, "settings"),
            scratchRoot: Path.Combine(root, "SelvaViaMxc", "Runs"),
            fileWorker: new BuiltFileWorkerResolver(Path.GetDirectoryName(typeof(FileWorkerEngine).Assembly.Location)));
        identity = new DeviceIdentityStore(Path.Combine(root, "identity.json"));
        registry = new GatewayRegistry(Path.Combine(root, "gateways.json"));
        connection = new GatewayConnectionManager(registry, identity);
        node = new NodeService(registry, identity, connection,
            new FileCapability(NullLogger.Instance, new FileOperations(executor)), NullLogger.Instance);
        // The fixture is "data" with a.txt holding "alpha" (5 bytes) and an empty "sub". The stat
        // and list assertions depend on this.
        Directory.CreateDirectory(Path.Combine(root, "data", "sub"));
        File.WriteAllText(Path.Combine(root, "data", "a.txt"), "alpha");
    }

    /// <summary>
    /// The node is disposed before the connection it uses, and the root is deleted last because the
    /// scratch area, identity and registry files all live under it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await node.DisposeAsync();
        await connection.DisposeAsync();
        executor.Dispose();
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task AnOperatorsInvokeRunsOnTheWorkerOnceTheNodeIsPaired()
    {
        await using var gateway = await StubGateway.StartAsync();
        await using var op = new SelvaViaGatewayClient(gateway.Url);
        await op.ConnectAsync();
        // After connecting, the node is connected but its pairing is still pending.
        await node.ConnectAsync(gateway.Url, "device-token", "");
        Assert.Equal((RoleConnectionState.Connected, PairingStatus.Pending),
            (connection.CurrentSnapshot.NodeState, connection.CurrentSnapshot.NodePairingStatus));
        var nodeId = node.FullDeviceId!;
        Task<JsonElement> Invoke(string command, object args) => op.SendWizardRequestAsync("node.invoke",
            new { nodeId, command, @params = args }, 30_000);

        // Before approval the gateway rejects the invoke with NOT_PAIRED, which surfaces as an
        // InvalidOperationException.
        var early = await Assert.ThrowsAsync<InvalidOperationException>(() => Invoke("file.stat", new { path = root }));
        Assert.Equal("NOT_PAIRED", GatewayRequestErrors.Code(early));
        var pending = (await op.SendWizardRequestAsync("node.pair.list", new { }, 5000)).GetProperty("pending")[0];
        var paired = new TaskCompletionSource();
        // The handler is attached before the approval is sent, so the change to Paired cannot be
        // missed.
        node.StateChanged += (_, _) => { if (node.Pairing == PairingStatus.Paired) paired.TrySetResult(); };
        await op.SendWizardRequestAsync("node.pair.approve", new { requestId = pending.GetProperty("requestId").GetString() }, 5000);
        await paired.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(PairingStatus.Paired, connection.CurrentSnapshot.NodePairingStatus);
        var listed = SelvaViaGatewayClient.ParseNodeListPayload(await op.SendWizardRequestAsync("node.list", new { }, 5000))!.Single(n => n.NodeId == nodeId);
        Assert.True(listed.IsOnline);
        // The node advertises exactly the command set FileCommandParser declares.
        Assert.Equal(FileCommandParser.Commands, listed.Commands);

        var stat = (await Invoke("file.stat", new { path = Path.Combine(root, "data", "a.txt") })).GetProperty("payload");
        // A size of 5 is the length of "alpha".
        Assert.Equal(("file", 5), (stat.GetProperty("type").GetString(), stat.GetProperty("size").GetInt32()));
        var list = (await Invoke("dir.list", new { path = Path.Combine(root, "data") })).GetProperty("payload");
        Assert.Equal(["a.txt", "sub"], list.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("name").GetString()));
        // A fetch below a root it lies outside of is refused by the worker, not the gateway.
        var refused = (await Invoke("file.fetch", new { path = Path.Combine(root, "data", "a.txt"), rootPath = Path.Combine(root, "data", "sub") })).GetProperty("payload");
        // The refusal arrives as a code inside the payload, and the invoke itself does not throw.
        Assert.Equal("PERMISSION_DENIED", refused.GetProperty("code").GetString());
    }

    [Fact]
    public async Task NodeModeStartsOnATokenlessGatewayUnderADeviceIdMadeAndKeptOnFirstNeed()
    {
        await using var gateway = await StubGateway.StartAsync();
        // The gateway is registered with an empty token.
        await new GatewayDirectConnectService(registry, connection, new GatewayOperatorConnector(identity)).AddAsync(gateway.Url, "");

        await node.StartAsync();

        Assert.Equal(RoleConnectionState.Connected, connection.CurrentSnapshot.NodeState);
        var pending = (await connection.OperatorClient!.SendWizardRequestAsync("node.pair.list", new { }, 5000)).GetProperty("pending")[0];
        // A second store reading the same identity file gets the id the gateway shows as pending,
        // so the id was written to disk when first needed.
        Assert.Equal(new DeviceIdentityStore(identity.IdentityPath).DeviceId, pending.GetProperty("nodeId").GetString());
    }

    [Fact]
    public async Task TheNodeFollowsTheOperatorClientOntoTheGatewaySwitchedTo()
    {
        await using var first = await StubGateway.StartAsync();
        await using var second = await StubGateway.StartAsync();
        // As App.OnOperatorClientChanged does with node mode on.
        connection.OperatorClientChanged += (_, e) => { if (e.NewClient is not null) _ = node.StartAsync(); };
        var service = new GatewayDirectConnectService(registry, connection, new GatewayOperatorConnector(identity));
        await using var firstOperator = new SelvaViaGatewayClient(first.Url);
        await using var secondOperator = new SelvaViaGatewayClient(second.Url);
        await Task.WhenAll(firstOperator.ConnectAsync(), secondOperator.ConnectAsync());
        // Online blocks on Result, and treats a null node list as empty.
        bool Online(SelvaViaGatewayClient op) => (SelvaViaGatewayClient.ParseNodeListPayload(
            op.SendWizardRequestAsync("node.list", new { }, 5000).Result) ?? []).Any(n => n.NodeId == node.FullDeviceId && n.IsOnline);

        await service.AddAsync(first.Url, "first-token");
        // Wait.Eventually retries until the node shows online on the first gateway.
        await Wait.Eventually(() => Online(firstOperator));
        await service.AddAsync(second.Url, "second-token");

        // Adding the second gateway must bring the node online there and drop it from the first.
        await Wait.Eventually(() => Online(secondOperator) && !Online(firstOperator));
    }
}
