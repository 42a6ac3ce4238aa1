namespace EvdeVio.Presentation;

/// <summary>
/// What the permissions page and the pages beside it read about the live gateway and this node.
/// Changed fires with the new snapshot after every change, on the publishing thread.
/// </summary>
internal interface IPermissionsPageRuntimeSource
{
    PermissionsRuntimeSnapshot Snapshot { get; }

    event EventHandler<PermissionsRuntimeSourceChangedEventArgs>? Changed;
}
