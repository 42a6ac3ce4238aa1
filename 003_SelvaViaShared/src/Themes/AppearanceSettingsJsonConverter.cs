/*
 * Converts AppearanceSettings to and from a JSON object by hand. Read parses the whole value into
 * a JsonDocument, reads each known field through lenient helpers, and builds a fresh settings
 * object. Write emits the same property names and leaves out null strings, selections and
 * backgrounds entirely, so a later Read sees them as absent. Text is the shared string reader for
 * Read and ReadSelection, and WriteOptional is its counterpart on the write side.
 */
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
        // ParseValue consumes the entire value from the reader, as a converter must. The document
        // is disposed when Read returns, so any element kept past that point must be cloned, as
        // Definition is in ReadSelection.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // A root that is null, an array, a string or a number yields Default as a whole.
        if (root.ValueKind != JsonValueKind.Object) return AppearanceSettings.Default;

        // An absent key keeps Default's opinion (Mica on) instead of zeroing it.
        var useMica = !root.TryGetProperty("UseMica", out var mica) ||
                      mica.ValueKind != JsonValueKind.False;
        // Unlike UseMica, this is true only for a literal JSON true, so an absent key, false or
        // the string "true" all give false. Likewise "UseMica": "no" stays on, since only JSON
        // false turns Mica off.
        var follow = root.TryGetProperty("FollowGatewayTheme", out var f) &&
                     f.ValueKind == JsonValueKind.True;
        var theme = root.TryGetProperty("Theme", out var t) ? ReadSelection(t) : null;
        var followed = root.TryGetProperty("FollowedTheme", out var ft)
            ? ReadSelection(ft) : null;
        // Text gives null for an absent or non-string value before normalizing.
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

    private static BackgroundPreference? ReadBackground(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && BackgroundPreference.TryParse(value, out var background)
            ? background
            : null;

    private static void WriteBackground(
        Utf8JsonWriter writer, string name, BackgroundPreference? preference)
    {
        // A null preference writes no property, so ReadBackground later finds it absent and
        // returns null again.
        if (preference is null) return;
        writer.WritePropertyName(name);
        preference.WriteTo(writer);
    }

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
        // Definition appears only when set.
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
        // A selection needs a non-empty string Id: {"Id": ""} or {"Id": 5} both drop the whole
        // selection to null.
        if (Text(value, "Id") is not { Length: > 0 } id) return null;

        // A missing or non-string Source falls back to BuiltinSource. Definition is kept only when
        // CanStoreDefinition accepts it, and it is cloned because the parsed document is disposed
        // once Read returns.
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

    private static string? Text(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.String) return null;
        // An InvalidOperationException from GetString is treated like a missing field.
        try { return property.GetString(); }
        catch (InvalidOperationException) { return null; }
    }

    private static void WriteOptional(Utf8JsonWriter writer, string name, string? value)
    {
        // Null is skipped rather than written as JSON null, which Text would read as absent
        // anyway.
        if (value is not null) writer.WriteString(name, value);
    }
}
