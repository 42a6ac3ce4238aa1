using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelvaVia.Shared.Themes;

/// <summary>The probed light and dark palettes of one theme.</summary>
public sealed record ThemeProbePalettes(ResolvedThemePalette Light, ResolvedThemePalette Dark);

/// <summary>The validated parse of one probe evaluation.</summary>
public sealed record ThemeProbeResult(
    ImmutableDictionary<string, ThemeProbePalettes> Palettes,
    ImmutableArray<string> Failures,
    JsonElement Result);

/// <summary>
/// The embedded trusted inspector. It evaluates a sample app and reports
/// calculated colors, radii, and font stacks to .NET.
/// </summary>
public static class ThemeProbe
{
    /// <summary>
    /// The upper bound for <c>--radius</c> and the scaled radii. A value that
    /// is merely finite is not style: a gigantic radius is render-time
    /// memory exhaustion.
    /// </summary>
    public const double MaxRadius = 64.0;

    /// <summary>
    /// The ratio ceiling for corner scaling. Preference data exists to
    /// reproduce someone's framing, not to square off or balloon the chrome.
    /// </summary>
    public const double MaxCornerScale = 4.0;

    /// <summary>
    /// The largest font stack the probe accepts. A real family list is a
    /// few hundred characters; an unbounded string is complexity attack
    /// and render-time memory exhaustion.
    /// </summary>
    private const int MaxFontStackLength = 256;

    /// <summary>Names the descriptor colors whose alpha the contract pins at <c>255</c>.</summary>
    private static readonly string[] s_opaqueFields =
        { "Canvas", "Content", "Surface", "Card", "Popover", "Elevated", "Panel" };

    /// <summary>Names every palette color field the probe must report.</summary>
    private static readonly string[] s_colorFields =
    {
        "Canvas", "Content", "Surface", "Card", "Popover", "Hover",
        "Text", "TextStrong", "Muted", "Border", "BorderStrong",
        "Accent", "AccentHover", "AccentForeground",
        "Primary", "PrimaryForeground", "Ring",
        "Destructive", "Danger", "Ok", "Warn", "Info",
        "ComposerSurface", "InlineCode", "Elevated", "Panel", "AccentSubtle"
    };

    private const string ResourceName = "SelvaVia.Shared.Themes.ThemeProbe.js";

    /// <summary>
    /// The resource is read on first use, so a missing resource throws at that point and not when
    /// the type loads.
    /// </summary>
    private static readonly Lazy<string> s_script = new(() =>
    {
        using var stream = typeof(ThemeProbe).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(ResourceName + " is not embedded.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    });

    /// <summary>
    /// The hash covers the UTF-8 bytes of the decoded text, so a byte-order mark that StreamReader
    /// strips is not included. The result is 64 lowercase hex characters.
    /// </summary>
    private static readonly Lazy<string> s_scriptHash = new(() =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Script))));

    /// <summary>The trusted inspector source.</summary>
    public static string Script => s_script.Value;

    /// <summary>SHA-256 of <see cref="Script"/>.</summary>
    public static string ScriptHash => s_scriptHash.Value;

    /// <summary>
    /// The exact expression that carries the resolved palettes out of the
    /// page. The identifier list travels as one JSON argument; the script
    /// itself contains no caller data.
    /// </summary>
    public static string ResolveExpression(IEnumerable<string> themeIds) =>
        "JSON.stringify(selvaviaThemeProbe.resolve(" +
        JsonSerializer.Serialize(themeIds.ToArray()) + "))";

    /// <summary>
    /// Parse a bridge result text: the diagnostics the page itself reported
    /// and the validated result.
    /// </summary>
    public static ThemeProbeResult Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var diagnostics = ImmutableArray.CreateBuilder<string>();
        if (root.TryGetProperty("failures", out var failures)
            && failures.ValueKind == JsonValueKind.Array)
        {
            foreach (var failure in failures.EnumerateArray())
            {
                // A non-string failure entry is kept as its raw JSON text, so it still reaches the
                // diagnostics.
                diagnostics.Add(failure.ValueKind == JsonValueKind.String
                    ? failure.GetString()!
                    : failure.GetRawText());
            }
        }

        // Malformed JSON makes JsonDocument.Parse throw. A root with no "result" property makes
        // GetProperty throw.
        return ParseResult(root.GetProperty("result"), diagnostics.ToImmutable());
    }

    /// <summary>
    /// Validate the page's result object. Anything missing, non-opaque
    /// where opacity is pinned, non-finite, negative, (for a radius or
    /// ratio) above its bound, or an unparseable font stack is a per-theme
    /// diagnostic here, never a crash in the caller.
    /// </summary>
    public static ThemeProbeResult ParseResult(
        JsonElement result,
        ImmutableArray<string> failures = default)
    {
        // This is the only shape problem that throws. Everything below it becomes a per-theme
        // diagnostic.
        if (result.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("The probe result is not an object.");
        }

        // A default array stands for "no failures". It is swapped for Empty before ToBuilder runs.
        var diagnostics = (failures.IsDefault ? ImmutableArray<string>.Empty : failures).ToBuilder();
        var builder = ImmutableDictionary.CreateBuilder<string, ThemeProbePalettes>(StringComparer.Ordinal);

        foreach (var theme in result.EnumerateObject())
        {
            // Two kinds of theme are dropped with no further diagnostic: one whose key is not a
            // theme id, and one the page already reported under an "id/" prefix. This keeps a
            // theme from being reported twice.
            if (!GatewayThemeProtocol.IsThemeId(theme.Name)
                || diagnostics.Any(failure => failure.StartsWith(theme.Name + "/", StringComparison.Ordinal)))
            {
                continue;
            }

            if (theme.Value.ValueKind != JsonValueKind.Object
                || !theme.Value.TryGetProperty("light", out var light)
                || !theme.Value.TryGetProperty("dark", out var dark)
                || !TryPalette(light, ThemeColorMode.Light, out var lightPalette)
                || !TryPalette(dark, ThemeColorMode.Dark, out var darkPalette))
            {
                // A theme needs both planes to be valid. Any bad field in either plane drops the
                // whole theme and adds a single "id/invalid" entry.
                diagnostics.Add(theme.Name + "/invalid");
                continue;
            }

            // The indexer is used rather than Add, so a repeated theme key overwrites the earlier
            // palettes instead of throwing.
            builder[theme.Name] = new ThemeProbePalettes(lightPalette!, darkPalette!);
        }

        // Clone lets the element outlive the JsonDocument that Parse disposes on return.
        return new ThemeProbeResult(builder.ToImmutable(), diagnostics.ToImmutable(), result.Clone());
    }

    /// <summary>One page palette object into the calculated color model.</summary>
    private static bool TryPalette(JsonElement palette, ThemeColorMode mode, out ResolvedThemePalette? resolved)
    {
        // resolved stays null on every false return.
        resolved = null;
        if (palette.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Every name in s_opaqueFields must also be in s_colorFields. The opacity check indexes
        // this dictionary and throws on a missing key.
        var colors = new Dictionary<string, ThemeColor>(StringComparer.Ordinal);
        foreach (var name in s_colorFields)
        {
            if (!palette.TryGetProperty(name, out var value)
                || value.ValueKind != JsonValueKind.String
                || !ThemeColor.TryFromHex(value.GetString(), out var color))
            {
                // The first missing, non-string or unparseable colour rejects the whole plane.
                return false;
            }

            colors[name] = color;
        }

        // Surfaces the contract declares opaque.
        if (s_opaqueFields.Any(field => colors[field].A != 255))
        {
            return false;
        }

        // Finite, non-negative, and no larger than the contract allows:
        // radii flow straight into control geometry and corner scaling multiplies them,
        // so an unbounded value is a memory-exhaustion input.
        if (!TryBoundedNumber(palette, "RadiusSm", MaxRadius, out var sm)
            || !TryBoundedNumber(palette, "RadiusMd", MaxRadius, out var md)
            || !TryBoundedNumber(palette, "CornerScale", MaxCornerScale, out var cornerScale)
            || !TryFontStack(palette, "Body", out var body)
            || !TryFontStack(palette, "Chat", out var chat)
            || !TryFontStack(palette, "Mono", out var mono))
        {
            // Both bounds are inclusive. A RadiusSm of 64 passes and 64.5 fails. A CornerScale of
            // 4 passes and 4.1 fails. Zero passes for all three.
            return false;
        }

        resolved = new ResolvedThemePalette
        {
            Canvas = colors["Canvas"], Content = colors["Content"], Surface = colors["Surface"],
            Card = colors["Card"], Popover = colors["Popover"], Hover = colors["Hover"],
            Text = colors["Text"], TextStrong = colors["TextStrong"], Muted = colors["Muted"],
            Border = colors["Border"], BorderStrong = colors["BorderStrong"],
            Accent = colors["Accent"], AccentHover = colors["AccentHover"], AccentForeground = colors["AccentForeground"],
            Primary = colors["Primary"], PrimaryForeground = colors["PrimaryForeground"], Ring = colors["Ring"],
            Destructive = colors["Destructive"], Danger = colors["Danger"],
            Ok = colors["Ok"], Warn = colors["Warn"], Info = colors["Info"],
            ComposerSurface = colors["ComposerSurface"], InlineCode = colors["InlineCode"], Elevated = colors["Elevated"],
            Panel = colors["Panel"], AccentSubtle = colors["AccentSubtle"],
            BodyFont = body!, ChatFont = chat!, MonoFont = mono!,
            Radii = new ThemeRadii(sm, md, cornerScale),
            Mode = mode
        };
        return true;
    }

    /// <summary>A finite number within <c>[0, max]</c>.</summary>
    internal static bool TryBoundedNumber(JsonElement palette, string name, double max, out double value)
    {
        value = 0;
        return palette.TryGetProperty(name, out var element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetDouble(out value)
               && double.IsFinite(value)
               && value >= 0
               && value <= max;
    }

    /// <summary>An admissible font stack under the shared gateway grammar.</summary>
    internal static bool TryFontStack(JsonElement palette, string name, out ThemeFontStack? stack)
    {
        stack = null;
        if (!(palette.TryGetProperty(name, out var element)
              && element.ValueKind == JsonValueKind.String
              && element.GetString() is { Length: > 0 and <= MaxFontStackLength } value
              && GatewayThemeProtocol.IsFontFamilyList(value)))
        {
            return false;
        }

        // Parse only ever receives a string that IsFontFamilyList has already accepted.
        stack = ThemeFontStack.Parse(value);
        return true;
    }
}
