/*
 * Turns token counts from a chat thread, a message's metadata or raw numbers into a compact usage
 * label, such as "53.8K/128.0K (42%)", and formats throughput stats. Each public Format overload
 * resolves its input to a ChatContextUsage, which Normalize clamps and completes, and Render turns
 * it into text or null. When a context size is missing, it is derived from the used tokens and the
 * percent; when the percent is missing, it is derived from the used and context counts.
 * ResolveLatest prefers the newest assistant entry that has usable metadata.
 */
using System.Globalization;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// Percent is null only when it could not be derived; whenever ContextTokens is positive, Normalize
/// sets it.
/// </summary>
internal readonly record struct ChatContextUsage(
    long UsedTokens,
    long ContextTokens,
    int? Percent,
    long? InputTokens = null,
    long? OutputTokens = null);

public static class ChatUsageFormatter
{
    internal const string DefaultThroughputValueFormat = "{0} tps · μ {1} · p95 {2}";

    public static string? Format(ChatThread? thread)
        => Render(Resolve(thread));

    public static string? Format(IReadOnlyList<ChatTimelineItem>? entries, IReadOnlyDictionary<string, ChatEntryMetadata>? metadata)
        => Render(ResolveLatest(entries, metadata));

    public static string? Format(ChatEntryMetadata? metadata)
        => Render(Resolve(metadata));

    public static string? Format(
        int? inputTokens,
        int? outputTokens,
        int? responseTokens,
        int? contextPercent)
        => Format(inputTokens, outputTokens, responseTokens, contextPercent, fallbackContextTokens: 0);

    public static string? Format(
        int? inputTokens,
        int? outputTokens,
        int? responseTokens,
        int? contextPercent,
        long fallbackContextTokens)
        => Render(Resolve(inputTokens, outputTokens, responseTokens, contextPercent, fallbackContextTokens));

    public static string? Format(long usedTokens, long contextTokens, int? contextPercent = null)
        => Render(Normalize(usedTokens, contextTokens, contextPercent));

    /// <summary>
    /// The newest assistant metadata wins, and the thread totals are the fallback. The result is
    /// dropped unless a positive context size is known.
    /// </summary>
    internal static ChatContextUsage? ResolveContext(
        IReadOnlyList<ChatTimelineItem>? entries,
        IReadOnlyDictionary<string, ChatEntryMetadata>? metadata,
        ChatThread? thread) =>
        (ResolveLatest(entries, metadata) ?? Resolve(thread)) is { ContextTokens: > 0 } usage ? usage : null;

    internal static string FormatThroughput(
        ChatThroughputStats stats,
        bool turnActive,
        string valueFormat = DefaultThroughputValueFormat)
    {
        // While a turn is running, the live rate shows with a "~" prefix; otherwise the last
        // completed rate shows, or an em dash.
        var rate = turnActive && stats.LiveTokensPerSecond is { } live
            ? $"~{Rate(live)}"
            : stats.LatestTokensPerSecond is { } latest ? Rate(latest) : "—";
        return string.Format(
            CultureInfo.CurrentCulture,
            valueFormat,
            rate,
            RateOrDash(stats.MeanTokensPerSecond),
            RateOrDash(stats.P95TokensPerSecond));
    }

    /// <summary>
    /// Values of 100 and above lose their decimal: 152.6 gives "153" and 42.34 gives "42.3".
    /// </summary>
    private static string Rate(double value)
        => value.ToString(value >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture);

    private static string RateOrDash(double? value)
        => value is { } rate ? Rate(rate) : "—";

    internal static string FormatCompact(long value) => FormatCount(value);

    private static ChatContextUsage? Resolve(SelvaVia.Chat.ChatThread? thread)
    {
        if (thread is null) return null;
        // A positive total wins; otherwise input plus output is used.
        var usedTokens = thread.TotalTokens is > 0 ? thread.TotalTokens : thread.InputTokens + thread.OutputTokens;
        var resolved = Normalize(usedTokens, thread.ContextTokens, contextPercent: null);
        // The input/output breakdown is attached only when at least one of the two counts is
        // positive.
        if (resolved is not { } usage || thread.InputTokens <= 0 && thread.OutputTokens <= 0) return resolved;
        return usage with { InputTokens = thread.InputTokens, OutputTokens = thread.OutputTokens };
    }

    private static ChatContextUsage? ResolveLatest(
        IReadOnlyList<ChatTimelineItem>? entries,
        IReadOnlyDictionary<string, ChatEntryMetadata>? metadata)
    {
        if (entries is null || metadata is null)
        {
            return null;
        }

        // Walks from the end, so the most recent assistant entry whose metadata resolves is the
        // one returned.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var entry = entries[i];
            if (entry.Kind != ChatTimelineItemKind.Assistant || !metadata.TryGetValue(entry.Id, out var value)
                || Resolve(value) is not { } resolved)
            {
                continue;
            }
            return resolved;
        }

        return null;
    }

    private static ChatContextUsage? Resolve(ChatEntryMetadata? metadata)
    {
        if (metadata is null) return null;
        // A missing ContextTokens becomes 0, which leaves Normalize to derive the context size
        // from the percent.
        if (Resolve(metadata.InputTokens, metadata.OutputTokens, metadata.ResponseTokens, metadata.ContextPercent, metadata.ContextTokens ?? 0) is not { } resolved)
        {
            return null;
        }

        return resolved with
        {
            InputTokens = metadata.InputTokens is { } inputTokens ? inputTokens : null,
            OutputTokens = metadata.OutputTokens is { } outputTokens ? outputTokens : null
        };
    }

    private static ChatContextUsage? Resolve(
        int? inputTokens,
        int? outputTokens,
        int? responseTokens,
        int? contextPercent,
        long fallbackContextTokens)
    {
        long? usedTokens = null;
        // Worked example: context 128000 at 42% gives 53760 used tokens. The percent is clamped to
        // 0–100 first.
        if (fallbackContextTokens > 0 && contextPercent is { } percent)
            usedTokens = (long)Math.Round(
                fallbackContextTokens * Math.Clamp(percent, 0, 100) / 100d,
                MidpointRounding.AwayFromZero);
        // Without a context-based figure, responseTokens is used, then input + output but only
        // when both are present; with none of these the usage is unknown.
        usedTokens ??= (
            responseTokens ??
            (inputTokens is { } input && outputTokens is { } output ? input + output : null))
            is { } total
            ? total
            : null;
        if (usedTokens is not { } usage)
        {
            return null;
        }
        return Normalize(usage, fallbackContextTokens, contextPercent);
    }

    private static ChatContextUsage? Normalize(long usedTokens, long contextTokens, int? contextPercent)
    {
        if (usedTokens < 0)
        {
            usedTokens = 0;
        }

        if (contextTokens < 0)
        {
            contextTokens = 0;
        }

        var resolvedPercent = contextPercent;
        // Truncates: 1500 used of 4000 gives 37.5, stored as 37, and the result is capped at 100.
        if (resolvedPercent is null && contextTokens > 0)
        {
            resolvedPercent = (int)Math.Min(100d, usedTokens / (double)contextTokens * 100d);
        }

        // Works the other way: 3000 used at 25% gives a context of 12000.
        if (contextTokens <= 0 && usedTokens > 0 && resolvedPercent is > 0)
        {
            contextTokens = (long)Math.Round(
                usedTokens * 100d / resolvedPercent.Value,
                MidpointRounding.AwayFromZero);
        }

        if (resolvedPercent is not null)
        {
            resolvedPercent = Math.Clamp(resolvedPercent.Value, 0, 100);
        }

        // With neither a context size nor a percent there is no ratio to show, so null is
        // returned.
        if (usedTokens <= 0 && contextTokens <= 0)
        {
            return null;
        }

        if (contextTokens <= 0 && resolvedPercent is null)
        {
            return null;
        }

        // A positive context forces a concrete percent, so Render can show it without a null
        // check.
        return new ChatContextUsage(usedTokens, contextTokens, contextTokens > 0 ? resolvedPercent.GetValueOrDefault() : resolvedPercent);
    }

    private static string? Render(ChatContextUsage? usage)
    {
        if (usage is not { } resolved) return null;
        // Without a context size, the label is only the used count and the percent, for example
        // "250 (0%)".
        return resolved.ContextTokens <= 0
            ? $"{FormatCount(resolved.UsedTokens)} ({resolved.Percent}%)"
            : $"{FormatCount(resolved.UsedTokens)}/{FormatCount(resolved.ContextTokens)} ({resolved.Percent.GetValueOrDefault()}%)";
    }

    private static string FormatCount(long value)
    {
        // Whole millions drop the decimal ("2M"); others keep one digit (1,240,000 gives "1.2M").
        // Thousands always show one decimal (12,345 gives "12.3K").
        if (value >= 1_000_000)
        {
            var millions = value / 1_000_000d;
            return millions % 1 == 0
                ? millions.ToString("0", CultureInfo.InvariantCulture) + "M"
                : millions.ToString("0.#", CultureInfo.InvariantCulture) + "M";
        }

        if (value >= 1_000)
        {
            return (value / 1_000d).ToString("0.0", CultureInfo.InvariantCulture) + "K";
        }

        return value.ToString(CultureInfo.InvariantCulture);
    }
}
