using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelvaVia.Shared.Themes;

/// <summary>
/// Reads and writes appearance settings. Missing or malformed fields fall back to
/// defaults instead of failing, so a damaged file never loses the whole record.
/// </summary>
internal sealed class AppearanceSettingsJsonConverter : JsonConverter<AppearanceSettings>
{
    public override AppearanceSettings Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, which leaves the reader past it as a converter
        // must, even when the content is then ignored.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // A non-object root, such as null or an array, yields the defaults rather than an
        // exception.
        if (root.ValueKind != JsonValueKind.Object) return AppearanceSettings.Default;

        // An absent key keeps Default's opinion (Mica on) instead of zeroing it.
        var useMica = !root.TryGetProperty("UseMica", out var mica) ||
                      mica.ValueKind != JsonValueKind.False;
        // Only a literal true turns following on. A missing key, a string "true" or a number all
        // read as off, unlike UseMica.
        var follow = root.TryGetProperty("FollowGatewayTheme", out var f) &&
                     f.ValueKind == JsonValueKind.True;
        var theme = root.TryGetProperty("Theme", out var t) ? ReadSelection(t) : null;
        var followed = root.TryGetProperty("FollowedTheme", out var ft)
            ? ReadSelection(ft) : null;
        // Normalized on read as well as in FollowPreferences, so the equality check there compares
        // like with like.
        var followedAccent = GatewayAppearancePreferences.NormalizeHex(Text(root, "FollowedAccent"));

        return new AppearanceSettings
        {
            Theme = theme,
            UseMica = useMica,
            FollowGatewayTheme = follow,
            FollowedTheme = followed,
            FollowedAccent = followedAccent,
            Background = ReadBackground(root, "Background"),
            FollowedBackground = ReadBackground(root, "FollowedBackground"),
        };
    }

    public override void Write(
        Utf8JsonWriter writer, AppearanceSettings value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        WriteSelection(writer, "Theme", value.Theme);
        writer.WriteBoolean("UseMica", value.UseMica);
        writer.WriteBoolean("FollowGatewayTheme", value.FollowGatewayTheme);
        WriteSelection(writer, "FollowedTheme", value.FollowedTheme);
        WriteOptional(writer, "FollowedAccent", value.FollowedAccent);
        WriteBackground(writer, "Background", value.Background);
        WriteBackground(writer, "FollowedBackground", value.FollowedBackground);
        writer.WriteEndObject();
    }

    /// <summary>
    /// A present but unparseable background reads as null, and ActiveBackground then falls back to
    /// the default.
    /// </summary>
    private static BackgroundPreference? ReadBackground(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && BackgroundPreference.TryParse(value, out var background)
            ? background
            : null;

    private static void WriteBackground(
        Utf8JsonWriter writer, string name, BackgroundPreference? preference)
    {
        if (preference is null) return;
        writer.WritePropertyName(name);
        preference.WriteTo(writer);
    }

    /// <summary>
    /// Null selections and null optional fields are omitted rather than written as JSON null. Read
    /// maps absence back to null, so a round trip is lossless.
    /// </summary>
    private static void WriteSelection(Utf8JsonWriter writer, string name, ThemeSelection? selection)
    {
        if (selection is null) return;
        writer.WriteStartObject(name);
        writer.WriteString("Id", selection.Id);
        WriteOptional(writer, "Name", selection.Name);
        writer.WriteString("Source", selection.Source);
        WriteOptional(writer, "OriginGatewayId", selection.OriginGatewayId);
        WriteOptional(writer, "Mascot", selection.Mascot);
        WriteOptional(writer, "BrandIcon", selection.BrandIcon);
        WriteOptional(writer, "WorkingIndicator", selection.WorkingIndicator);
        if (selection.Definition is { } definition)
        {
            writer.WritePropertyName("Definition");
            definition.WriteTo(writer);
        }
        writer.WriteEndObject();
    }

    private static ThemeSelection? ReadSelection(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        // A selection without a non-empty Id is discarded whole and reads as the default theme.
        if (Text(value, "Id") is not { Length: > 0 } id) return null;

        // The definition is cloned because the parsed document is disposed when Read returns, and
        // an uncloned element would point into freed memory. A definition that CanStoreDefinition
        // rejects is dropped, which leaves a non-built-in selection unrenderable.
        return new ThemeSelection
        {
            Id = id,
            Name = Text(value, "Name"),
            Source = Text(value, "Source") ?? GatewayThemeProtocol.BuiltinSource,
            OriginGatewayId = Text(value, "OriginGatewayId"),
            Mascot = Text(value, "Mascot"),
            BrandIcon = Text(value, "BrandIcon"),
            WorkingIndicator = Text(value, "WorkingIndicator"),
            Definition = value.TryGetProperty("Definition", out var definition) &&
                         GatewayThemeProtocol.CanStoreDefinition(definition, out _) ? definition.Clone() : null,
        };
    }

    /// <summary>
    /// Non-string values such as numbers or JSON null count as absent, and so does a failed string
    /// read.
    /// </summary>
    private static string? Text(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.String) return null;
        try { return property.GetString(); }
        catch (InvalidOperationException) { return null; }
    }

    private static void WriteOptional(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is not null) writer.WriteString(name, value);
    }
}

/// <summary>
/// How the tray app's own theme relates to the gateway's.
/// </summary>
public static class AppearanceResolver
{
    /// <summary>
    /// What to paint with, or <c>null</c> when the selection cannot be reproduced
    /// here (a plugin theme there is no cached definition for, or a malformed one),
    /// which reads as "use the default palette".
    /// </summary>
    /// <param name="builtins">The locally compiled built-in themes. Defaults to
    /// <see cref="BuiltinGatewayThemes.Table"/>.</param>
    /// <remarks>While following the gateway, its accent is applied on top of the
    /// resolved theme.</remarks>
    public static ResolvedTheme? ResolveTheme(AppearanceSettings appearance, IBuiltinThemeSource? builtins = null)
    {
        if (appearance is null) return null;
        // When the active selection cannot be painted, the result is null and no accent is
        // applied.
        if (Resolve(ActiveSelection(appearance, builtins), builtins) is not { } theme) return null;

        // The accent lands on every resolved theme while following, not only on the
        // followed selection.
        if (!appearance.FollowGatewayTheme) return theme;
        // An accent that yields no colour, including a missing one, leaves the theme as resolved.
        if (new GatewayAppearancePreferences(appearance.FollowedAccent, null).AccentColor is not { } accent)
            return theme;

        return ThemeAccent.Apply(theme, accent);
    }

    /// <summary>Background preference for the active appearance source.</summary>
    public static BackgroundPreference ActiveBackground(AppearanceSettings appearance)
        => appearance.FollowGatewayTheme ? appearance.FollowedBackground ?? BackgroundPreference.Default
            : appearance.Background ?? BackgroundPreference.Default;

    /// <summary>
    /// Keeps the full followed appearance mirror synchronized. Accent and background
    /// are gateway appearance attributes even though they are rendered independently.
    /// </summary>
    public static AppearanceSettings FollowPreferences(
        AppearanceSettings appearance,
        GatewayAppearancePreferences preferences)
    {
        // While not following, the followed accent and background are left as they are and may go
        // stale.
        if (!appearance.FollowGatewayTheme || preferences is null) return appearance;
        var followedAccent = GatewayAppearancePreferences.NormalizeHex(preferences.Accent);
        // An unchanged result is the same instance, so callers can tell nothing changed.
        return followedAccent == appearance.FollowedAccent &&
               preferences.Background == appearance.FollowedBackground
            ? appearance : appearance with
            {
                FollowedAccent = followedAccent,
                FollowedBackground = preferences.Background,
            };
    }

    /// <summary>The selection in effect: the gateway's while following and known,
    /// otherwise the user's own — which is also nothing, for the default theme.</summary>
    public static ThemeSelection? ActiveSelection(AppearanceSettings appearance, IBuiltinThemeSource? builtins = null)
    {
        // The followed theme counts only while Resolve can paint it; otherwise the
        // user's own selection stays in effect.
        if (appearance.FollowGatewayTheme && Resolve(appearance.FollowedTheme, builtins) is not null)
            return appearance.FollowedTheme;
        return appearance.Theme;
    }

    /// <summary>
    /// Folds in a theme arriving from the gateway — its descriptor, plus its
    /// definition when there is one.
    ///
    /// Follows only once the theme can be rendered here. A descriptor that names a
    /// plugin theme without its definition, or a definition that does not resolve to
    /// a readable theme, leaves the settings unchanged.
    /// </summary>
    public static AppearanceSettings Follow(
        AppearanceSettings appearance,
        GatewayThemeDescriptor gatewayTheme,
        GatewayThemeDefinition? definition,
        string gatewayId,
        IBuiltinThemeSource? builtins = null)
    {
        // While not following, gateway themes are ignored entirely.
        if (!appearance.FollowGatewayTheme || gatewayTheme is null) return appearance;

        ThemeSelection followed;
        if (gatewayTheme.Source == GatewayThemeSource.Builtin)
        {
            // The descriptor already names a theme this device knows — reading the
            // name is authoritative and needs no definition. An unknown name (a newer
            // gateway) is not followed.
            if (!(builtins ?? BuiltinGatewayThemes.Table).TryGet(gatewayTheme.Id, out var builtin)) return appearance;
            followed = new ThemeSelection { Id = builtin.Id, Name = builtin.Name };
        }
        else
        {
            // A plugin or user theme needs its definition and must render here.
            if (definition is null) return appearance;
            followed = Select(gatewayTheme, definition, gatewayId);
            // FollowedTheme is only replaced by a plugin or user selection that resolves here. A
            // definition that fails to parse, or is illegible, keeps the previous followed theme.
            if (Resolve(followed, builtins) is null) return appearance;
        }

        return followed == appearance.FollowedTheme
            ? appearance : appearance with { FollowedTheme = followed };
    }

    /// <summary>
    /// The theme a stored selection refers to, or <c>null</c> when it cannot be
    /// rendered here.
    /// </summary>
    public static ResolvedTheme? Resolve(ThemeSelection? selection, IBuiltinThemeSource? builtins = null)
    {
        // A source text outside the three known values makes the selection unrenderable.
        if (selection is null || ParseSource(selection.Source) is not { } source) return null;

        if (source == GatewayThemeSource.Builtin)
            return (builtins ?? BuiltinGatewayThemes.Table).TryGet(selection.Id, out var builtin) ? builtin : null;

        if (selection.Definition is not { } stored) return null;
        // Both the id format and the stored definition must check out. Otherwise the selection
        // falls back to the default palette.
        if (!GatewayThemeProtocol.IsThemeId(selection.Id) ||
            !GatewayThemeProtocol.TryParseDefinition(stored, out var definition, out _)) return null;

        // Only the modes the definition supplies are listed; two is the most there can be.
        var modes = new List<ThemeColorMode>(2);
        if (definition.Light is not null) modes.Add(ThemeColorMode.Light);
        if (definition.Dark is not null) modes.Add(ThemeColorMode.Dark);

        // The stored name wins over the definition's own name.
        var descriptor = new GatewayThemeDescriptor(
            selection.Id,
            selection.Name ?? definition.Name,
            definition.Description,
            source,
            ImmutableCollectionsMarshal.AsImmutableArray(modes.ToArray()),
            null)
        {
            Branding = ThemeBranding.Resolve(selection.Mascot, selection.BrandIcon, selection.WorkingIndicator),
        };
        var resolved = ThemePaletteExpander.Resolve(descriptor, definition);
        // A palette that fails the legibility check is treated as unrenderable rather than
        // painted.
        return ThemeLegibility.IsReadable(resolved) ? resolved : null;
    }

    /// <summary>
    /// This must stay the inverse of ParseSource. Any value besides Plugin and User is written as
    /// "builtin".
    /// </summary>
    public static string SourceText(GatewayThemeSource source) => source switch
    {
        GatewayThemeSource.Plugin => "plugin",
        GatewayThemeSource.User => "user",
        _ => "builtin",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Builtin" does not parse.
    /// </summary>
    private static GatewayThemeSource? ParseSource(string source) => source switch
    {
        "builtin" => GatewayThemeSource.Builtin,
        "plugin" => GatewayThemeSource.Plugin,
        "user" => GatewayThemeSource.User,
        _ => null,
    };

    /// <summary>
    /// The selection a surface stores for the theme behind a descriptor.
    ///
    /// A non-built-in theme keeps its origin gateway, branding and definition, since
    /// the id alone does not identify which gateway's theme it is.
    /// </summary>
    public static ThemeSelection Select(
        GatewayThemeDescriptor descriptor, GatewayThemeDefinition? definition, string gatewayId) =>
        descriptor.Source == GatewayThemeSource.Builtin
            ? new ThemeSelection { Id = descriptor.Id, Name = descriptor.Name }
            : new ThemeSelection
            {
                Id = descriptor.Id,
                Name = descriptor.Name,
                // The descriptor's wire text, not Enum.ToString: stored selections are
                // parsed against the same text.
                Source = SourceText(descriptor.Source),
                OriginGatewayId = gatewayId,
                Mascot = descriptor.Branding.MascotText,
                BrandIcon = descriptor.Branding.BrandIcon,
                WorkingIndicator = descriptor.Branding.WorkingIndicatorText,
                Definition = GatewayThemeProtocol.ToJson(definition ?? throw new ArgumentNullException(nameof(definition))),
            };
}
