using SelvaVia.Shared;
using SelvaVia.Shared.Mxc;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>One saved state of the settings; Version rises with each save.</summary>
public sealed record SettingsSnapshot(long Version, SettingsData Sandbox);

internal interface ISettingsStore
{
    SettingsSnapshot Current { get; }
    event EventHandler<SettingsChangedEventArgs>? Changed;
}

/// <summary>Snapshots of the settings manager, renewed and announced after each save.</summary>
internal sealed class SettingsStore : ISettingsStore
{
    private readonly SettingsManager _settings;
    private long _version;

    public SettingsStore(SettingsManager settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Current = new SettingsSnapshot(0, MxcRequestBuilder.Snapshot(settings.Sandbox));
        _settings.Saved += OnSaved;
    }

    public SettingsSnapshot Current { get; private set; }

    public event EventHandler<SettingsChangedEventArgs>? Changed;

    private void OnSaved(object? sender, EventArgs e)
    {
        var version = Interlocked.Increment(ref _version);
        var snapshot = Current = new SettingsSnapshot(version, MxcRequestBuilder.Snapshot(_settings.Sandbox));
        Changed?.Invoke(this, new SettingsChangedEventArgs(new SettingsWriteOrigin(version), snapshot));
    }
}
