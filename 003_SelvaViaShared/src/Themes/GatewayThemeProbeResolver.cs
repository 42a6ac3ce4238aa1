using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelvaVia.Shared.Themes;

/// <summary>
/// A cached probe of the gateway's built-in themes: the probed palettes and, when available,
/// the gateway's own descriptors. Both live in one cache entry, so metadata and colours can
/// never describe different sources.
/// </summary>
public sealed record ServedThemeCacheEntry(
    string Key,
    ThemeProbeResult Probe,
    ImmutableArray<GatewayThemeDescriptor>? Descriptors)
{
    /// <summary>
    /// False when the probe did not cover every theme; such an entry is never saved.
    /// </summary>
    public bool Complete { get; init; } = true;

    /// <summary>
    /// Every theme id present in the probe result.
    /// </summary>
    public IEnumerable<string> AttemptedIds => Probe.Result.EnumerateObject().Select(theme => theme.Name);

    public ServedBuiltinThemeSet ToSet() =>
        ServedBuiltinThemeSet.Build(Key, Probe, Descriptors);
}

public sealed class ServedBuiltinThemeCache : IServedBuiltinThemeCache
{
    public const int MaxEntries = 8;
    /// <summary>
    /// 4 MiB, i.e. 4,194,304 bytes.
    /// </summary>
    public const int MaxFileBytes = 4 * 1024 * 1024;
    private const int Schema = 2;

    private readonly object _gate = new();
    private readonly string _filePath;

    public ServedBuiltinThemeCache(string filePath)
    {
        _filePath = filePath;
    }

    public ServedThemeCacheEntry? TryLoad(string key)
    {
        lock (_gate)
        {
            var file = Read();
            return file is null ? null : Find(file, key);
        }
    }

    public ServedThemeCacheEntry? TryLoadLast()
    {
        lock (_gate)
        {
            var file = Read();
            // Only the entry named by "last" is tried. If it is missing or fails to parse, the
            // result is null, with no fallback to other entries.
            return file?["last"] is { } last && Text(last) is { } key ? Find(file, key) : null;
        }
    }

    public void Save(ServedThemeCacheEntry entry)
    {
        // An incomplete probe is never persisted, so the cache only ever holds whole answers.
        if (!entry.Complete)
        {
            return;
        }

        // One lock spans read-modify-write so concurrent saves cannot eat each other's
        // updates; the schema and hash checks in Read mean a foreign file is overwritten,
        // never merged into.
        lock (_gate)
        {
            var file = Read() ?? new JsonObject();
            var entries = file["entries"] as JsonArray ?? [];
            // DefaultIfEmpty yields one null item, and Sequence(null) is 0, so an empty or missing
            // list starts at seq 1. With stored seqs 3 and 5, the new entry gets 6.
            var sequence = entries
                .DefaultIfEmpty()
                .Max(Sequence) + 1;
            // Any older entry with the same key is dropped and the newest seven others are kept,
            // so with the new entry the file holds at most MaxEntries. DeepClone is needed because
            // each node still belongs to the old array, and adding a node that already has a
            // parent throws.
            var replacement = new JsonArray(
                entries
                    .OfType<JsonObject>()
                    .Where(item => Text(item["key"]) != entry.Key)
                    .OrderByDescending(Sequence)
                    .Take(MaxEntries - 1)
                    .Select(item => (JsonNode?)item.DeepClone())
                    .ToArray());
            // The newest entry goes first. Keys are unique after the filter above, so Find's first
            // match is the only match.
            replacement.Insert(0, new JsonObject
            {
                ["key"] = entry.Key,
                ["seq"] = sequence,
                ["result"] = JsonNode.Parse(entry.Probe.Result.GetRawText()),
                ["failures"] = new JsonArray(entry.Probe.Failures.Select(failure => (JsonNode?)failure).ToArray()),
                ["builtins"] = entry.Descriptors is { } descriptors
                    ? new JsonArray(descriptors.Select(ToWire).ToArray())
                    : null,
            });
            Write(new JsonObject
            {
                ["schema"] = Schema,
                ["probe"] = ThemeProbe.ScriptHash,
                ["last"] = entry.Key,
                ["entries"] = replacement,
            });
        }
    }

    private JsonObject? Read()
    {
        try
        {
            var info = new FileInfo(_filePath);
            // An oversized file is treated as absent before any parsing, and the next Save
            // replaces it.
            if (!info.Exists || info.Length > MaxFileBytes)
            {
                return null;
            }

            // A schema or probe-hash mismatch counts as no file. Save then starts from an empty
            // object, so entries from another version are dropped, not carried over.
            return JsonNode.Parse(File.ReadAllText(_filePath)) is JsonObject file &&
                file["schema"] is JsonValue schema &&
                schema.TryGetValue<int>(out var number) &&
                number == Schema &&
                Text(file["probe"]) == ThemeProbe.ScriptHash
                    ? file
                    : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private void Write(JsonObject file)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits beside the target, so the move stays within one directory.
        var temporary = _filePath + ".tmp";
        File.WriteAllText(temporary, file.ToJsonString());
        // The rename publishes the file WHOLE or not at all, so no reader ever observes a
        // half-written document through a live path.
        File.Move(temporary, _filePath, overwrite: true);
    }

    private static ServedThemeCacheEntry? Find(JsonObject file, string key)
    {
        try
        {
            var item = (file["entries"] as JsonArray)?
                .OfType<JsonObject>()
                .FirstOrDefault(candidate => Text(candidate["key"]) == key);
            if (item?["result"] is not JsonObject result || item["failures"] is not JsonArray failures)
            {
                return null;
            }

            using var document = JsonDocument.Parse(result.ToJsonString());
            // The SAME verifier used on the wire, so a value the file can hold is exactly a
            // value a transfer could have delivered — one notion of validity to keep correct.
            var probe = ThemeProbe.ParseResult(
                document.RootElement,
                failures.Select(Text).OfType<string>().ToImmutableArray());
            // Null here (no "builtins" field) makes Build use the catalog. A present array whose
            // items all fail to parse gives an empty list instead, which yields an empty set
            // marked as having gateway descriptors.
            ImmutableArray<GatewayThemeDescriptor>? descriptors = default;
            if (item["builtins"] is JsonArray array)
            {
                var builder = ImmutableArray.CreateBuilder<GatewayThemeDescriptor>();
                foreach (var wire in array.OfType<JsonObject>())
                {
                    using var wireDocument = JsonDocument.Parse(wire.ToJsonString());
                    if (GatewayThemeProtocol.TryParseDescriptor(wireDocument.RootElement, out var descriptor) &&
                        descriptor.Source == GatewayThemeSource.Builtin)
                    {
                        builder.Add(descriptor);
                    }
                }
                descriptors = builder.ToImmutable();
            }
            return new ServedThemeCacheEntry(key, probe, descriptors);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or
            FormatException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Non-string values read as null, so an entry without a string key never matches.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// A missing or non-numeric seq counts as 0 and sorts oldest.
    /// </summary>
    private static long Sequence(JsonNode? item) =>
        item is JsonObject record && record["seq"] is JsonValue value && value.TryGetValue<long>(out var sequence)
            ? sequence
            : 0;

    private static JsonObject ToWire(GatewayThemeDescriptor descriptor) => new()
    {
        ["id"] = descriptor.Id,
        ["name"] = descriptor.Name,
        ["description"] = descriptor.Description,
        ["source"] = "builtin",
        ["modes"] = new JsonArray(descriptor.Modes.Select(mode => (JsonNode?)(mode == ThemeColorMode.Light ? "light" : "dark")).ToArray()),
        ["mascot"] = descriptor.Branding.MascotText,
        ["brandIcon"] = descriptor.Branding.BrandIcon,
        ["workingIndicator"] = descriptor.Branding.WorkingIndicatorText,
    };
}

/// <summary>
/// One generation of verified gateway built-in themes. Ids absent from it can be answered
/// by a fallback source through <see cref="Over"/>.
/// </summary>
public sealed class ServedBuiltinThemeSet : IBuiltinThemeSource
{
    private readonly ImmutableDictionary<string, ResolvedTheme> _byId;

    private ServedBuiltinThemeSet(
        string key,
        ImmutableArray<ResolvedTheme> themes,
        bool hasGatewayDescriptors)
    {
        Key = key;
        Themes = themes;
        HasGatewayDescriptors = hasGatewayDescriptors;
        // ToImmutableDictionary throws on duplicate keys. Build's seen set keeps ids unique.
        _byId = themes.ToImmutableDictionary(theme => theme.Id, StringComparer.Ordinal);
    }

    public string Key { get; }
    public ImmutableArray<ResolvedTheme> Themes { get; }
    /// <summary>True when descriptors came from the gateway itself (authoritative); false when
    /// they are the catalog's own names restricted to probed ids.</summary>
    public bool HasGatewayDescriptors { get; }

    public bool TryGet(string id, out ResolvedTheme theme)
    {
        theme = null!;
        // A null id returns false instead of reaching the dictionary lookup, which would throw.
        return id is not null && _byId.TryGetValue(id, out theme!);
    }

    public IBuiltinThemeSource Over(IBuiltinThemeSource fallback) => new Layered(this, fallback);

    /// <summary>
    /// Assembles one generation. With gateway <paramref name="descriptors"/>: identities and
    /// metadata come from them verbatim, colours from the probe. Without: the catalog supplies
    /// declaration order and shipped names, filtered to the probed ids — a cached colour from
    /// a newer gateway never appears under a stale offline name.
    /// </summary>
    public static ServedBuiltinThemeSet Build(
        string key,
        ThemeProbeResult probe,
        IReadOnlyList<GatewayThemeDescriptor>? descriptors)
    {
        var themes = ImmutableArray.CreateBuilder<ResolvedTheme>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Add(ResolvedTheme theme)
        {
            // The SAME gate the catalog passes, on the SAME pair: an id this process could not
            // serve is never reported as available, whatever a cache file contains.
            if (ThemeLegibility.IsReadable(theme) && seen.Add(theme.Id))
            {
                themes.Add(theme);
            }
        }

        if (descriptors is not null)
        {
            foreach (var descriptor in descriptors.Where(entry => entry.Source == GatewayThemeSource.Builtin))
            {
                // A descriptor without a probed palette has no colours to serve and is skipped.
                if (!probe.Palettes.TryGetValue(descriptor.Id, out var palettes))
                {
                    continue;
                }
                Add(new ResolvedTheme(
                    descriptor.Id, descriptor.Name, descriptor.Description,
                    GatewayThemeSource.Builtin, palettes.Light, palettes.Dark)
                {
                    Branding = descriptor.Branding,
                });
            }
        }
        else
        {
            // The catalog owns declaration order and shipped names; the probe contributes
            // ONLY the palette pair.
            var tableOrder = BuiltinGatewayThemes.All.Select(theme => theme.Id).ToList();
            // Catalog ids follow catalog order, and unknown ids sort last by ordinal id. With
            // catalog [a, b] and probed {z, b, a} the order is a, b, z, and z is then skipped by
            // TryGet below.
            foreach (var (id, palettes) in probe.Palettes.OrderBy(
                entry => tableOrder.IndexOf(entry.Key) is var order && order >= 0 ? order : int.MaxValue)
                .ThenBy(entry => entry.Key, StringComparer.Ordinal))
            {
                if (BuiltinGatewayThemes.TryGet(id, out var catalog))
                {
                    Add(catalog with { Light = palettes.Light, Dark = palettes.Dark });
                }
            }
        }

        // True whenever descriptors were passed, even an empty list.
        return new ServedBuiltinThemeSet(key, themes.ToImmutable(), descriptors is not null);
    }

    private sealed class Layered : IBuiltinThemeSource
    {
        private readonly IBuiltinThemeSource _primary;
        private readonly IBuiltinThemeSource _fallback;

        public Layered(IBuiltinThemeSource primary, IBuiltinThemeSource fallback)
        {
            _primary = primary;
            _fallback = fallback;
        }

        /// <summary>
        /// The primary always wins. The fallback is asked only when the primary has no theme for
        /// the id.
        /// </summary>
        public bool TryGet(string id, out ResolvedTheme theme) =>
            _primary.TryGet(id, out theme) || _fallback.TryGet(id, out theme);
    }
}
