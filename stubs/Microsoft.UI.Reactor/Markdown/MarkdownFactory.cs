// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using System.Text.RegularExpressions;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Markdown;
using Microsoft.UI.Xaml.Media;

namespace Microsoft.UI.Reactor.Markdown
{
    [Flags]
    public enum MarkdownParserFlags { None = 0, NoHtmlBlocks = 1, NoHtmlSpans = 2, NoHtml = NoHtmlBlocks | NoHtmlSpans, NoImages = 4 }

    public sealed record MarkdownLink(Element Label, string Url);

    /// <summary>How each kind of markdown block becomes an element.</summary>
    public sealed class MarkdownOptions
    {
        public Func<int, string, Element>? Heading { get; init; }
        public Func<string, Element>? Paragraph { get; init; }
        public Func<string, string?, Element>? CodeBlock { get; init; }
        public FontFamily? CodeFontFamily { get; init; }
        public MarkdownParserFlags ParserFlags { get; init; }
        public Func<MarkdownLink, Element>? LinkBuilder { get; init; }
        public Func<string, string, Element>? Image { get; init; }
        public Func<string, Element>? HtmlBlock { get; init; }
    }
}

namespace Microsoft.UI.Reactor.Advanced
{
    public static class Factories
    {
        private static readonly Regex ImageOnly = new(@"^!\[(?<alt>[^\]]*)\]\((?<url>[^)]*)\)$");
        private static readonly Regex LinkSpan = new(@"\[(?<label>[^\]]*)\]\((?<url>[^)]*)\)");

        /// <summary>Splits markdown into headings, fenced code blocks, images, HTML blocks and paragraphs, one element each, stacked.</summary>
        public static Element Markdown(string text, MarkdownOptions options)
        {
            var blocks = new List<Element?>();
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var paragraph = new List<string>();
            void Flush()
            {
                if (paragraph.Count > 0)
                {
                    blocks.Add(Block(string.Join("\n", paragraph), options));
                    paragraph.Clear();
                }
            }

            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    Flush();
                    var language = line.Trim()[3..].Trim();
                    var code = new List<string>();
                    while (++i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal))
                    {
                        code.Add(lines[i]);
                    }

                    var body = string.Join("\n", code);
                    blocks.Add(options.CodeBlock?.Invoke(body, language.Length > 0 ? language : null) ?? Microsoft.UI.Reactor.Factories.TextBlock(body));
                }
                else if (line.StartsWith('#'))
                {
                    Flush();
                    var level = line.TakeWhile(c => c == '#').Count();
                    var heading = line[level..].Trim();
                    blocks.Add(options.Heading?.Invoke(level, heading) ?? Microsoft.UI.Reactor.Factories.TextBlock(heading));
                }
                else if (line.Trim().Length == 0)
                {
                    Flush();
                }
                else
                {
                    paragraph.Add(line);
                }
            }

            Flush();
            return Microsoft.UI.Reactor.Factories.VStack(blocks.ToArray());
        }

        private static Element Block(string text, MarkdownOptions options)
        {
            if (text.StartsWith('<') && options.HtmlBlock is { } html)
            {
                return html(text);
            }

            if (ImageOnly.Match(text.Trim()) is { Success: true } image && options.Image is { } imageBuilder)
            {
                return imageBuilder(image.Groups["alt"].Value, image.Groups["url"].Value);
            }

            if (options.LinkBuilder is { } linkBuilder && LinkSpan.IsMatch(text))
            {
                var parts = new List<Element?>();
                var last = 0;
                foreach (Match link in LinkSpan.Matches(text))
                {
                    if (link.Index > last)
                    {
                        parts.Add(Paragraph(text[last..link.Index], options));
                    }

                    parts.Add(linkBuilder(new MarkdownLink(Microsoft.UI.Reactor.Factories.TextBlock(link.Groups["label"].Value), link.Groups["url"].Value)));
                    last = link.Index + link.Length;
                }

                if (last < text.Length)
                {
                    parts.Add(Paragraph(text[last..], options));
                }

                return Microsoft.UI.Reactor.Factories.FlexRow(parts.ToArray());
            }

            return Paragraph(text, options);
        }

        private static Element Paragraph(string text, MarkdownOptions options) =>
            options.Paragraph?.Invoke(text) ?? Microsoft.UI.Reactor.Factories.TextBlock(text);
    }
}
