namespace EvdeVio.Presentation;

/// <summary>The app side of the permissions runtime: what is live now, and a signal when it changes.</summary>
internal interface IPermissionsPageRuntimeHost
{
    PermissionsRuntimeSnapshot Current { get; }

    event EventHandler? Changed;
}
