/*
 * Parses CSS color text into ThemeColor values: the keywords transparent, black and white, hex,
 * comma-separated rgb/hsl, and space-separated rgb, hsl, lab, lch, oklab, oklch and color().
 * TryParse normalizes the text and uses the presence of a comma to choose TryParseLegacy or
 * TryParseModern. Both read their tokens through TryNumber-based helpers, convert through XYZ and
 * linear-sRGB matrices where needed, and finish in FromLinearSrgb or FromSrgb. The file also holds
 * GatewayAppearancePreferences, which reads the gateway's users.prefs.get reply, and ThemeAccent,
 * which rebuilds a resolved theme's palettes around one accent. No state is written after static
 * initialization.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SelvaVia.Shared.Themes;

/// <summary>
/// Parser for a subset of CSS color syntax.
/// </summary>
public static class CssColor
{
    /// <summary>
    /// Throws FormatException, quoting the input, whenever TryParse returns false.
    /// </summary>
    public static ThemeColor Parse(string value) =>
        TryParse(value, out var color)
            ? color
            : throw new FormatException($"'{value}' is not a supported CSS color.");

    /// <summary>
    /// Returns false with color set to default on any rejection, so callers never see a partial
    /// result.
    /// </summary>
    public static bool TryParse(string? value, out ThemeColor color)
    {
        color = default;
        // Null, blank, or longer than 120 characters is rejected before any slicing.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 120)
        {
            return false;
        }

        // Matching is case-insensitive because of this step: " RGB(1 2 3) " becomes "rgb(1 2 3)".
        var text = value.Trim().ToLowerInvariant();
        switch (text)
        {
            case "transparent":
                color = ThemeColor.Transparent;
                return true;
            case "black":
                color = ThemeColor.Black;
                return true;
            case "white":
                color = ThemeColor.White;
                return true;
        }

        if (text[0] == '#')
        {
            // The leading '#' is passed on to TryFromHex.
            return ThemeColor.TryFromHex(text, out color);
        }

        var open = text.IndexOf('(');
        // open <= 0 rejects both a missing '(' and an empty function name such as "(1 2 3)". The
        // text must also end with ')'.
        if (open <= 0 || text[^1] != ')')
        {
            return false;
        }

        var name = text[..open].Trim();
        var inner = text[(open + 1)..^1].Trim();
        // Rejects "rgb()" and "rgb(   )".
        if (inner.Length == 0)
        {
            return false;
        }

        try
        {
            // Any comma selects the legacy grammar, so "rgb(1, 2, 3)" goes to TryParseLegacy and
            // "rgb(1 2 3)" goes to TryParseModern.
            return inner.Contains(',')
                ? TryParseLegacy(name, inner, out color)
                : TryParseModern(name, inner, out color);
        }
        catch (OverflowException)
        {
            // An OverflowException raised during conversion becomes a plain false.
            return false;
        }
    }

    /// <summary>
    /// Comma syntax accepts only rgb, rgba, hsl and hsla, with three channels plus an optional
    /// fourth alpha. Lab-family names and color() fail here.
    /// </summary>
    private static bool TryParseLegacy(string name, string inner, out ThemeColor color)
    {
        color = default;
        var parts = inner.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length is not (3 or 4) || name is not ("rgb" or "rgba" or "hsl" or "hsla"))
        {
            return false;
        }

        var alpha = 1d;
        if (parts.Length == 4 && !TryAlpha(parts[3], out alpha))
        {
            return false;
        }

        // The prefix test covers both rgb and rgba.
        if (name.StartsWith("rgb", StringComparison.Ordinal))
        {
            // Percent use must be all-or-none across the three channels. For example, "rgb(100%,
            // 0, 0)" counts one percent and is rejected.
            var percentCount = parts.Take(3).Count(part => part.EndsWith('%'));
            return percentCount is 0 or 3 && TryRgb(parts[0], parts[1], parts[2], alpha, out color);
        }

        // Legacy hsl needs '%' on saturation and lightness. The hue goes through TryHue, which
        // rejects '%'.
        return parts[1].EndsWith('%') && parts[2].EndsWith('%')
            && TryHsl(parts[0], parts[1], parts[2], alpha, out color);
    }

    /// <summary>
    /// Space syntax places alpha after a '/'. The rest is split on whitespace and dispatched by
    /// function name.
    /// </summary>
    private static bool TryParseModern(string name, string inner, out ThemeColor color)
    {
        color = default;
        var alpha = 1d;
        var slash = inner.IndexOf('/');
        if (slash >= 0)
        {
            // "rgb(1 2 3 / 50%)" yields alpha 0.5 and leaves "1 2 3 " as the channel text.
            if (!TryAlpha(inner[(slash + 1)..].Trim(), out alpha))
            {
                return false;
            }
            inner = inner[..slash];
        }

        // A null separator splits on whitespace, and RemoveEmptyEntries collapses runs of spaces.
        var parts = inner.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // color() needs a space name plus exactly three components, each a plain number or a
        // percentage of 1.
        if (name == "color")
        {
            if (parts.Length != 4 ||
                !TryUnit(parts[1], out var c0) ||
                !TryUnit(parts[2], out var c1) ||
                !TryUnit(parts[3], out var c2))
            {
                return false;
            }
            return TryPredefined(parts[0], c0, c1, c2, alpha, out color);
        }

        // Every other function needs exactly three channels.
        if (parts.Length != 3)
        {
            return false;
        }

        switch (name)
        {
            case "rgb":
            case "rgba":
                return TryRgb(parts[0], parts[1], parts[2], alpha, out color);
            case "hsl":
            case "hsla":
                return TryHsl(parts[0], parts[1], parts[2], alpha, out color);
            case "lab":
            {
                // A percentage scales by each channel's reference. For example, "lab(50% 40% 0)"
                // gives L=50, a=50, b=0.
                if (!TryScaled(parts[0], 100, out var lightness) ||
                    !TryScaled(parts[1], 125, out var a) ||
                    !TryScaled(parts[2], 125, out var b))
                {
                    return false;
                }
                // Lab is defined against D50, so XYZ is adapted to D65 before the sRGB matrix and
                // gamma encoding.
                color = FromLinearSrgb(XyzD65ToLinearSrgb(D50ToD65(LabToXyzD50(lightness, a, b))), alpha);
                return true;
            }
            case "lch":
            {
                if (!TryScaled(parts[0], 100, out var lightness) ||
                    !TryScaled(parts[1], 150, out var chroma) ||
                    !TryHue(parts[2], out var hue))
                {
                    return false;
                }
                // LCH is Lab in polar form. Chroma and hue become a and b, then follow the Lab
                // path.
                var (a, b) = Polar(chroma, hue);
                color = FromLinearSrgb(XyzD65ToLinearSrgb(D50ToD65(LabToXyzD50(lightness, a, b))), alpha);
                return true;
            }
            case "oklab":
            {
                // Oklab percentages use a reference of 1 for lightness and 0.4 for a and b. For
                // example, "50%" lightness is 0.5.
                if (!TryScaled(parts[0], 1, out var lightness) ||
                    !TryScaled(parts[1], 0.4, out var a) ||
                    !TryScaled(parts[2], 0.4, out var b))
                {
                    return false;
                }
                // Oklab converts straight to linear sRGB without an XYZ step.
                color = FromLinearSrgb(OklabToLinearSrgb(lightness, a, b), alpha);
                return true;
            }
            case "oklch":
            {
                if (!TryScaled(parts[0], 1, out var lightness) ||
                    !TryScaled(parts[1], 0.4, out var chroma) ||
                    !TryHue(parts[2], out var hue))
                {
                    return false;
                }
                var (a, b) = Polar(chroma, hue);
                color = FromLinearSrgb(OklabToLinearSrgb(lightness, a, b), alpha);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Each channel becomes a 0–1 sRGB fraction through TryRgbChannel. The first bad channel fails
    /// the whole color.
    /// </summary>
    private static bool TryRgb(string r, string g, string b, double alpha, out ThemeColor color)
    {
        color = default;
        if (!TryRgbChannel(r, out var red) || !TryRgbChannel(g, out var green) || !TryRgbChannel(b, out var blue))
        {
            return false;
        }
        color = FromSrgb(red, green, blue, alpha);
        return true;
    }

    /// <summary>
    /// Hue is in degrees, and saturation and lightness are fractions. Worked example: hsl(120 100%
    /// 50%) gives h=120, s=1, l=0.5. Channel(0) has k=4, giving 0.5−0.5=0. Channel(8) has k=0,
    /// giving 0.5+0.5=1. Channel(4) has k=8, giving 0. The result is pure green.
    /// </summary>
    private static bool TryHsl(string hue, string saturation, string lightness, double alpha, out ThemeColor color)
    {
        color = default;
        if (!TryHue(hue, out var h) || !TryPercentLike(saturation, out var s) || !TryPercentLike(lightness, out var l))
        {
            return false;
        }

        // Saturation and lightness are clamped to 0–1, so out-of-range input such as 150% acts as
        // 100%.
        s = Math.Clamp(s, 0, 1);
        l = Math.Clamp(l, 0, 1);

        double Channel(double n)
        {
            var k = (n + h / 30) % 12;
            var amount = s * Math.Min(l, 1 - l);
            // The inner min/max keeps the ramp between −1 and 1.
            return l - amount * Math.Max(-1, Math.Min(Math.Min(k - 3, 9 - k), 1));
        }

        color = FromSrgb(Channel(0), Channel(8), Channel(4), alpha);
        return true;
    }

    /// <summary>
    /// Decodes each color() space to linear sRGB and then shares the final encoding step. Unknown
    /// space names return false.
    /// </summary>
    private static bool TryPredefined(string space, double c0, double c1, double c2, double alpha, out ThemeColor color)
    {
        color = default;
        double[] linear;
        switch (space)
        {
            case "srgb":
                // srgb components are already gamma-encoded, so they skip the linear round trip.
                color = FromSrgb(c0, c1, c2, alpha);
                return true;
            case "srgb-linear":
                linear = new[] { c0, c1, c2 };
                break;
            case "display-p3":
                linear = XyzD65ToLinearSrgb(Multiply(LinearP3ToXyz,
                    new[] { SrgbToLinear(c0), SrgbToLinear(c1), SrgbToLinear(c2) }));
                break;
            case "a98-rgb":
                linear = XyzD65ToLinearSrgb(Multiply(LinearA98ToXyz,
                    new[] { A98ToLinear(c0), A98ToLinear(c1), A98ToLinear(c2) }));
                break;
            case "prophoto-rgb":
                // ProPhoto is D50-based, so it needs the Bradford adaptation that the D65 spaces
                // skip.
                linear = XyzD65ToLinearSrgb(D50ToD65(Multiply(LinearProPhotoToXyzD50,
                    new[] { ProPhotoToLinear(c0), ProPhotoToLinear(c1), ProPhotoToLinear(c2) })));
                break;
            case "rec2020":
                linear = XyzD65ToLinearSrgb(Multiply(Linear2020ToXyz,
                    new[] { Rec2020ToLinear(c0), Rec2020ToLinear(c1), Rec2020ToLinear(c2) }));
                break;
            case "xyz-d65":
            // Plain "xyz" is treated as xyz-d65.
            case "xyz":
                linear = XyzD65ToLinearSrgb(new[] { c0, c1, c2 });
                break;
            case "xyz-d50":
                linear = XyzD65ToLinearSrgb(D50ToD65(new[] { c0, c1, c2 }));
                break;
            default:
                return false;
        }

        color = FromLinearSrgb(linear, alpha);
        return true;
    }

    /// <summary>
    /// Splits a token into a leading number and a trailing unit made of ASCII letters or '%'. For
    /// example, "12.5deg" gives 12.5 and "deg".
    /// </summary>
    private static bool TryNumber(string token, out double value, out string unit)
    {
        value = 0;
        var end = token.Length;
        while (end > 0 && (char.IsAsciiLetter(token[end - 1]) || token[end - 1] == '%'))
        {
            end--;
        }

        unit = token[end..];
        // end > 0 rejects a unit with no number, such as "deg". Infinity and NaN are also refused.
        return end > 0
            && double.TryParse(token[..end], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);
    }

    /// <summary>
    /// Accepts a bare number as-is, or a percentage of percentReference. For example, "50%" with
    /// reference 125 gives 62.5. Other units fail.
    /// </summary>
    private static bool TryScaled(string token, double percentReference, out double value)
    {
        value = 0;
        if (!TryNumber(token, out var number, out var unit) || unit is not ("" or "%"))
        {
            return false;
        }
        value = unit == "%" ? number / 100 * percentReference : number;
        return true;
    }

    private static bool TryUnit(string token, out double value) => TryScaled(token, 1, out value);

    /// <summary>
    /// Unlike TryScaled, a bare number is divided by 100 here too, so "50" and "50%" both give 0.5.
    /// </summary>
    private static bool TryPercentLike(string token, out double value)
    {
        value = 0;
        if (!TryNumber(token, out var number, out var unit) || unit is not ("" or "%"))
        {
            return false;
        }
        value = number / 100;
        return true;
    }

    /// <summary>
    /// "50%" and "0.5" both give 0.5. The result is clamped, so "2" gives 1. On failure, alpha is
    /// left at 1.
    /// </summary>
    private static bool TryAlpha(string token, out double alpha)
    {
        alpha = 1;
        if (!TryNumber(token, out var number, out var unit) || unit is not ("" or "%"))
        {
            return false;
        }
        alpha = Math.Clamp(unit == "%" ? number / 100 : number, 0, 1);
        return true;
    }

    /// <summary>
    /// A bare number means degrees. Other units are converted, and unknown units map to NaN and
    /// fail.
    /// </summary>
    private static bool TryHue(string token, out double degrees)
    {
        degrees = 0;
        if (!TryNumber(token, out var number, out var unit))
        {
            return false;
        }

        degrees = unit switch
        {
            "" or "deg" => number,
            "grad" => number * 0.9,
            "rad" => number * 180 / Math.PI,
            "turn" => number * 360,
            _ => double.NaN
        };
        if (double.IsNaN(degrees))
        {
            return false;
        }

        // Wraps into [0, 360) because C# % keeps the sign. For example, "-90deg" gives −90, then
        // 270, and "1.5turn" gives 540, then 180.
        degrees %= 360;
        if (degrees < 0)
        {
            degrees += 360;
        }
        return true;
    }

    /// <summary>
    /// Converts chroma and hue to rectangular a and b, with negative chroma clamped to 0. For
    /// example, chroma 10 at 90° gives a≈0 and b=10.
    /// </summary>
    private static (double A, double B) Polar(double chroma, double hueDegrees)
    {
        var radians = hueDegrees * Math.PI / 180;
        var c = Math.Max(0, chroma);
        return (c * Math.Cos(radians), c * Math.Sin(radians));
    }

    /// <summary>
    /// Passes alpha first, then r, g and b, each through ThemeColor.ToByte.
    /// </summary>
    private static ThemeColor FromSrgb(double r, double g, double b, double alpha) =>
        new(ThemeColor.ToByte(alpha), ThemeColor.ToByte(r), ThemeColor.ToByte(g), ThemeColor.ToByte(b));

    private static ThemeColor FromLinearSrgb(double[] linear, double alpha) =>
        FromSrgb(LinearToSrgb(linear[0]), LinearToSrgb(linear[1]), LinearToSrgb(linear[2]), alpha);

    /// <summary>
    /// The curve preserves sign, so negative out-of-gamut values map symmetrically instead of
    /// producing NaN from Pow.
    /// </summary>
    private static double SrgbToLinear(double c)
    {
        var abs = Math.Abs(c);
        return abs <= 0.04045 ? c / 12.92 : Math.Sign(c) * Math.Pow((abs + 0.055) / 1.055, 2.4);
    }

    private static double LinearToSrgb(double c)
    {
        var abs = Math.Abs(c);
        // The exponent is the reciprocal of SrgbToLinear's 2.4, and the piecewise split mirrors
        // that function.
        return abs > 0.0031308 ? Math.Sign(c) * (1.055 * Math.Pow(abs, 0.4166666666666667) - 0.055) : 12.92 * c;
    }

    private static double A98ToLinear(double c) => Math.Sign(c) * Math.Pow(Math.Abs(c), 2.19921875);

    private static double ProPhotoToLinear(double c)
    {
        var abs = Math.Abs(c);
        return abs <= 0.03125 ? c / 16 : Math.Sign(c) * Math.Pow(abs, 1.8);
    }

    private static double Rec2020ToLinear(double c)
    {
        const double Alpha = 1.09929682680944;
        var abs = Math.Abs(c);
        return abs < 0.08124285829863151
            ? c / 4.5
            : Math.Sign(c) * Math.Pow((abs + Alpha - 1) / Alpha, 2.2222222222222223);
    }

    /// <summary>
    /// Builds the three f values from L, a and b. Each is cubed above Epsilon and otherwise uses
    /// the linear segment with Kappa. The result is scaled by the white array.
    /// </summary>
    private static double[] LabToXyzD50(double l, double a, double b)
    {
        const double Kappa = 903.2962962962963;
        const double Epsilon = 0.008856451679035631;
        double[] white = { 0.9642956764295677, 1, 0.8251046025104602 };

        var fy = (l + 16) / 116;
        var fx = a / 500 + fy;
        var fz = fy - b / 200;
        var x = Math.Pow(fx, 3) > Epsilon ? Math.Pow(fx, 3) : (116 * fx - 16) / Kappa;
        // The Y component switches on L > 8 instead of testing fy cubed.
        var y = l > 8 ? Math.Pow((l + 16) / 116, 3) : l / Kappa;
        var z = Math.Pow(fz, 3) > Epsilon ? Math.Pow(fz, 3) : (116 * fz - 16) / Kappa;
        return new[] { x * white[0], y * white[1], z * white[2] };
    }

    /// <summary>
    /// Cubes three mixed channels and then applies a fixed 3×3 mix to reach linear sRGB.
    /// </summary>
    private static double[] OklabToLinearSrgb(double l, double a, double b)
    {
        var lc = Math.Pow(l + 0.3963377774 * a + 0.2158037573 * b, 3);
        var mc = Math.Pow(l - 0.1055613458 * a - 0.0638541728 * b, 3);
        var sc = Math.Pow(l - 0.0894841775 * a - 1.291485548 * b, 3);
        return new[]
        {
            4.0767416621 * lc - 3.3077115913 * mc + 0.2309699292 * sc,
            -1.2684380046 * lc + 2.6097574011 * mc - 0.3413193965 * sc,
            -0.0041960863 * lc - 0.7034186147 * mc + 1.707614701 * sc
        };
    }

    private static double[] D50ToD65(double[] xyz) => Multiply(BradfordD50ToD65, xyz);

    private static double[] XyzD65ToLinearSrgb(double[] xyz) => Multiply(XyzToLinearSrgb, xyz);

    /// <summary>
    /// Multiplies a row-major 3×3 matrix by a column vector. m[row, col] pairs with v[col].
    /// </summary>
    private static double[] Multiply(double[,] m, double[] v) => new[]
    {
        m[0, 0] * v[0] + m[0, 1] * v[1] + m[0, 2] * v[2],
        m[1, 0] * v[0] + m[1, 1] * v[1] + m[1, 2] * v[2],
        m[2, 0] * v[0] + m[2, 1] * v[1] + m[2, 2] * v[2]
    };

    /// <summary>
    /// All matrices are indexed [row, col] for Multiply and are only read after initialization.
    /// </summary>
    private static readonly double[,] XyzToLinearSrgb =
    {
        { 3.2409699419045226, -1.537383177570094, -0.4986107602930034 },
        { -0.9692436362808796, 1.8759675015077202, 0.04155505740717559 },
        { 0.05563007969699366, -0.20397695888897652, 1.0569715142428786 }
    };

    private static readonly double[,] LinearP3ToXyz =
    {
        { 0.4865709486482162, 0.26566769316909306, 0.1982172852343625 },
        { 0.2289745640697488, 0.6917385218365064, 0.079286914093745 },
        { 0, 0.04511338185890264, 1.043944368900976 }
    };

    private static readonly double[,] LinearA98ToXyz =
    {
        { 0.5766690429101305, 0.1855582379065463, 0.1882286462349947 },
        { 0.29734497525053605, 0.6273635662554661, 0.07529145849399788 },
        { 0.02703136138641234, 0.07068885253582723, 0.9913375368376388 }
    };

    private static readonly double[,] LinearProPhotoToXyzD50 =
    {
        { 0.7977666449006423, 0.13518129740053308, 0.0313477341283922 },
        { 0.2880748288194013, 0.711835234241873, 8.993693872564e-05 },
        { 0, 0, 0.8251046025104602 }
    };

    private static readonly double[,] Linear2020ToXyz =
    {
        { 0.6369580483012914, 0.14461690358620832, 0.1688809751641721 },
        { 0.2627002120112671, 0.6779980715188708, 0.05930171646986196 },
        { 0, 0.028072693049087428, 1.060985057710791 }
    };

    /// <summary>
    /// Used by D50ToD65 for the Lab, LCH, ProPhoto and xyz-d50 paths.
    /// </summary>
    private static readonly double[,] BradfordD50ToD65 =
    {
        { 0.9554734527042182, -0.023098536874261423, 0.0632593086610217 },
        { -0.028369706963208136, 1.0099954580058226, 0.021041398966943008 },
        { 0.012314001688319899, -0.020507696433477912, 1.3303659366080753 }
    };

    /// <summary>
    /// A percentage divides by 100 and a bare number by 255. For example, "50%" gives 0.5 and "255"
    /// gives 1. No clamping happens here.
    /// </summary>
    internal static bool TryRgbChannel(string token, out double value)
    {
        value = 0;
        if (!TryNumber(token, out var number, out var unit) || unit is not ("" or "%"))
        {
            return false;
        }
        value = unit == "%" ? number / 100 : number / 255;
        return true;
    }
}

/// <summary>
/// Immutable appearance state (accent and background) for the current user.
/// </summary>
public sealed record GatewayAppearancePreferences(string? Accent, BackgroundPreference? Background = null)
{
    /// <summary>
    /// Method name and the preference key sent to the gateway. "theme" is the accent value that is
    /// kept as-is.
    /// </summary>
    public const string Method = "users.prefs.get";
    public const string AccentKey = "ui.accent";
    public const string ThemeAccent = "theme";
    /// <summary>
    /// Asks for the accent and background keys that TryParse later reads from entries.
    /// </summary>
    public static object Request { get; } = new
    {
        keys = new[] { AccentKey, "ui.background" }
    };

    /// <summary>
    /// Only a #rrggbb accent yields a color. The "theme" value and anything else give null.
    /// </summary>
    public ThemeColor? AccentColor => Accent is not null && s_hex.IsMatch(Accent)
        ? ThemeColor.FromHex(Accent)
        : null;

    /// <summary>
    /// Succeeds only for an object whose status string reads "ok" and that has an entries object.
    /// On failure, preferences holds two nulls.
    /// </summary>
    public static bool TryParse(System.Text.Json.JsonElement result, out GatewayAppearancePreferences preferences)
    {
        preferences = new(null, null);
        if (result.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !result.TryGetProperty("status", out var status) ||
            status.ValueKind != System.Text.Json.JsonValueKind.String ||
            GatewayThemeProtocol.ReadString(status) != "ok" ||
            !result.TryGetProperty("entries", out var entries) ||
            entries.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return false;
        }

        // A missing or unparseable background becomes null without failing the whole reply.
        var background = entries.TryGetProperty("ui.background", out var backgroundElement)
            && BackgroundPreference.TryParse(backgroundElement, out var parsedBackground)
                ? parsedBackground
                : null;
        preferences = new GatewayAppearancePreferences(NormalizeAccent(entries), background);
        return true;
    }

    /// <summary>
    /// Lowercases valid six-digit hex. For example, "#FF8800" becomes "#ff8800", while "#fff" and
    /// "red" become null.
    /// </summary>
    public static string? NormalizeHex(string? value) =>
        value is not null && s_hex.IsMatch(value) ? value.ToLowerInvariant() : null;

    private static string? NormalizeAccent(System.Text.Json.JsonElement entries)
    {
        if (!entries.TryGetProperty(AccentKey, out var element) ||
            element.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }
        var value = GatewayThemeProtocol.ReadString(element);
        // "theme" survives unchanged. Any other non-hex string is dropped to null.
        return value == ThemeAccent ? ThemeAccent : NormalizeHex(value);
    }

    /// <summary>
    /// \z anchors at the true end, so a trailing newline does not match. Matching ignores case.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex s_hex = new(
        @"^#[0-9a-f]{6}\z",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}

/// <summary>
/// Locally generated accent variant of a gateway theme.
/// </summary>
public static class ThemeAccent
{
    /// <summary>
    /// Rewrites only the palettes that exist. A null Light or Dark stays null.
    /// </summary>
    public static ResolvedTheme Apply(ResolvedTheme theme, ThemeColor accent) => theme with
    {
        Light = theme.Light is null ? null : Apply(theme.Light, accent),
        Dark = theme.Dark is null ? null : Apply(theme.Dark, accent)
    };

    private static ResolvedThemePalette Apply(ResolvedThemePalette palette, ThemeColor color)
    {
        // Forces the accent fully opaque, so the luminance test and the derived colors ignore the
        // input alpha.
        var accent = color with { A = 255 };
        // Black text goes on accents with relative luminance above 0.179, and white text on the
        // rest.
        var foreground = accent.RelativeLuminance > 0.179 ? ThemeColor.Black : ThemeColor.White;
        return palette with
        {
            Accent = accent,
            HasPersonalAccent = true,
            Ring = accent,
            Primary = accent,
            AccentForeground = foreground,
            PrimaryForeground = foreground,
            AccentHover = accent.Mix(ThemeColor.White, 0.82),
            AccentSubtle = accent.WithAlpha(0.16)
        };
    }
}
