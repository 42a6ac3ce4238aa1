/*
 * Hosts a reactor component tree over a SystemsController and keeps that controller fed from
 * app-wide state. Initialize subscribes to AppState, pairing approvals and the gateway client,
 * then mounts the host once and starts a poll timer that drives TickAsync. It pushes inputs before
 * applying any requested machine. Event handlers hop onto the UI thread through OnUi, then forward
 * nodes or host stats to the controller or rebuild the whole input snapshot through PushInputs.
 * Teardown undoes the subscriptions and stops the timer, while Dispose runs once and also releases
 * the host and the controller.
 */
using System.ComponentModel;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Services;
using EvdeVio.Systems;

namespace EvdeVio.Pages;

/// <summary>
/// The Systems page hub: a reactor host over a controller that owns navigation,
/// the data client, the refresh queue, and its poll schedule.
/// </summary>
public sealed partial class SystemsPage : Page, IDisposable, ISettingsPageContentInset
{
    private static App CurrentApp => (App)Application.Current;

    private readonly EvdeVio.Systems.SystemsViewport _viewport = new();
    /// <summary>
    /// The controller gets a factory instead of a client, so each call reads the app's current
    /// gateway client and yields null while none exists.
    /// </summary>
    private readonly SystemsController _controller = new(() =>
    {
        var client = CurrentApp.GatewayClient;
        return client == null ? null : SystemsGatewayClient.For(client);
    });
    private ReactorHostControl? _host;
    private AppState? _appState;
    private IOperatorGatewayClient? _client;
    private PairingApprovalCoordinator? _approvals;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _timer;
    /// <summary>
    /// Kept so Initialize can reapply the machine selection after inputs have been pushed.
    /// </summary>
    private string? _requestedMachine;
    /// <summary>
    /// _connected and _gatewayId hold what the previous PushInputs saw, so the next push can detect
    /// when a resync is due.
    /// </summary>
    private bool _connected;
    private string? _gatewayId;
    private bool _disposed;

    public SystemsPage()
    {
        this.InitializeComponent();
        // Unloaded only drops subscriptions and the timer, while the host and controller stay
        // alive. Full disposal happens when navigating away.
        Unloaded += (_, _) => Teardown();
    }

    void ISettingsPageContentInset.ApplyTopInset(double topInset) => _viewport.ApplyTopInset(topInset);

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The selection is applied again in Initialize once the tile list inputs are in place.
        _requestedMachine = HubPageRegistry.SystemsMachine(e.Parameter as string);
        if (_requestedMachine is { } machine)
        {
            _controller.Select(machine);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // After this, the _disposed flag makes later Initialize, PushInputs and posted UI actions
        // do nothing.
        Dispose();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before Teardown so any work that runs during or after teardown sees the page as
        // disposed.
        _disposed = true;
        Teardown();
        if (_host is { } host)
        {
            _host = null;
            // Only clears the slot if it still holds this host, leaving any other child in place.
            if (ReactorHost.Child == host)
            {
                ReactorHost.Child = null;
            }
            host.Dispose();
        }
        _controller.Dispose();
    }

    public void Initialize()
    {
        if (_disposed)
        {
            return;
        }
        // Tearing down first keeps repeated Initialize calls from adding handlers twice or leaving
        // an earlier timer running.
        Teardown();
        _appState = CurrentApp.AppState;
        if (_appState != null)
        {
            _appState.PropertyChanged += OnAppStateChanged;
        }
        _approvals = CurrentApp.PairingApprovals;
        if (_approvals != null)
        {
            _approvals.ApprovalsChanged += OnApprovalsChanged;
        }
        AttachClient(CurrentApp.GatewayClient);

        // Mounted only on the first Initialize. Later calls reuse the same component tree and
        // props.
        if (_host == null)
        {
            _host = new ReactorHostControl
            {
                HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
            };
            var props = new SystemsPageProps(_controller, CreateActions()) { Viewport = _viewport };
            _host.Mount(_ => Microsoft.UI.Reactor.Factories.Component<SystemsPageView, SystemsPageProps>(props));
            ReactorHost.Child = _host;
        }

        // A fresh timer each time, because Teardown stopped and dropped the previous one. The
        // tick's task is discarded, so its exceptions are not observed here.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = SystemsController.PollInterval;
        _timer.Tick += (_, _) => _ = _controller.TickAsync();
        _timer.Start();

        // Push the inputs before selecting the requested machine so a deep link
        // resolves against the real tile list.
        _connected = false;
        // Because _connected was just cleared, an already connected gateway counts as newly up, so
        // each Initialize also triggers an auxiliary refresh.
        PushInputs();
        if (_requestedMachine is { } machine)
        {
            _controller.Select(machine);
        }
        if (_appState?.Nodes is { } nodes)
        {
            _controller.UpdateNodes(nodes);
        }
    }

    /// <summary>
    /// Requests sessions first and then refreshes pairing approvals. Callers discard this task, so
    /// failures are only logged as warnings.
    /// </summary>
    private async Task RefreshAuxiliaryAsync()
    {
        try
        {
            var client = CurrentApp.GatewayClient;
            if (client == null)
            {
                return;
            }
            await client.RequestSessionsAsync();
            if (_approvals is { } approvals)
            {
                await approvals.RefreshFromGatewayAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[SystemsPage] Auxiliary refresh failed: " + ex.Message);
        }
    }

    private void Teardown()
    {
        _timer?.Stop();
        _timer = null;
        if (_appState != null)
        {
            _appState.PropertyChanged -= OnAppStateChanged;
        }
        _appState = null;
        if (_approvals != null)
        {
            _approvals.ApprovalsChanged -= OnApprovalsChanged;
        }
        _approvals = null;
        AttachClient(null);
    }

    private void AttachClient(IOperatorGatewayClient? client)
    {
        // Same-instance check stops repeated Status changes from re-subscribing. Otherwise
        // handlers move from the old client to the new one.
        if (ReferenceEquals(client, _client))
        {
            return;
        }
        if (_client != null)
        {
            _client.SystemsInventoryChanged -= OnInventoryChanged;
            _client.NodeHostStatsReceived -= OnHostStats;
        }
        _client = client;
        if (client != null)
        {
            client.SystemsInventoryChanged += OnInventoryChanged;
            client.NodeHostStatsReceived += OnHostStats;
        }
    }

    /// <summary>
    /// AppState may raise this off the UI thread, so the work is dispatched. A Status change can
    /// swap the gateway client, so it is reattached before inputs are pushed.
    /// </summary>
    private void OnAppStateChanged(object? sender, PropertyChangedEventArgs e) => OnUi(() =>
    {
        switch (e.PropertyName)
        {
            case nameof(AppState.Nodes):
                if (_appState?.Nodes is { } nodes)
                {
                    _controller.UpdateNodes(nodes);
                }
                break;
            case nameof(AppState.Status):
                AttachClient(CurrentApp.GatewayClient);
                PushInputs();
                break;
            case nameof(AppState.Presence):
            case nameof(AppState.Sessions):
            case nameof(AppState.NodePairList):
            case nameof(AppState.DevicePairList):
                PushInputs();
                break;
        }
    });

    private void OnApprovalsChanged(object? sender, EventArgs e) => OnUi(PushInputs);
    /// <summary>
    /// The event name is ignored, so any inventory change just queues a controller refresh.
    /// </summary>
    private void OnInventoryChanged(object? sender, string eventName) => OnUi(() => _controller.RequestRefresh());
    private void OnHostStats(object? sender, NodeHostStatsEvent update) => OnUi(() => _controller.ApplyHostStats(update));

    private void PushInputs()
    {
        if (_disposed)
        {
            return;
        }
        var client = CurrentApp.GatewayClient;
        // All four conditions must hold: status Connected, a client exists, it is connected to the
        // gateway, and it has a handshake snapshot.
        var connected = _appState?.Status == ConnectionStatus.Connected
            && client != null && client.IsConnectedToGateway && client.HasHandshakeSnapshot;
        var gatewayId = CurrentApp.Registry?.GetActive()?.Id;
        // Resync when the connection first comes up or when the active gateway
        // changed underneath an open page.
        var resync = connected && (!_connected || !string.Equals(gatewayId, _gatewayId, StringComparison.Ordinal));
        // Example: connected on gateway A, then a push shows gateway B while still connected, so
        // the ids differ and resync is true. A repeat push on A gives false.
        _connected = connected;
        _gatewayId = gatewayId;

        // Missing collections become empty ones, except NodePairList, which is passed through as
        // possibly null.
        _controller.UpdateInputs(new SystemsInputs
        {
            Connected = connected,
            GatewayId = gatewayId,
            GatewayName = CurrentApp.Registry?.GetActive()?.FriendlyName,
            Scopes = client?.GrantedOperatorScopes ?? [],
            Presence = _appState?.Presence ?? [],
            Sessions = _appState?.Sessions ?? [],
            PendingApprovals = _approvals?.Current ?? [],
            NodePairList = _appState?.NodePairList,
            OwnNodeIds = CurrentApp.OwnNodeIds,
            LocalNodeId = CurrentApp.NodeFullDeviceId,
            LocalHost = Environment.MachineName,
        });
        if (resync)
        {
            _ = RefreshAuxiliaryAsync();
        }
    }

    private void OnUi(Action action)
    {
        // Runs inline on the UI thread. Otherwise it is queued, and the TryEnqueue result is not
        // checked, so a failed enqueue drops the action.
        if (DispatcherQueue.HasThreadAccess)
        {
            action();
            return;
        }
        DispatcherQueue.TryEnqueue(() => action());
    }

    /// <summary>
    /// Callbacks handed to the view through its props, which is how it reaches navigation, the
    /// clipboard and node management.
    /// </summary>
    private SystemsPageActions CreateActions() => new()
    {
        OpenSession = key =>
        {
            // Stashes the session key for the chat page to pick up before navigating there.
            CurrentApp.PendingChatSessionKey = key;
            ((IAppCommands)CurrentApp).Navigate("chat");
        },
        Navigate = tag => ((IAppCommands)CurrentApp).Navigate(tag),
        CopyText = text => ClipboardHelper.CopyText(text, false),
        OpenWeb = path => ((IAppCommands)CurrentApp).OpenDashboard(path),
        // The posted continuation re-checks the page's disposed state before
        // running its action.
        PostUi = action => DispatcherQueue.TryEnqueue(() => { if (!_disposed) { action(); } }),
        RenameNode = RenameNodeAsync,
        ForgetNode = ForgetNodeAsync,
    };

    /// <summary>
    /// Returns either a usable client or a localized failure message: first for a missing or
    /// disconnected client, then for a client lacking the operator.pairing scope.
    /// </summary>
    private static (IOperatorGatewayClient? Client, string? Failure) ManagementClient()
    {
        var client = CurrentApp.GatewayClient;
        if (client == null || !client.IsConnectedToGateway)
        {
            return (null, SystemsText.S("Disconnected_Title"));
        }
        return !SystemsController.HasScope(client.GrantedOperatorScopes, "operator.pairing", true)
            ? (null, SystemsText.S("Manage_PairingRequired"))
            : (client, null);
    }

    /// <summary>
    /// Returns null on success or a message to show. A gateway error message is preferred over the
    /// generic text.
    /// </summary>
    private async Task<string?> RenameNodeAsync(GatewayNodeInfo node, string name)
    {
        var (client, failure) = ManagementClient();
        if (client == null)
        {
            return failure;
        }
        var result = await client.NodeRenameAsync(node.NodeId, name);
        if (!result.Success)
        {
            return result.ErrorMessage ?? LocalizationHelper.GetString("NodesPage_Rename_Error_Generic");
        }
        // Both refreshes are started without awaiting, so the rename result returns right away.
        _ = client.RequestNodesAsync();
        _ = _controller.RefreshAsync();
        return null;
    }

    /// <summary>
    /// Same null-or-message contract as rename, but it starts no node or controller refresh
    /// afterwards.
    /// </summary>
    private static async Task<string?> ForgetNodeAsync(GatewayNodeInfo node)
    {
        var (client, failure) = ManagementClient();
        if (client == null)
        {
            return failure;
        }
        var result = await client.NodePairRemoveAsync(node.NodeId);
        return result.Success ? null : result.ErrorMessage ?? LocalizationHelper.GetString("NodesPage_Forget_Error_Generic");
    }
}
