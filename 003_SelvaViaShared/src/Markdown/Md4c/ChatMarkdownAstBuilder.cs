/*
 * Turns the callback stream of Md4cParser into a tree of chat Markdown blocks and inlines. Build
 * runs one parse with a fresh Session, whose stack of frames mirrors the open blocks. Entering a
 * block pushes a frame; leaving one pops it and turns its collected content into a child of the
 * frame below. The Doc frame's blocks become the result. Spans get no frames: links, emphasis and
 * strikethrough only let their text flow into the enclosing block. If the parse returns non-zero
 * or never leaves Doc, the whole input becomes one raw text block with the flag set to true.
 */
using System.Net;
using System.Text;

namespace SelvaVia.Shared.Markdown.Md4c;

/// <summary>
/// Builds the chat Markdown AST from the parser's enter/leave callbacks: tables and
/// strikethrough on, images as <c>[Image: alt]</c> text, soft breaks as spaces, entities
/// decoded, inline HTML dropped.
/// </summary>
internal sealed class ChatMarkdownAstBuilder(MdLinkFlattening flattening)
{
    /// <summary>
    /// No HTML flags are set, so HTML blocks are still parsed and kept as raw text, while inline
    /// HTML is emptied in Text.
    /// </summary>
    private const MarkdownParserFlags Flags = MarkdownParserFlags.Tables | MarkdownParserFlags.Strikethrough;

    public MdLinkFlattening Flattening { get; } = flattening;

    /// <summary>
    /// Each call gets its own Session, so Build calls share no parse state.
    /// </summary>
    public ChatMarkdownDocument Build(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        Session session = new();
        int result = Md4cParser.Parse(markdown, Flags, session.EnterBlock, session.LeaveBlock, session.EnterSpan, session.LeaveSpan, session.Text, null);
        // For example, a parse returning -1 yields a document holding only the original markdown
        // as one MdRawTextBlock.
        return result == 0 && session.Document is { } blocks
            ? new ChatMarkdownDocument(blocks, false)
            : new ChatMarkdownDocument([new MdRawTextBlock(markdown)], true);
    }

    /// <summary>
    /// One frame per open block. Only the lists that fit its type are filled: a Table frame fills
    /// the row lists, a row frame fills Cells, and a code or HTML block fills Raw.
    /// </summary>
    private sealed class Frame(MarkdownBlockType type)
    {
        public MarkdownBlockType Type { get; } = type;
        public List<MdBlock> Blocks { get; } = new();
        public List<MdInline> Inlines { get; } = new();
        public List<MdListItem> Items { get; } = new();
        public List<MdTableRow> HeaderRows { get; } = new();
        public List<MdTableRow> BodyRows { get; } = new();
        public List<MdTableCell> Cells { get; } = new();
        public StringBuilder Raw { get; } = new();
        /// <summary>
        /// Table head and body get no frames of their own, so this flag on the Table frame tells
        /// each finished row which list it joins.
        /// </summary>
        public bool InHead { get; set; }
    }

    private sealed class Session
    {
        private readonly Stack<Frame> _frames = new();
        private StringBuilder? _imageAlt;
        private int _imageDepth;
        private int _codeSpans;

        public IReadOnlyList<MdBlock>? Document { get; private set; }

        public int EnterBlock(MarkdownBlockType type, object? detail)
        {
            // The head or body is recorded on the Table frame already on top of the stack instead
            // of being pushed.
            if (type is MarkdownBlockType.TableHead or MarkdownBlockType.TableBody)
            {
                _frames.Peek().InHead = type == MarkdownBlockType.TableHead;
                return 0;
            }
            _frames.Push(new Frame(type));
            return 0;
        }

        public int LeaveBlock(MarkdownBlockType type, object? detail)
        {
            if (type is MarkdownBlockType.TableHead or MarkdownBlockType.TableBody)
            {
                return 0;
            }
            // Doc is the outermost frame, so it has no parent and its blocks become the result.
            Frame frame = _frames.Pop();
            if (type == MarkdownBlockType.Doc)
            {
                Document = frame.Blocks;
                return 0;
            }
            // Every block other than Doc is reported inside Doc, so a parent frame is always
            // present here.
            Frame parent = _frames.Peek();
            switch (type)
            {
                case MarkdownBlockType.ListItem:
                    parent.Items.Add(new MdListItem(frame.Blocks));
                    break;
                case MarkdownBlockType.TableRow:
                    (parent.InHead ? parent.HeaderRows : parent.BodyRows).Add(new MdTableRow(frame.Cells));
                    break;
                // Cells take inlines directly, because the walker reports cell text with no
                // paragraph around it.
                case MarkdownBlockType.TableHeaderCell or MarkdownBlockType.TableCell:
                    parent.Cells.Add(new MdTableCell(frame.Inlines));
                    break;
                default:
                    AddBlock(parent, frame);
                    break;
            }
            return 0;
        }

        private static void AddBlock(Frame parent, Frame frame)
        {
            // Block types with no mapping are dropped together with everything collected inside
            // them.
            MdBlock? block = frame.Type switch
            {
                MarkdownBlockType.Heading => new MdHeading(frame.Inlines),
                MarkdownBlockType.Paragraph => new MdParagraph(frame.Inlines),
                MarkdownBlockType.Quote => new MdBlockQuote(frame.Blocks),
                MarkdownBlockType.UnorderedList or MarkdownBlockType.OrderedList => new MdList(frame.Items),
                MarkdownBlockType.Table => new MdTable(frame.HeaderRows, frame.BodyRows),
                MarkdownBlockType.CodeBlock => new MdCodeBlock(frame.Raw.ToString()),
                MarkdownBlockType.Hr => new MdThematicBreak(),
                MarkdownBlockType.Html => new MdRawTextBlock(frame.Raw.ToString()),
                _ => null,
            };
            if (block != null)
            {
                parent.Blocks.Add(block);
            }
        }

        public int EnterSpan(MarkdownSpanType type, object? detail)
        {
            // Only the outermost image opens the alt buffer. Text of nested images goes into the
            // same buffer, and only the outermost image emits it.
            if (type == MarkdownSpanType.Image && _imageDepth++ == 0)
            {
                _imageAlt = new StringBuilder();
            }
            else if (type == MarkdownSpanType.Code)
            {
                _codeSpans++;
            }
            return 0;
        }

        public int LeaveSpan(MarkdownSpanType type, object? detail)
        {
            // Trimmed alt text decides the form: "![ cat ](x)" gives "[Image: cat]", and an empty
            // alt gives "[Image]".
            if (type == MarkdownSpanType.Image && --_imageDepth == 0)
            {
                string alt = _imageAlt!.ToString().Trim();
                _imageAlt = null;
                AppendText(alt.Length == 0 ? "[Image]" : $"[Image: {alt}]", isCode: false);
            }
            else if (type == MarkdownSpanType.Code)
            {
                _codeSpans--;
            }
            return 0;
        }

        /// <summary>
        /// Text inside code and HTML blocks is kept verbatim, line breaks included, with no entity
        /// decoding.
        /// </summary>
        public int Text(MarkdownTextType type, ReadOnlySpan<char> text)
        {
            Frame frame = _frames.Peek();
            if (frame.Type is MarkdownBlockType.CodeBlock or MarkdownBlockType.Html)
            {
                frame.Raw.Append(text);
                return 0;
            }
            // Entities are decoded, for example "&amp;" to "&". A soft break becomes a space, a
            // NUL character becomes U+FFFD, and inline HTML becomes empty so AppendText drops it.
            string value = type switch
            {
                MarkdownTextType.Entity => WebUtility.HtmlDecode(text.ToString()),
                MarkdownTextType.SoftBreak => " ",
                MarkdownTextType.NullChar => "\uFFFD",
                MarkdownTextType.Html => "",
                _ => text.ToString(),
            };
            if (_imageAlt != null)
            {
                // Inside alt text a hard break is flattened to a space, because the alt is a
                // single string.
                _imageAlt.Append(type == MarkdownTextType.Break ? " " : value);
                return 0;
            }
            if (type == MarkdownTextType.Break)
            {
                frame.Inlines.Add(new MdInlineLineBreak());
                return 0;
            }
            // Text counts as code while any code span is open.
            AppendText(value, isCode: _codeSpans > 0);
            return 0;
        }

        /// <summary>Adjacent plain runs merge, so emphasis boundaries do not split words.</summary>
        private void AppendText(string value, bool isCode)
        {
            // Empty values are skipped; this is how inline HTML disappears.
            if (value.Length == 0)
            {
                return;
            }
            List<MdInline> inlines = _frames.Peek().Inlines;
            // Only plain runs merge, and code runs never do. For example, "a *b* c" ends up as one
            // run "a b c", because emphasis adds no inline of its own.
            if (!isCode && inlines.Count > 0 && inlines[^1] is MdInlineText { IsCode: false } previous)
            {
                inlines[^1] = previous with { Text = previous.Text + value };
                return;
            }
            inlines.Add(new MdInlineText(value, isCode));
        }
    }
}
