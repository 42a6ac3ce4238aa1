namespace SelvaVia.Shared.Markdown.Md4c;

public enum MarkdownBlockType
{
    Doc,
    Quote,
    UnorderedList,
    OrderedList,
    ListItem,
    Hr,
    Heading,
    CodeBlock,
    Html,
    Paragraph,
    Table,
    TableHead,
    TableBody,
    TableRow,
    TableHeaderCell,
    TableCell
}

public enum MarkdownSpanType
{
    Emphasis,
    Strong,
    Link,
    Image,
    Code,
    Strikethrough
}

public enum MarkdownTextType
{
    Normal,
    NullChar,
    Break,
    SoftBreak,
    Entity,
    Code,
    Html
}

[Flags]
public enum MarkdownParserFlags
{
    None = 0,
    NoHtmlBlocks = 0x0020,
    NoHtmlSpans = 0x0040,
    NoHtml = NoHtmlBlocks | NoHtmlSpans,
    Tables = 0x0100,
    Strikethrough = 0x0200
}

/// <summary>Returning non-zero from a callback aborts the parse with that value.</summary>
internal delegate int MarkdownBlockCallback(MarkdownBlockType type, object? detail);

internal delegate int MarkdownSpanCallback(MarkdownSpanType type, object? detail);

/// <summary>
/// Normal text is a slice of the parsed string wherever the source holds it verbatim, so callers
/// can recover its offset.
/// </summary>
internal delegate int MarkdownTextCallback(MarkdownTextType type, ReadOnlySpan<char> text);

internal sealed record MarkdownHeadingDetail(int Level);

internal sealed record MarkdownCodeBlockDetail(MarkdownAttribute Info, char FenceChar);

internal sealed record MarkdownLinkDetail(MarkdownAttribute Href, MarkdownAttribute Title);

internal sealed record MarkdownImageDetail(MarkdownAttribute Src, MarkdownAttribute Title);
