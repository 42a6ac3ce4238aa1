/*
 * Runs the tray app as one instance per user and wires its parts together at launch. OnLaunched
 * either hands a second start to the running instance and exits, or loads settings, gateways and
 * device identity from the data folder. It then builds the connection manager, node service,
 * theming, notifications, service provider, window manager and tray, and connects if a gateway is
 * active. OperatorClientChanged carries each new operator client to every part that follows it,
 * and Settings.Saved re-applies node mode and the theme. Most members stay null until OnLaunched
 * builds them, and many lambdas read the properties when they run rather than when they are built.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using SelvaVia.Connection;
using SelvaVia.Connection.LocalAi;
using SelvaVia.Shared;
using SelvaVia.Shared.ExecApprovals;
using SelvaVia.Shared.FileTransfer;
using SelvaVia.Shared.Mxc;
using SelvaVia.Shared.Themes;
using EvdeVio.Chat;
using SelvaVia.Shared.Cron;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Presentation.Usage;
using EvdeVio.Services;
using EvdeVio.Theming;
using EvdeVio.Windows;

namespace EvdeVio;

/// <summary>
/// The tray app: one instance per user; it reads the settings and saved gateways from the app's
/// data folder, connects to the active gateway and hands each new operator client to its parts.
/// </summary>
public partial class App : Application, IAppCommands
{
    /// <summary>
    /// This key is shared by every start of the app; the first process to register it becomes the
    /// instance that later starts hand their activation to.
    /// </summary>
    private const string InstanceKey = "SelvaVia.Tray";
    /// <summary>
    /// These are the command-line arguments without the program path; a redirected launch replaces
    /// them, and GetStartupArgs hands out whichever array is current.
    /// </summary>
    private string[] _startupArgs = [];
    private WindowManager? _windows;
    private ITrayController? _tray;

    public App()
    {
        InitializeComponent();
    }

    internal IOperatorGatewayClient? GatewayClient { get; private set; }
    internal AppState? AppState { get; private set; }
    internal GatewayConnectionManager? ConnectionManager { get; private set; }
    internal GatewayRegistry? Registry { get; private set; }
    /// <summary>
    /// This holds defaults until OnLaunched replaces it with the loaded settings file, so reads
    /// made earlier still get a usable object.
    /// </summary>
    internal SettingsManager Settings { get; private set; } = new();
    internal NodeService? NodeService { get; private set; }
    internal string? NodeFullDeviceId => NodeService?.FullDeviceId;
    /// <summary>
    /// The list is empty until the node service exists and reports a full device id; after that it
    /// has one element.
    /// </summary>
    internal IReadOnlyList<string> OwnNodeIds => NodeFullDeviceId is { } id ? [id] : [];
    internal PermissionsRuntimeHost? PermissionsRuntimeHost { get; private set; }
    internal ExecApprovalsPresentationStore ExecApprovals { get; } = new();
    internal GatewayFileAccessPolicySync? FileAccessPolicySync { get; private set; }
    internal AppNotificationService? Notifications { get; private set; }
    internal IToastNotificationPublisher? Toasts { get; private set; }
    internal IUiDispatcher? Dispatcher { get; private set; }
    /// <summary>
    /// This is set when chat is opened on a given session and is read by the window manager's
    /// callback; NotifySessionDeleted clears it when that session is deleted.
    /// </summary>
    internal string? PendingChatSessionKey { get; set; }
    internal string? PendingChatDashboardSessionKey { get; set; }

    /// <summary>The window that hosts the hub pages while it is open.</summary>
    internal Window? ActiveHubWindow { get; set; }
    /// <summary>The chat with the active gateway's agents, over the operator client.</summary>
    internal GatewayChatDataProvider ChatProvider { get; } = new();
    /// <summary>The Ask SelvaVia helper chat (the gateway's system agent), shown on the ask-selvavia destination.</summary>
    internal AskSelvaViaChatDataProvider? AskSelvaViaProvider { get; private set; }
    private AskSelvaViaConversation? _askSelvaVia;
    internal VoiceService? VoiceService { get; private set; }
    internal ProfileAutoFillCoordinator? ProfileAutoFill { get; private set; }
    internal UpdateChecker? Updates { get; private set; }
    internal GatewayDirectConnectService? DirectConnect { get; private set; }
    /// <summary>The hub's search, run by the shell's search flyout.</summary>
    internal HubSearchController? SearchController { get; private set; }
    internal GatewayThemeCatalog? ThemeCatalog { get; private set; }
    internal GatewayBuiltinThemeResolver? BuiltinThemes { get; private set; }
    private GatewayThemeFollower? _themeFollower;
    private readonly AppThemeApplicator _themeApplicator = new();

    /// <summary>The provider quota reads the usage page shows; they follow the operator client's status.</summary>
    internal UsageProviderReadSource? UsageProviderReads { get; private set; }

    internal PairingApprovalCoordinator? PairingApprovals { get; private set; }
    internal InboxFeed? InboxFeed { get; private set; }
    private InboxGatewaySource? _inboxGateway;

    internal AutomationsOverviewSource? AutomationsOverview { get; private set; }

    /// <summary>A deleted session is no longer one the chat or its dashboard should open.</summary>
    internal void NotifySessionDeleted(string sessionKey)
    {
        if (PendingChatSessionKey == sessionKey) PendingChatSessionKey = null;
        if (PendingChatDashboardSessionKey == sessionKey) PendingChatDashboardSessionKey = null;
    }
    internal IServiceProvider? Services { get; private set; }
    internal IPageActivator? PageActivator { get; private set; }
    internal ILocalAiRuntime? LocalAiRuntime { get; private set; }
    internal ILocalAiModelSwitcher? LocalAiModelSwitcher { get; private set; }
    internal IDefaultModelGatewayService? DefaultModelGateway { get; private set; }
    internal IModelProviderGatewayService? ModelProviderGateway { get; private set; }

    /// <summary>The app's data folder: SELVAVIA_TRAY_DATA_DIR, else SelvaVia under the local application data.</summary>
    internal static string DataDirectory =>
        Environment.GetEnvironmentVariable("SELVAVIA_TRAY_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaVia");

    internal string[] GetStartupArgs() => _startupArgs;

    /// <summary>
    /// The prefix test ignores case; the window manager gets it as a callback to tell deep links
    /// apart from other arguments.
    /// </summary>
    internal static bool IsDeepLinkArg(string arg) =>
        arg.StartsWith("selvavia://", StringComparison.OrdinalIgnoreCase);

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // A second start hands its activation to the first instance and exits.
        var instance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!instance.IsCurrent)
        {
            // Waiting blocks until the running instance has taken the activation, so Exit cannot
            // end this process before the hand-off is sent.
            instance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs()).AsTask().Wait();
            Exit();
            return;
        }
        // Only the first instance subscribes; later starts reach it through
        // OnRedirectedActivation.
        instance.Activated += OnRedirectedActivation;
        // The first element of GetCommandLineArgs is the program itself, so it is skipped.
        _startupArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();

        var dataDirectory = DataDirectory;
        // The folder is created before any file in it is opened; a folder that already exists is
        // left as it is.
        Directory.CreateDirectory(dataDirectory);
        Settings = SettingsManager.Load(Path.Combine(dataDirectory, "settings.json"));
        Registry = new GatewayRegistry(Path.Combine(dataDirectory, "gateways.json"));
        var identity = new DeviceIdentityStore(Path.Combine(dataDirectory, "device.json"));
        ConnectionManager = new GatewayConnectionManager(Registry, identity);
        // The sandbox policy reads Settings.Sandbox through a lambda on each use, so it sees the
        // loaded settings and any later saves.
        var executor = new NodeSandboxExecutor(new NodeSandboxPolicyStore(() => Settings.Sandbox), () => dataDirectory,
            logger: new AppLogger(), fileWorker: new BuiltFileWorkerResolver());
        NodeService = new NodeService(Registry, identity, ConnectionManager, new FileCapability(new AppLogger(), new FileOperations(executor)), new AppLogger());
        PermissionsRuntimeHost = new PermissionsRuntimeHost(NodeService);
        // The third argument has three values: true when the probe's CanRunSystemRunSandbox is
        // set, false when its IsWindowsUnsupported is set, and null otherwise. GatewayClient is
        // read only when a sync runs.
        FileAccessPolicySync = new GatewayFileAccessPolicySync(() => GatewayClient!, () => ConnectionManager.CurrentSnapshot, () =>
            MxcAvailability.Probe(new AppLogger()) is var mxc && mxc.CanRunSystemRunSandbox ? true : mxc.IsWindowsUnsupported ? false : null, new AppLogger());
        // Every change to the connection snapshot requests a new file-access policy sync.
        ConnectionManager.SnapshotChanged += (_, _) => FileAccessPolicySync.RequestSync();
        // Saving settings re-checks node mode, so a toggle starts or stops the node without a
        // restart.
        Settings.Saved += (_, _) => ApplyNodeMode();
        // The dispatcher is bound to the thread that runs OnLaunched; later work that touches XAML
        // is posted through it.
        Dispatcher = new DispatcherQueueUiDispatcher(DispatcherQueue.GetForCurrentThread());
        AppState = new AppState(Dispatcher);
        Notifications = new AppNotificationService();
        Toasts = new ToastNotificationPublisher();
        NodeService.StateChanged += (_, _) => OnNodeStateChanged();

        DirectConnect = new GatewayDirectConnectService(Registry, ConnectionManager, new GatewayOperatorConnector(identity));
        VoiceService = new VoiceService(Settings);
        ProfileAutoFill = new ProfileAutoFillCoordinator(() => ProfileCompletionContext.Capture(ConnectionManager, Registry),
            new WindowsAccountIdentityProvider(), result => Logger.Info($"[Profile] auto-fill: {result}"), new AppLogger());
        Updates = new UpdateChecker(new UpdateBackendLoader(ReleaseUpdateBackendFactory.Create));
        // Only an available update publishes. The fixed id and dedupe key are the same on every
        // check.
        Updates.Changed += (_, _) =>
        {
            if (Updates.Info.IsUpdateAvailable) Publish("update", "update", AppNotificationSeverity.Warning, "AppNotification_UpdateAvailable", null);
        };
        AsyncEventHandlerGuard.Run(Updates.CheckAsync, new AppLogger(), nameof(UpdateChecker));
        SearchController = new HubSearchController(CaptureSearchContext, Dispatcher, reason => Logger.Warn($"[Search] {reason}"));
        ThemeCatalog = new GatewayThemeCatalog(Dispatcher);
        BuiltinThemes = new GatewayBuiltinThemeResolver(Dispatcher, ThemeCatalog, new WebViewBuiltinThemeProbe(),
            new ServedBuiltinThemeCache(Path.Combine(dataDirectory, "themes-cache.json")));
        // The follower writes appearance changes back into the settings and saves them. That
        // raises Settings.Saved, which posts a Sync and a theme apply on the dispatcher.
        _themeFollower = new GatewayThemeFollower(ThemeCatalog, () => Settings.Appearance,
            appearance => { Settings.Appearance = appearance; Settings.Save(); }, ApplyAppTheme, BuiltinThemes);
        BuiltinThemes.Changed += (_, _) => ApplyAppTheme();
        // A saved change, such as the settings page's follow toggle, is followed and applied.
        Settings.Saved += (_, _) => Dispatcher.TryEnqueue(() => { _themeFollower.Sync(); ApplyAppTheme(); });
        // The theme is applied once here so the first window opens with it.
        ApplyAppTheme();

        UsageProviderReads = new UsageProviderReadSource(action => Dispatcher.TryEnqueue(action));
        PairingApprovals = new PairingApprovalCoordinator(AppState, () => GatewayClient);
        _inboxGateway = new InboxGatewaySource(Dispatcher);
        InboxFeed = new InboxFeed(Notifications, _inboxGateway);
        AutomationsOverview = new AutomationsOverviewSource(() => GatewayClient, action => Dispatcher.TryEnqueue(action));
        // This non-nullable local is captured by the lambdas below, which read the manager's
        // operator client and snapshot each time they run.
        var connections = ConnectionManager;
        var localAi = new LocalAiRuntime(() => Settings.LocalAi, localAiSettings => { Settings.LocalAi = localAiSettings; Settings.Save(); }, () => connections.OperatorClient);
        (LocalAiRuntime, LocalAiModelSwitcher) = (localAi, localAi);
        AsyncEventHandlerGuard.Run(() => localAi.RefreshAsync(), new AppLogger(), nameof(OnLaunched));
        DefaultModelGateway = new DefaultModelGatewayService(() => connections.OperatorClient, () => connections.CurrentSnapshot);
        ModelProviderGateway = new ModelProviderGatewayService(() => connections.OperatorClient, () => Registry.GetActive()?.Id, () => connections.CurrentSnapshot.GatewayId);

        // The provider is built after every part it is handed; AppServiceContext also receives
        // this App.
        Services = new ServiceCollection().AddEvdeVioCore(new AppServiceContext(Dispatcher, this, Settings, ExecApprovals,
            PermissionsRuntimeHost, LocalAiRuntime, LocalAiModelSwitcher, DefaultModelGateway, ModelProviderGateway)).BuildServiceProvider();
        // The sandbox probe runs again here, and its result is published to the status store.
        Services.GetRequiredService<SandboxStatusStore>().Publish(MxcAvailability.Probe(new AppLogger()));
        PageActivator = new PageActivator(Services.GetRequiredService<NavigationScopeManager>());
        // The callbacks are lambdas, so the window manager reads App state when it needs it.
        // RequiresSetup is true while no gateway is active, and finishing setup navigates to chat.
        _windows = new WindowManager(new WindowManagerCallbacks(
            () => AppState, () => Notifications, () => ConnectionManager, () => Registry, () => Settings, () => DirectConnect,
            () => localAi, () => NodeService, () => PageActivator, () => PendingChatSessionKey!, GetStartupArgs, IsDeepLinkArg,
            RequiresSetup: () => Registry.GetActive() is null,
            Connect: () => AsyncEventHandlerGuard.Run(() => ConnectionManager.ConnectActiveAsync(), new AppLogger(), nameof(WindowManagerCallbacks.Connect)),
            Disconnect: () => AsyncEventHandlerGuard.Run(ConnectionManager.DisconnectAsync, new AppLogger(), nameof(WindowManagerCallbacks.Disconnect)),
            SettingsSaved: (_, _) => ApplyAppTheme(),
            AdvancedSetupRequested: (_, _) => Navigate("connection"),
            SetupCompleted: (_, _) => Navigate("chat"),
            ApplyTheme: ApplyTheme,
            GetSettingsStore: Services.GetRequiredService<ISettingsStore>));
        // The tray gets the active gateway's name, or null when no gateway is active.
        _tray = new TrayController(this, Shutdown, () => Registry.GetActive() is { } gateway ? WorkspaceAccountMenu.GatewayName(gateway) : null);
        _tray.Initialize();
        // AppState raises its changes on the UI dispatcher.
        AppState.PropertyChanged += (_, e) =>
        {
            // Only status changes matter; they refresh the usage reads and the tray's connection
            // display from the current client.
            if (e.PropertyName != nameof(AppState.Status)) return;
            UsageProviderReads.SetConnection(GatewayClient, 0);
            _tray?.ApplyConnectionState(AppState.Status, ConnectionStatusPresenter.Overall(ConnectionManager));
        };

        // The gateway id is read on each call and is empty when no gateway is active.
        _askSelvaVia = new AskSelvaViaConversation(() => GatewayClient, () => Registry?.GetActive()?.Id ?? "");
        AskSelvaViaProvider = new AskSelvaViaChatDataProvider(_askSelvaVia, ReactorAskSelvaViaCards.EchoText, entry => ReactorAskSelvaViaCards.StatusText(entry)!);
        // This subscribes before the connect below, so the first operator client that connect
        // creates reaches every part.
        ConnectionManager.OperatorClientChanged += OnOperatorClientChanged;
        if (Registry.GetActive() is not null)
            AsyncEventHandlerGuard.Run(() => ConnectionManager.ConnectActiveAsync(), new AppLogger(), nameof(OnLaunched));
        // The windows start last, after every object their callbacks reach has been built.
        _windows.Start();
    }

    /// <summary>Shows a navigation tag's page or surface in the workspace window.</summary>
    public void Navigate(string tag) => _windows?.Navigate(tag);

    /// <summary>Opens the active gateway's web dashboard in the browser.</summary>
    public void OpenDashboard(string? path = null)
    {
        // A missing or unparseable gateway address opens nothing.
        if (DashboardUrl(Registry?.GetActive()?.Url, path) is { } url)
            _ = global::Windows.System.Launcher.LaunchUriAsync(url);
    }

    /// <summary>Opens a route the app knows ("chat" on the given session, a hub tag); false for any other.</summary>
    public Task<bool> TryNavigateAsync(string route, string? sessionKey)
    {
        // A route is known when it is one of the fixed destinations or names a hub page; an
        // unknown route changes nothing and yields false.
        var known = route is "chat" or "home" or "ask-selvavia" or "notifications" or "settings"
            || HubPageRegistry.ResolvePageType(route) is not null;
        if (!known) return Task.FromResult(false);
        // Only chat with a session key records a pending key; other routes keep whatever key is
        // pending.
        if (route == "chat" && sessionKey is not null) PendingChatSessionKey = sessionKey;
        Navigate(route);
        return Task.FromResult(true);
    }

    /// <summary>The web dashboard of a gateway: its address over http(s), at the path.</summary>
    internal static Uri? DashboardUrl(string? gatewayUrl, string? path)
    {
        if (gatewayUrl is null || !Uri.TryCreate(gatewayUrl, UriKind.Absolute, out var gateway)) return null;
        // A wss gateway maps to https and any other scheme to http, keeping the gateway's port.
        var web = new UriBuilder(gateway) { Scheme = gateway.Scheme == "wss" ? "https" : "http", Port = gateway.Port };
        // Leading slashes are trimmed, so "/usage" becomes the relative reference "usage" resolved
        // against the gateway address; a null path gives the address itself.
        return new Uri(web.Uri, path?.TrimStart('/') ?? string.Empty);
    }

    private void Shutdown()
    {
        // Teardown starts the tray's shutdown first, then closes its menu and the windows, and
        // disposes the tray before the app exits.
        _tray?.BeginShutdown();
        _tray?.CloseMenuForShutdown();
        _windows?.CloseForShutdown();
        _tray?.Dispose();
        Exit();
    }

    /// <summary>While the gateway has not yet approved this PC as a node, a notification asks for it.</summary>
    private void OnNodeStateChanged()
    {
        // Any state other than Pending dismisses the pairing notification by its key, so leaving
        // Pending clears it.
        if (NodeService?.Pairing == PairingStatus.Pending)
            Publish("node", "pairing", AppNotificationSeverity.Warning, "AppNotification_NodePairing", "connection");
        else
            Notifications?.Dismiss("AppNotification_NodePairing");
    }

    /// <summary>An app notification (its id and dedupe key are the resource key of its texts) with its desktop toast.</summary>
    private void Publish(string source, string category, AppNotificationSeverity severity, string key, string? actionRoute)
    {
        // The texts come from resource keys built on key: AppNotification_UpdateAvailable reads
        // AppNotification_UpdateAvailable_Title and _Message, and reads _Action only when a route
        // is given.
        var title = LocalizationHelper.GetString(key + "_Title");
        var message = LocalizationHelper.GetString(key + "_Message");
        // The same title and message feed both the in-app notification and the toast, under key.
        AppNotificationPublisher.Publish(Notifications, Toasts, new AppNotificationPublishRequest(
            new AppNotification
            {
                Id = key, Title = title, Message = message, Source = source, Category = category, Severity = severity,
                DedupeKey = key, ActionRoute = actionRoute, ActionLabel = actionRoute is null ? null : LocalizationHelper.GetString(key + "_Action"),
            },
            new ToastContentBuilder().AddText(title).AddText(message), key));
    }

    /// <summary>Starts or stops the node to follow the node-mode setting.</summary>
    private void ApplyNodeMode()
    {
        // Nothing happens when node mode already matches whether the node is connecting or
        // connected. For example, mode on while Connected returns here, and mode off while
        // Connecting goes on to stop.
        if (NodeService is not { } node || Settings.NodeMode == (node.State is RoleConnectionState.Connecting or RoleConnectionState.Connected))
            return;
        // Starting also needs an active gateway; with node mode on and no gateway active, the node
        // is stopped instead.
        AsyncEventHandlerGuard.Run(() => Settings.NodeMode && Registry?.GetActive() is not null ? node.StartAsync() : node.StopAsync(),
            new AppLogger(), nameof(ApplyNodeMode));
    }

    /// <summary>Every App-owned part that follows the operator client gets the new one.</summary>
    private void OnOperatorClientChanged(object? sender, OperatorClientChangedEventArgs e)
    {
        // The client is stored first, so lambdas that read GatewayClient during the calls below
        // see the new one.
        GatewayClient = e.NewClient;
        AppState?.Attach(e.NewClient);
        ExecApprovals.Attach(e.NewClient);
        // Permissions get DefaultModelGateway as their source only while a client exists.
        if (PermissionsRuntimeHost is not null) PermissionsRuntimeHost.Source = e.NewClient is null ? null : DefaultModelGateway;
        ChatProvider.Attach(e.NewClient);
        // The node follows the operator client onto the active gateway (StartAsync stops its previous connection).
        if (e.NewClient is not null && Settings.NodeMode && NodeService is { } node)
            AsyncEventHandlerGuard.Run(() => node.StartAsync(), new AppLogger(), nameof(NodeService));
        // Each new client gets its own status handler, which tells the Ask SelvaVia conversation
        // about connection changes.
        if (e.NewClient is { } chatClient)
            chatClient.StatusChanged += (_, _) => AsyncEventHandlerGuard.Run(() => _askSelvaVia!.OnConnectionChangedAsync(), new AppLogger(), nameof(AskSelvaViaConversation));
        VoiceService?.SetClient(e.NewClient);
        if (ProfileAutoFill is { } profile) AsyncEventHandlerGuard.Run(profile.ObserveAsync, new AppLogger(), nameof(ProfileAutoFillCoordinator));
        // The id is read before posting, so the theme parts get the gateway that was active at the
        // change.
        var gatewayId = Registry?.GetActive()?.Id;
        // The theme catalog, built-in themes and search are updated on the UI dispatcher.
        Dispatcher?.TryEnqueue(() =>
        {
            ThemeCatalog?.SetConnection(e.NewClient, gatewayId);
            BuiltinThemes?.SetConnection(e.NewClient, gatewayId);
            SearchController?.Refresh();
        });
        _inboxGateway?.AttachClient(e.NewClient);
        AutomationsOverview?.SetConnection(e.NewClient);
        // The default-model refresh runs even when the new client is null.
        AsyncEventHandlerGuard.Run(() => DefaultModelGateway?.RefreshAsync() ?? Task.CompletedTask, new AppLogger(), nameof(OnOperatorClientChanged));
    }

    /// <summary>What the hub's search runs against now.</summary>
    private HubSearchContext CaptureSearchContext() => new(
        GatewayClient,
        AppState?.GetAgentIds()[0] ?? "",
        string.Join(" ", GatewayClient?.GrantedOperatorScopes ?? []),
        GatewayClient?.IsConnectedToGateway == true,
        0,
        AppState?.Sessions ?? [],
        HubPageRegistry.SearchItems());

    /// <summary>The ApplyTheme callback: a window takes the backdrop the applied theme calls for.</summary>
    internal void ApplyTheme(Window window) => BackdropPolicy.Apply(window);

    /// <summary>Applies the theme the appearance settings resolve to; the windows already open take its backdrop.</summary>
    private void ApplyAppTheme()
    {
        var theme = AppearanceResolver.ResolveTheme(Settings.Appearance, BuiltinThemes);
        // The color mode comes from the app's requested theme: dark or light.
        _themeApplicator.Apply(theme, RequestedTheme == ApplicationTheme.Dark ? ThemeColorMode.Dark : ThemeColorMode.Light);
        // This only configures the backdrop; each window takes it when ApplyTheme is called for
        // that window.
        BackdropPolicy.Configure(Settings.Appearance.UseMica, theme);
    }

    /// <summary>A second start brings the workspace forward, at the tag its deep link names.</summary>
    private void OnRedirectedActivation(object? sender, AppActivationArguments e)
    {
        // A redirected launch's arguments replace the startup ones, split on spaces with empty
        // entries dropped.
        if (e.Data is global::Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch)
            _startupArgs = launch.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Window work is posted to the UI dispatcher, where XAML objects must be touched.
        Dispatcher?.TryEnqueue(() => _windows?.Activate());
    }
}
