namespace EvdeVio.Presentation;

/// <summary>The permission toggles of the permissions page.</summary>
internal enum PermissionsCapabilityKey
{
    NodeMode,
    FileAccess,
}
