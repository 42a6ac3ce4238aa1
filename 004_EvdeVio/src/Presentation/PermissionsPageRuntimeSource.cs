namespace EvdeVio.Presentation;

/// <summary>Publishes the host's runtime as snapshots, one Changed per host change.</summary>
internal sealed class PermissionsPageRuntimeSource : IPermissionsPageRuntimeSource
{
    private readonly IPermissionsPageRuntimeHost _host;

    public PermissionsPageRuntimeSource(IPermissionsPageRuntimeHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _host.Changed += (_, _) => Changed?.Invoke(this, new PermissionsRuntimeSourceChangedEventArgs(Snapshot));
    }

    public PermissionsRuntimeSnapshot Snapshot => _host.Current;

    public event EventHandler<PermissionsRuntimeSourceChangedEventArgs>? Changed;
}
