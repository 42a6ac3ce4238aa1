using System.Globalization;

namespace SelvaVia.Shared.Themes;

/// <summary>
/// An sRGB color with alpha, as byte channels, so what is compared and what travels back to a
/// client lose nothing in the conversion. Hex reads the web's shorthand too (<c>#rgb</c> /
/// <c>#rgba</c>) because that is how a hand will write one.
/// </summary>
public readonly record struct ThemeColor(byte A, byte R, byte G, byte B)
{
    /// <summary>See-through.</summary>
    public static ThemeColor Transparent { get; } = new(0, 0, 0, 0);

    /// <summary>Opaque black.</summary>
    public static ThemeColor Black { get; } = new(255, 0, 0, 0);

    /// <summary>Opaque white.</summary>
    public static ThemeColor White { get; } = new(255, 255, 255, 255);

    /// <summary>Reads a hex color.</summary>
    /// <exception cref="FormatException"><paramref name="hex" /> is not a hex color.</exception>
    public static ThemeColor FromHex(string hex) =>
        TryFromHex(hex, out var color)
            ? color
            : throw new FormatException($"'{hex}' is not a hex color.");

    /// <summary>Reads a hex color, if it is one.</summary>
    public static bool TryFromHex(string? hex, out ThemeColor color)
    {
        color = default;
        // A null or empty string, or one without a leading '#', is not a color.
        if (string.IsNullOrEmpty(hex) || hex[0] != '#')
        {
            return false;
        }

        var digits = hex.AsSpan(1);
        // Only 3, 4, 6 or 8 digits are accepted. 5 or 7 digits are rejected rather than padded.
        if (digits.Length is not (3 or 4 or 6 or 8))
        {
            return false;
        }
        foreach (var digit in digits)
        {
            // IsAsciiHexDigit rejects non-ASCII digits, which keeps the parses below from ever
            // throwing.
            if (!char.IsAsciiHexDigit(digit))
            {
                return false;
            }
        }

        // The shorthand doubles each digit: #abc is #aabbcc, #1234 is #11223344.
        var wide = digits.Length is 3 or 4;
        // In shorthand each digit is one byte, while in the full form each pair is one byte.
        // Either way there are 3 or 4 bytes.
        var bytes = new byte[wide ? digits.Length : digits.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            // Multiplying by 17 doubles a hex digit: 0xa * 17 = 170 = 0xaa, and 0xf * 17 = 255.
            bytes[i] = wide
                ? (byte)(int.Parse(digits.Slice(i, 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture) * 17)
                : byte.Parse(digits.Slice(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        // Alpha comes last in the text (#rrggbbaa) but first in the struct. Without it the color
        // is opaque.
        color = new ThemeColor(
            bytes.Length == 4 ? bytes[3] : (byte)255,
            bytes[0], bytes[1], bytes[2]);
        return true;
    }

    /// <summary><c>#rrggbb</c> — or <c>#rrggbbaa</c> when translucent, so nothing is quietly dropped.</summary>
    public string ToHex() => A == 0xff
        ? FormattableString.Invariant($"#{R:x2}{G:x2}{B:x2}")
        : FormattableString.Invariant($"#{R:x2}{G:x2}{B:x2}{A:x2}");

    /// <inheritdoc />
    public override string ToString() => ToHex();

    /// <summary>The same color with its opacity scaled by <paramref name="opacity"/>.</summary>
    public ThemeColor WithAlpha(double opacity) =>
        this with { A = ToByte(A / 255d * Math.Clamp(opacity, 0, 1)) };

    /// <summary>
    /// This color blended with another at <paramref name="weightOfThis"/>, each channel weighted
    /// by its own color's alpha. When the blended alpha is zero, the result is
    /// <see cref="Transparent"/>.
    /// </summary>
    /// <param name="other">The other color.</param>
    /// <param name="weightOfThis">How strongly this color shows, 0–1, before its own alpha is taken.</param>
    public ThemeColor Mix(ThemeColor other, double weightOfThis)
    {
        // A weight of 1 yields this color and 0 yields the other.
        var mix = Math.Clamp(weightOfThis, 0, 1);
        var a1 = A / 255d;
        var a2 = other.A / 255d;

        // Channels are averaged premultiplied by alpha and then divided back out. Opaque red mixed
        // 0.5 with Transparent gives alpha 0.5 but red stays 255, not darkened toward black.
        var alpha = a1 * mix + a2 * (1 - mix);
        // This happens only when both weighted alphas are zero. Returning here also avoids
        // dividing by zero below.
        if (alpha <= 0)
        {
            return Transparent;
        }

        byte Channel(byte c1, byte c2) =>
            ToByte((c1 / 255d * a1 * mix + c2 / 255d * a2 * (1 - mix)) / alpha);

        return new ThemeColor(
            A: ToByte(alpha),
            R: Channel(R, other.R),
            G: Channel(G, other.G),
            B: Channel(B, other.B));
    }

    /// <summary>
    /// This color flattened against a background taken as fully opaque — a surface and the text
    /// on it are two of the pairs a theme's contrast floors are measured between.
    /// </summary>
    public ThemeColor Over(ThemeColor background)
    {
        // The background's own alpha is ignored, and the result is always opaque.
        var alpha = A / 255d;
        // Example: white at A = 51 (0.2) over black gives 255 * 0.2 = 51 per channel.
        byte Channel(byte fg, byte bg) => ToByte((fg * alpha + bg * (1 - alpha)) / 255d);

        return new ThemeColor(
            A: 255,
            R: Channel(R, background.R),
            G: Channel(G, background.G),
            B: Channel(B, background.B));
    }

    /// <summary>
    /// Relative luminance, 0 (black) to 1 (white) — what contrast is measured between, so a theme's
    /// minimum-contrast floor means the same thing here, in a test, and wherever else it is read.
    /// </summary>
    public double RelativeLuminance
    {
        get
        {
            static double Linear(byte channel)
            {
                var c = channel / 255d;
                // This is the sRGB decoding curve. Below the 0.04045 threshold it is linear, above
                // it a 2.4 power.
                return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }

            // The weights sum to 1, so white gives 1 and black gives 0. Green dominates.
            return 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);
        }
    }

    /// <summary>
    /// Clamping first makes out-of-range inputs saturate at 0 or 255. Halves round away from zero,
    /// so 127.5 becomes 128.
    /// </summary>
    internal static byte ToByte(double unit) => (byte)Math.Round(Math.Clamp(unit, 0, 1) * 255, MidpointRounding.AwayFromZero);
}
