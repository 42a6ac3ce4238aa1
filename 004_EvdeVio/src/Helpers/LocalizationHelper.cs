/*
 * Parses the embedded resw XML once, on first lookup, into an ordinal name-to-value dictionary.
 * All lookups and en-US formatted strings are served from that dictionary.
 */
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace EvdeVio.Helpers;

/// <summary>
/// Strings of the app's resource file (Strings/en-us/Resources.resw, embedded in the assembly). A key
/// the file lacks comes back as the key itself.
/// </summary>
internal static class LocalizationHelper
{
    private const string ResourceName = "EvdeVio.Strings.en-us.Resources.resw";

    /// <summary>
    /// Lazy runs Load at most once, even if the first lookups come from several threads at the same
    /// time.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> s_strings = new(Load);

    public static string CurrentLanguage => "en-US";

    public static string GetString(string key) =>
        s_strings.Value.TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// A missing key uses the key text itself as the format string. A format string with more
    /// placeholders than args makes string.Format throw.
    /// </summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.GetCultureInfo(CurrentLanguage), GetString(key), args);

    private static IReadOnlyDictionary<string, string> Load()
    {
        using var stream = typeof(LocalizationHelper).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            // Without the embedded resource, the dictionary is empty and every key comes back
            // unchanged.
            return new Dictionary<string, string>();
        }

        // Nameless data elements are skipped, and a missing value becomes "". A name that appears
        // twice makes ToDictionary throw on first access.
        return XDocument.Load(stream).Root!.Elements("data")
            .Where(data => data.Attribute("name") is not null)
            .ToDictionary(
                data => (string)data.Attribute("name")!,
                data => (string?)data.Element("value") ?? string.Empty,
                StringComparer.Ordinal);
    }
}
