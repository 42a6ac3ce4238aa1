using System;
using System.Text;
using System.Text.RegularExpressions;

namespace EvdeVio.Pages;

/// <summary>
/// Display-safe shaping for gateway-controlled strings on the Overview connection card.
/// Control characters are replaced with spaces, whitespace collapsed, and length capped.
/// Gateway URLs are rendered without userinfo, query, or fragment (path retained).
/// </summary>
internal static class ConnectionCardPlanSanitizer
{
    /// <summary>
    /// maxLen must be at least 1 whenever the cleaned text is non-empty, or the slice below gets a
    /// negative end and throws.
    /// </summary>
    public static string Sanitize(string raw, int maxLen = 120)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            sb.Append(char.IsControl(ch) ? ' ' : ch);
        }

        var t = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        // Over-long text keeps maxLen - 1 characters plus the ellipsis, so the result is exactly
        // maxLen long. For example, 130 characters with maxLen 120 become 119 characters and "…".
        return t.Length <= maxLen ? t : t[..(maxLen - 1)] + "…";
    }

    public static string SanitizeGatewayUrl(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        try
        {
            // Relative or malformed input makes the constructor throw. It is then shown sanitized
            // but not parsed.
            var u = new Uri(raw);
            var noUserInfo = u.GetComponents(
                UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
                UriFormat.UriEscaped);
            return Sanitize(string.IsNullOrEmpty(noUserInfo) ? raw : noUserInfo, 80);
        }
        catch
        {
            return Sanitize(raw, 80);
        }
    }
}
