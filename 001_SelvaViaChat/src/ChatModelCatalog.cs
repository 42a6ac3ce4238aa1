/*
 * Builds the display text for a chat model picker and normalizes permission action lists. Provider
 * names and context-window sizes are formatted on their own. BuildMenuLabel then joins the display
 * name, the meta segment (provider and context) and a state marker with " · ", leaving out any
 * empty part. The default entry gets its own label. Action lists fall back to a shared default
 * array when nothing usable is supplied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelvaVia.Chat
{
    public static class ChatModelLabels
    {
        public static string FormatProviderName(string provider)
        {
            var trimmed = provider?.Trim() ?? string.Empty;
            // Known provider ids match case-insensitively to fixed labels. Any other id is split
            // on '-' and '_' and each part is capitalized, so "my_local-llm" becomes "My Local
            // Llm". A null or blank provider gives an empty string.
            return trimmed.ToLowerInvariant() switch
            {
                "anthropic" => "Anthropic",
                "google" => "Google",
                "github-copilot" => "GitHub",
                "llama-cpp" => "llama.cpp",
                "lmstudio" => "LM Studio",
                "longcat" => "LongCat",
                "openai" => "OpenAI",
                "moonshot" => "Moonshot AI",
                "opencode" => "OpenCode",
                "openrouter" => "OpenRouter",
                "qwen" => "Qwen Cloud",
                "zai" => "Z.AI",
                _ => string.Join(" ", trimmed.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => char.ToUpperInvariant(part[0]) + part[1..])),
            };
        }

        /// <summary>
        /// A null or empty model id means the choice follows the default rather than naming a
        /// model.
        /// </summary>
        public static bool IsTrackingDefault(string modelId)
            => string.IsNullOrEmpty(modelId);

        public static string FormatContextWindow(int contextWindow)
            => FormatContextWindow(contextWindow, "0.#");

        /// <summary>
        /// Non-positive sizes give an empty string, and values under 1,000 print as plain integers.
        /// Larger values are scaled to K or M, with whole results shown without decimals. For
        /// example, 128000 gives "128K" and 1500000 gives "1.5M". 1048576 gives "1M", because "0.#"
        /// rounds 1.048576 to "1".
        /// </summary>
        private static string FormatContextWindow(int contextWindow, string fractionalFormat)
        {
            if (contextWindow <= 0)
            {
                return string.Empty;
            }

            if (contextWindow >= 1_000_000)
            {
                var value = contextWindow / 1_000_000d;
                return value == Math.Floor(value)
                    ? $"{(int)value}M"
                    : value.ToString(fractionalFormat, CultureInfo.InvariantCulture) + "M";
            }

            if (contextWindow >= 1_000)
            {
                var value = contextWindow / 1_000d;
                return value == Math.Floor(value)
                    ? $"{(int)value}K"
                    : value.ToString(fractionalFormat, CultureInfo.InvariantCulture) + "K";
            }

            return contextWindow.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sizes that look the same at one decimal are shown with more precision so the two still
        /// read differently. 1000000 against 1048576 first gives "1M" and "1M", then "1M" and
        /// "1.049M" at three decimals. If even that matches, as with 1000000 against 1000001, both
        /// are shown in full with thousands separators.
        /// </summary>
        private static (string Runtime, string Native) FormatDistinctContextValues(int runtimeTokens, int nativeTokens)
        {
            var runtime = FormatContextWindow(runtimeTokens);
            var native = FormatContextWindow(nativeTokens);
            if (!string.Equals(runtime, native, StringComparison.Ordinal))
            {
                return (runtime, native);
            }

            runtime = FormatContextWindow(runtimeTokens, "0.###");
            native = FormatContextWindow(nativeTokens, "0.###");
            return string.Equals(runtime, native, StringComparison.Ordinal)
                ? (
                    runtimeTokens.ToString("N0", CultureInfo.InvariantCulture),
                    nativeTokens.ToString("N0", CultureInfo.InvariantCulture))
                : (runtime, native);
        }

        public static string BuildMetaSegment(ChatModelChoice choice)
        {
            var hasProvider = !string.IsNullOrWhiteSpace(choice.Provider);
            // Zero or negative token counts count as unknown, so they never show up as "0" in the
            // label.
            var contextTokens = choice.ContextTokens is > 0 ? choice.ContextTokens : null;
            var nativeContext = choice.ContextWindow is > 0 ? choice.ContextWindow : null;
            // There are four cases. Equal runtime and native sizes show one value. Different sizes
            // show "X runtime · Y native". Runtime alone shows "X runtime", and native alone shows
            // a plain value.
            var contextSegment = contextTokens is { } runtimeTokens
                ? nativeContext is { } nativeTokens && runtimeTokens == nativeTokens
                    ? FormatContextWindow(runtimeTokens)
                    : nativeContext is { } distinctNativeTokens
                        ? $"{FormatDistinctContextValues(runtimeTokens, distinctNativeTokens).Runtime} runtime · {FormatDistinctContextValues(runtimeTokens, distinctNativeTokens).Native} native"
                        : $"{FormatContextWindow(runtimeTokens)} runtime"
                : nativeContext is { } tokens
                    ? FormatContextWindow(tokens)
                    : string.Empty;
            var hasContext = contextSegment.Length > 0;

            // Leaves out the separator when either half is missing, so the segment never starts or
            // ends with " · ".
            return (hasProvider, hasContext) switch
            {
                (true, true) => $"{choice.Provider} · {contextSegment}",
                (true, false) => choice.Provider!,
                (false, true) => contextSegment,
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Order sets priority. "not configured" applies only when the choice carries the
        /// configured flag and does not need auth. After that, "unavailable" outranks "auth
        /// needed", which outranks "default".
        /// </summary>
        public static string BuildStateMarker(ChatModelChoice choice)
        {
            if (choice.HasConfiguredFlag && !choice.IsConfigured && !choice.RequiresAuth)
            {
                return "not configured";
            }
            if (!choice.IsAvailable)
            {
                return "unavailable";
            }
            if (choice.RequiresAuth)
            {
                return "auth needed";
            }
            return choice.IsDefault ? "default" : string.Empty;
        }

        /// <summary>
        /// Combine model display name + meta + state into the menu line:
        /// "Claude Opus 4.5 · anthropic · 200K · default"
        /// </summary>
        public static string BuildMenuLabel(ChatModelChoice choice)
        {
            var line = choice.DisplayName;
            var meta = BuildMetaSegment(choice);
            if (meta.Length > 0)
            {
                line += " · " + meta;
            }
            var state = BuildStateMarker(choice);
            if (state.Length > 0)
            {
                line += " · " + state;
            }
            return line;
        }

        /// <summary>
        /// The "default" entry's display label gets the effective default
        /// appended in parentheses when one is resolved.
        /// "Default" or "Default (Claude Opus 4.5)"
        /// </summary>
        public static string BuildDefaultEntryLabel(ChatModelChoice? defaultChoice)
        {
            // A whitespace-only display name is treated as unresolved and gives plain "Default".
            if (defaultChoice is not null && !string.IsNullOrWhiteSpace(defaultChoice.DisplayName))
            {
                return $"Default ({defaultChoice.DisplayName})";
            }
            return "Default";
        }
    }

    public static class ChatPermissionActionKeys
    {
        public const string AllowOnce = "allow-once";
        public const string AllowAlways = "allow-always";
        public const string Deny = "deny";

        /// <summary>
        /// NormalizeActions returns this same array instance rather than a copy.
        /// </summary>
        public static readonly string[] ExecApprovalDefaults =
        {
            AllowOnce,
            AllowAlways,
            Deny,
        };

        public static string[] NormalizeActions(IReadOnlyList<string>? actions)
        {
            if (actions is null || actions.Count == 0)
            {
                return ExecApprovalDefaults;
            }

            // Drops blank entries and removes case-insensitive duplicates, keeping the first
            // occurrence's casing and position. Entries are not trimmed. If every entry was blank,
            // the defaults are used instead.
            var normalized = actions
                .Where(action => !string.IsNullOrWhiteSpace(action))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return normalized.Length == 0 ? ExecApprovalDefaults : normalized;
        }
    }
}
