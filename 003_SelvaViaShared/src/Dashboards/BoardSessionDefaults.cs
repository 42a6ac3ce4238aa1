/*
 * Reads the hello JSON at snapshot.sessionDefaults and packs its three string fields into a
 * record, or yields null when that path is absent.
 */
namespace SelvaVia.Shared.Dashboards;

using System.Text.Json;

/// <summary>
/// Typed slice of the connected gateway's hello snapshot: the session defaults that card
/// identity needs.
/// </summary>
public sealed record BoardSessionDefaults(string DefaultAgentId, string MainKey, string MainSessionKey)
{
    public static BoardSessionDefaults? FromHello(JsonElement hello)
    {
        // Each ValueKind check comes before TryGetProperty, which throws on non-object elements;
        // any missing or non-object level returns null.
        if (hello.ValueKind != JsonValueKind.Object
            || !hello.TryGetProperty("snapshot", out var snapshot)
            || snapshot.ValueKind != JsonValueKind.Object
            || !snapshot.TryGetProperty("sessionDefaults", out var defaults)
            || defaults.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Absent or non-string fields come through as null from Str.
        return new BoardSessionDefaults(
            Str(defaults, "defaultAgentId"),
            Str(defaults, "mainKey"),
            Str(defaults, "mainSessionKey"));
    }

    internal static string? Str(JsonElement parent, string property)
    {
        if (!parent.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }
}
