/*
 * Drives the connection page through its rendered element tree against in-process stub gateways.
 * The nested rig builds the object graph the app builds at launch, with the registry and identity
 * files in a fresh temp folder. That graph is a connection manager, a connector, a direct-connect
 * service over both, an app state fed by the manager's client changes and a pairing coordinator,
 * all handed to a ReactorRoot that renders ConnectionPageView. Tests type into boxes and click
 * elements found by id, then check the registry, the manager's overall state and which ids are
 * rendered. The last two theories check the row-state rules directly.
 */
using System.Net;
using System.Net.Sockets;
using EvdeVio.Pages;
using EvdeVio.Presentation;
using EvdeVio.Services;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Connection;
using Xunit;

namespace SelvaVia.Tests;

public sealed class ConnectionTests
{
    /// <summary>The connection page over the App's parts as OnLaunched creates them, in a fresh data folder.</summary>
    private sealed class ConnectionPageRig : IAsyncDisposable
    {
        public ConnectionPageRig()
        {
            // Each rig gets its own temp folder, so gateways and device identity saved by one test
            // never reach another.
            var directory = Directory.CreateTempSubdirectory().FullName;
            Registry = new GatewayRegistry(Path.Combine(directory, "gateways.json"));
            Identity = new DeviceIdentityStore(Path.Combine(directory, "device.json"));
            // The manager reads the device identity through a second store over the same
            // device.json path the connector's store uses, so both work from one identity file;
            // the token-less add in the bootstrap test depends on that.
            Manager = new GatewayConnectionManager(Registry, new DeviceIdentityStore(Identity.IdentityPath));
            Connector = new GatewayOperatorConnector(Identity);
            Service = new GatewayDirectConnectService(Registry, Manager, Connector);
            State = new AppState(new InlineDispatcher());
            // Every new operator client is attached to State, which is how State.Nodes fills in
            // for the pairing test.
            Manager.OperatorClientChanged += (_, e) => State.Attach(e.NewClient);
            // The coordinator gets a lambda rather than a client, so it always reads the manager's
            // current client, even after a switch or a disconnect.
            Pairing = new PairingApprovalCoordinator(State, () => Manager.OperatorClient);
            // The props carry the same registry, manager, service and coordinator the tests
            // inspect, so the effect of a click can be checked on these objects as well as in the
            // tree.
            Root = new ReactorRoot(() => Factories.Component<ConnectionPageView, ConnectionPageProps>(new ConnectionPageProps(Registry, Manager, Service, Pairing)));
        }

        public GatewayRegistry Registry { get; }
        public DeviceIdentityStore Identity { get; }
        public GatewayConnectionManager Manager { get; }
        public GatewayOperatorConnector Connector { get; }
        public GatewayDirectConnectService Service { get; }
        public AppState State { get; }
        public PairingApprovalCoordinator Pairing { get; }
        public ReactorRoot Root { get; }

        /// <summary>
        /// Returns null when no element has the id; tests rely on that to assert that a button,
        /// badge or error bar is not rendered.
        /// </summary>
        public Element? Find(string id) => Root.Tree.FindById(id);

        /// <summary>
        /// Null when the element is missing or is not a text block, so a comparison against a
        /// string fails instead of throwing.
        /// </summary>
        public string? Text(string id) => (Find(id) as TextBlockElement)?.Text;

        /// <summary>
        /// Invokes the boxes' change handlers directly, as typing would. With no token the password
        /// box is left as it is, which lets the probe test type only a URL.
        /// </summary>
        public void Type(string url, string? token = null)
        {
            ((TextBoxElement)Find("ConnectionUrl")!).OnChanged!(url);
            if (token is not null) ((PasswordBoxElement)Find("ConnectionToken")!).OnChanged!(token);
        }

        public async ValueTask DisposeAsync()
        {
            Root.Dispose();
            await Manager.DisposeAsync();
        }
    }

    [Fact]
    public async Task AddingAGatewayWithItsTokenSavesItMakesItActiveAndConnects()
    {
        // The stub accepts only the token it was started with, so a matching token here must
        // produce a live connection.
        await using var gateway = await StubGateway.StartAsync(token: "secret");
        await using var page = new ConnectionPageRig();
        OperatorClientChangedEventArgs? changed = null;
        // Subscribed before the click, so the client change raised by the add is captured.
        page.Manager.OperatorClientChanged += (_, e) => changed = e;

        page.Type(gateway.Url, "secret");
        await page.Find("ConnectionAdd")!.Click();

        var saved = Assert.Single(page.Registry.Gateways);
        Assert.Equal((gateway.Url, "secret"), (saved.Url, saved.Token));
        Assert.Equal(saved.Id, page.Registry.ActiveGatewayId);
        Assert.Equal(OverallConnectionState.Connected, ConnectionStatusPresenter.Overall(page.Manager));
        Assert.NotNull(changed?.NewClient);
        Assert.Same(page.Manager.OperatorClient, changed!.NewClient);
        Assert.Equal("Connected", page.Text($"ConnectionBadge:{saved.Id}"));
        // A connected active row shows a badge in place of a Connect button, and no error bar is
        // left behind.
        Assert.Null(page.Find($"ConnectionConnect:{saved.Id}"));
        Assert.Null(page.Find("ConnectionError"));

        // Disconnecting from the badge clears the client, removes the badge and brings the Connect
        // button back.
        await page.Find($"ConnectionDisconnect:{saved.Id}")!.Click();
        Assert.Null(page.Manager.OperatorClient);
        Assert.Null(page.Find($"ConnectionBadge:{saved.Id}"));
        Assert.NotNull(page.Find($"ConnectionConnect:{saved.Id}"));
    }

    [Fact]
    public async Task AnEmptyUrlOrARefusedTokenShowsTheReasonAndSavesNothing()
    {
        await using var gateway = await StubGateway.StartAsync(token: "secret");
        await using var page = new ConnectionPageRig();

        // Clicking Add with nothing typed fails before any connection is tried.
        await page.Find("ConnectionAdd")!.Click();
        Assert.Equal("Enter the gateway URL.", ((InfoBarElement)page.Find("ConnectionError")!).Message);

        page.Type(gateway.Url, "wrong");
        await page.Find("ConnectionAdd")!.Click();
        Assert.Contains("gateway token mismatch", ((InfoBarElement)page.Find("ConnectionError")!).Message);
        // A refused token leaves the registry untouched: no gateway is saved and none is made
        // active.
        Assert.Empty(page.Registry.Gateways);
        Assert.Null(page.Registry.ActiveGatewayId);
        Assert.Equal(OverallConnectionState.Disconnected, ConnectionStatusPresenter.Overall(page.Manager));

        // The same refusal seen through the connector alone reports AuthFailed as its status.
        var refused = await page.Connector.ConnectAsync(gateway.Url, "wrong");
        Assert.Equal(GatewayOperatorConnectionStatus.AuthFailed, refused.Status);
    }

    [Fact]
    public async Task AGatewayAddedWithoutATokenConnectsWithTheDeviceTokenItWasBootstrappedWith()
    {
        await using var gateway = await StubGateway.StartAsync(token: "secret");
        await using var page = new ConnectionPageRig();

        // Before the bootstrap connect, a token-less add is refused.
        Assert.Equal(GatewayOperatorConnectionStatus.AuthFailed, (await page.Service.AddAsync(gateway.Url, "")).Status);
        // After this bootstrap connect, the same token-less add succeeds, and the saved record
        // keeps no token.
        Assert.Equal(GatewayOperatorConnectionStatus.Connected, (await page.Connector.ConnectAsync(gateway.Url, "secret", tokenIsBootstrapToken: true)).Status);

        Assert.Equal(GatewayOperatorConnectionStatus.Connected, (await page.Service.AddAsync(gateway.Url, "")).Status);
        Assert.Null(Assert.Single(page.Registry.Gateways).Token);
        Assert.Equal(OverallConnectionState.Connected, ConnectionStatusPresenter.Overall(page.Manager));
    }

    [Fact]
    public async Task ConnectOnAnotherSavedGatewaySwitchesTheConnectionToIt()
    {
        // Stubs started without a token accept token-less adds, so both gateways can be saved.
        await using var first = await StubGateway.StartAsync();
        await using var second = await StubGateway.StartAsync();
        await using var page = new ConnectionPageRig();
        await page.Service.AddAsync(first.Url, "");
        await page.Service.AddAsync(second.Url, "");
        // Registry order follows the order of the adds, and the later add is the one left
        // connected, so the first row has no badge.
        var (a, b) = (page.Registry.Gateways[0].Id, page.Registry.Gateways[1].Id);
        Assert.Equal(second.Url, page.Manager.CurrentSnapshot.GatewayUrl);
        Assert.Null(page.Find($"ConnectionBadge:{a}"));

        // Connect on a saved row makes it active and moves the manager's connection there; the
        // other row drops its badge and gets its Connect button back.
        await page.Find($"ConnectionConnect:{a}")!.Click();

        Assert.Equal(a, page.Registry.ActiveGatewayId);
        Assert.Equal(first.Url, page.Manager.CurrentSnapshot.GatewayUrl);
        Assert.True(page.Manager.OperatorClient!.IsConnectedToGateway);
        Assert.Equal("Connected", page.Text($"ConnectionBadge:{a}"));
        Assert.NotNull(page.Find($"ConnectionConnect:{b}"));
        Assert.Null(page.Find($"ConnectionBadge:{b}"));
    }

    [Fact]
    public async Task PairingRequestsAreApprovedAndRejectedOnTheConnectionPageAndASecondApproveShowsTheGatewaysError()
    {
        // The stub is seeded with one pending node request and one pending device request; button
        // ids combine the kind and the request id.
        await using var gateway = await StubGateway.StartAsync("""
            { "nodePairRequests": [ { "requestId": "r-node", "nodeId": "n7", "displayName": "Laptop", "platform": "windows" } ],
              "devicePairRequests": [ { "requestId": "r-phone", "deviceId": "d1", "displayName": "Phone", "platform": "ios", "role": "operator" } ] }
            """);
        await using var page = new ConnectionPageRig();
        await page.Service.AddAsync(gateway.Url, "");
        // Requests arrive after the connection is made, so the test polls until both buttons
        // render.
        await Wait.Eventually(() => page.Find("ConnectionApprove:Node:r-node") is not null && page.Find("ConnectionReject:Device:r-phone") is not null);
        Assert.Equal("Pairing requests", page.Text("ConnectionPairingRequests"));

        // The approve element is kept so that the same handler can be clicked a second time after
        // the request is gone.
        var approve = page.Find("ConnectionApprove:Node:r-node")!;
        await approve.Click();
        await page.Find("ConnectionReject:Device:r-phone")!.Click();
        await approve.Click();
        // The second approve reaches the gateway, whose not-found error is shown in the error bar.
        Assert.Contains("r-node not found", ((InfoBarElement)page.Find("ConnectionError")!).Message);

        // Once both requests are settled, their buttons and the section heading disappear.
        await Wait.Eventually(() => page.Find("ConnectionApprove:Node:r-node") is null && page.Find("ConnectionReject:Device:r-phone") is null);
        Assert.Null(page.Find("ConnectionPairingRequests"));
        // The approved node joins the systems list; the rejected phone is not paired.
        await Wait.Eventually(() => page.State.Nodes?.Any(node => node.NodeId == "n7" && node.IsOnline) == true);
        // device.pair.list returns an empty paired array, confirming that the rejected device was
        // not paired.
        Assert.Equal(0, (await page.Manager.OperatorClient!.SendWizardRequestAsync("device.pair.list", new { }, 5000)).GetProperty("paired").GetArrayLength());
    }

    [Fact]
    public async Task TheTypedUrlIsProbedAndReportsALiveAndADeadGateway()
    {
        await using var gateway = await StubGateway.StartAsync();
        await using var page = new ConnectionPageRig();

        // Typing a URL alone triggers a probe; no Add click is needed.
        page.Type(gateway.Url);
        await Wait.Eventually(() => page.Text("ConnectionProbe") == "The gateway answers.");

        // Binding port 0 lets the OS pick a free port, and stopping the listener leaves nothing
        // answering on that port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var deadPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        page.Type($"ws://127.0.0.1:{deadPort}/");
        await Wait.Eventually(() => page.Text("ConnectionProbe") == "Nothing answers at this address.");
    }

    [Fact]
    public async Task TheOverallStateTellsARefusedTokenFromALostGatewayBeingRetried()
    {
        // Not under await using, because the test disposes the stub halfway through so the live
        // connection is lost.
        var gateway = await StubGateway.StartAsync(token: "secret");
        await using var page = new ConnectionPageRig();
        var states = new List<OverallConnectionState>();
        // The list is locked both here and where it is read, since the handler and the polling
        // read can run on different threads.
        page.Manager.SnapshotChanged += (_, _) => { lock (states) states.Add(ConnectionStatusPresenter.Overall(page.Manager)); };

        // A wrong token makes ConnectAsync throw and leaves the overall state as
        // AuthenticationBlocked, which is distinct from Failed.
        await Assert.ThrowsAnyAsync<Exception>(() => page.Manager.ConnectAsync(new GatewayRecord { Id = "g", Url = gateway.Url, Token = "wrong" }));
        Assert.Equal(OverallConnectionState.AuthenticationBlocked, ConnectionStatusPresenter.Overall(page.Manager));

        await page.Manager.ConnectAsync(new GatewayRecord { Id = "g", Url = gateway.Url, Token = "secret" });
        // Stopping the stub drops the live connection, which the manager then retries.
        await gateway.DisposeAsync();
        // Waits until Failed has been seen and the latest state is no longer Connected.
        await Wait.Eventually(() => { lock (states) return states.Contains(OverallConnectionState.Failed) && states[^1] != OverallConnectionState.Connected; });
        // States before the first Connected, from the refused attempt, are skipped and repeats are
        // removed. A run such as Connected, Reconnecting, Reconnecting, Failed therefore reduces
        // to exactly the three expected states, in order.
        lock (states)
            Assert.Equal(
                [OverallConnectionState.Connected, OverallConnectionState.Reconnecting, OverallConnectionState.Failed],
                states.SkipWhile(s => s != OverallConnectionState.Connected).Distinct().Take(3));
    }

    /// <summary>
    /// An inactive row always shows Connect. The active row shows it only when it is not live and
    /// toggling is allowed, as in the third case. A live active row never shows it.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true)]
    [InlineData(true, false, false, false)]
    [InlineData(true, false, true, true)]
    [InlineData(true, true, true, false)]
    public void ConnectShowsOnOtherRowsAndOnTheActiveRowOnlyWithoutALiveControlWhenTogglingIsAllowed(bool isActive, bool live, bool allowToggle, bool shown)
        => Assert.Equal(shown, ConnectionPageRowState.ShouldShowConnect(isActive, live, allowToggle));

    /// <summary>
    /// A connecting row gets a badge but cannot be disconnected from it, a blocked row can be, and
    /// a disconnected row has neither.
    /// </summary>
    [Theory]
    [InlineData("Connecting", true, false)]
    [InlineData("AuthenticationBlocked", true, true)]
    [InlineData("Disconnected", false, false)]
    public void ConnectingHasABadgeButNoDisconnectAndDisconnectedHasNeither(string name, bool badge, bool disconnect)
    {
        var state = Enum.Parse<OverallConnectionState>(name);
        Assert.Equal(badge, ConnectionPageRowState.HasActiveRowBadge(state));
        Assert.Equal(disconnect, ConnectionPageRowState.CanDisconnectFromBadge(state));
    }
}
