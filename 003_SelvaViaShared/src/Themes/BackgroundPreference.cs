using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Themes;

/// <summary>
/// How the chat background is presented over the conversation — faded (the default) or
/// full-bleed.
/// </summary>
public enum BackgroundPresentation
{
    /// <summary>Transparent at the top — the chat background shows through.</summary>
    Faded,
    /// <summary>The background washes over the whole conversation.</summary>
    FullBleed,
}

/// <summary>
/// The user's chat-background preference — the client's choice, distinct from a theme's
/// own settings. Persisted as one small JSON object.
/// </summary>
public sealed record BackgroundPreference(
    BackgroundSourceKind Source,
    // A custom source's asset id; ignored for none/theme.
    string? AssetId,
    BackgroundPresentation Presentation,
    bool ShowOnNewSession,
    bool ShowInSessions,
    // 0…1, where 0.5 is the default.
    double Visibility)
{
    /// <summary>The client-settings key the preference lives under.</summary>
    public const string Key = "ui.background";

    /// <summary>The preference for a fresh install: the theme's background, faded
    /// presentation, shown on new sessions and sessions, default visibility.</summary>
    public static BackgroundPreference Default { get; } = new(
        BackgroundSourceKind.Theme, null, BackgroundPresentation.Faded, true, true, 0.5);

    /// <summary>
    /// The whole string must match: \A and \z anchor it, so a trailing newline fails where $ would
    /// let it through. Ids are 1 to 128 ASCII letters, digits, underscores or hyphens.
    /// </summary>
    private static readonly Regex s_assetId = new(@"\A[A-Za-z0-9_-]{1,128}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Parses the stored value. A missing, unreadable, or structurally invalid value yields
    /// <see cref="Default"/>; the boolean reports whether the supplied value satisfied the
    /// schema.
    /// </summary>
    public static bool TryParse(JsonElement value, out BackgroundPreference preference)
    {
        try
        {
            return TryParseCore(value, out preference);
        }
        catch (InvalidOperationException exception) when (exception is not ObjectDisposedException)
        {
            // ObjectDisposedException derives from InvalidOperationException, so the filter lets a
            // disposed document propagate to the caller instead of quietly reading as Default.
            preference = Default;
            return false;
        }
    }

    private static bool TryParseCore(JsonElement value, out BackgroundPreference preference)
    {
        // Set before any check so that every false return below hands back Default, as TryParse
        // promises.
        preference = Default;
        // `source.kind` must be present as a string.
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("source", out var source)
            || source.ValueKind != JsonValueKind.Object
            || !source.TryGetProperty("kind", out var kindElement)
            || kindElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        BackgroundSourceKind kind;
        string? assetId = null;
        // Matched case-sensitively: "Theme" or "THEME" is invalid.
        switch (kindElement.GetString())
        {
            case "none":  kind = BackgroundSourceKind.None; break;
            case "theme": kind = BackgroundSourceKind.Theme; break;
            case "custom":
                // A custom source needs an asset id that matches the id rule.
                if (!source.TryGetProperty("assetId", out var assetIdElement)
                    || assetIdElement.ValueKind != JsonValueKind.String
                    || assetIdElement.GetString() is not { } candidate
                    || !s_assetId.IsMatch(candidate))
                {
                    return false;
                }
                kind = BackgroundSourceKind.Custom;
                // Only a custom source keeps an asset id. An assetId stored alongside none or
                // theme is dropped.
                assetId = candidate;
                break;
            default:
                return false;
        }

        // An absent `presentation` means the faded presentation; anything other than the
        // two known names is invalid.
        var presentation = BackgroundPresentation.Faded;
        if (value.TryGetProperty("presentation", out var presentationElement))
        {
            // A present but non-string presentation, including JSON null, becomes null here and is
            // rejected. Only an absent property means faded.
            switch (presentationElement.ValueKind == JsonValueKind.String
                ? presentationElement.GetString() : null)
            {
                case "faded":     presentation = BackgroundPresentation.Faded; break;
                case "full-bleed": presentation = BackgroundPresentation.FullBleed; break;
                default: return false;
            }
        }

        // Both booleans and the visibility are required with their types; the visibility
        // must be a finite number within 0…1.
        if (!value.TryGetProperty("showOnNewSession", out var newSessionElement)
            || newSessionElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !value.TryGetProperty("showInSessions", out var sessionsElement)
            || sessionsElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !value.TryGetProperty("visibility", out var visibilityElement)
            || visibilityElement.ValueKind != JsonValueKind.Number
            || !visibilityElement.TryGetDouble(out var rawVisibility)
            || !double.IsFinite(rawVisibility)
            || rawVisibility is < 0 or > 1)
        {
            return false;
        }

        // Properties outside the schema are never looked at, so extra ones do not make the value
        // invalid.
        preference = new BackgroundPreference(
            kind,
            assetId,
            presentation,
            newSessionElement.GetBoolean(),
            sessionsElement.GetBoolean(),
            rawVisibility);
        return true;
    }

    /// <summary>Writes the canonical document shape.</summary>
    public void WriteTo(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteStartObject("source");
        // Any source other than None or Custom is written as "theme".
        writer.WriteString("kind", Source switch
        {
            BackgroundSourceKind.None => "none",
            BackgroundSourceKind.Custom => "custom",
            _ => "theme",
        });
        // A Custom preference with a null AssetId is written without assetId, and TryParse reads
        // that back as false with Default.
        if (Source == BackgroundSourceKind.Custom && AssetId is not null)
        {
            writer.WriteString("assetId", AssetId);
        }
        writer.WriteEndObject();
        writer.WriteString("presentation",
            Presentation == BackgroundPresentation.FullBleed ? "full-bleed" : "faded");
        writer.WriteBoolean("showOnNewSession", ShowOnNewSession);
        writer.WriteBoolean("showInSessions", ShowInSessions);
        // Written as stored. Only TryParse enforces the 0…1 range.
        writer.WriteNumber("visibility", Visibility);
        writer.WriteEndObject();
    }
}
