/*
 * Adapts Markdig's parsed tree to md4c-style callbacks. Parse builds or reuses a Markdig pipeline
 * for the flag set, parses the text and hands the tree to a Walker. The Walker visits blocks and
 * then inlines depth first, bracketing each with enter and leave callbacks and reporting text in
 * between. Every callback returns an int, and the first non-zero value stops the walk at once and
 * becomes Parse's result, so blocks still open never get their leave callback. Literal text is
 * passed as a slice of the source string when it matches the source exactly, otherwise as
 * Markdig's own copy.
 */
using System.Collections.Concurrent;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Parsers;
using Markdig.Parsers.Inlines;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace SelvaVia.Shared.Markdown.Md4c;

/// <summary>
/// The md4c push interface: the document is reported as nested enter/leave block and span
/// callbacks with text in between. CommonMark parsing is done by Markdig; this walks its tree.
/// </summary>
internal static class Md4cParser
{
    /// <summary>
    /// One pipeline per flag combination, shared by concurrent calls. Under a race, GetOrAdd may
    /// build a pipeline twice but keeps only one.
    /// </summary>
    private static readonly ConcurrentDictionary<MarkdownParserFlags, MarkdownPipeline> s_pipelines = new();

    /// <returns>0 on success, a callback's non-zero value when it aborted, or -1 when the input could not be parsed.</returns>
    public static int Parse(
        string text,
        MarkdownParserFlags flags,
        MarkdownBlockCallback enterBlock,
        MarkdownBlockCallback leaveBlock,
        MarkdownSpanCallback enterSpan,
        MarkdownSpanCallback leaveSpan,
        MarkdownTextCallback textCallback,
        Action<string>? debugLog)
    {
        ArgumentNullException.ThrowIfNull(text);
        MarkdownDocument document;
        try
        {
            // Only these three exception types become -1; any other exception propagates to the
            // caller.
            document = Markdig.Markdown.Parse(text, s_pipelines.GetOrAdd(flags, CreatePipeline));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InsufficientExecutionStackException)
        {
            debugLog?.Invoke(ex.Message);
            return -1;
        }
        Walker walker = new(text, enterBlock, leaveBlock, enterSpan, leaveSpan, textCallback);
        return walker.Container(MarkdownBlockType.Doc, null, document);
    }

    private static MarkdownPipeline CreatePipeline(MarkdownParserFlags flags)
    {
        // Precise source locations make each literal's Span usable by SourceSlice.
        MarkdownPipelineBuilder builder = new MarkdownPipelineBuilder().UsePreciseSourceLocation();
        if ((flags & MarkdownParserFlags.Tables) != 0)
        {
            builder.UsePipeTables();
        }
        if ((flags & MarkdownParserFlags.Strikethrough) != 0)
        {
            builder.UseEmphasisExtras(Markdig.Extensions.EmphasisExtras.EmphasisExtraOptions.Strikethrough);
        }
        if ((flags & MarkdownParserFlags.NoHtmlBlocks) != 0)
        {
            // Without the HTML block parser, such input is parsed as ordinary paragraphs instead.
            builder.BlockParsers.TryRemove<HtmlBlockParser>();
        }
        // This flag only turns off HTML parsing in the autolink parser, and only when that parser
        // is in the pipeline.
        if ((flags & MarkdownParserFlags.NoHtmlSpans) != 0 && builder.InlineParsers.Find<AutolinkInlineParser>() is { } autolinks)
        {
            autolinks.Options.EnableHtmlParsing = false;
        }
        return builder.Build();
    }

    private sealed class Walker(
        string source,
        MarkdownBlockCallback enterBlock,
        MarkdownBlockCallback leaveBlock,
        MarkdownSpanCallback enterSpan,
        MarkdownSpanCallback leaveSpan,
        MarkdownTextCallback text)
    {
        public int Container(MarkdownBlockType type, object? detail, ContainerBlock container)
            => Pair(type, detail, () => Children(container));

        /// <summary>
        /// Case order matters. Specific types come before the ContainerBlock and LeafBlock
        /// catch-alls, and Table is itself a ContainerBlock, so it must be matched first.
        /// </summary>
        private int Block(Block block)
        {
            switch (block)
            {
                case HeadingBlock heading:
                    return Leaf(MarkdownBlockType.Heading, new MarkdownHeadingDetail(heading.Level), heading.Inline);
                case ParagraphBlock paragraph:
                    return Leaf(MarkdownBlockType.Paragraph, null, paragraph.Inline);
                case QuoteBlock quote:
                    return Container(MarkdownBlockType.Quote, null, quote);
                case ListBlock list:
                    return Container(list.IsOrdered ? MarkdownBlockType.OrderedList : MarkdownBlockType.UnorderedList, null, list);
                case ListItemBlock item:
                    return Container(MarkdownBlockType.ListItem, null, item);
                case ThematicBreakBlock:
                    return Pair(MarkdownBlockType.Hr, null, () => 0);
                // Indented code blocks are not fenced, so they report an empty info string and
                // '\0' as the fence character.
                case CodeBlock code:
                {
                    MarkdownCodeBlockDetail detail = new(
                        MarkdownAttribute.Simple((code as FencedCodeBlock)?.Info ?? ""),
                        (code as FencedCodeBlock)?.FencedChar ?? '\0');
                    return Pair(MarkdownBlockType.CodeBlock, detail, () => Lines(MarkdownTextType.Code, code));
                }
                case HtmlBlock html:
                    return Pair(MarkdownBlockType.Html, null, () => Lines(MarkdownTextType.Html, html));
                case Table table:
                    return Table(table);
                // Link definitions and blank lines produce no callbacks.
                case LinkReferenceDefinitionGroup or LinkReferenceDefinition or BlankLineBlock:
                    return 0;
                case ContainerBlock other:
                    return Children(other);
                case LeafBlock { Inline: { } inline }:
                    return Inlines(inline);
                default:
                    return 0;
            }
        }

        private int Children(ContainerBlock container)
        {
            foreach (Block child in container)
            {
                // Stops at the first child that returns non-zero, and passes that value up.
                if (Block(child) is var result and not 0) return result;
            }
            return 0;
        }

        private int Leaf(MarkdownBlockType type, object? detail, ContainerInline? inline)
            => Pair(type, detail, () => inline is null ? 0 : Inlines(inline));

        /// <summary>
        /// Leave fires only when both enter and body returned 0. A non-zero enter skips the body
        /// and the leave.
        /// </summary>
        private int Pair(MarkdownBlockType type, object? detail, Func<int> body)
        {
            int result = enterBlock(type, detail);
            if (result == 0) result = body();
            return result != 0 ? result : leaveBlock(type, detail);
        }

        /// <summary>
        /// Each stored line is followed by its own "\n". Two lines "a" and "b" give "a", "\n", "b",
        /// "\n". Iteration is bounded by Count, not by the length of the backing array.
        /// </summary>
        private int Lines(MarkdownTextType type, LeafBlock block)
        {
            for (int index = 0; index < block.Lines.Count; index++)
            {
                var line = block.Lines.Lines[index].Slice;
                if (line.Text is null) continue;
                int result = text(type, line.AsSpan());
                if (result == 0) result = text(type, "\n");
                if (result != 0) return result;
            }
            return 0;
        }

        /// <summary>
        /// The head is reported before the body, and the body is skipped if the head aborted.
        /// </summary>
        private int Table(Table table)
            => Pair(MarkdownBlockType.Table, null, () =>
                TableSection(table, header: true) is var result and not 0 ? result : TableSection(table, header: false));

        /// <summary>The header or body rows in their section; a section with no rows is not reported.</summary>
        private int TableSection(Table table, bool header)
        {
            // All header rows are reported before any body rows, whatever their order in the row
            // list.
            var rows = table.OfType<TableRow>().Where(row => row.IsHeader == header).ToList();
            if (rows.Count == 0) return 0;
            return Pair(header ? MarkdownBlockType.TableHead : MarkdownBlockType.TableBody, null, () =>
            {
                foreach (TableRow row in rows)
                {
                    if (Pair(MarkdownBlockType.TableRow, null, () => TableCells(row, header)) is var result and not 0) return result;
                }
                return 0;
            });
        }

        private int TableCells(TableRow row, bool header)
        {
            MarkdownBlockType cellType = header ? MarkdownBlockType.TableHeaderCell : MarkdownBlockType.TableCell;
            foreach (TableCell cell in row.OfType<TableCell>())
            {
                if (Pair(cellType, null, () => CellContent(cell)) is var result and not 0) return result;
            }
            return 0;
        }

        /// <summary>Cell text is reported directly in the cell, with no paragraph around it.</summary>
        private int CellContent(TableCell cell)
        {
            // Leaf blocks in a cell contribute only their inlines; any other block is walked as
            // usual.
            foreach (Block block in cell)
            {
                int result = block is LeafBlock { Inline: { } inline } ? Inlines(inline) : Block(block);
                if (result != 0) return result;
            }
            return 0;
        }

        private int Inlines(ContainerInline container)
        {
            for (Inline? inline = container.FirstChild; inline != null; inline = inline.NextSibling)
            {
                if (Inline(inline) is var result and not 0) return result;
            }
            return 0;
        }

        private int Inline(Inline inline)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    // Empty literals produce no callback.
                    return literal.Content.IsEmpty ? 0 : text(MarkdownTextType.Normal, SourceSlice(literal));
                case CodeInline code:
                    return Span(MarkdownSpanType.Code, null, () => text(MarkdownTextType.Code, code.Content));
                case LineBreakInline lineBreak:
                    // Hard and soft breaks both send "\n"; only the text type tells them apart.
                    return text(lineBreak.IsHard ? MarkdownTextType.Break : MarkdownTextType.SoftBreak, "\n");
                case HtmlEntityInline entity:
                    // The entity is passed as written in the source, and decoding is left to the
                    // callback.
                    return text(MarkdownTextType.Entity, entity.Original.AsSpan());
                case HtmlInline html:
                    return text(MarkdownTextType.Html, html.Tag);
                case AutolinkInline autolink:
                    // Email autolinks get "mailto:" prepended in the link detail only; the
                    // displayed text stays the bare address.
                    return Span(MarkdownSpanType.Link,
                        new MarkdownLinkDetail(MarkdownAttribute.Simple(autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url), default),
                        () => text(MarkdownTextType.Normal, autolink.Url));
                // An image is also a LinkInline, so it must be matched before the general link
                // case.
                case LinkInline { IsImage: true } image:
                    return Span(MarkdownSpanType.Image,
                        new MarkdownImageDetail(MarkdownAttribute.Simple(image.Url ?? ""), MarkdownAttribute.Simple(image.Title ?? "")),
                        () => Inlines(image));
                case LinkInline link:
                    return Span(MarkdownSpanType.Link,
                        new MarkdownLinkDetail(MarkdownAttribute.Simple(link.Url ?? ""), MarkdownAttribute.Simple(link.Title ?? "")),
                        () => Inlines(link));
                case EmphasisInline emphasis:
                    // A '~' delimiter means strikethrough. Otherwise two or more delimiters mean
                    // strong, so "**x**" is Strong and "*x*" is Emphasis.
                    MarkdownSpanType type = emphasis.DelimiterChar == '~' ? MarkdownSpanType.Strikethrough
                        : emphasis.DelimiterCount >= 2 ? MarkdownSpanType.Strong : MarkdownSpanType.Emphasis;
                    return Span(type, null, () => Inlines(emphasis));
                case ContainerInline other:
                    return Inlines(other);
                default:
                    return 0;
            }
        }

        private int Span(MarkdownSpanType type, object? detail, Func<int> body)
        {
            int result = enterSpan(type, detail);
            if (result == 0) result = body();
            return result != 0 ? result : leaveSpan(type, detail);
        }

        /// <summary>
        /// The literal as a slice of the source when the source holds it verbatim at its recorded
        /// position; escapes and joined lines fall back to the parser's own copy.
        /// </summary>
        private ReadOnlySpan<char> SourceSlice(LiteralInline literal)
        {
            // When the content already points into the source string, it is returned as is.
            ReadOnlySpan<char> content = literal.Content.AsSpan();
            if (ReferenceEquals(literal.Content.Text, source))
            {
                return content;
            }
            int start = literal.Span.Start;
            // The source slice is used only if it lies within bounds and holds the same
            // characters. For example, start 4 with content length 3 in a 6-character source fails
            // the bounds test, so the parser's copy is returned.
            return start >= 0 && start + content.Length <= source.Length && source.AsSpan(start, content.Length).SequenceEqual(content)
                ? source.AsSpan(start, content.Length)
                : content;
        }
    }
}
