using System.Text.Json;
using System.Text.Json.Nodes;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// Reads what a tool call carries for display: its arguments, its canonical name, and text made
/// safe to show on one row.
/// </summary>
internal static class NativeToolProjector
{
    private const string CutMarker = "…[truncated]";
    private const string SuppressedMarker = "full text suppressed]";

    /// <summary>Shell names that are the same tool under another spelling.</summary>
    private static readonly Dictionary<string, string> s_canonicalNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["powershell"] = "PowerShell",
        ["pwsh"] = "PowerShell",
        ["powershell.exe"] = "PowerShell",
        ["pwsh.exe"] = "PowerShell",
        ["bash"] = "Bash",
        ["shell"] = "Bash",
        ["sh"] = "Bash",
    };

    /// <summary>The input text as a JSON object; null when it is unavailable, not an object, or not JSON.</summary>
    internal static JsonObject? ReadInputArguments(ChatToolInputDetails? details)
    {
        if (details is null || details.Unavailable || !details.Text.TrimStart().StartsWith('{')) return null;
        try
        {
            return JsonNode.Parse(details.Text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A name known under several spellings ("pwsh", "powershell.exe") becomes its canonical one at
    /// the given strength; any other name is kept, trimmed, at Fallback strength.
    /// </summary>
    internal static NativeToolIdentity CanonicalizeToolIdentity(string toolName, ChatToolIdentityStrength strength)
    {
        var name = toolName.Trim();
        var bare = name.StartsWith("functions.", StringComparison.OrdinalIgnoreCase) ? name["functions.".Length..] : name;
        return s_canonicalNames.TryGetValue(bare, out var canonical)
            ? new(canonical, strength)
            : new(name, ChatToolIdentityStrength.Fallback);
    }

    /// <summary>True when the text was cut short or suppressed upstream, so it is not the whole value.</summary>
    internal static bool IsCutDisplayText(string text) =>
        text.EndsWith(CutMarker, StringComparison.Ordinal) || text.Contains(SuppressedMarker, StringComparison.Ordinal);

    /// <summary>One trimmed line: line breaks become spaces, other control and direction characters go.</summary>
    internal static string SanitizeToolDisplayValue(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var flat = value.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
        return ChatMarkdownSanitizer.Sanitize(flat, false).Trim();
    }
}
