/*
 * Shows a text summary of the data folder, the current connection snapshot, the granted operator
 * scopes and the number of advertised server methods. Initialize subscribes to the manager's
 * snapshot changes, and Deactivate removes that subscription. Each change redraws the summary on
 * the UI thread.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Connection;
using EvdeVio.Helpers;

namespace EvdeVio.Pages;

/// <summary>
/// Diagnostics (shown only behind DiagnosticsGate): the data folder and the gateway connection, as
/// they change while the page is shown.
/// </summary>
public sealed partial class DebugPage : Page
{
    private static App CurrentApp => (App)Application.Current;
    private GatewayConnectionManager? _connection;

    public DebugPage()
    {
        InitializeComponent();
    }

    internal void Initialize()
    {
        TitleText.Text = LocalizationHelper.GetString("Debug_Title");
        // Deactivate runs first so that a repeated Initialize never subscribes twice.
        Deactivate();
        _connection = CurrentApp.ConnectionManager;
        if (_connection is not null) _connection.SnapshotChanged += OnSnapshotChanged;
        Render(_connection?.CurrentSnapshot);
    }

    internal void Deactivate()
    {
        if (_connection is not null) _connection.SnapshotChanged -= OnSnapshotChanged;
        _connection = null;
    }

    private void OnSnapshotChanged(object? sender, GatewayConnectionSnapshot snapshot) =>
        DispatcherQueue.TryEnqueue(() => Render(snapshot));

    private void Render(GatewayConnectionSnapshot? snapshot)
    {
        // The client is read at render time, so the scopes and method count reflect the current
        // client. A null snapshot renders its fields as empty.
        var client = CurrentApp.GatewayClient;
        DiagnosticsText.Text = string.Join(Environment.NewLine,
            $"data folder: {App.DataDirectory}",
            $"gateway: {snapshot?.GatewayName} {snapshot?.GatewayUrl}",
            $"operator: {snapshot?.OperatorState}, node: {snapshot?.NodeState} ({snapshot?.NodePairingStatus})",
            $"error: {snapshot?.Error}",
            $"scopes: {string.Join(", ", client?.GrantedOperatorScopes ?? [])}",
            $"server methods: {client?.AdvertisedServerMethods.Count ?? 0}");
    }
}
