namespace EvdeVio.Presentation;

internal sealed class PermissionsRuntimeSourceChangedEventArgs(PermissionsRuntimeSnapshot snapshot) : EventArgs
{
    public PermissionsRuntimeSnapshot Snapshot { get; } = snapshot;
}
