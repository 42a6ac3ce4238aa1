/*
 * Hosts the Reactor ConnectionPageView in the page's ReactorTarget, with props built from the
 * App's registry, connection manager, direct-connect service and pairing coordinator. Initialize
 * mounts only while no host exists. Unloaded disposes the host and clears it, so the next
 * Initialize mounts a fresh one.
 */
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Reactor = Microsoft.UI.Reactor;

namespace EvdeVio.Pages;

/// <summary>The saved gateways and the add form; every action goes through the App's direct-connect service.</summary>
public sealed partial class ConnectionPage : Page
{
    private ReactorHostControl? _host;

    private static App CurrentApp => (App)Application.Current;

    public ConnectionPage()
    {
        InitializeComponent();
        Unloaded += (_, _) =>
        {
            _host?.Dispose();
            _host = null;
        };
    }

    public void Initialize()
    {
        if (_host is not null) return;
        var app = CurrentApp;
        // These App services are expected to exist before the page is initialized.
        var props = new ConnectionPageProps(app.Registry!, app.ConnectionManager!, app.DirectConnect!, app.PairingApprovals!);
        _host = new ReactorHostControl();
        _host.Mount(_ => Reactor.Factories.Component<ConnectionPageView, ConnectionPageProps>(props));
        ReactorTarget.Child = _host;
    }
}
