/*
 * Hosts the Usage route: on first Initialize it builds a controller, an export workflow and a
 * Reactor component, and places them in UsageHost. It follows the current gateway client and the
 * connection manager's client swaps, and re-activates the controller on the UI thread when either
 * changes. Unloaded tears it all down by unsubscribing handlers and disposing the controller and
 * host, so the next Initialize mounts fresh. CSV saves go through a save picker bound to the
 * active hub window, and a failure to open a folder is shown as a notice on the controller.
 */
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvdeVio.Pages.Usage;
using EvdeVio.Presentation;
using EvdeVio.Presentation.Usage;
using EvdeVio.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Pages;

/// <summary>
/// Thin Usage route host.
/// </summary>
public sealed partial class UsagePage : Page, ISettingsPageContentInset
{
    private static App CurrentApp => (App)Application.Current;

    private UsagePageController? _controller;
    private UsageExportWorkflow? _exportWorkflow;
    /// <summary>
    /// Readonly and kept across remounts; it receives both the settings top inset and the host
    /// width.
    /// </summary>
    private readonly UsageViewport _viewport = new();
    private ReactorHostControl? _host;
    private SelvaVia.Shared.IOperatorGatewayClient? _trackedClient;
    private SelvaVia.Connection.IGatewayConnectionManager? _connectionManager;

    public UsagePage()
    {
        InitializeComponent();
        Unloaded += (_, _) => Teardown();
    }

    void ISettingsPageContentInset.ApplyTopInset(double topInset)
        => _viewport.UpdateTopInset(topInset);

    public void Initialize()
    {
        EnsureMounted();
        // The manager is subscribed once per mount, because _connectionManager stays set until
        // Teardown clears it.
        if (_connectionManager is null && CurrentApp.ConnectionManager is { } manager)
        {
            _connectionManager = manager;
            manager.OperatorClientChanged += OnOperatorClientChanged;
        }
        AttachClient(CurrentApp.GatewayClient);
        // EnsureMounted has just run, so the controller exists here.
        _controller!.Activate();
    }

    private void EnsureMounted()
    {
        if (_host is not null) return;

        // Captured so that callbacks the controller posts run on this page's dispatcher queue.
        var dispatcher = DispatcherQueue;
        _controller = new UsagePageController(
            () => CurrentApp.GatewayClient,
            () => DateOnly.FromDateTime(DateTime.Now),
            action => dispatcher.TryEnqueue(() => action()),
            null,
            null,
            CurrentApp.UsageProviderReads);
        var (openSession, startCost) = UsageHandoffs.For(
            CurrentApp,
            sessionKey => CurrentApp.PendingChatSessionKey = sessionKey);
        // A local copy pins this controller, so once Teardown or a remount replaces _controller,
        // the workflow's isCurrent check returns false.
        var controller = _controller;
        _exportWorkflow = new UsageExportWorkflow(
            controller,
            SaveCsvAsync,
            () => ReferenceEquals(_controller, controller),
            Logger.Warn);
        var props = new UsagePageProps(
            _controller,
            _viewport,
            OpenConnection,
            openSession,
            startCost,
            _exportWorkflow.ExportAsync,
            () => ((IAppCommands)CurrentApp).Navigate("chat"),
            OpenExportFolderAsync);
        _host = new ReactorHostControl();
        // Each size change passes the host's new width to the shared viewport.
        _host.SizeChanged += (_, args) => _viewport.Update(args.NewSize.Width);
        _host.Mount(_ => Component<ReactorUsagePage, UsagePageProps>(props));
        UsageHost.Child = _host;
    }

    private void Teardown()
    {
        if (_connectionManager is not null)
        {
            _connectionManager.OperatorClientChanged -= OnOperatorClientChanged;
            _connectionManager = null;
        }
        DetachClient();
        _controller?.Dispose();
        _controller = null;
        _exportWorkflow = null;
        if (_host is not null)
        {
            _host.Dispose();
            // The child is cleared only if the host is still ours, so content placed there by
            // other code stays.
            if (ReferenceEquals(UsageHost.Child, _host)) UsageHost.Child = null;
            _host = null;
        }
    }

    private void AttachClient(SelvaVia.Shared.IOperatorGatewayClient? client)
    {
        // Attaching the same client again does nothing, so repeated Initialize calls never add a
        // second StatusChanged handler.
        if (ReferenceEquals(_trackedClient, client)) return;
        DetachClient();
        _trackedClient = client;
        if (client is not null) client.StatusChanged += OnClientStatusChanged;
    }

    private void DetachClient()
    {
        if (_trackedClient is null) return;
        _trackedClient.StatusChanged -= OnClientStatusChanged;
        _trackedClient = null;
    }

    private void OnClientStatusChanged(object? sender,
        SelvaVia.Shared.ConnectionStatus status)
    {
        // Status events may arrive on another thread, so the work is queued to the UI thread. The
        // sender check drops events from a client that was replaced before the queued work ran.
        _ = DispatcherQueue?.TryEnqueue(() =>
        {
            if (ReferenceEquals(sender, _trackedClient)) _controller?.Activate();
        });
    }

    private void OnOperatorClientChanged(object? sender,
        SelvaVia.Connection.OperatorClientChangedEventArgs e)
    {
        _ = DispatcherQueue?.TryEnqueue(() =>
        {
            // A client change that is queued after Teardown does nothing, because the controller
            // is gone by then.
            if (_controller is null) return;
            AttachClient(e.NewClient);
            _controller.Activate();
        });
    }

    private void OpenConnection() => ((IAppCommands)CurrentApp).Navigate("connection");

    private async Task<UsageSavedExport> SaveCsvAsync(
        string name, string content, Func<bool> isCurrent)
    {
        // The picker must be tied to a window handle, so the save cannot go ahead without an
        // active hub window.
        var window = CurrentApp.ActiveHubWindow
            ?? throw new InvalidOperationException("The Usage save picker requires an active window.");
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = Path.GetFileNameWithoutExtension(name),
        };
        picker.FileTypeChoices.Add("CSV", [".csv"]);
        WinRT.Interop.InitializeWithWindow.Initialize(
            picker,
            WinRT.Interop.WindowNative.GetWindowHandle(window));
        return await UsageExportWorkflow.SaveAfterSelectionAsync(
            () => picker.PickSaveFileAsync().AsTask(),
            async file =>
            {
                await FileIO.WriteTextAsync(file, content);
                return new UsageSavedExport(file.Name, Path.GetDirectoryName(file.Path));
            },
            isCurrent);
    }

    private async Task OpenExportFolderAsync(string path)
    {
        try
        {
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(path);
            // A false result from the launcher becomes an exception, so it is handled by the same
            // catch as the other failures.
            if (!await global::Windows.System.Launcher.LaunchFolderAsync(folder))
                throw new InvalidOperationException("Windows did not open the saved export folder.");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
                                      or IOException
                                      or InvalidOperationException
                                      or System.Runtime.InteropServices.COMException)
        {
            // Only the exception type name is logged, not the path or the message.
            Logger.Warn("[UsageExport] Open folder failed: " + ex.GetType().Name);
            _controller?.SetExportNotice(new(null, UsageExportError.OpenFolder, null));
        }
    }
}
