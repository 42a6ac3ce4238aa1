namespace SelvaVia.Shared.Markdown.Md4c;

/// <summary>How a link reaches the AST.</summary>
internal enum MdLinkFlattening
{
    /// <summary>Only the link's label is kept; the destination is dropped.</summary>
    DisplayOnly
}

/// <summary>
/// A parsed chat message. <see cref="IsFallback"/> marks input the parser gave up on; its only
/// block is the raw text.
/// </summary>
internal sealed record ChatMarkdownDocument(IReadOnlyList<MdBlock> Blocks, bool IsFallback);

internal abstract record MdBlock;

internal sealed record MdHeading(IReadOnlyList<MdInline> Inlines) : MdBlock;

internal sealed record MdParagraph(IReadOnlyList<MdInline> Inlines) : MdBlock;

internal sealed record MdBlockQuote(IReadOnlyList<MdBlock> Children) : MdBlock;

internal sealed record MdList(IReadOnlyList<MdListItem> Items) : MdBlock;

internal sealed record MdListItem(IReadOnlyList<MdBlock> Children);

internal sealed record MdTable(IReadOnlyList<MdTableRow> HeaderRows, IReadOnlyList<MdTableRow> BodyRows) : MdBlock;

internal sealed record MdTableRow(IReadOnlyList<MdTableCell> Cells);

internal sealed record MdTableCell(IReadOnlyList<MdInline> Inlines);

internal sealed record MdCodeBlock(string Text) : MdBlock;

internal sealed record MdThematicBreak : MdBlock;

/// <summary>Text kept as written, such as an HTML block.</summary>
internal sealed record MdRawTextBlock(string Text) : MdBlock;

internal abstract record MdInline;

internal sealed record MdInlineText(string Text, bool IsCode) : MdInline;

internal sealed record MdInlineLineBreak : MdInline;
