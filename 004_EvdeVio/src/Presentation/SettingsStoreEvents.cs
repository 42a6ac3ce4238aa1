/*
 * Defines the payload for settings-change events: an origin token whose Id is visible only inside
 * the assembly, plus the snapshot and its Version, which is copied at construction. A null
 * snapshot throws, while the origin is stored as given.
 */
namespace EvdeVio.Presentation;

public sealed class SettingsWriteOrigin
{
    internal SettingsWriteOrigin(long id)
    {
        Id = id;
    }

    internal long Id { get; }
}

public sealed class SettingsChangedEventArgs : EventArgs
{
    public SettingsChangedEventArgs(SettingsWriteOrigin origin, SettingsSnapshot snapshot)
    {
        Origin = origin;
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        Version = snapshot.Version;
    }

    public SettingsWriteOrigin Origin { get; }
    public long Version { get; }
    public SettingsSnapshot Snapshot { get; }
}
