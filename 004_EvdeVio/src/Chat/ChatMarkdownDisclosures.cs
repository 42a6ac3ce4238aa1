/*
 * Splits chat markdown into plain text parts and collapsible disclosure parts built from HTML
 * details/summary blocks. WrapperPositions first asks the Md4c parser which '<' characters sit in
 * ordinary text, Scan then walks the text line by line and emits opening and closing tokens, Parse
 * pairs them with a stack, and Parts turns each pair into a nested ChatMarkdownDisclosure with the
 * text between pairs kept as text. Input that is too long, has no "<details", fails markdown
 * parsing or yields no matched pair comes back as one text part. The out counters report how many
 * tokens Parts examined and how many characters were searched for a summary end.
 */
using System.Runtime.CompilerServices;
using SelvaVia.Shared.Markdown.Md4c;

namespace EvdeVio.Chat;

internal static class ChatMarkdownDisclosures
{
    private static readonly char[] s_tagBrackets = ['<', '>'];
    /// <summary>
    /// Inputs longer than this skip scanning and are returned as a single text part.
    /// </summary>
    private const int MaxParseLength = 262144;
    /// <summary>
    /// Disclosures nested this deep or deeper are not split further; their whole source stays as
    /// text.
    /// </summary>
    private const int MaxDepth = 16;
    /// <summary>
    /// The search for "&lt;/summary&gt;" covers at most this many characters plus the closing tag's
    /// own length.
    /// </summary>
    private const int MaxSummaryLength = 4096;
    /// <summary>
    /// Bounds how far OpeningTagLineEnd looks for the '&gt;' of an opening tag, and again past it
    /// for the line end.
    /// </summary>
    private const int MaxOpeningTagLength = 1024;

    internal static IReadOnlyList<ChatMarkdownPart> Parse(string text)
        => Parse(text, out _, out _);

    internal static IReadOnlyList<ChatMarkdownPart> Parse(string text, out int partTokenVisits)
        => Parse(text, out partTokenVisits, out _);

    /// <summary>
    /// Closing tokens pop the most recent unmatched opening. An opening records that closing's
    /// index in Closing. A closing with an empty stack is ignored, and openings never popped keep
    /// Closing at -1.
    /// </summary>
    internal static IReadOnlyList<ChatMarkdownPart> Parse(
        string text,
        out int partTokenVisits,
        out long summarySearchChars)
    {
        partTokenVisits = 0;
        summarySearchChars = 0;
        if (text.Length > MaxParseLength ||
            !text.Contains("<details", StringComparison.OrdinalIgnoreCase))
        {
            return [new ChatMarkdownText(text)];
        }

        // Tokens come back in text order. Openings have a non-null Summary; closings have a null
        // one.
        List<Token> tokens = Scan(text, ref summarySearchChars);
        Stack<int> openings = new();
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Summary is not null)
            {
                openings.Push(i);
            }
            else if (openings.TryPop(out int opening))
            {
                tokens[opening] = tokens[opening] with { Closing = i };
            }
        }

        // Covers the case where tags were found but none paired up, for example a lone
        // "</details>".
        if (!tokens.Any(token => token.Closing >= 0))
        {
            return [new ChatMarkdownText(text)];
        }

        return Parts(text, tokens, 0, text.Length, 0, tokens.Count, 0, ref partTokenVisits);
    }

    /// <summary>
    /// Emits the parts for text[start..end], using only tokens[firstToken..endToken). A matched
    /// disclosure becomes one part whose children come from a recursive call over its body. The
    /// text before it is kept, and scanning resumes after its closing line.
    /// </summary>
    private static IReadOnlyList<ChatMarkdownPart> Parts(
        string text,
        List<Token> tokens,
        int start,
        int end,
        int firstToken,
        int endToken,
        int depth,
        ref int partTokenVisits)
    {
        List<ChatMarkdownPart> parts = [];
        int position = start;

        // Cuts only CR and LF from both ends, so spaces and indentation of the text are kept. Text
        // left empty after trimming adds no part.
        void AddText(int until)
        {
            string value = text[position..until].Trim('\r', '\n');
            if (value.Length > 0) parts.Add(new ChatMarkdownText(value));
        }

        for (int i = firstToken; i < endToken; i++)
        {
            partTokenVisits++;
            Token open = tokens[i];
            // Skips closings, and openings that lie inside an earlier disclosure or past this
            // range.
            if (open.Start < position || open.Start >= end || open.Summary is null) continue;

            // Stopping here means the rest of the range, later disclosures included, is emitted by
            // the final AddText as plain text.
            if (open.Closing < 0 || depth >= MaxDepth) break;
            Token close = tokens[open.Closing];
            if (close.End > end) break;

            // An empty summary marks a bare opening line that got no summary. Its tokens up to the
            // closing are skipped, but position is not moved, so its source text stays in the
            // surrounding text part.
            if (open.Summary.Length == 0)
            {
                i = open.Closing;
                continue;
            }

            AddText(open.Start);
            parts.Add(new ChatMarkdownDisclosure(
                open.Summary,
                open.Expanded,
                Parts(text, tokens, open.End, close.Start, i + 1, open.Closing, depth + 1, ref partTokenVisits)));
            // Example: for "<details>\n<summary>Hi</summary>\nbody\n</details>\n" the opening
            // token spans 0..32 and the closing 37..48. That gives a disclosure "Hi" with the
            // child "body", and position becomes 48.
            position = close.End;
            i = open.Closing;
        }

        AddText(end);
        return parts;
    }

    /// <summary>
    /// A closing token spans its whole line including the newline. An opening token runs from its
    /// line start to the first line of its body. The fences stack holds each open details line with
    /// its indent. Fenced is true when that line was not turned into a token, so it can absorb a
    /// later closing line.
    /// </summary>
    private static List<Token> Scan(string text, ref long summarySearchChars)
    {
        List<Token> tokens = [];
        var (candidates, closable) = WrapperPositions(text);
        Stack<(int Indent, bool Fenced)> fences = new();
        for (int lineStart = 0; lineStart < text.Length;)
        {
            int newline = text.IndexOf('\n', lineStart);
            int next = newline < 0 ? text.Length : newline + 1;
            var line = text.AsSpan(lineStart, next - lineStart).TrimEnd();
            int indent = 0;
            // Tabs advance to the next multiple of four: two spaces then a tab give indent 4.
            for ((int i, int length) = (0, line.Length);
                 i < length && (line[i] == ' ' || line[i] == '\t');)
            {
                indent = line[i] == '\t' ? indent + (4 - indent % 4) : indent + 1;
                ++i;
            }
            // The returned offset also counts leading whitespace, so tagStart is the first
            // character after indentation and any quote or list markers.
            int containerMarkers = SkipContainerMarkers(line, out bool containedInContainer);
            int tagStart = lineStart + containerMarkers;
            var content = line[containerMarkers..];
            // Indentation of four or more, or any container marker, keeps a line from making a
            // token. It can still push or pop fence entries.
            bool canRecognize = indent <= 3 && !containedInContainer;
            if (content.Equals("</details>", StringComparison.OrdinalIgnoreCase) &&
                closable.Contains(tagStart))
            {
                // Any unrecognized openings still above are discarded before the closing token is
                // added. The next pop then removes the entry this closing matches.
                if (canRecognize && candidates.Contains(tagStart))
                {
                    while (fences.Count > 0 && fences.Peek().Fenced) fences.Pop();
                    tokens.Add(new Token(lineStart, next, null, false));
                    fences.TryPop(out _);
                }
                else if (fences.Count > 0 && fences.Peek().Fenced)
                {
                    // Absorbs the closing line into the unrecognized opening on top, so it does
                    // not close an outer disclosure.
                    fences.Pop();
                }
                else if (canRecognize &&
                         (indent == 0 || (fences.Count > 0 && fences.Peek().Indent == indent)))
                {
                    // A closing line that is not a paragraph candidate still counts when it is
                    // unindented or lines up with the innermost open entry.
                    tokens.Add(new Token(lineStart, next, null, false));
                    fences.TryPop(out _);
                }
            }
            else if (IsOpeningTagStart(content) && closable.Contains(tagStart))
            {
                if (canRecognize && candidates.Contains(tagStart) &&
                    TryOpening(
                        text,
                        tagStart,
                        closable,
                        ref summarySearchChars,
                        out string summary,
                        out bool expanded,
                        out int summaryStart))
                {
                    tokens.Add(new Token(lineStart, summaryStart, summary, expanded));
                    // Scanning resumes at the body start, so the summary lines are never rechecked
                    // as tag lines.
                    next = summaryStart;
                    fences.Push((indent, false));
                }
                else if (!HasInlineClosers(
                             text,
                             tagStart,
                             OpeningTagLineEnd(text, tagStart, lineStart + line.Length),
                             closable))
                {
                    // A bare opening that is not a complete details-plus-summary header still gets
                    // a token here, with an empty summary. It is pushed as fenced only when it
                    // gets no token.
                    bool recognized = canRecognize && candidates.Contains(tagStart);
                    if (recognized)
                    {
                        tokens.Add(new Token(lineStart, next, string.Empty, false));
                    }
                    fences.Push((indent, !recognized));
                }
            }

            lineStart = next;
        }
        return tokens;
    }

    /// <summary>
    /// Index 8 is the character right after "&lt;details". Because lines are trimmed at the end, a
    /// length of exactly 8 means the tag ends the line.
    /// </summary>
    private static bool IsOpeningTagStart(ReadOnlySpan<char> content)
        => content.StartsWith("<details", StringComparison.OrdinalIgnoreCase) &&
           (content.Length == "<details".Length ||
            content[8] == '>' ||
            char.IsWhiteSpace(content[8]));

    /// <summary>
    /// Returns the end of the span to search for inline closers. If the first bracket after the tag
    /// is a '&gt;' beyond this line, the opening tag runs across lines. The span then extends to
    /// the first newline after that '&gt;', bounded by MaxOpeningTagLength.
    /// </summary>
    private static int OpeningTagLineEnd(string text, int tag, int lineEnd)
    {
        int scanEnd = Math.Min(text.Length, tag + MaxOpeningTagLength);

        int boundary = text.IndexOfAny(s_tagBrackets, tag + 1, scanEnd - tag - 1);
        // IndexOfAny returns -1 when no bracket is found, which also falls under the boundary <
        // lineEnd test.
        if (boundary < lineEnd || text[boundary] == '<')
        {
            return lineEnd;
        }

        int nextTagEnd = Math.Min(
            text.Length,
            boundary + 1 + MaxOpeningTagLength);
        int lineBreak = text.IndexOf(
            '\n',
            boundary,
            nextTagEnd - boundary);
        return lineBreak >= 0 ? lineBreak : nextTagEnd;
    }

    /// <summary>
    /// True if any "&lt;/details&gt;" starting in [from, lineEnd) is at a position the markdown
    /// pass marked as closable. Such an opening is treated as closed inline and pushes nothing.
    /// </summary>
    private static bool HasInlineClosers(
        string text,
        int from,
        int lineEnd,
        HashSet<int> closable)
    {
        for (int i = text.IndexOf("</details>", from, lineEnd - from, StringComparison.OrdinalIgnoreCase);
             i >= 0;
             i = text.IndexOf("</details>", i + 1, lineEnd - i - 1, StringComparison.OrdinalIgnoreCase))
        {
            if (closable.Contains(i)) return true;
        }

        return false;
    }

    /// <summary>
    /// Repeatedly skips whitespace and then one marker, so "&gt; - x" returns 4 with hasMarkers
    /// true.
    /// </summary>
    private static int SkipContainerMarkers(ReadOnlySpan<char> line, out bool hasMarkers)
    {
        hasMarkers = false;
        int position = 0;
        while (true)
        {
            while (position < line.Length && (line[position] == ' ' || line[position] == '\t'))
            {
                ++position;
            }

            int consumed = MarkerLength(line[position..]);
            if (consumed == 0)
            {
                return position;
            }

            hasMarkers = true;
            position += consumed;
        }
    }

    private static bool IsMarkerSeparator(char value) => value is ' ' or '\t';

    /// <summary>
    /// Returns the length of one quote or list marker, not counting its separator, or 0.
    /// </summary>
    private static int MarkerLength(ReadOnlySpan<char> text)
    {
        if (text.IsEmpty)
        {
            return 0;
        }

        if (text[0] == '>')
        {
            return 1;
        }

        if (text[0] is '-' or '+' or '*')
        {
            return text.Length > 1 && IsMarkerSeparator(text[1]) ? 1 : 0;
        }

        // Ordered markers allow at most nine digits and need ')' or '.' then a space or tab: "12.
        // x" gives 3.
        int digits = 0;
        while (digits < text.Length && digits < 9 && char.IsAsciiDigit(text[digits]))
        {
            digits++;
        }

        return digits > 0 &&
               digits + 1 < text.Length &&
               text[digits] is ')' or '.' &&
               IsMarkerSeparator(text[digits + 1])
            ? digits + 1
            : 0;
    }

    /// <summary>
    /// Openings holds positions of '&lt;' in text that may start a disclosure. Closings holds every
    /// '&lt;' in normal text that is outside inline spans and code blocks. NoHtml makes raw HTML
    /// reach the text callback as plain text.
    /// </summary>
    private static (HashSet<int> Openings, HashSet<int> Closings) WrapperPositions(string text)
    {
        HashSet<int> openings = new();
        HashSet<int> closings = new();
        Stack<MarkdownBlockType> blocks = new();
        int spans = 0;

        int result = Md4cParser.Parse(
            text,
            MarkdownParserFlags.Tables | MarkdownParserFlags.NoHtml,
            (type, _) => {
                blocks.Push(type);
                return 0;
            },
            (_, _) => {
                blocks.Pop();
                return 0;
            },
            (_, _) => { spans++; return 0; },
            (_, _) => { spans--; return 0; },
            (type, content) =>
            {
                // Overlaps gives content's offset inside text. Content that does not lie within
                // text is skipped.
                if (type != MarkdownTextType.Normal ||
                    spans != 0 ||
                    blocks.Contains(MarkdownBlockType.CodeBlock) ||
                    !text.AsSpan().Overlaps(content, out int start))
                {
                    return 0;
                }

                bool inQuote = blocks.Contains(MarkdownBlockType.Quote);
                for (int i = 0; i < content.Length; i++)
                {
                    if (content[i] != '<') continue;

                    // Every such '<' may be a closing tag, even inside a quote or nested block.
                    closings.Add(start + i);

                    // Only a top-level paragraph outside quotes can open a disclosure.
                    if (!inQuote &&
                        blocks.Count == 2 &&
                        blocks.Peek() == MarkdownBlockType.Paragraph)
                    {
                        openings.Add(start + i);
                    }
                }

                return 0;
            },
            null);
        // A nonzero result empties both sets, so Scan finds no tags and Parse returns the whole
        // text.
        if (result != 0)
        {
            openings.Clear();
            closings.Clear();
        }

        return (openings, closings);
    }

    /// <summary>
    /// Accepts only exactly "&lt;details&gt;" or "&lt;details open&gt;", then optional whitespace
    /// and a "&lt;summary&gt;" whose '&lt;' is closable. On success, bodyStart is the start of the
    /// line after "&lt;/summary&gt;", or text end.
    /// </summary>
    private static bool TryOpening(
        string text,
        int start,
        HashSet<int> closable,
        ref long summarySearchChars,
        out string summary,
        out bool expanded,
        out int bodyStart)
    {
        summary = string.Empty;
        expanded = false;
        bodyStart = start;
        var span = text.AsSpan(start);
        int cursor;
        if (span.StartsWith("<details>", StringComparison.OrdinalIgnoreCase))
        {
            cursor = start + "<details>".Length;
        }
        else if (span.StartsWith("<details open>", StringComparison.OrdinalIgnoreCase))
        {
            expanded = true;
            cursor = start + "<details open>".Length;
        }
        else return false;

        while (cursor < text.Length && char.IsWhiteSpace(text[cursor])) cursor++;
        if (!closable.Contains(cursor) ||
            !text.AsSpan(cursor).StartsWith("<summary>", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        int summaryStart = cursor + "<summary>".Length;
        // Each attempt adds its search window to summarySearchChars, even when no end tag is
        // found.
        int searchLength = Math.Min(
            text.Length - summaryStart,
            MaxSummaryLength + "</summary>".Length);
        summarySearchChars += searchLength;
        int summaryEnd = text.IndexOf(
            "</summary>",
            summaryStart,
            searchLength,
            StringComparison.OrdinalIgnoreCase);
        if (summaryEnd < 0)
        {
            return false;
        }

        // Rejects summaries holding details or summary tags, or a blank line.
        if (CrossesStructuralBoundary(text.AsSpan(summaryStart, summaryEnd - summaryStart)))
        {
            return false;
        }

        cursor = summaryEnd + "</summary>".Length;
        int lineEnd = text.IndexOf('\n', cursor);
        string tail = text[cursor..(lineEnd < 0 ? ^0 : lineEnd)];
        // Only whitespace may follow </summary> on its line, and the body starts on the next line.
        if (!tail.AsSpan().Trim().IsEmpty) return false;

        summary = text[summaryStart..summaryEnd].Trim();
        if (summary.Length == 0) return false;
        bodyStart = lineEnd < 0 ? text.Length : lineEnd + 1;
        return true;
    }

    /// <summary>
    /// Checks each segment between two newlines; the parts before the first and after the last
    /// newline are not checked. "a\n\nb" returns true because the empty middle segment counts as
    /// whitespace.
    /// </summary>
    private static bool CrossesStructuralBoundary(ReadOnlySpan<char> summary)
    {
        if (summary.Contains("<details", StringComparison.OrdinalIgnoreCase) ||
            summary.Contains("</details", StringComparison.OrdinalIgnoreCase) ||
            summary.Contains("<summary", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        int newline = summary.IndexOf('\n');
        while (newline >= 0)
        {
            var remaining = summary[(newline + 1)..];
            newline = remaining.IndexOf('\n');
            if (newline < 0) return false;
            if (remaining[..newline].IsWhiteSpace()) return true;
            summary = remaining;
        }

        return false;
    }

    /// <summary>
    /// Summary is null for a closing, empty for a bare opening and non-empty for a real disclosure.
    /// Closing is the paired closing's index in the token list, or -1.
    /// </summary>
    private sealed record Token(
        int Start,
        int End,
        string? Summary,
        bool Expanded,
        int Closing = -1);
}
