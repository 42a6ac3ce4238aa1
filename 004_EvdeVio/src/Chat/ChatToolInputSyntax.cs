/*
 * Renders a tool call's input text into a RichTextBlock as one paragraph of runs, coloured by
 * syntax where a language can be chosen. InputLanguage picks PowerShell, JSON or no language from
 * the timeline entry and the text. The shared Parser, whose regexes are rebuilt by BoundedCompiler
 * with a match timeout, reports scopes that Mark turns into one brush key per character. Apply
 * then merges equal neighbouring keys into runs. It stores a cache key on the paragraph, so
 * repeated calls with the same language and text leave the block untouched.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ColorCode;
using ColorCode.Common;
using ColorCode.Compilation;
using ColorCode.Compilation.Languages;
using ColorCode.Parsing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using SelvaVia.Chat;
using EvdeVio.Services;

namespace EvdeVio.Chat;

internal static class ChatToolInputSyntax
{
    private const int DefaultMatchTimeoutMilliseconds = 100;
    /// <summary>
    /// A positive integer in the environment variable sets the timeout, capped at 1000 ms: "250"
    /// gives 250 ms and "5000" gives 1000 ms. Zero, a negative number or an unparseable value falls
    /// back to 100 ms.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = int.TryParse(Environment.GetEnvironmentVariable("SELVAVIA_CHAT_SYNTAX_TIMEOUT_MS"), out var value) && value > 0
        ? TimeSpan.FromMilliseconds(Math.Min(value, 1000))
        : TimeSpan.FromMilliseconds(DefaultMatchTimeoutMilliseconds);
    private static readonly ILanguage JsonLanguage = new Json();
    /// <summary>
    /// Only PowerShell and the local Json instance are registered, so these are the only two
    /// languages this parser is given.
    /// </summary>
    private static readonly LanguageParser Parser = new(new BoundedCompiler(), new LanguageRepository(new Dictionary<string, ILanguage>
    {
        [Languages.PowerShell.Id] = Languages.PowerShell,
        [JsonLanguage.Id] = JsonLanguage
    }));
    /// <summary>
    /// Holds the language-plus-source key of the text a paragraph was built from, so Apply can
    /// detect that nothing changed.
    /// </summary>
    private static readonly DependencyProperty RenderedInputProperty = DependencyProperty.RegisterAttached(
        "RenderedInput",
        typeof(string),
        typeof(ChatToolInputSyntax),
        new PropertyMetadata(null));

    internal static void Apply(RichTextBlock target, string source, ChatTimelineItem? entry)
    {
        var language = entry is null ? null : InputLanguage(source, entry);
        // The newline separates the language id from the text, and an empty id stands for plain
        // text; a language change alone therefore forces a rebuild.
        var key = $"{language?.Id ?? string.Empty}\n{source}";
        if (target.Blocks is { Count: 1 } blocks
            && blocks[0] is Paragraph current
            && current.GetValue(RenderedInputProperty) is string rendered
            && rendered == key)
        {
            return;
        }

        // One brush resource key per character of source; null means default foreground.
        var roles = new string[source.Length];
        var position = 0;
        try
        {
            if (language is not null)
            {
                // Scope indexes are relative to the current fragment, so position accumulates
                // fragment lengths to map them onto source offsets.
                Parser.Parse(source, language, (fragment, scopes) =>
                {
                    foreach (var scope in scopes)
                    {
                        Mark(scope, position, roles);
                    }
                    position += fragment.Length;
                });
            }
        }
        catch (RegexMatchTimeoutException)
        {
            Logger.Warn($"[ChatToolInputSyntax] Highlighting exceeded the match deadline ({language?.Id ?? string.Empty}); keeping literal input.");
            // Any roles already marked before the timeout are discarded, so the whole input is
            // shown uncoloured rather than half coloured.
            Array.Clear(roles);
        }
        var paragraph = new Paragraph();
        for (var index = 0; index < source.Length;)
        {
            var end = index + 1;
            while (end < source.Length && roles[end] == roles[index])
            {
                end++;
            }
            // A coloured run is parsed from XAML so its Foreground can be a ThemeResource
            // reference to the brush key. For example, roles [S,S,null] over "ab;" give one
            // coloured run "ab" and one plain run ";".
            var run = roles[index] is { } role
                ? (Run)XamlReader.Load($"<Run xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Foreground=\"{{ThemeResource {role}}}\" />")
                : new Run();
            run.Text = source[index..end];
            paragraph.Inlines.Add(run);
            index = end;
        }
        // An empty source yields an empty paragraph that still carries the key.
        paragraph.SetValue(RenderedInputProperty, key);

        target.Blocks.Clear();
        target.Blocks.Add(paragraph);
    }

    private static ILanguage? InputLanguage(string source, ChatTimelineItem entry)
    {
        if (entry.ToolInputDetails?.Unavailable == true)
        {
            return null;
        }
        // A tool whose canonical name is PowerShell is highlighted as PowerShell whatever its text
        // looks like.
        if (NativeToolProjector.CanonicalizeToolIdentity(entry.ToolName ?? string.Empty, ChatToolIdentityStrength.Resolved).Name == "PowerShell")
        {
            return Languages.PowerShell;
        }

        var command = entry.ToolInputDetails?.Command;
        if (command is null && entry.ToolArgs?["command"] is System.Text.Json.Nodes.JsonValue json)
        {
            json.TryGetValue<string>(out command);
        }
        // Takes the first whitespace-separated token after leading whitespace, e.g. "  pwsh -c ls"
        // gives "pwsh"; the comparisons below ignore case.
        var executable = command?.TrimStart().Split([' ', '\t', '\r', '\n'], 2)[0];
        if (executable?.Equals("powershell", StringComparison.OrdinalIgnoreCase) == true
            || executable?.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase) == true
            || executable?.Equals("pwsh", StringComparison.OrdinalIgnoreCase) == true
            || executable?.Equals("pwsh.exe", StringComparison.OrdinalIgnoreCase) == true)
        {
            return Languages.PowerShell;
        }

        var trimmed = source.AsSpan().TrimStart();
        // Text is treated as JSON only when its first non-whitespace character is '[' or '{'.
        return !trimmed.IsEmpty && trimmed[0] is '[' or '{' ? JsonLanguage : null;
    }

    private sealed class BoundedCompiler : ILanguageCompiler
    {
        private readonly LanguageCompiler _compiler = new(new Dictionary<string, CompiledLanguage>(), new System.Threading.ReaderWriterLockSlim());
        private readonly Dictionary<string, CompiledLanguage> _compiled = new();

        public CompiledLanguage Compile(ILanguage language)
        {
            lock (_compiled)
            {
                if (_compiled.TryGetValue(language.Id, out var existing))
                {
                    return existing;
                }
                var compiled = _compiler.Compile(language);
                // Same pattern, options and captures as the library's compiled regex, with only
                // MatchTimeout added, so a slow match throws RegexMatchTimeoutException into
                // Apply.
                var bounded = new CompiledLanguage(compiled.Id, compiled.Name, new Regex(compiled.Regex.ToString(), compiled.Regex.Options, MatchTimeout), compiled.Captures);
                _compiled.Add(language.Id, bounded);
                return bounded;
            }
        }
    }

    private static void Mark(Scope scope, int position, string[] roles)
    {
        var role = scope.Name switch
        {
            "PowerShell Command" or "PowerShell Variable" or "PowerShell Type" or "PowerShell Attribute" or "PowerShell Parameter" or "Json Key" or "Json Number" => "ChatSyntaxIdentifierBrush",
            "PowerShell Operator" or "Keyword" or "Json Const" => "ChatSyntaxKeywordBrush",
            "Json String" or "String" or "String (C# @ Verbatim)" => "ChatSyntaxStringBrush",
            "Comment" => "ChatSyntaxCommentBrush",
            _ => null
        };
        if (role is not null)
        {
            // Children are marked after their parent, so an inner scope's colour overwrites the
            // outer one over its range. Unknown scope names leave earlier marks in place.
            Array.Fill(roles, role, position + scope.Index, scope.Length);
        }
        foreach (var child in scope.Children)
        {
            Mark(child, position, roles);
        }
    }
}
