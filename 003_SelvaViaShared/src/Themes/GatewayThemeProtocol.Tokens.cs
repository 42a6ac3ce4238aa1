/*
 * Validates an optional font token inside a palette and lists the fixed color token names that
 * every palette must supply.
 */
using System.Text.Json;

namespace SelvaVia.Shared.Themes;

public static partial class GatewayThemeProtocol
{
    public const string BuiltinSource = "builtin";

    /// <summary>Canonical gateway theme token names.</summary>
    public static readonly System.Collections.Immutable.ImmutableArray<string> ColorKeys =
    [
        "background", "foreground", "card", "card-foreground", "popover",
        "popover-foreground", "primary", "primary-foreground", "secondary",
        "secondary-foreground", "muted", "muted-foreground", "accent",
        "accent-foreground", "destructive", "destructive-foreground",
        "border", "input", "ring",
    ];

    /// <summary>
    /// Returns true with a null font when the key is absent or JSON null, so fonts stay optional.
    /// It returns false only when a value is present but unusable.
    /// </summary>
    internal static bool TryFont(JsonElement palette, string key, out string? font)
    {
        font = null;
        if (!palette.TryGetProperty(key, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        // A non-string value becomes null here and fails the next check. Whitespace is trimmed
        // before the 120-character limit and the family-list pattern apply.
        var value = element.ValueKind == JsonValueKind.String ? ReadString(element)?.Trim() : null;
        if (string.IsNullOrEmpty(value) || value.Length > MaxTokenLength || !IsFontFamilyList(value))
        {
            return false;
        }
        font = value;
        return true;
    }
}
