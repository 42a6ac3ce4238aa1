using EvdeVio.Presentation;

namespace EvdeVio.Services;

/// <summary>
/// The runtime the permissions page reads: the node service's state and commands, and the
/// gateway-facing service the app sets as Source while a gateway is connected.
/// </summary>
internal sealed class PermissionsRuntimeHost : IPermissionsPageRuntimeHost
{
    private readonly NodeService _node;
    private object? _source;

    public PermissionsRuntimeHost(NodeService node)
    {
        _node = node;
        _node.StateChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public object? Source
    {
        get => Volatile.Read(ref _source);
        set
        {
            Volatile.Write(ref _source, value);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public PermissionsRuntimeSnapshot Current => new(Source, _node.State, _node.Pairing, _node.Commands);

    public event EventHandler? Changed;
}
