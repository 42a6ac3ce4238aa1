/*
 * Scans a served Control UI index page for inline style blocks and linked asset stylesheets,
 * fetches those sheets plus one stylesheet per built-in theme through a caller-supplied reader,
 * and folds them into a static HTML probe document. ParseIndex feeds ReadIndexAsync, whose result
 * is passed to ReadAsync, and that snapshot then goes to BuildProbeDocument. Each fetch is capped
 * in bytes and the index may list at most 32 sheets. The snapshot key is the index build id when
 * present, otherwise a SHA-256 over every sheet's source and content.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Themes;

/// <summary>An ordered set of stylesheets currently served by Control UI.</summary>
public sealed record ServedControlUiIndex(
    ImmutableArray<ServedControlUiIndex.Sheet> Stylesheets,
    string? BuildId)
{
    /// <summary>One served stylesheet boundary.</summary>
    public sealed record Sheet(string? InlineCss, string? Href);
}

/// <summary>A bounded stylesheet snapshot destined for an isolated probe.</summary>
public sealed record ServedStylesheet(
    string Source,
    string Css,
    bool IsThemeSheet);

/// <summary>Ordered first-party theme stylesheet snapshot.</summary>
public sealed record ServedThemeStylesheets(
    ImmutableArray<ServedStylesheet> Stylesheets,
    ImmutableArray<string> MissingThemeIds,
    string Key);

/// <summary>Builds a deterministic preview document from one stylesheet snapshot.</summary>
public static partial class ServedThemeStylesheetReader
{
    public const int MaxIndexBytes = 1024 * 1024;
    public const int MaxStylesheetBytes = 4 * 1024 * 1024;
    public const int MaxStylesheets = 32;
    public const int MaxThemeIds = 64;

    /// <summary>
    /// Each match is either a style element, whose body lands in the css group, or a link tag,
    /// whose attribute text lands in attrs; the lazy body stops at the first closing style tag.
    /// </summary>
    [GeneratedRegex(@"<style\b[^>]*>(?<css>[\s\S]*?)</style\s*>|<link\b(?<attrs>[^>]*)>", RegexOptions.IgnoreCase)]
    private static partial Regex StyleOrLink();

    [GeneratedRegex(@"(?<name>[a-z-]+)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s""'>]+))", RegexOptions.IgnoreCase)]
    private static partial Regex Attribute();

    [GeneratedRegex(@"^(?:\./|(?:/[A-Za-z0-9._~-]+)*/)?assets/[A-Za-z0-9._-]+\.css$")]
    private static partial Regex AssetStylesheet();

    [GeneratedRegex(@"data-selvavia-control-ui-build-id\s*=\s*""(?<id>[A-Za-z0-9._:+-]{1,256})""")]
    private static partial Regex BuildIdAttribute();

    /// <summary>Parses stylesheet references without executing, expanding or following them.</summary>
    public static ServedControlUiIndex ParseIndex(string html)
    {
        var sheets = ImmutableArray.CreateBuilder<ServedControlUiIndex.Sheet>();
        // Repeated links keep only their first position in the ordered sheet list.
        var hrefs = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in StyleOrLink().Matches(html))
        {
            if (match.Groups["css"].Success)
            {
                sheets.Add(new(match.Groups["css"].Value, null));
                continue;
            }
            var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match attr in Attribute().Matches(match.Groups["attrs"].Value))
                attrs.TryAdd(attr.Groups["name"].Value, attr.Groups["v"].Value);
            var rel = attrs.GetValueOrDefault("rel", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A link counts when rel lists stylesheet, or lists preload together with as=style;
            // rel tokens and the as value compare case-insensitively.
            var isStylesheet = rel.Contains("stylesheet", StringComparer.OrdinalIgnoreCase) || (
                rel.Contains("preload", StringComparer.OrdinalIgnoreCase)
                && attrs.GetValueOrDefault("as", "").Equals("style", StringComparison.OrdinalIgnoreCase));
            var href = attrs.GetValueOrDefault("href", "");
            if (!isStylesheet || !AssetStylesheet().IsMatch(href) || !hrefs.Add(href))
                continue;
            sheets.Add(new(null, href));
        }
        var build = BuildIdAttribute().Match(html);
        return new(sheets.ToImmutable(), build.Success ? build.Groups["id"].Value : null);
    }

    /// <summary>Reads and validates the served index document.</summary>
    public static async Task<ServedControlUiIndex?> ReadIndexAsync(
        ControlUiTextReader read,
        CancellationToken cancellationToken)
    {
        var html = await read("", "text/html", MaxIndexBytes, cancellationToken).ConfigureAwait(false);
        if (html is null) return null;
        var index = ParseIndex(html);
        // The index is rejected when it has no sheets, more than MaxStylesheets, or only inline
        // styles with no linked href to fetch.
        return index.Stylesheets.Length is > 0 and <= MaxStylesheets
            && index.Stylesheets.Any(static sheet => sheet.Href is not null)
            ? index : null;
    }

    /// <summary>Reads every indexed stylesheet and the built-in theme stylesheets.</summary>
    public static async Task<ServedThemeStylesheets?> ReadAsync(
        ControlUiTextReader read,
        ServedControlUiIndex index,
        IEnumerable<string> builtinThemeIds,
        CancellationToken cancellationToken)
    {
        var sheets = ImmutableArray.CreateBuilder<ServedStylesheet>();
        foreach (var sheet in index.Stylesheets)
        {
            // Inline blocks need no fetch and are labelled with the index page as their source.
            if (sheet.InlineCss is { } inline)
            {
                sheets.Add(new("index.html", inline, false));
                continue;
            }
            var css = await read(sheet.Href!, "text/css", MaxStylesheetBytes, cancellationToken)
                .ConfigureAwait(false);
            // One unreadable indexed sheet aborts the whole snapshot, unlike theme sheets, whose
            // failures are only collected in missing.
            if (css is null) return null;
            sheets.Add(new(sheet.Href!, css, false));
        }
        var missing = ImmutableArray.CreateBuilder<string>();
        // Ids equal to "claw", ids failing IsThemeId and ids with a slash are dropped before
        // building a path; duplicates collapse, and only the first MaxThemeIds are read.
        foreach (var id in builtinThemeIds.Where(id => id != "claw" && GatewayThemeProtocol.IsThemeId(id) && !id.Contains('/', StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).Take(MaxThemeIds))
        {
            var path = $"themes/{id}.css";
            var css = await read(path, "text/css", MaxStylesheetBytes, cancellationToken)
                .ConfigureAwait(false);
            if (css is null) missing.Add(id);
            else sheets.Add(new(path, css, true));
        }
        var frozen = sheets.ToImmutable();
        // A build id from the index wins; without one the key is derived from the frozen sheets,
        // so identical content in identical order yields the same key.
        return new(frozen, missing.ToImmutable(), index.BuildId ?? $"sha256:{Hash(frozen)}");
    }

    /// <summary>Escapes stylesheet boundaries and contains no executable markup or image bytes.</summary>
    public static string BuildProbeDocument(ServedThemeStylesheets sheets)
    {
        var html = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\">");
        foreach (var sheet in sheets.Stylesheets)
        {
            // Theme sheets carry a marker attribute so they can be told apart from the index
            // sheets inside the probe document.
            html.Append(sheet.IsThemeSheet ? "<style data-selvavia-theme-sheet>" : "<style>")
                .Append(sheet.Css.Replace("</style", "<\\/style", StringComparison.OrdinalIgnoreCase))
                .Append("</style>");
        }
        return html.Append("</head><body></body></html>").ToString();
    }

    private static string Hash(ImmutableArray<ServedStylesheet> sheets)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var sheet in sheets)
            hash.AppendData(Encoding.UTF8.GetBytes(sheet.Source + "\n" + sheet.Css + "\n"));
        // The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
