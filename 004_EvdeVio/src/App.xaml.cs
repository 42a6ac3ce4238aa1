using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using SelvaVia.Connection;
using SelvaVia.Connection.LocalAi;
using SelvaVia.Shared;
using EvdeVio.Presentation;
using EvdeVio.Services;

namespace EvdeVio;

/// <summary>
/// The tray app: one instance per user; it reads the settings and saved gateways from the app's
/// data folder, connects to the active gateway and hands each new operator client to its parts.
/// </summary>
public partial class App : Application
{
    private const string InstanceKey = "SelvaVia.Tray";
    private string[] _startupArgs = [];

    public App()
    {
        InitializeComponent();
    }

    internal IOperatorGatewayClient? GatewayClient { get; private set; }
    internal AppState? AppState { get; private set; }
    internal GatewayConnectionManager? ConnectionManager { get; private set; }
    internal GatewayRegistry? Registry { get; private set; }
    internal SettingsManager Settings { get; private set; } = new();
    internal AppNotificationService? Notifications { get; private set; }
    internal IUiDispatcher? Dispatcher { get; private set; }
    internal string? PendingChatSessionKey { get; set; }
    internal string? PendingChatDashboardSessionKey { get; set; }

    /// <summary>The window that hosts the hub pages while it is open.</summary>
    internal Window? ActiveHubWindow { get; set; }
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

    internal static bool IsDeepLinkArg(string arg) =>
        arg.StartsWith("selvavia://", StringComparison.OrdinalIgnoreCase);

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // A second start hands its activation to the first instance and exits.
        var instance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!instance.IsCurrent)
        {
            instance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs()).AsTask().Wait();
            Exit();
            return;
        }
        instance.Activated += OnRedirectedActivation;
        _startupArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();

        var dataDirectory = DataDirectory;
        Directory.CreateDirectory(dataDirectory);
        Settings = SettingsManager.Load(Path.Combine(dataDirectory, "settings.json"));
        Registry = new GatewayRegistry(Path.Combine(dataDirectory, "gateways.json"));
        ConnectionManager = new GatewayConnectionManager(Registry, new DeviceIdentityStore(Path.Combine(dataDirectory, "device.json")));
        Dispatcher = new DispatcherQueueUiDispatcher(DispatcherQueue.GetForCurrentThread());
        AppState = new AppState();
        Notifications = new AppNotificationService();

        var connections = ConnectionManager;
        var localAi = new LocalAiRuntime(() => Settings.LocalAi, localAiSettings => { Settings.LocalAi = localAiSettings; Settings.Save(); }, () => connections.OperatorClient);
        (LocalAiRuntime, LocalAiModelSwitcher) = (localAi, localAi);
        AsyncEventHandlerGuard.Run(() => localAi.RefreshAsync(), new AppLogger(), nameof(OnLaunched));
        DefaultModelGateway = new DefaultModelGatewayService(() => connections.OperatorClient, () => connections.CurrentSnapshot);
        ModelProviderGateway = new ModelProviderGatewayService(() => connections.OperatorClient, () => Registry.GetActive()?.Id, () => connections.CurrentSnapshot.GatewayId);

        ConnectionManager.OperatorClientChanged += OnOperatorClientChanged;
        if (Registry.GetActive() is not null)
            AsyncEventHandlerGuard.Run(() => ConnectionManager.ConnectActiveAsync(), new AppLogger(), nameof(OnLaunched));
    }

    /// <summary>Every App-owned part that follows the operator client gets the new one.</summary>
    private void OnOperatorClientChanged(object? sender, OperatorClientChangedEventArgs e)
    {
        GatewayClient = e.NewClient;
        AppState?.Attach(e.NewClient);
        AsyncEventHandlerGuard.Run(() => DefaultModelGateway?.RefreshAsync() ?? Task.CompletedTask, new AppLogger(), nameof(OnOperatorClientChanged));
    }

    private void OnRedirectedActivation(object? sender, AppActivationArguments e)
    {
        if (e.Data is global::Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch)
            _startupArgs = launch.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }
}
