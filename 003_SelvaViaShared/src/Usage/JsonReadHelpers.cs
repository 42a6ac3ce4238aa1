using System.Text.Json;
using SelvaVia.Shared.Cron;

namespace SelvaVia.Shared.Usage;

internal static class JsonReadHelpers
{
    /// <summary>
    /// Only a JSON number that fits Int32 counts; anything else, or a missing property, reads as 0.
    /// </summary>
    public static int GetInt(JsonElement parent, string property)
        => parent.ValueKind == JsonValueKind.Object
            && parent.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number)
                ? number
                : 0;

    /// <summary>
    /// Only a JSON string counts; anything else, or a missing property, reads as null.
    /// </summary>
    public static string? GetString(JsonElement parent, string property)
        => CronJsonReader.Str(parent, property);
}
