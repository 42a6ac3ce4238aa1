/*
 * Turns markdown into a speech script. Project caps the input, has ChatMarkdownAstBuilder parse
 * it, and walks the block tree. Each block's inline text is built first, then has URLs and
 * unspeakable runes removed. AppendSentence then cleans it and appends it as one sentence to a
 * shared output builder. The static regexes and character sets are shared read-only state, so
 * calls need no ordering.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SelvaVia.Shared.Markdown.Md4c;

namespace SelvaVia.Shared.Markdown;

/// <summary>
/// Projects assistant markdown to a speech script: block-boundary sentence pauses,
/// image alt text, link labels only, URL bodies dropped, inline-code identifier
/// spacing and credential values withheld. Regexes operate on the MD4C AST text,
/// not on raw markdown.
/// </summary>
public static class ChatSpeechTextProjector
{
    private static readonly Regex WhitespaceRuns = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Pulls a space-separated punctuation mark back onto the previous word, but only when the mark
    /// ends the text or is followed by whitespace; "word , next" becomes "word, next".
    /// </summary>
    private static readonly Regex SpaceBeforePunctuation = new(@"\s+([,.;:!?])(?=$|\s)", RegexOptions.Compiled);
    /// <summary>
    /// Folds a run of commas separated only by whitespace, such as ", , ,", into a single ", ",
    /// which can be left behind when inline content between commas is removed.
    /// </summary>
    private static readonly Regex RepeatedCommas = new(@",(?:\s+,)+", RegexOptions.Compiled);
    /// <summary>
    /// Drops a comma, semicolon or colon that directly precedes a terminator, keeping only the
    /// terminator; "done, ." becomes "done.".
    /// </summary>
    private static readonly Regex CommaBeforeTerminator = new(@"([,;:])\s*([.!?…])(?=$|\s)", RegexOptions.Compiled);
    private static readonly Regex ImagePlaceholder = new(
        @"\[Image(?::\s*(?<alt>[^\]]*))?\]", RegexOptions.Compiled);
    private static readonly Regex UrlToken = new(
        @"[A-Za-z][A-Za-z0-9+.\-]*://[^\s]+|www\.[^\s]+|[\p{L}\p{N}._%+\-]+@[\p{L}\p{N}\-]+(?:\.[\p{L}\p{N}\-]+)+",
        RegexOptions.Compiled);
    // A credential name immediately followed by : or = (optionally behind a
    // closing quote), `bearer TOKEN`, or a `--token TOKEN` CLI pair.
    // Read the sentence; do not speak the value.
    private const string CredentialName =
        @"[A-Za-z0-9_\-]*(?:token|secret|password|passwd|credential|api[_-]?key|access[_-]?key|client[_-]?secret|authorization)";
    /// <summary>
    /// Case-insensitive, matched anywhere in the text, so a single credential-shaped substring is
    /// enough to treat the whole inline code span or image alt text as secret.
    /// </summary>
    private static readonly Regex CredentialAssignment = new(
        @"(?i)\b" + CredentialName + @"[""']?\s*[:=]" +
        @"|\bbearer\s+\S" +
        @"|-{1,2}" + CredentialName + @"[A-Za-z0-9_\-]*\s+\S",
        RegexOptions.Compiled);
    /// <summary>
    /// Characters that already end a sentence; AppendSentence adds no period after them.
    /// </summary>
    private const string SentenceTerminators = ".!?…:;。！？；：؟۔।॥．‼⁉։።။";
    /// <summary>
    /// Characters after which a line break needs no extra comma pause.
    /// </summary>
    private const string PauseCharacters = ".!?…:;。！？；：,、，—-\"')]}";
    /// <summary>
    /// Closing quotes and brackets that LastSpeechCharacterIndex skips when looking for the real
    /// last character.
    /// </summary>
    private const string ClosingCharacters = "\"')]}»”’」』）｝】〉》";
    /// <summary>
    /// Punctuation stripped from the end of a URL match and kept in the spoken text.
    /// </summary>
    private const string TrailingUrlPunctuation = ".,;:!?…)]}\"'";

    internal static bool IsCredentialAssignment(string text)
        => !string.IsNullOrEmpty(text) && CredentialAssignment.IsMatch(text);

    public static string Project(string markdown)
    {
        // Null, empty or whitespace-only input yields an empty script without parsing.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return string.Empty;
        }

        string input = CapInput(markdown);
        ChatMarkdownDocument document = new ChatMarkdownAstBuilder(
            flattening: MdLinkFlattening.DisplayOnly).Build(input);
        // When the builder reports a fallback document, nothing is spoken rather than speaking
        // unparsed markdown.
        if (document.IsFallback)
        {
            return string.Empty;
        }

        StringBuilder output = new(input.Length);
        AppendBlocks(output, document.Blocks);
        // The output always starts without a separator, and each sentence ends with its
        // terminator, so Trim only removes stray edge whitespace.
        return output.ToString().Trim();
    }

    // Input is capped at 256 Ki characters without splitting a surrogate pair.
    private static string CapInput(string markdown)
    {
        if (markdown.Length <= 262144)
        {
            return markdown;
        }
        int size = 262144;
        // If the last kept char is the first half of a surrogate pair, the cut moves back one so
        // the pair is dropped whole.
        if (char.IsHighSurrogate(markdown[size - 1]))
        {
            size -= 1;
        }
        return size == markdown.Length ? markdown : markdown.Substring(0, size);
    }

    // --- Block assembly -------------------

    private static void AppendBlocks(StringBuilder output, IReadOnlyList<MdBlock> blocks)
    {
        foreach (MdBlock block in blocks)
        {
            AppendBlock(output, block);
        }
    }

    private static void AppendBlock(StringBuilder output, MdBlock block)
    {
        switch (block)
        {
            // Headings and paragraphs each become exactly one sentence.
            case MdHeading heading:
                AppendSentence(output, BuildBlockText(heading.Inlines));
                break;
            case MdParagraph paragraph:
                AppendSentence(output, BuildBlockText(paragraph.Inlines));
                break;
            // Quotes and list items recurse, so each nested paragraph becomes its own sentence;
            // list markers are never spoken.
            case MdBlockQuote quote:
                AppendBlocks(output, quote.Children);
                break;
            case MdList list:
                foreach (MdListItem item in list.Items)
                {
                    AppendBlocks(output, item.Children);
                }
                break;
            // Each header or body row is spoken as one sentence.
            case MdTable table:
                foreach (MdTableRow row in table.HeaderRows)
                {
                    AppendRow(output, row);
                }
                foreach (MdTableRow row in table.BodyRows)
                {
                    AppendRow(output, row);
                }
                break;
            // Raw text has no inlines, so URL and unspeakable stripping is applied here directly.
            case MdRawTextBlock raw:
                AppendSentence(output, StripUnspeakable(StripUrls(raw.Text)));
                break;
            // MdCodeBlock, MdThematicBreak: spoken content is dropped entirely.
        }
    }

    private static void AppendRow(StringBuilder output, MdTableRow row)
    {
        StringBuilder rowText = new();
        foreach (MdTableCell cell in row.Cells)
        {
            string text = BuildBlockText(cell.Inlines).Trim();
            // Empty cells are skipped, so no doubled ", " separators appear; an all-empty row
            // yields an empty string, which AppendSentence ignores.
            if (text.Length == 0)
            {
                continue;
            }
            if (rowText.Length > 0)
            {
                rowText.Append(", ");
            }
            rowText.Append(text);
        }
        AppendSentence(output, rowText.ToString());
    }

    private static string BuildBlockText(IReadOnlyList<MdInline> inlines)
    {
        StringBuilder builder = new();
        AppendInlines(builder, inlines);
        // URLs are stripped before unspeakable runes so underscores inside a URL cannot split it
        // into speakable pieces first.
        return StripUnspeakable(StripUrls(builder.ToString()));
    }

    // A credential name followed by : or = (optionally behind a quote), `bearer
    // TOKEN`, or a `--token TOKEN` pair: the value is a secret. Speak the sentence,
    // not the token.

    private static string SpeakInline(MdInlineText text)
    {
        // A code span matching the credential pattern is dropped whole. Otherwise, URLs are
        // removed before SpeakInlineCode, because once dots and slashes are turned into spaces the
        // URL regex would no longer match.
        if (text.IsCode)
        {
            return IsCredentialAssignment(text.Text)
                ? string.Empty
                : SpeakInlineCode(StripUrls(text.Text));
        }
        string value = text.Text;
        // The ordinal Contains check avoids running the regex on text with no image placeholder.
        if (value.Contains("[Image", StringComparison.Ordinal))
        {
            // "[Image: a cat]" becomes " a cat "; a bare "[Image]" or credential-like alt text
            // becomes a single space.
            value = ImagePlaceholder.Replace(value, match =>
                match.Groups["alt"].Success && !IsCredentialAssignment(match.Groups["alt"].Value)
                    ? " " + match.Groups["alt"].Value + " "
                    : " ");
        }
        return value;
    }

    private static string StripUrls(string text)
        => UrlToken.Replace(text, match =>
        {
            string value = match.Value;
            int end = value.Length;
            while (end > 0 && TrailingUrlPunctuation.IndexOf(value[end - 1]) >= 0)
            {
                end -= 1;
            }
            return " " + value.Substring(end);
        });

    private static void AppendInlines(StringBuilder builder, IReadOnlyList<MdInline> inlines)
    {
        foreach (MdInline inline in inlines)
        {
            // Any other inline type contributes no text.
            switch (inline)
            {
                case MdInlineText text:
                    builder.Append(SpeakInline(text));
                    break;
                case MdInlineLineBreak:
                    AppendLineBreak(builder);
                    break;
            }
        }
    }

    private static void AppendLineBreak(StringBuilder builder)
    {
        // Trailing whitespace is skipped, so a break after "end. " still sees the period.
        char? last = LastVisibleCharacter(builder);
        if (last.HasValue && PauseCharacters.IndexOf(last.Value) >= 0)
        {
            builder.Append(' ');
        }
        else
        {
            // "Line one" followed by a break then "Line two" becomes "Line one, Line two", giving
            // a spoken pause without ending the sentence.
            builder.Append(", ");
        }
    }

    private static char? LastVisibleCharacter(StringBuilder builder)
    {
        for (int index = builder.Length - 1; index >= 0; index -= 1)
        {
            if (!char.IsWhiteSpace(builder[index]))
            {
                return builder[index];
            }
        }
        return null;
    }

    private static void AppendSentence(StringBuilder output, string text)
    {
        string sentence = Cleanup(text);
        if (sentence.Length == 0)
        {
            return;
        }

        // Adds a separating space unless the previous output ends with a CJK terminator and the
        // new sentence starts with a CJK character, since CJK text is not space-delimited.
        if (output.Length > 0
            && (!IsCjkTerminator(output[output.Length - 1]) || !IsCjk(sentence[0])))
        {
            output.Append(' ');
        }

        output.Append(sentence);
        int lastCharacterIndex = LastSpeechCharacterIndex(sentence);
        // A missing terminator is added after the closing quotes: "Done”" becomes "Done”.", and
        // "你好" becomes "你好。". Text made only of closing or format characters gets ".".
        if (lastCharacterIndex < 0 || SentenceTerminators.IndexOf(sentence[lastCharacterIndex]) < 0)
        {
            output.Append(lastCharacterIndex >= 0 && IsCjk(sentence[lastCharacterIndex]) ? '。' : '.');
        }
    }

    // Closing brackets and quotes after the final terminator are transparent
    // to native speech: "Done." must receive the same terminal pause as
    // "Done.”". Bracket bytes belong to the terminal sentence, not to a new
    // final sentence after them.
    private static int LastSpeechCharacterIndex(string sentence)
    {
        for (int index = sentence.Length - 1; index >= 0; index -= 1)
        {
            char character = sentence[index];
            // Format-category characters such as zero-width marks are skipped like closing
            // brackets.
            if (ClosingCharacters.IndexOf(character) < 0
                && CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.Format)
            {
                return index;
            }
        }
        return -1;
    }

    private static string Cleanup(string text)
    {
        string collapsed = Collapse(text);
        if (collapsed.Length == 0)
        {
            return collapsed;
        }
        // The order matters: spaces are pulled in first so RepeatedCommas and
        // CommaBeforeTerminator see adjacent punctuation.
        collapsed = SpaceBeforePunctuation.Replace(collapsed, "$1");
        collapsed = RepeatedCommas.Replace(collapsed, ", ");
        collapsed = CommaBeforeTerminator.Replace(collapsed, "$2");
        return TrimOrphanedSeparators(collapsed);
    }

    private static string TrimOrphanedSeparators(string text)
    {
        // Trailing commas, semicolons and colons are removed, but trailing periods are kept as
        // real terminators.
        string value = text.Trim().TrimEnd(',', ';', ':').TrimEnd();
        if (value.Length == 0 || !IsSeparator(value[0]))
        {
            return value;
        }
        int separatorEnd = 0;
        while (separatorEnd < value.Length && IsSeparator(value[separatorEnd]))
        {
            separatorEnd += 1;
        }
        // A leading run of two or more dots is kept as an ellipsis, and a run directly followed by
        // a letter or digit is kept as content (".NET"). Otherwise it is removed, so ", hello"
        // becomes "hello".
        bool ellipsis = separatorEnd > 1 && !value.AsSpan(0, separatorEnd).ContainsAnyExcept('.');
        bool followsContent = separatorEnd < value.Length && char.IsLetterOrDigit(value[separatorEnd]);
        return ellipsis || followsContent ? value : value.Substring(separatorEnd).TrimStart();
    }

    private static bool IsSeparator(char value)
        => value is ',' or '.' or ':' or ';';

    private static string Collapse(string text)
        => WhitespaceRuns.Replace(text, " ").Trim();

    // Unspeakable runes are replaced by a single space; joiners and variation
    // selectors emit no separator so the runs they join stay continuous.
    // Undecodable code units are dropped without a separator.
    private static void AppendSpeakable(StringBuilder builder, string text)
    {
        int copyStart = 0;
        int index = 0;
        while (index < text.Length)
        {
            // A lone surrogate does not decode as Done; it is dropped with no space, and length is
            // forced to at least 1 so the loop always advances.
            OperationStatus status = Rune.DecodeFromUtf16(
                text.AsSpan(index), out Rune rune, out int utf16Length);
            int length = utf16Length > 0 ? utf16Length : 1;
            // Speakable runes are not copied one by one; the span since copyStart is appended in
            // bulk when the next unspeakable rune or the end is reached.
            if (status == OperationStatus.Done && !IsUnspeakable(rune))
            {
                index += length;
                continue;
            }

            if (index > copyStart)
            {
                builder.Append(text, copyStart, index - copyStart);
            }
            // Most unspeakable runes become one space ("snake_case" becomes "snake case"); joiners
            // and variation selectors add nothing, so an emoji sequence joined by them does not
            // turn into several spaces.
            if (status == OperationStatus.Done && !IsJoiner(rune))
            {
                builder.Append(' ');
            }
            index += length;
            copyStart = index;
        }
        if (text.Length > copyStart)
        {
            builder.Append(text, copyStart, text.Length - copyStart);
        }
    }

    private static bool IsJoiner(Rune rune)
    {
        int value = rune.Value;
        return value == 0x200D || (value >= 0xFE0E && value <= 0xFE0F);
    }

    // Underscore, zero-width space and joiner, the keycap mark, variation
    // selectors, the symbol/dingbat and pictograph blocks, and tag characters.
    private static bool IsUnspeakable(Rune rune)
    {
        int value = rune.Value;
        if (value is 0x5F or 0x200B or 0x200D or 0x20E3 or 0xFE0E or 0xFE0F)
        {
            return true;
        }
        return (value >= 0x2600 && value <= 0x27BF)
            || (value >= 0x2B00 && value <= 0x2BFF)
            || (value >= 0x1F000 && value <= 0x1FAFF)
            || (value >= 0xE0020 && value <= 0xE007F);
    }

    private static string StripUnspeakable(string text)
    {
        StringBuilder builder = new(text.Length);
        AppendSpeakable(builder, text);
        return builder.ToString();
    }

    private static string SpeakInlineCode(string code)
    {
        StringBuilder builder = new(code.Length);
        for (int index = 0; index < code.Length; index += 1)
        {
            char character = code[index];
            // Dots and slashes become spaces so paths and qualified names are read as separate
            // words: "System.IO/File" becomes "System IO File", while "3.14" keeps its dot.
            if ((character == '.' || character == '/') && !IsDecimalPoint(code, index))
            {
                builder.Append(' ');
            }
            else
            {
                builder.Append(character);
            }
        }
        return builder.ToString();
    }

    private static bool IsDecimalPoint(string code, int index)
        => code[index] == '.'
           && index > 0
           && index + 1 < code.Length
           && char.IsAsciiDigit(code[index - 1])
           && char.IsAsciiDigit(code[index + 1]);

    private static bool IsCjk(char value)
        => value is (>= '\u3000' and <= '\u303F')
           or (>= '\u3040' and <= '\u30FF')
           or (>= '\u3400' and <= '\u4DBF')
           or (>= '\u4E00' and <= '\u9FFF')
           or (>= '\uF900' and <= '\uFAFF')
           or (>= '\uFF00' and <= '\uFFEF');

    /// <summary>
    /// Full-width or ideographic punctuation and closing corner brackets, after which no space is
    /// needed before further CJK text.
    /// </summary>
    private static bool IsCjkTerminator(char value)
        => value is '。' or '．' or '、' or '，' or '！' or '？' or '：' or '；' or '」' or '』';
}
