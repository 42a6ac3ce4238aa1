/*
 * Splits a fenced code snippet into colored spans (start, length, role) for display in the chat
 * transcript, keyed by the fence's language tag. Classify maps the tag to one of the static
 * Grammar records through GrammarFor. It then runs either the markup scanner for tag-based formats
 * or the general single-pass token scanner. The scanner's behaviour is driven by the grammar's
 * word sets and switches. Both scanners only append spans through Add, in increasing order of
 * start position. Gaps between spans are left as plain text.
 */
using System;
using System.Collections.Generic;

namespace EvdeVio.Chat;

internal static class ChatCodeSyntax
{
    /// <summary>
    /// Snippets longer than this many characters get no spans at all; Classify returns an empty
    /// list instead of scanning.
    /// </summary>
    internal const int MaxHighlightedLength = 32_000;
    /// <summary>
    /// When a scan produces more spans than this, the whole list is cleared rather than truncated,
    /// so the snippet renders as plain text.
    /// </summary>
    internal const int MaxHighlightedSpans = 4_000;

    /// <summary>
    /// Splits on single spaces and drops empty entries. Case-insensitive languages pass ignoreCase
    /// so that, for example, "SELECT" and "select" both match.
    /// </summary>
    private static HashSet<string> Set(string words, bool ignoreCase = false) =>
        new(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// Shared empty set for grammar slots that have no words.
    /// </summary>
    private static readonly HashSet<string> NoWords = Set("");

    /// <summary>
    /// The fourth set lists title introducers: the word right after one of them is colored as a
    /// title, e.g. "Foo" in "class Foo". DollarIdentifiers lets '$' start and continue identifiers.
    /// </summary>
    private static readonly Grammar Script = new(
        Set("abstract as async await break case catch class const continue debugger declare default delete do else enum export extends finally for from function get if implements import in instanceof interface keyof let namespace new of private protected public readonly return satisfies set static super switch this throw try type typeof var void while with yield"),
        Set("any bigint boolean never number object string symbol unknown Array Date Error Map Object Promise Record RegExp Set"),
        Set("true false null undefined NaN Infinity"),
        Set("class enum extends function implements interface new type"),
        SlashComments: true, BacktickStrings: true, PropertyKeys: true, DollarIdentifiers: true);

    /// <summary>
    /// PropertyKeys turns a key before a colon into an Attribute. CallTitles is off, so a word
    /// before '(' is not marked as a title.
    /// </summary>
    private static readonly Grammar Json = new(
        NoWords, NoWords, Set("true false null"), NoWords,
        SlashComments: true, PropertyKeys: true, CallTitles: false);

    /// <summary>
    /// MultilineStrings keeps a string open across newlines instead of ending it at the line break.
    /// </summary>
    private static readonly Grammar CSharp = new(
        Set("abstract as async await base break case catch checked class const continue default delegate do else enum event explicit extern finally fixed for foreach get goto if implicit in init interface internal is lock namespace new operator out override params partial private protected public readonly record ref required return sealed set sizeof stackalloc static struct switch this throw try typeof unchecked unsafe using value virtual volatile when where while with yield"),
        Set("bool byte char decimal double dynamic float int long nint nuint object sbyte short string uint ulong ushort var void"),
        Set("true false null"),
        Set("class enum interface new record struct"),
        SlashComments: true, MultilineStrings: true);

    /// <summary>
    /// One shared vocabulary for several brace languages. An apostrophe here opens a string only
    /// when IsCharLiteral accepts it; otherwise it is skipped.
    /// </summary>
    private static readonly Grammar CFamily = new(
        Set("abstract async await break case catch class const constexpr continue crate default defer delete do else enum export extends extern final finally fn for func go if impl implements import in inline interface internal let loop match mod module mut namespace new override package private protected pub public return select self static struct super switch template this throw throws trait try type typedef typename union unsafe use using var virtual when where while yield"),
        Set("bool boolean byte char double f32 f64 float i8 i16 i32 i64 i128 int isize long short size_t str string String u8 u16 u32 u64 u128 uint usize void"),
        Set("true false null nil None nullptr"),
        Set("class enum fn func impl interface new struct trait type"),
        SlashComments: true, BacktickStrings: true);

    /// <summary>
    /// TripleQuotes makes StringEnd look for a matching triple quote before falling back to
    /// single-quote rules.
    /// </summary>
    private static readonly Grammar Python = new(
        Set("and as assert async await break class continue def del elif else except finally for from global if import in is lambda match nonlocal not or pass raise return try while with yield"),
        Set("bool bytes dict float int list object set str tuple"),
        Set("True False None"),
        Set("class def"),
        HashComments: true, TripleQuotes: true);

    /// <summary>
    /// Cmdlets enables &lt;# #&gt; block comments and Verb-Noun words joined by '-'. It also
    /// disables backslash escapes inside strings.
    /// </summary>
    private static readonly Grammar PowerShell = new(
        Set("begin break catch class continue data do dynamicparam else elseif end enum exit filter finally for foreach from function if in param process return switch throw trap try until using while", ignoreCase: true),
        NoWords, NoWords,
        Set("class enum filter function", ignoreCase: true),
        HashComments: true, MultilineStrings: true, DollarVariables: true, Cmdlets: true, CallTitles: false);

    /// <summary>
    /// The "types" slot holds common command names, so those commands are colored with the Type
    /// role.
    /// </summary>
    private static readonly Grammar Shell = new(
        Set("case do done elif else esac fi for function if in local return select then until while"),
        Set("alias cat cd chmod cp curl echo export grep ls mkdir mv printf pwd read rm sed set source sudo test unset"),
        Set("true false"),
        Set("function"),
        HashComments: true, MultilineStrings: true, DollarVariables: true, CallTitles: false);

    /// <summary>
    /// DashIdentifiers lets '-' continue a word. IsKeyPosition also accepts a key right after a '-'
    /// list marker.
    /// </summary>
    private static readonly Grammar Yaml = new(
        NoWords, NoWords,
        Set("true false null yes no on off ~"),
        NoWords, HashComments: true, PropertyKeys: true, DashIdentifiers: true, CallTitles: false);

    /// <summary>
    /// AssignmentKeys marks a line-start word followed by '=' as an Attribute. It also colors a
    /// line-start '[' header, up to the line end, as a Title.
    /// </summary>
    private static readonly Grammar Toml = new(
        NoWords, NoWords, Set("true false"), NoWords,
        HashComments: true, AssignmentKeys: true, DashIdentifiers: true, CallTitles: false);

    private static readonly Grammar Sql = new(
        Set("add all alter and as asc begin between by case column commit create cross database default delete desc distinct drop else end exists foreign from full group having if in index inner insert into is join key left like limit not on or order outer primary references returning right rollback select set table then transaction union unique update using values view when where with", ignoreCase: true),
        Set("bigint bit boolean char date datetime decimal float int integer json numeric real serial smallint text time timestamp uuid varchar", ignoreCase: true),
        Set("true false null", ignoreCase: true),
        NoWords, SlashComments: true, DashComments: true);

    /// <summary>
    /// The identifier branch lets '@' or '!' begin a word only for this grammar, so at-rules and
    /// !important can match these keywords.
    /// </summary>
    private static readonly Grammar Css = new(
        Set("@import @media @supports @keyframes @font-face !important"),
        NoWords, NoWords, NoWords,
        SlashComments: true, PropertyKeys: true, DashIdentifiers: true, CallTitles: false);

    /// <summary>
    /// Only the Markup switch matters; Classify routes this grammar to ClassifyMarkup and never
    /// reads its word sets.
    /// </summary>
    private static readonly Grammar MarkupGrammar = new(
        NoWords, NoWords, NoWords, NoWords, Markup: true);

    /// <summary>
    /// Lightweight token scan for fenced-code transcripts.
    /// This is presentation-only: invalid or unknown languages just remain plain text.
    /// </summary>
    internal static IReadOnlyList<ChatCodeSpan> Classify(string? code, string? language)
    {
        // The result is empty for null or empty code, oversized code, an unrecognized language
        // tag, or a scan that exceeds the span limit.
        var spans = new List<ChatCodeSpan>();
        if (string.IsNullOrEmpty(code) || code.Length > MaxHighlightedLength)
            return spans;

        var grammar = GrammarFor(language);
        if (grammar is null)
            return spans;

        if (grammar.Markup)
            ClassifyMarkup(code, spans);
        else
            ClassifyCode(code, grammar, spans);

        if (spans.Count > MaxHighlightedSpans)
            spans.Clear();
        return spans;
    }

    /// <summary>
    /// Trims and lowercases the tag before matching. A null tag or any unmatched tag yields null,
    /// which leaves the snippet uncolored.
    /// </summary>
    private static Grammar? GrammarFor(string? language) =>
        language?.Trim().ToLowerInvariant() switch
        {
            "ts" or "js" or "typescript" or "javascript" or "tsx" or "mts" or "mjs" or "cts" or "cjs" or "jsx" or "node" => Script,
            "json" or "jsonc" or "json5" => Json,
            "cs" or "c#" or "csharp" => CSharp,
            "cc" or "kt" or "go" or "rs" or "cpp" or "c++" or "hpp" or "java" or "rust" or "dart" or "swift" or "scala" or "kotlin" or "golang" or "c" or "h" => CFamily,
            "py" or "python" => Python,
            "ps" or "powershell" or "ps1" or "psm1" or "pwsh" => PowerShell,
            "sh" or "zsh" or "bash" or "shell" => Shell,
            "yml" or "yaml" => Yaml,
            "ini" or "toml" => Toml,
            "sql" => Sql,
            "css" or "scss" or "less" => Css,
            "svg" or "xml" or "html" or "xaml" or "props" or "csproj" or "targets" => MarkupGrammar,
            _ => null,
        };

    /// <summary>
    /// Moves i forward in one pass; each branch returns or sets the next position, so every
    /// character is visited once. Branch order matters: comments are tested before strings, so
    /// quotes inside a comment never open a string. titlePending carries "the previous word was a
    /// title introducer" across the characters between words.
    /// </summary>
    private static void ClassifyCode(string code, Grammar grammar, List<ChatCodeSpan> spans)
    {
        bool titlePending = false;
        for (int i = 0; i < code.Length;)
        {
            char current = code[i];
            char next = i + 1 < code.Length ? code[i + 1] : '\0';

            if (grammar.SlashComments && current == '/' && next == '/')
                i = Add(spans, i, LineEnd(code, i), ChatCodeRole.Comment);
            else if (grammar.SlashComments && current == '/' && next == '*')
                i = Add(spans, i, IndexAfter(code, "*/", i + 2), ChatCodeRole.Comment);
            else if (grammar.Cmdlets && current == '<' && next == '#')
                i = Add(spans, i, IndexAfter(code, "#>", i + 2), ChatCodeRole.Comment);
            else if (grammar.HashComments && current == '#' && (i == 0 || char.IsWhiteSpace(code[i - 1])))
                i = Add(spans, i, LineEnd(code, i), ChatCodeRole.Comment);
            else if (grammar.DashComments && current == '-' && next == '-')
                i = Add(spans, i, LineEnd(code, i), ChatCodeRole.Comment);
            else if (current is '"' or '\'' || (current == '`' && grammar.BacktickStrings))
            {
                // && binds tighter than ||. The apostrophe is skipped in YAML or TOML when it
                // follows a letter or digit, as in "don't". In CFamily it is skipped when no short
                // char literal follows.
                if (current == '\'' && ((grammar == Yaml || grammar == Toml) && i > 0 && char.IsLetterOrDigit(code[i - 1])
                    || grammar == CFamily && !IsCharLiteral(code, i)))
                {
                    i++;
                    continue;
                }
                int end = StringEnd(code, i, grammar);
                // A quoted key such as "name": becomes an Attribute when it sits where a key may
                // start and a single colon follows.
                var role = grammar.PropertyKeys && IsKeyPosition(code, i, grammar) && NextIsColon(code, end)
                    ? ChatCodeRole.Attribute : ChatCodeRole.String;
                i = Add(spans, i, end, role);
                titlePending = false;
            }
            else if (char.IsDigit(current) || (current == '.' && char.IsDigit(next)))
            {
                // A digit that continues a preceding identifier character is left uncolored rather
                // than starting a number.
                if (i > 0 && IsIdentifierPart(code[i - 1], grammar))
                {
                    i++;
                    continue;
                }
                // Letters, digits, '.' and '_' are all consumed, so forms like 0x1F, 1e10, 1_000
                // and 3.14f each become one Number span.
                int end = i + 1;
                while (end < code.Length && (char.IsLetterOrDigit(code[end]) || code[end] is '.' or '_'))
                    end++;
                i = Add(spans, i, end, ChatCodeRole.Number);
            }
            else if (grammar.DollarVariables && current == '$' && (char.IsLetter(next) || next is '_' or '{'))
            {
                int end = i + 1;
                if (next == '{')
                    end = IndexAfter(code, "}", end);
                else
                {
                    while (end < code.Length && (char.IsLetterOrDigit(code[end]) || code[end] is ':' or '_'))
                        end++;
                }
                i = Add(spans, i, end, ChatCodeRole.Number);
            }
            else if (char.IsLetter(current) || current == '_' || (current == '$' && grammar.DollarIdentifiers) ||
                (current is '!' or '@' && grammar == Css && char.IsLetter(next)))
            {
                int end = i + 1;
                while (end < code.Length && IsIdentifierPart(code[end], grammar))
                    end++;
                // Extends the word across each '-' that is followed by a letter. "Get-ChildItem"
                // becomes a single word, which Classify later gives the Type role.
                if (grammar.Cmdlets)
                {
                    while (end + 1 < code.Length && code[end] == '-' && char.IsLetter(code[end + 1]))
                    {
                        end += 2;
                        while (end < code.Length && IsIdentifierPart(code[end], grammar))
                            end++;
                    }
                }
                string word = code[i..end];
                // The role uses the pending state from the previous word; only afterwards is the
                // state reset for the next word. In "class Foo", "class" is a Keyword and sets
                // pending, then "Foo" becomes a Title.
                var role = Classify(code, i, end, word, grammar, titlePending);
                titlePending = grammar.TitleIntroducers.Contains(word);
                // Unclassified words get no span, but i still moves past the whole word.
                if (role != null)
                    Add(spans, i, end, role.Value);
                i = end;
            }
            else if (grammar.AssignmentKeys && current == '[' && IsLineStart(code, i))
            {
                int end = LineEnd(code, i);
                i = Add(spans, i, end, ChatCodeRole.Title);
            }
            else
            {
                // Whitespace and '*' keep a pending title alive, so in "function* gen" the name
                // "gen" is still a Title. Any other punctuation cancels it.
                if (!char.IsWhiteSpace(current) && current != '*')
                    titlePending = false;
                i++;
            }
        }
    }

    /// <summary>
    /// Accepts a closing apostrophe within the next three characters, or within the next eleven
    /// when a backslash follows the opening quote. At least one character must sit between the
    /// quotes. So 'a' passes, while '' and 'abcd fail.
    /// </summary>
    private static bool IsCharLiteral(string code, int start)
    {
        int limit = Math.Min(code.Length, start + (start + 1 < code.Length && code[start + 1] == '\\' ? 12 : 4));
        for (int i = start + 1; i < limit; i++)
        {
            if (code[i] == '\'')
                return i > start + 1;
        }
        return false;
    }

    /// <summary>
    /// Tests run in order: key, keyword, literal, type, pending title, Verb-Noun word, assignment
    /// key, then call. The first match wins. A word directly after '.' skips the first four tests,
    /// so "obj.type" is not colored as a keyword, though it can still be a call title.
    /// </summary>
    private static ChatCodeRole? Classify(string code, int start, int end, string word, Grammar grammar, bool titlePending)
    {
        bool memberAccess = start > 0 && code[start - 1] == '.';
        // "default" is excluded so "default:" in a switch stays a keyword instead of becoming a
        // key.
        if (!memberAccess && grammar.PropertyKeys && word != "default" && IsKeyPosition(code, start, grammar) && NextIsColon(code, end))
            return ChatCodeRole.Attribute;
        if (!memberAccess && grammar.Keywords.Contains(word))
            return ChatCodeRole.Keyword;
        // Literal words such as true or null share the Number role.
        if (!memberAccess && grammar.Literals.Contains(word))
            return ChatCodeRole.Number;
        if (!memberAccess && grammar.Types.Contains(word))
            return ChatCodeRole.Type;
        if (titlePending)
            return ChatCodeRole.Title;
        if (grammar.Cmdlets && word.Contains('-'))
            return ChatCodeRole.Type;

        int afterSpace = SkipInlineSpace(code, end);
        if (grammar.AssignmentKeys && IsLineStart(code, start) && afterSpace < code.Length && code[afterSpace] == '=')
            return ChatCodeRole.Attribute;
        // Only spaces and tabs may sit between the name and '(' for it to count as a call.
        if (grammar.CallTitles && afterSpace < code.Length && code[afterSpace] == '(')
            return ChatCodeRole.Title;
        return null;
    }

    /// <summary>
    /// Colors tag names and attribute names as Attribute, quoted values as String, and &lt;!--
    /// --&gt; blocks as Comment. Text between tags gets no spans.
    /// </summary>
    private static void ClassifyMarkup(string code, List<ChatCodeSpan> spans)
    {
        for (int i = 0; i < code.Length;)
        {
            if (string.CompareOrdinal(code, i, "<!--", 0, 4) == 0)
            {
                i = Add(spans, i, IndexAfter(code, "-->", i + 4), ChatCodeRole.Comment);
                continue;
            }
            if (code[i] != '<')
            {
                i++;
                continue;
            }
            // Skips the '<' and any leading '/', '!' or '?', so "</a>", "<!DOCTYPE" and "<?xml"
            // all have their names colored.
            i++;
            while (i < code.Length && code[i] is '/' or '!' or '?')
                i++;
            // A tag with no closing '>' is treated as running to the end of the code.
            int tagEnd = code.IndexOf('>', i);
            if (tagEnd < 0)
                tagEnd = code.Length;
            int nameEnd = i;
            while (nameEnd < tagEnd && !char.IsWhiteSpace(code[nameEnd]) && code[nameEnd] is not ('/' or '>'))
                nameEnd++;
            i = Add(spans, i, nameEnd, ChatCodeRole.Attribute);
            while (i < tagEnd)
            {
                char quote = code[i];
                if (quote is '"' or '\'')
                {
                    int closing = code.IndexOf(quote, i + 1);
                    // A value whose closing quote is missing or lies beyond the tag's '>' is cut
                    // off at the '>'.
                    int end = closing < 0 || closing > tagEnd ? tagEnd : closing + 1;
                    i = Add(spans, i, end, ChatCodeRole.String);
                }
                else if (char.IsLetter(quote) || quote == '_')
                {
                    int end = i + 1;
                    while (end < tagEnd && (char.IsLetterOrDigit(code[end]) || code[end] is '-' or '.' or ':' or '_'))
                        end++;
                    i = Add(spans, i, end, ChatCodeRole.Attribute);
                }
                else
                    i++;
            }
            // Resumes just after the '>' once the tag's contents are scanned.
            i = Math.Min(code.Length, tagEnd + 1);
        }
    }

    /// <summary>
    /// Drops zero-length spans and returns end, which callers use as their next scan position.
    /// </summary>
    private static int Add(List<ChatCodeSpan> spans, int start, int end, ChatCodeRole role)
    {
        if (end > start)
            spans.Add(new ChatCodeSpan(start, end - start, role));
        return end;
    }

    /// <summary>
    /// '$' and '-' count as word characters only in grammars that enable them.
    /// </summary>
    private static bool IsIdentifierPart(char c, Grammar grammar) =>
        char.IsLetterOrDigit(c) || c == '_' || (c == '$' && grammar.DollarIdentifiers) || (c == '-' && grammar.DashIdentifiers);

    /// <summary>
    /// Returns the index of the next '\n', or the code length if there is none. A '\r' just before
    /// the '\n' is excluded, so CRLF line ends stay outside the span.
    /// </summary>
    private static int LineEnd(string code, int start)
    {
        int end = code.IndexOf('\n', start);
        return end < 0 ? code.Length : end > start && code[end - 1] == '\r' ? end - 1 : end;
    }

    /// <summary>
    /// Returns the index just past the terminator. An unterminated comment or "${" therefore runs
    /// to the end of the code.
    /// </summary>
    private static int IndexAfter(string code, string terminator, int start)
    {
        int i = code.IndexOf(terminator, start, StringComparison.Ordinal);
        return i < 0 ? code.Length : i + terminator.Length;
    }

    /// <summary>
    /// A backslash skips the following character, except in PowerShell. A single-line string with
    /// no closing quote stops before its newline, and before a '\r' preceding it. Multiline and
    /// backtick strings run to the end of the code instead.
    /// </summary>
    private static int StringEnd(string code, int start, Grammar grammar)
    {
        char quote = code[start];
        if (grammar.TripleQuotes && start + 2 < code.Length && code[start + 1] == quote && code[start + 2] == quote)
            return IndexAfter(code, new string(quote, 3), start + 3);

        bool multiline = quote == '`' || grammar.MultilineStrings;
        for (int i = start + 1; i < code.Length; i++)
        {
            char c = code[i];
            if (c == '\\' && !grammar.Cmdlets) { i++; continue; }
            if (c == quote) return i + 1;
            if (c == '\n' && !multiline) return i > start + 1 && code[i - 1] == '\r' ? i - 1 : i;
        }
        return code.Length;
    }

    /// <summary>
    /// Skips only spaces and tabs, never newlines, so a match cannot reach the next line.
    /// </summary>
    private static int SkipInlineSpace(string code, int index)
    {
        while (index < code.Length && code[index] is '\t' or ' ') index++;
        return index;
    }

    /// <summary>
    /// Allows one optional '?' before the colon, as in "name?: string", and rejects "::". So "a::b"
    /// is not treated as a key.
    /// </summary>
    private static bool NextIsColon(string code, int end)
    {
        int index = SkipInlineSpace(code, end);
        if (index < code.Length && code[index] == '?') index++;
        return index < code.Length && code[index] == ':' && (index + 1 >= code.Length || code[index + 1] != ':');
    }

    /// <summary>
    /// True when only spaces or tabs lie between the index and the previous newline or the start of
    /// the code.
    /// </summary>
    private static bool IsLineStart(string code, int index)
    {
        for (int i = index - 1; i >= 0; i--)
        {
            if (code[i] == '\n') return true;
            if (code[i] is not (' ' or '\t')) return false;
        }
        return true;
    }

    /// <summary>
    /// Looks back past spaces, tabs and '\r' to the first other character. That character must be a
    /// newline, ',', ';' or '{', or '-' in YAML. In "{ a: 1 }" the "a" qualifies, but in "x ? a :
    /// b" the "?" before "a" does not.
    /// </summary>
    private static bool IsKeyPosition(string code, int index, Grammar grammar)
    {
        for (int i = index - 1; i >= 0; i--)
        {
            char c = code[i];
            if (c is '\t' or '\r' or ' ')
                continue;
            return c is '\n' or ',' or ';' or '{' || (c == '-' && grammar == Yaml);
        }
        return true;
    }

    /// <summary>
    /// Holds a language's word sets and the switches that turn scanner branches on. Only CallTitles
    /// defaults to true.
    /// </summary>
    private sealed record Grammar(
        HashSet<string> Keywords,
        HashSet<string> Types,
        HashSet<string> Literals,
        HashSet<string> TitleIntroducers,
        bool SlashComments = false,
        bool HashComments = false,
        bool DashComments = false,
        bool BacktickStrings = false,
        bool TripleQuotes = false,
        bool MultilineStrings = false,
        bool PropertyKeys = false,
        bool AssignmentKeys = false,
        bool DollarVariables = false,
        bool DollarIdentifiers = false,
        bool DashIdentifiers = false,
        bool Cmdlets = false,
        bool CallTitles = true,
        bool Markup = false);
}
