/*
 * Tests cover three layers of the markdown code. ChatMarkdownAstBuilder turns chat markdown into
 * typed blocks with flattened inlines. Md4cParser is the callback interface underneath it.
 * ChatSpeechTextProjector turns markdown into a spoken script. The private Render and Rows helpers
 * serialize a block tree into one compact string, so each test compares a single expected string
 * instead of walking the tree node by node.
 */
using System.Text;
using SelvaVia.Shared.Markdown;
using SelvaVia.Shared.Markdown.Md4c;
using Xunit;

namespace SelvaVia.Tests;

public sealed class MarkdownTests
{
    /// <summary>
    /// Each block kind maps to a short tag, such as H(...) or Q{...}. Quotes and list items recurse
    /// into this method. Top-level blocks are joined by '|' and list items by ';'. An unknown block
    /// type prints "?", so it shows up as a mismatch instead of vanishing from the output.
    /// </summary>
    private static string Render(IEnumerable<MdBlock> blocks) => string.Join("|", blocks.Select(block => block switch
    {
        MdHeading heading => $"H({Render(heading.Inlines)})",
        MdParagraph paragraph => $"P({Render(paragraph.Inlines)})",
        MdBlockQuote quote => $"Q{{{Render(quote.Children)}}}",
        MdList list => $"L{{{string.Join(";", list.Items.Select(item => Render(item.Children)))}}}",
        MdTable table => $"T{{{Rows(table.HeaderRows)}/{Rows(table.BodyRows)}}}",
        MdCodeBlock code => $"Code({code.Text})",
        MdThematicBreak => "Hr",
        MdRawTextBlock raw => $"Raw({raw.Text})",
        _ => "?",
    }));

    /// <summary>
    /// Rows are joined by ';' and cells by ','. The caller then puts header rows and body rows on
    /// either side of '/' inside T{...}.
    /// </summary>
    private static string Rows(IEnumerable<MdTableRow> rows)
        => string.Join(";", rows.Select(row => string.Join(",", row.Cells.Select(cell => Render(cell.Inlines)))));

    /// <summary>
    /// Inline nodes other than text, code and line breaks render as "?". Because emphasis and links
    /// appear as plain text in the expected strings, the builder must have flattened them into text
    /// runs.
    /// </summary>
    private static string Render(IEnumerable<MdInline> inlines) => string.Concat(inlines.Select(inline => inline switch
    {
        MdInlineText { IsCode: true } code => $"`{code.Text}`",
        MdInlineText text => text.Text,
        MdInlineLineBreak => "⏎",
        _ => "?",
    }));

    [Fact]
    public void AstBuilderMapsEveryBlockKindAndFlattensInlines()
    {
        // The input holds each block kind once. Its inlines include emphasis, a code span, a link,
        // soft and hard breaks, an entity, strikethrough, and images with and without alt text.
        const string markdown = "# Title *now*\n\nSay `x.y` and [label](https://example.com)\nsoft  \nhard &amp; ~~gone~~ ![a chart](c.png) ![](d.png)\n\n"
            + "> quoted\n>\n> - nested\n\n1. one\n2. two\n\n| h1 | h2 |\n|---|---|\n| c1 | **c2** |\n\n```sh\nls -la\n```\n\n---\n\n<div>raw</div>\n";

        var document = new ChatMarkdownAstBuilder(MdLinkFlattening.DisplayOnly).Build(markdown);

        Assert.False(document.IsFallback);
        // In the expected string, "&amp;" decodes to "&", and an image becomes "[Image: alt]", or
        // "[Image]" when its alt text is empty. The newline after two trailing spaces becomes ⏎,
        // while a plain newline becomes a space. The code block keeps its final newline but drops
        // its "sh" info string.
        Assert.Equal(
            "H(Title now)|P(Say `x.y` and label soft⏎hard & gone [Image: a chart] [Image])|Q{P(quoted)|L{P(nested)}}|L{P(one);P(two)}"
            + "|T{h1,h2/c1,c2}|Code(ls -la\n)|Hr|Raw(<div>raw</div>\n)",
            Render(document.Blocks));
    }

    [Fact]
    public void InputTheParserGivesUpOnIsAFallbackThatIsNotSpoken()
    {
        // The input is five thousand nested quote markers. Per the test's name, the parser gives
        // up on it. The builder then returns one raw block with the input unchanged, and the
        // speech projector returns an empty script.
        string markdown = new string('>', 5_000) + " deep";

        var document = new ChatMarkdownAstBuilder(MdLinkFlattening.DisplayOnly).Build(markdown);

        Assert.True(document.IsFallback);
        Assert.Equal(markdown, Assert.IsType<MdRawTextBlock>(Assert.Single(document.Blocks)).Text);
        Assert.Equal("", ChatSpeechTextProjector.Project(markdown));
    }

    [Fact]
    public void ParserReportsNestingAndSourceOffsetsOfPlainTextWithHtmlOff()
    {
        const string text = "Intro\n\n> <details>\n\n<summary>S</summary>";
        // The stack follows the enter-block and leave-block callbacks, so each text callback can
        // record the full path of enclosing blocks.
        Stack<MarkdownBlockType> blocks = new();
        StringBuilder trace = new();

        // The first callback enters a block, the second leaves it, and the fifth receives text.
        // The third and fourth ignore their calls here, and every callback returns 0 to let the
        // parse continue.
        int result = Md4cParser.Parse(text, MarkdownParserFlags.Tables | MarkdownParserFlags.NoHtml,
            (type, _) => { blocks.Push(type); return 0; },
            (_, _) => { blocks.Pop(); return 0; },
            (_, _) => 0,
            (_, _) => 0,
            (type, content) =>
            {
                // Overlaps finds where the content span sits inside the source string, so the
                // number recorded is the character offset of the text in the input.
                trace.Append($"{string.Join("/", blocks.Reverse())}:{type}:{(text.AsSpan().Overlaps(content, out int start) ? start : -1)}:{content.ToString()};");
                return 0;
            },
            null);

        Assert.Equal(0, result);
        // With NoHtml set, the tags arrive as Normal text. The offsets follow from the input:
        // "Intro\n\n> " is 9 characters, so "<details>" starts at 9. Adding 9 for the tag and 2
        // for the blank line puts "<summary>" at 20.
        Assert.Equal("Doc/Paragraph:Normal:0:Intro;Doc/Quote/Paragraph:Normal:9:<details>;Doc/Paragraph:Normal:20:<summary>S</summary>;", trace.ToString());
        // An empty stack shows that every block entered was also left.
        Assert.Empty(blocks);
    }

    [Fact]
    public void CallbackAbortStopsTheParseWithItsValue()
    {
        int leaves = 0;

        // The text callback returns 7 on the first paragraph. Parse stops and returns that 7, and
        // leaves stays 0, so no leave callback runs after the abort.
        int result = Md4cParser.Parse("one\n\ntwo", MarkdownParserFlags.None,
            (_, _) => 0, (_, _) => { leaves++; return 0; }, (_, _) => 0, (_, _) => 0,
            (_, content) => content.SequenceEqual("one") ? 7 : 0, null);

        Assert.Equal((7, 0), (result, leaves));
    }

    /// <summary>
    /// In these cases, dots in a code span become spaces, and a bare link vanishes while a link's
    /// label is kept. The second code span, the fenced code and the rule are all dropped. Alt text
    /// is read aloud. Hard breaks become commas, and blocks end with a period that is not doubled
    /// after "Done.". Table cells join with commas, an empty cell is skipped, and underscores
    /// become spaces. CJK text ends with "。".
    /// </summary>
    [Theory]
    [InlineData("# Setup\n\nRun `System.Text.Json` now", "Setup. Run System Text Json now.")]
    [InlineData("See [the docs](https://example.com/a) or https://example.com/b.", "See the docs or.")]
    [InlineData("Use `API_KEY=abc123` to connect\n\n```\nsecret\n```\n\n---", "Use to connect.")]
    [InlineData("![diagram of flow](x.png) Done", "diagram of flow Done.")]
    [InlineData("one  \ntwo\n\n- Done.  \nNext", "one, two. Done. Next.")]
    [InlineData("| Name | Value |\n|---|---|\n| a |  |\n| snake_case | 1.5 |", "Name, Value. a. snake case, 1.5.")]
    [InlineData("> 你好\n\n世界", "你好。世界。")]
    public void SpeechScriptReadsTextNotMarkup(string markdown, string expected)
    {
        Assert.Equal(expected, ChatSpeechTextProjector.Project(markdown));
    }
}
