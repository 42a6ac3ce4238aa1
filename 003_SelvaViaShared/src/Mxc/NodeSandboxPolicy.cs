using System.Security.Cryptography;
using System.Text.Json;

namespace SelvaVia.Shared.Mxc;

public sealed record NodeSandboxPolicy(long Revision, string Fingerprint, SettingsData Settings);

/// <summary>
/// Each capture snapshots the saved settings. The revision grows whenever the fingerprint differs
/// from the previous capture.
/// </summary>
public sealed class NodeSandboxPolicyStore(Func<SettingsData> settings)
{
    private readonly object _gate = new();
    private string? _fingerprint;
    private long _revision;

    public NodeSandboxPolicy Capture()
    {
        var snapshot = MxcRequestBuilder.Snapshot(settings());
        var fingerprint = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(snapshot)));
        lock (_gate)
        {
            if (_fingerprint != fingerprint)
            {
                _fingerprint = fingerprint;
                _revision++;
            }
            return new NodeSandboxPolicy(_revision, fingerprint, snapshot);
        }
    }
}
