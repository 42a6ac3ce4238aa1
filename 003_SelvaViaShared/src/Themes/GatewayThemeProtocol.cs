/*
 * Defines the token, definition and list records and parses gateway JSON into them. ParseList and
 * TryParseGet read descriptors through TryParseDescriptor. TryParseGet also reads an attached
 * document through TryParseDefinition, which checks size with CanStoreDefinition and then
 * validates each palette with TryParseTokens. Strings are read through ReadString, which turns a
 * failed read into null; required text also passes through TryString, which trims and bounds it.
 * ToJson writes a definition back in the flat palette shape that TryParseDefinition accepts.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Themes;

/// <summary>Validated theme token bundle stored by the gateway.</summary>
/// <param name="Colors">Kebab-case gateway token names (<c>--</c> omitted) to CSS colors.</param>
/// <param name="FontSans">Optional sans-serif font family list.</param>
/// <param name="FontMono">Optional monospace font family list.</param>
public sealed record GatewayThemeTokens(
    ImmutableSortedDictionary<string, string> Colors,
    string FontSans,
    string FontMono)
{
    /// <summary>Returns a token as a typed color without losing its CSS representation.</summary>
    /// <param name="key">Canonical gateway color key.</param>
    /// <exception cref="KeyNotFoundException">The token is absent.</exception>
    public ThemeColor Color(string key) => CssColor.Parse(Colors[key]);

    /// <summary>Compares token values rather than dictionary references.</summary>
    public bool Equals(GatewayThemeTokens? other)
        => other is not null
            && FontSans == other.FontSans
            && FontMono == other.FontMono
            && Colors.SequenceEqual(other.Colors);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Colors.Count, FontSans, FontMono);
}

/// <summary>Complete gateway-owned theme document.</summary>
public sealed record GatewayThemeDefinition(
    string Name,
    string Description,
    GatewayThemeTokens? Light,
    GatewayThemeTokens? Dark);

/// <summary>Successful <c>themes.list</c> response.</summary>
public sealed record GatewayThemeList(
    ImmutableArray<GatewayThemeDescriptor> Themes,
    GatewayThemeDescriptor? Current,
    GatewayThemeDefinition? CurrentDefinition);

/// <summary>Gateway request names and bounded response parsing.</summary>
public static partial class GatewayThemeProtocol
{
    /// <summary>Wire method for <c>themes.list</c>.</summary>
    public const string ListMethod = "themes.list";

    /// <summary>Wire method for <c>themes.get</c>.</summary>
    public const string GetMethod = "themes.get";

    /// <summary>Maximum serialized theme document accepted by the store.</summary>
    public const int MaxDefinitionBytes = 8 * 1024;

    /// <summary>
    /// These limits count characters after trimming, because TryString and TryFont measure trimmed
    /// text. MaxIdLength also bounds IsThemeId independently of the pattern.
    /// </summary>
    private const int MaxNameLength = 80;
    private const int MaxDescriptionLength = 320;
    private const int MaxTokenLength = 120;
    private const int MaxIdLength = 256;

    [GeneratedRegex("""^(?:[a-z0-9][a-z0-9_-]{0,63}|@?[a-z0-9][a-z0-9._-]*(?:/[a-z0-9][a-z0-9._-]*)*/[a-z0-9][a-z0-9_-]{0,63})$""",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ThemeId();

    /// <summary>
    /// An identifier is either a double-dash name or a name that starts with a letter or underscore
    /// after an optional dash, so a family such as 3d is rejected.
    /// </summary>
    private const string FontIdentifier = @"(?:--[a-z0-9_-]*|-?[a-z_][a-z0-9_-]*)";
    /// <summary>
    /// A family is a double-quoted or single-quoted name limited to letters, digits, space, comma,
    /// dot, underscore, hyphen and the other quote mark, or a run of identifiers separated by
    /// spaces, such as Helvetica Neue.
    /// </summary>
    private const string FontFamily = $@"(?:""[a-z0-9 ,'._-]*""|'[a-z0-9 ,""._-]*'|{FontIdentifier}(?: +{FontIdentifier})*)";

    /// <summary>
    /// Families are joined by commas with optional spaces. For example, "Inter", system-ui,
    /// sans-serif matches, while Inter; fails because a semicolon is never allowed.
    /// </summary>
    [GeneratedRegex($@"^{FontFamily}(?: *, *{FontFamily})*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FontFamilyList();

    /// <summary>Anchored, case-sensitive artwork descriptor id pattern.</summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,31}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ArtworkId();

    /// <summary>
    /// True when an artwork descriptor id matches the pattern [a-z0-9][a-z0-9_-]{0,31}.
    /// Anchored with \z so trailing newlines cannot sneak through.
    /// </summary>
    public static bool IsArtworkId(string? id)
        => id is { Length: > 0 } && ArtworkId().IsMatch(id);

    /// <summary>True when an ID matches the gateway's canonical theme-selection pattern.</summary>
    public static bool IsThemeId(string? id)
        => id is { Length: > 0 and <= MaxIdLength } && ThemeId().IsMatch(id);

    /// <summary>True when a font family value has only safe CSS family-name tokens.</summary>
    public static bool IsFontFamilyList(string? value)
        => value is { Length: > 0 } && FontFamilyList().IsMatch(value);

    /// <summary>Parses a bounded <c>themes.list</c> response into immutable descriptors.</summary>
    public static GatewayThemeList ParseList(JsonElement result)
    {
        // A root that is not a readable object yields an empty list with no current theme instead
        // of throwing.
        if (!HasReadablePropertyNames(result))
        {
            return new GatewayThemeList(ImmutableArray<GatewayThemeDescriptor>.Empty, null, null);
        }

        var descriptors = ImmutableArray.CreateBuilder<GatewayThemeDescriptor>();
        // Ids are compared ordinally, so the first entry with a given id wins and later duplicates
        // are dropped. Invalid entries are skipped without failing the whole list.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // A missing or non-array themes property leaves the descriptor list empty, but the current
        // selection is still parsed.
        if (result.TryGetProperty("themes", out var themes) && themes.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in themes.EnumerateArray())
            {
                if (TryParseDescriptor(entry, out var descriptor) && ids.Add(descriptor.Id))
                {
                    descriptors.Add(descriptor);
                }
            }
        }

        GatewayThemeDescriptor? current = null;
        GatewayThemeDefinition? definition = null;
        // The current selection is read from the same object using the themes.get shape (theme and
        // definition properties). If it fails, both current and definition stay null.
        if (TryParseGet(result, out var selected, out var selectedDefinition))
        {
            current = selected;
            definition = selectedDefinition;
        }
        return new GatewayThemeList(descriptors.ToImmutable(), current, definition);
    }

    /// <summary>Parses a successful <c>themes.get</c> response.</summary>
    public static bool TryParseGet(
        JsonElement result,
        out GatewayThemeDescriptor? descriptor,
        out GatewayThemeDefinition? definition)
    {
        descriptor = null;
        definition = null;
        // A valid descriptor is required. Without one, the method returns false and both outputs
        // are null.
        if (!HasReadablePropertyNames(result)
            || !result.TryGetProperty("theme", out var descriptorElement)
            || !TryParseDescriptor(descriptorElement, out descriptor))
        {
            return false;
        }

        // The definition is optional. An invalid definition is dropped and its error is discarded,
        // while the descriptor is still returned with true.
        if (result.TryGetProperty("definition", out var definitionElement)
            && TryParseDefinition(definitionElement, out var parsed, out _))
        {
            definition = parsed;
        }
        return true;
    }

    /// <summary>Parses one descriptor entry, ignoring unknown optional metadata.</summary>
    public static bool TryParseDescriptor(JsonElement entry, out GatewayThemeDescriptor? descriptor)
    {
        descriptor = null;
        // Id, name and source are required, and source is capped at 16 characters. The id must
        // pass both the 256-character bound and the theme id pattern.
        if (!HasReadablePropertyNames(entry)
            || !TryString(entry, "id", MaxIdLength, out var id) || !IsThemeId(id)
            || !TryString(entry, "name", MaxNameLength, out var name)
            || !TryString(entry, "source", 16, out var source))
        {
            return false;
        }

        // Source matching is exact and case-sensitive after trimming, so Builtin or USER is
        // rejected.
        var parsedSource = source switch
        {
            "builtin" => GatewayThemeSource.Builtin,
            "plugin" => GatewayThemeSource.Plugin,
            "user" => GatewayThemeSource.User,
            _ => (GatewayThemeSource?)null
        };
        if (parsedSource is not { } themeSource)
        {
            return false;
        }

        var modes = ImmutableArray.CreateBuilder<ThemeColorMode>();
        // Only the strings light and dark count; other values and non-strings are ignored. Repeats
        // are kept once, in order of first appearance, so ["dark","light","dark"] gives Dark,
        // Light.
        if (entry.TryGetProperty("modes", out var modeArray) && modeArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var mode in modeArray.EnumerateArray())
            {
                var value = mode.ValueKind == JsonValueKind.String ? ReadString(mode) : null;
                if (value == "light" && !modes.Contains(ThemeColorMode.Light))
                {
                    modes.Add(ThemeColorMode.Light);
                }
                else if (value == "dark" && !modes.Contains(ThemeColorMode.Dark))
                {
                    modes.Add(ThemeColorMode.Dark);
                }
            }
        }
        // At least one recognized mode is required, so an absent or empty modes array rejects the
        // descriptor.
        if (modes.Count == 0)
        {
            return false;
        }

        // TryString leaves an empty string when a property is missing or invalid. The description
        // therefore falls back to "", and an empty pluginId is stored as null.
        TryString(entry, "description", MaxDescriptionLength, out var description);
        TryString(entry, "pluginId", MaxIdLength, out var pluginId);
        descriptor = new GatewayThemeDescriptor(
            id, name, description, themeSource, modes.ToImmutable(),
            pluginId.Length == 0 ? null : pluginId)
        {
            Branding = ThemeBranding.Resolve(
                OptionalText(entry, "mascot"), OptionalText(entry, "brandIcon"),
                OptionalText(entry, "workingIndicator")),
        };
        return true;
    }

    /// <summary>
    /// Unlike TryString, this neither trims nor bounds the text. A missing or non-string property
    /// gives null.
    /// </summary>
    private static string? OptionalText(JsonElement entry, string name)
        => entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? ReadString(value) : null;

    /// <summary>
    /// Reads every property name once, so an object whose names cannot be read is rejected before
    /// any property lookup. Non-objects fail immediately.
    /// </summary>
    private static bool HasReadablePropertyNames(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        try
        {
            foreach (var property in value.EnumerateObject())
            {
                _ = property.Name;
            }
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Applies two bounds: the raw text must be at most 16 K characters, and its re-serialized
    /// UTF-8 form at most MaxDefinitionBytes (8192). For example, 10,000 characters of raw text
    /// pass the first check but still fail if they re-serialize to 9,000 bytes. The error stays
    /// empty on success.
    /// </summary>
    internal static bool CanStoreDefinition(JsonElement raw, out string error)
    {
        error = "";
        if (raw.ValueKind != JsonValueKind.Object)
        {
            error = "theme must be an object";
            return false;
        }
        try
        {
            // The && short-circuits, so input over the character bound is rejected without being
            // re-serialized.
            if (raw.GetRawText().Length <= 16 * 1024
                && JsonSerializer.SerializeToUtf8Bytes(raw).Length <= MaxDefinitionBytes)
            {
                return true;
            }
        }
        catch (JsonException)
        {
            // A JsonException raised while re-serializing is reported as an invalid string rather
            // than as a size failure.
            error = "theme definition contains an invalid JSON string";
            return false;
        }
        error = $"theme definition exceeds {MaxDefinitionBytes} bytes";
        return false;
    }

    /// <summary>Validates the exact gateway theme schema used by local defaults and imports.</summary>
    public static bool TryParseDefinition(
        JsonElement raw,
        out GatewayThemeDefinition? definition,
        out string error)
    {
        definition = null;
        // The shape and size gate runs before any field is read, and its error message is passed
        // through unchanged.
        if (!CanStoreDefinition(raw, out error))
        {
            return false;
        }
        if (!TryString(raw, "name", MaxNameLength, out var name))
        {
            error = "theme.name is required";
            return false;
        }
        // The description is optional and becomes "" when it is missing, blank or too long.
        TryString(raw, "description", MaxDescriptionLength, out var description);

        GatewayThemeTokens? light = null;
        GatewayThemeTokens? dark = null;
        // Palettes are checked in a fixed order, light then dark, so the first failing palette's
        // error is the one returned.
        foreach (var (key, mode) in new[] { ("light", ThemeColorMode.Light), ("dark", ThemeColorMode.Dark) })
        {
            // An absent or null palette is skipped. A palette that is present but invalid fails
            // the whole document.
            if (!raw.TryGetProperty(key, out var palette) || palette.ValueKind == JsonValueKind.Null)
            {
                continue;
            }
            // TryParseTokens writes the caller's error directly, which names the palette and the
            // offending key.
            if (!TryParseTokens(palette, key, out var tokens, out error))
            {
                return false;
            }
            if (mode == ThemeColorMode.Light)
            {
                light = tokens;
            }
            else
            {
                dark = tokens;
            }
        }
        // At least one palette is required, although either one alone is enough.
        if (light is null && dark is null)
        {
            error = "theme must provide at least one light or dark palette";
            return false;
        }
        definition = new GatewayThemeDefinition(name, description, light, dark);
        return true;
    }

    /// <summary>Serializes to the exact wire shape of a gateway theme document.</summary>
    public static JsonElement ToJson(GatewayThemeDefinition definition)
    {
        // Flattens colors and fonts into one object using the font-sans and font-mono keys that
        // TryFont reads, so the output parses back. Null fonts are left out.
        object? Tokens(GatewayThemeTokens? tokens)
        {
            if (tokens is null)
            {
                return null;
            }
            var output = new Dictionary<string, string>(tokens.Colors, StringComparer.Ordinal);
            if (tokens.FontSans is not null)
            {
                output["font-sans"] = tokens.FontSans;
            }
            if (tokens.FontMono is not null)
            {
                output["font-mono"] = tokens.FontMono;
            }
            return output;
        }

        // Name and description are always written, and the description may be an empty string.
        var root = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = definition.Name,
            ["description"] = definition.Description,
        };
        // A null palette is omitted rather than written as null. TryParseDefinition treats both
        // cases the same way.
        if (Tokens(definition.Light) is { } lightTokens)
        {
            root["light"] = lightTokens;
        }
        if (Tokens(definition.Dark) is { } darkTokens)
        {
            root["dark"] = darkTokens;
        }
        return JsonSerializer.SerializeToElement(root);
    }

    private static bool TryParseTokens(
        JsonElement palette,
        string label,
        out GatewayThemeTokens? tokens,
        out string error)
    {
        tokens = null;
        error = "";
        if (palette.ValueKind != JsonValueKind.Object)
        {
            error = $"theme.{label} must be an object";
            return false;
        }

        // The ordinal sorted builder fixes key order, so the SequenceEqual comparison in Equals
        // does not depend on input order.
        var colors = ImmutableSortedDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        // Every one of the 19 color keys is required, and extra keys are ignored. The first
        // failure stops parsing; for example, a dark palette missing ring reports "theme.dark.ring
        // must be a supported CSS color".
        foreach (var key in ColorKeys)
        {
            if (!TryString(palette, key, MaxTokenLength, out var value) || !CssColor.TryParse(value, out _))
            {
                error = $"theme.{label}.{key} must be a supported CSS color";
                return false;
            }
            // The trimmed text is stored as given rather than in parsed form, and Color re-parses
            // it on demand.
            colors[key] = value;
        }

        // Both fonts are optional, but an invalid value in either one fails the palette with a
        // single shared message.
        if (!TryFont(palette, "font-sans", out var sans) || !TryFont(palette, "font-mono", out var mono))
        {
            error = $"theme.{label} fonts must contain only font family names";
            return false;
        }
        tokens = new GatewayThemeTokens(colors.ToImmutable(), sans, mono);
        return true;
    }

    /// <summary>
    /// Returns false with an empty value when the property is missing or not a string, is empty
    /// after trimming, exceeds maxLength, or contains any control character. Trimming happens
    /// first, so a trailing newline is removed, while an inner tab rejects the value.
    /// </summary>
    private static bool TryString(JsonElement owner, string property, int maxLength, out string value)
    {
        value = "";
        if (!owner.TryGetProperty(property, out var element)
            || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        var text = ReadString(element)?.Trim();
        if (string.IsNullOrEmpty(text) || text.Length > maxLength || text.Any(char.IsControl))
        {
            return false;
        }
        value = text;
        return true;
    }

    /// <summary>
    /// Turns an InvalidOperationException from GetString into null, so callers treat an unreadable
    /// value as missing.
    /// </summary>
    internal static string? ReadString(JsonElement element)
    {
        try
        {
            return element.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
