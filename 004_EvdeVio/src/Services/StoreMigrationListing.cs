/*
 * Prepares store-migration output: instruction text with any address split out for separate
 * selection, an installer URI picked by architecture, and a store product-page URI built from a
 * checked id.
 */
using System.Linq;

namespace EvdeVio.Services;

internal readonly record struct StoreMigrationLinkFailure(string Instruction, string? SelectableAddress)
{
    public static StoreMigrationLinkFailure Present(string messageTemplate, string? address) =>
        string.IsNullOrEmpty(address)
            ? new(messageTemplate, null)
            : PresentWithAddress(messageTemplate, address);

    private static StoreMigrationLinkFailure PresentWithAddress(string messageTemplate, string address)
    {
        var placeholderIndex = messageTemplate.IndexOf("{0}", System.StringComparison.Ordinal);
        // A template without {0} is kept whole, and the address is still returned.
        if (placeholderIndex < 0)
        {
            return new(messageTemplate, address);
        }

        // For "Open this page: {0}.", removing the placeholder leaves "Open this page: .", which
        // the replacements turn into "Open this page."
        var instruction = messageTemplate.Remove(placeholderIndex, 3)
            .Replace(" : .", ".", System.StringComparison.Ordinal)
            .Replace(": .", ".", System.StringComparison.Ordinal)
            .Replace("：。", "。", System.StringComparison.Ordinal)
            .Trim();

        return new(instruction, address);
    }
}

internal static class StoreMigrationListing
{
    private const string ReleasesUrl = "https://downloads.example/companion/releases/latest";

    /// <summary>
    /// Any architecture other than "x64" or "arm64" falls back to the releases page.
    /// </summary>
    public static System.Uri CreateInstallerUri(string architecture) =>
        architecture switch
        {
            "x64" => new("https://downloads.example/companion/releases/latest/download/Companion-Setup-x64.exe"),
            "arm64" => new("https://downloads.example/companion/releases/latest/download/Companion-Setup-arm64.exe"),
            _ => new(ReleasesUrl)
        };

    public static bool TryCreateUri(string? productId, out System.Uri? uri)
    {
        uri = null;
        // Only exactly 12 uppercase ASCII letters or digits pass, so null, lowercase or other
        // lengths return false with uri left null.
        if (productId is not { Length: 12 } || productId.Any(character => character is not (>= 'A' and <= 'Z') and not (>= '0' and <= '9')))
        {
            return false;
        }

        uri = new("ms-windows-store://pdp/?ProductId=" + productId);
        return true;
    }
}
