namespace SelvaVia.Shared.Systems;

/// <summary>
/// Renders a machine's reported platform identifier for operators: the bare platform
/// (<c>macos</c>, <c>win32</c>, …) alone becomes 2008-era noise in an environment table,
/// while the same token with its OS version (<c>macos 26.0.0</c>) is exactly what the
/// operator needs to know which build they are risking. The Apple mobile platforms are
/// lowercase tokens too — a naive capitalizer turned iPhone into <c>Iphone</c>.
/// </summary>
public static class PlatformLabels
{
    /// <summary>
    /// The known platform tokens. Ordered most-specific first: <c>ipados</c> before
    /// <c>ios</c>, or an iPad's version string would render as iOS. Lowercase ASCII by
    /// construction; matching ignores case.
    /// </summary>
    private static readonly (string Token, string Brand)[] Known =
    {
        ("macos", "macOS"),
        ("ipados", "iPadOS"),
        ("ios", "iOS"),
        ("tvos", "tvOS"),
        ("watchos", "watchOS"),
        ("windows", "Windows"),
        ("linux", "Linux"),
        ("android", "Android"),
    };

    /// <summary>
    /// Renders a machine's reported platform identifier for display, keeping the OS
    /// version: <c>macos 26.0.0</c> ⇒ <c>macOS 26.0.0</c> (the bare platform alone is
    /// 2008-era noise), <c>win32</c> ⇒ <c>Windows</c>. Known tokens keep their vendor
    /// branding; an unmapped token keeps its spelling rather than being mangled.
    /// </summary>
    /// <param name="raw">The <c>PLATFORM</c> value from the gateway — Node-style tokens
    /// like <c>darwin</c>/<c>win32</c> ride along too, defensively.</param>
    /// <param name="deviceFamily">Fallback label when no platform is reported.</param>
    /// <returns>A displayable label; null when there is no platform and no device family.</returns>
    public static string? Pretty(string? raw, string? deviceFamily = null)
    {
        // Surrounding whitespace is dropped before matching, so " macos 14" still matches a token.
        string? value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            // With no platform, the trimmed device family is shown. Null only when both are blank.
            return string.IsNullOrWhiteSpace(deviceFamily) ? null : deviceFamily.Trim();
        }
        foreach ((string token, string brand) in Known)
        {
            // This is a prefix match that keeps the rest of the value. "macos 26.0.0" becomes
            // "macOS" + " 26.0.0", and "linux-arm" becomes "Linux-arm". The first matching entry
            // in Known wins.
            if (value.StartsWith(token, StringComparison.OrdinalIgnoreCase)) // tokens are ASCII by definition
            {
                return brand + value[token.Length..];
            }
        }
        // These aliases match the whole trimmed value exactly and case-sensitively, so "Win32"
        // passes through unchanged.
        return value switch
        {
            "win32" => "Windows",
            "darwin" => "macOS",
            _ => value,
        };
    }

    /// <summary>Whether a display label or bare platform token names a macOS machine (either spelling).</summary>
    /// <param name="platform">The <c>PLATFORM</c> value or a rendered label.</param>
    /// <returns>True for any macOS spelling.</returns>
    public static bool IsMac(string? platform)
        => platform?.StartsWith("macOS", StringComparison.OrdinalIgnoreCase) == true
           || string.Equals(platform, "darwin", StringComparison.OrdinalIgnoreCase);
}
