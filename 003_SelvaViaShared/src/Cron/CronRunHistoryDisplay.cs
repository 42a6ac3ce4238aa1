/*
 * Turns a cron run's raw JSON record into display text. Error runs prefer the error field and fall
 * back to the summary, while other runs use only the summary. A field may be a string, an object
 * holding text or message, or an array of these, and it is flattened recursively. The full text
 * keeps its line breaks, while the preview squeezes every whitespace run into one space.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Cron;

internal sealed record CronRunDisplayText(string? PreviewText, string? FullText);

internal static partial class CronRunHistoryDisplay
{
    public static CronRunDisplayText ExtractText(JsonElement raw, bool isError)
    {
        string? text = isError
            ? Text(raw, "error") ?? Text(raw, "summary")
            : Text(raw, "summary");
        if (text is null) return new CronRunDisplayText(null, null);
        return new CronRunDisplayText(Whitespace().Replace(text, " "), text);
    }

    private static string? Text(JsonElement raw, string name) =>
        raw.ValueKind == JsonValueKind.Object && raw.TryGetProperty(name, out var value)
            ? Flatten(value) is { } text && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null
            : null;

    private static string? Flatten(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return value.GetString();
            case JsonValueKind.Object:
                return value.TryGetProperty("text", out var text) ? Flatten(text)
                    : value.TryGetProperty("message", out var message) ? Flatten(message)
                    : null;
            // Example: ["a", {"text": "b"}, 3] flattens to a, a blank line, then b. The number
            // yields null and is skipped, so the preview reads "a b".
            case JsonValueKind.Array:
                StringBuilder joined = new();
                foreach (var item in value.EnumerateArray())
                {
                    if (Flatten(item) is not { Length: > 0 } part) continue;
                    if (joined.Length > 0) joined.Append("\n\n");
                    joined.Append(part);
                }
                return joined.Length > 0 ? joined.ToString() : null;
            default:
                return null;
        }
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
