/*
 * Keeps a list of gateway records and the id of the active one. The list is loaded once from a
 * JSON file in the constructor and rewritten in full after every change. Reads and changes share
 * one lock, and each change saves to disk while still holding it, so file writes never interleave.
 * GatewayRecordEditing holds standalone helpers that compare gateway URLs and read a record's
 * distro name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelvaVia.Connection;

/// <summary>A saved gateway: where it is, what it is called and the token it was paired with.</summary>
public sealed record GatewayRecord
{
    public required string Id { get; init; }
    public required string Url { get; init; }
    public string? FriendlyName { get; init; }
    public string? Token { get; init; }
    public string? SshTunnel { get; init; }
    public string? SetupManagedDistroName { get; init; }
    public string? NativePackageFamilyName { get; init; }
}

/// <summary>
/// The saved gateways and which one is active, kept in one JSON file. Every change is written
/// through at once.
/// </summary>
public sealed class GatewayRegistry
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are left out
    /// of the file, so an unset active id or token simply has no key.
    /// </summary>
    private static readonly JsonSerializerOptions FileOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;
    private readonly object _gate = new();
    private List<GatewayRecord> _gateways = [];

    public GatewayRegistry(string path)
    {
        _path = path;
        // With no file, the registry starts empty with no active gateway, and nothing is written
        // until the first change.
        if (!File.Exists(path)) return;
        var stored = JsonSerializer.Deserialize<StoredRegistry>(File.ReadAllText(path), FileOptions);
        // A null document or a missing list yields an empty list, and records with a blank id are
        // dropped. Duplicate ids are kept as stored, and lookups then see the first one.
        _gateways = stored?.Gateways?.Where(static g => !string.IsNullOrWhiteSpace(g.Id)).ToList() ?? [];
        // The stored active id survives only if a kept record has it, so an id that points at a
        // dropped or absent record loads as null.
        ActiveGatewayId = _gateways.Any(g => g.Id == stored?.ActiveGatewayId) ? stored!.ActiveGatewayId : null;
    }

    public string? ActiveGatewayId { get; private set; }

    public IReadOnlyList<GatewayRecord> Gateways
    {
        // Returns a copy, so callers can enumerate it while other threads save or remove.
        get { lock (_gate) return _gateways.ToArray(); }
    }

    public GatewayRecord? GetActive()
    {
        lock (_gate) return _gateways.FirstOrDefault(g => g.Id == ActiveGatewayId);
    }

    public GatewayRecord? Get(string id)
    {
        lock (_gate) return _gateways.FirstOrDefault(g => g.Id == id);
    }

    /// <summary>Adds the gateway or replaces the saved one with the same id.</summary>
    public void Save(GatewayRecord gateway)
    {
        lock (_gate)
        {
            // Only the first record with the id is replaced, and a new id is appended at the end,
            // so the saved order is kept.
            var index = _gateways.FindIndex(g => g.Id == gateway.Id);
            if (index >= 0) _gateways[index] = gateway;
            else _gateways.Add(gateway);
            Write();
        }
    }

    public void SetActive(string? id)
    {
        lock (_gate)
        {
            // A null id clears the selection, and an unknown id throws before anything changes or
            // is written.
            if (id is not null && _gateways.All(g => g.Id != id))
                throw new KeyNotFoundException($"No saved gateway has the id {id}.");
            ActiveGatewayId = id;
            Write();
        }
    }

    public bool Remove(string id)
    {
        lock (_gate)
        {
            // Removes every record with the id. When none matched, nothing is written and false is
            // returned.
            if (_gateways.RemoveAll(g => g.Id == id) == 0) return false;
            if (ActiveGatewayId == id) ActiveGatewayId = null;
            Write();
            return true;
        }
    }

    private void Write()
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The full document goes to a sibling file first, for example gateways.json.tmp, which
        // then replaces the target in one move rather than the target being written in place.
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new StoredRegistry(ActiveGatewayId, _gateways), FileOptions));
        File.Move(temporary, _path, overwrite: true);
    }

    private sealed record StoredRegistry(string? ActiveGatewayId, List<GatewayRecord>? Gateways);
}

public static class GatewayRecordEditing
{
    /// <summary>
    /// True when both URLs point at the same port on this machine's loopback, whatever loopback
    /// name each one uses.
    /// </summary>
    public static bool AreEquivalentLoopbackEndpoints(string? first, string? second)
        => Uri.TryCreate(first, UriKind.Absolute, out var a)
           && Uri.TryCreate(second, UriKind.Absolute, out var b)
           && a.IsLoopback && b.IsLoopback
           && a.Port == b.Port
           && Secure(a.Scheme) == Secure(b.Scheme);

    /// <summary>
    /// Never returns null: an unset name becomes string.Empty.
    /// </summary>
    public static string ResolveManagedDistroName(GatewayRecord gateway) => gateway.SetupManagedDistroName ?? string.Empty;

    /// <summary>
    /// Only wss and https count as secure. Uri reports schemes in lower case, so the case used in
    /// the original URL doesn't matter.
    /// </summary>
    private static bool Secure(string scheme) => scheme is "wss" or "https";
}
