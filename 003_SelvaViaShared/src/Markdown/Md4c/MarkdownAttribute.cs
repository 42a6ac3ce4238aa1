namespace SelvaVia.Shared.Markdown.Md4c;

/// <summary>
/// Flattened attribute text plus per-substring types and offsets.
/// <see cref="Simple"/> builds one default-typed substring spanning the whole text.
/// </summary>
public readonly struct MarkdownAttribute
{
    public MarkdownAttribute(
        string text,
        MarkdownTextType[] substrTypes,
        int[] substrOffsets)
    {
        Text = text;
        SubstrTypes = substrTypes;
        SubstrOffsets = substrOffsets;
    }

    public readonly string Text;
    public readonly MarkdownTextType[] SubstrTypes;
    public readonly int[] SubstrOffsets;

    public static MarkdownAttribute Simple(string text)
    {
        if (text == null)
        {
            // A null text yields the default value, whose fields are all null.
            return default;
        }
        // Offsets hold one more entry than types: substring i spans offsets i to i+1, so "abc"
        // gives one default type and offsets 0 and 3.
        return new MarkdownAttribute(text, new MarkdownTextType[1], new[] { 0, text.Length });
    }
}
