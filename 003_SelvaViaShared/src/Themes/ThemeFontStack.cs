using System.Collections.Immutable;

namespace SelvaVia.Shared.Themes;

/// <summary>
/// An ordered family list, most preferred first — which is how CSS says <c>font-family</c>. Each
/// client maps names to its own typefaces, so families that are not available simply fail to
/// match and the rest of the stack is tried.
/// </summary>
public sealed record ThemeFontStack(ImmutableArray<string> Families)
{
    /// <summary>The family the client should ask for first (empty for an empty stack).</summary>
    public string Primary => Families.IsDefaultOrEmpty ? "" : Families[0];

    /// <summary>Reads a CSS <c>font-family</c> value: comma-separated, optionally quoted names.</summary>
    public static ThemeFontStack Parse(string? css)
    {
        // Null, empty or whitespace-only input yields an empty stack whose Primary is "".
        var families = ImmutableArray.CreateBuilder<string>();
        if (!string.IsNullOrWhiteSpace(css))
        {
            var current = new System.Text.StringBuilder();
            // '\0' marks being outside any quote.
            var quote = '\0';
            foreach (var c in css)
            {
                if (quote != '\0')
                {
                    // Only the same kind of quote closes, so 'O"Neil' keeps its double quote.
                    // Commas inside quotes stay in the name: "A, B", serif gives two families.
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                    else
                    {
                        current.Append(c);
                    }
                    continue;
                }
                // Quote characters are dropped, not kept. An unterminated quote runs to the end of
                // the input.
                if (c is '"' or '\'')
                {
                    quote = c;
                }
                else if (c == ',')
                {
                    Flush(current, families);
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last family has no trailing comma, so it is flushed here.
            Flush(current, families);
        }
        return new ThemeFontStack(families.ToImmutable());
    }

    private static void Flush(System.Text.StringBuilder current, ImmutableArray<string>.Builder families)
    {
        // Runs of whitespace collapse to single spaces and the ends are trimmed: "  Open   Sans "
        // becomes "Open Sans". Entries left empty, as from ",,", are skipped.
        var family = string.Join(' ', current.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (family.Length > 0)
        {
            families.Add(family);
        }
        current.Clear();
    }

    /// <inheritdoc />
    public bool Equals(ThemeFontStack? other) => other is not null
        && Families.SequenceEqual(other.Families, StringComparer.Ordinal);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Combined in order with ordinal hashes to agree with the ordinal, order-sensitive Equals.
        // An empty stack hashes to 0.
        var hash = 0;
        foreach (var family in Families)
        {
            hash = HashCode.Combine(hash, StringComparer.Ordinal.GetHashCode(family));
        }
        return hash;
    }

    /// <inheritdoc />
    public override string ToString() => string.Join(", ", Families);
}
