/*
 * Turns a chat timeline's state into one progress record (label, start and end times, activity
 * flags, output tokens, retry time, run id) and supplies the helpers that render it. Project picks
 * the label by a fixed priority. Through RequestUsage, it may move the start time back to the
 * start of a request that yielded to other runs, and sum those runs' output tokens. The other
 * helpers read only the resulting record and the current time: NeedsClock decides whether a
 * ticking display is needed, ShowStatus whether the label appears as status text, and the rest
 * format display strings. Nothing is stored between calls except static read-only tables.
 */
using SelvaVia.Chat;
using SelvaVia.Shared;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EvdeVio.Chat;

/// <summary>
/// Active carries the turn-active flag and Waiting the question, approval or subagent flag, as
/// Project sets them; either one makes the record count as in progress.
/// </summary>
public sealed record ChatRunProgressPresentation(
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    string Label,
    bool Active,
    bool Waiting,
    long? OutputTokens = null,
    DateTimeOffset? RetryAt = null,
    string? RunId = null,
    ChatSubagentWaitPresentation? SubagentWait = null)
{
    public bool IsInProgress => Active || Waiting;
}

internal static class ChatRunProgressProjection
{
    internal const string RetryLabel = "Retrying the model request";
    internal const int StatusSwapMilliseconds = 220;

    /// <summary>
    /// True only while in progress and something time-dependent is shown: a retry time still ahead,
    /// a subagent wait, or a started run that is waiting or has no end yet. A null or past retry
    /// time makes that comparison false.
    /// </summary>
    internal static bool NeedsClock(ChatRunProgressPresentation progress, DateTimeOffset now)
        => progress.IsInProgress
            && (progress.RetryAt > now
                || progress.SubagentWait is not null
                || (progress.StartedAt is not null
                    && (progress.Waiting || progress.EndedAt is null)));

    /// <summary>
    /// A swap counts as in flight for StatusSwapMilliseconds after it starts; started at 1000, it
    /// is in flight at 1219 (219 &lt; 220) but not at 1220. A null start is never in flight.
    /// </summary>
    internal static bool IsStatusSwapInFlight(long? startedAtMs, long nowMs)
        => startedAtMs is { } started && nowMs - started < StatusSwapMilliseconds;

    internal static ChatRunProgressPresentation? Project(
        ChatTimelineState timeline,
        bool awaitingQuestion = false,
        bool awaitingSubagents = false,
        IReadOnlyDictionary<string, ChatEntryMetadata>? metadata = null,
        ChatSubagentWaitPresentation? subagentWait = null)
    {
        // With a subagent wait, it counts as awaiting when no turn is active or the active run is
        // the wait's run; without one, the caller's flag holds only while no turn is active.
        awaitingSubagents = subagentWait is not null
            ? !timeline.TurnActive || timeline.RunUsage?.RunId == subagentWait.RunId
            : awaitingSubagents && !timeline.TurnActive;
        // Any waiting condition keeps the projection alive after the turn ends; with neither a
        // turn nor a wait there is nothing to show, so the result is null.
        var active = awaitingQuestion || timeline.PendingPermission is not null
            || timeline.ProgressText == "Waiting for approval" || awaitingSubagents;
        if (!timeline.TurnActive && !active) return null;
        // The last tool result still marked running supplies the tool name for the label.
        var running = timeline.Entries.LastOrDefault(entry =>
            entry.Kind == ChatTimelineItemKind.ToolResult
            && entry.ToolResult == ChatToolCallStatus.Running);
        var reasoning = timeline.ReasoningStream;
        // Reasoning counts as thinking only when it belongs to the current run, or when no run id
        // is known.
        var thinking = reasoning is not null
            && reasoning.ActiveItemId is not null
            && (timeline.RunUsage?.RunId is null
                || timeline.RunUsage.RunId == reasoning.RunId);
        // Priority order: a question, then approval, subagents, explicit progress text, a running
        // tool, reasoning, and finally Responding when the active assistant entry is the last
        // entry, else Working.
        string label;
        if (awaitingQuestion)
        {
            label = "Waiting for your answer";
        }
        else if (timeline.PendingPermission is not null
            || timeline.ProgressText == "Waiting for approval")
        {
            label = "Waiting for approval";
        }
        else if (awaitingSubagents)
        {
            label = "Waiting for subagents";
        }
        else if (!string.IsNullOrEmpty(timeline.ProgressText))
        {
            label = timeline.ProgressText!;
        }
        else if (running is not null)
        {
            label = $"Running {running.ToolName ?? "tool"}";
        }
        else if (timeline.ActiveReasoningId is not null || thinking)
        {
            label = "Thinking";
        }
        else
        {
            label = timeline.ActiveAssistantId is not null
                && timeline.Entries.LastOrDefault()?.Id == timeline.ActiveAssistantId
                ? "Responding"
                : "Working";
        }
        // The retry time is kept only when the label is exactly RetryLabel and the timeline holds
        // a retry timestamp in Unix milliseconds.
        DateTimeOffset? retryAt = label == RetryLabel
            && timeline.ProgressRetryAtMs is { } retryAtMs
                ? DateTimeOffset.FromUnixTimeMilliseconds(retryAtMs)
                : null;
        // A subagent wait is timed from when the wait began, or from the turn start without one,
        // and carries no token count or retry time.
        if (label == "Waiting for subagents")
        {
            var waitStartedAt = subagentWait is not null
                ? (DateTimeOffset?)subagentWait.WaitStartedAt
                : timeline.TurnStartedAt;
            return new ChatRunProgressPresentation(
                waitStartedAt,
                timeline.TurnEndedAt, label, timeline.TurnActive, active,
                RetryAt: null, RunId: timeline.RunUsage?.RunId, SubagentWait: subagentWait);
        }

        // Request timing replaces the turn start only when it is not earlier than the turn start.
        // Tokens come from request usage whenever it exists, even with a null Output, otherwise
        // from the run's own usage.
        var requestUsage = RequestUsage(timeline, metadata);
        return new ChatRunProgressPresentation(
            requestUsage is { Turn: { } turn } requestTiming
                && (timeline.TurnStartedAt is null || turn >= timeline.TurnStartedAt)
                ? requestTiming.Turn
                : timeline.TurnStartedAt,
            timeline.TurnEndedAt, label, timeline.TurnActive, active,
            requestUsage is { } usage ? usage.Output : timeline.RunUsage?.OutputTokens,
            retryAt, timeline.RunUsage?.RunId, null);
    }

    /// Start of the current request and its output tokens, summed over the
    /// runs it yielded to, or null when the request did not yield.
    private static (DateTimeOffset Turn, long? Output)? RequestUsage(
        ChatTimelineState timeline,
        IReadOnlyDictionary<string, ChatEntryMetadata>? metadata)
    {
        // Without metadata or a non-empty current run id there is nothing to attribute, so null.
        if (metadata is null
            || timeline.RunUsage?.RunId is not { Length: > 0 } currentRun)
        {
            return null;
        }
        // ownedRuns gathers every run seen since the request began; yieldedRuns keeps only runs
        // other than the current one reached through a confirmed sessions_yield handoff.
        var ownedRuns = new HashSet<string>(StringComparer.Ordinal) { currentRun };
        var yieldedRuns = new HashSet<string>(StringComparer.Ordinal);
        DateTimeOffset? currentStart = null;
        // Walks back from the newest entry to the request start: a user entry, a turn-starting
        // entry or notice, a boundary or independent presentation, or a message from another
        // sender. That entry's metadata timestamp becomes the start; if none is found,
        // currentStart stays null.
        foreach (var item in timeline.Entries.Reverse())
        {
            var presentation = item.Presentation
                ?? metadata.GetValueOrDefault(item.Id)?.Presentation;
            bool BoundaryAt() => item.Kind == ChatTimelineItemKind.User
                || item.StartsTurn
                || (item.Kind == ChatTimelineItemKind.Notice
                    && ChatNoticePresentation.StartsTurn(presentation))
                || (presentation?.TurnBoundary ?? false)
                || (presentation?.IsIndependent ?? false);
            if (BoundaryAt()
                || presentation?.SenderSession is not null
                || presentation?.SenderAgentId is not null)
            {
                currentStart = metadata.GetValueOrDefault(item.Id)?.Timestamp;
                break;
            }
            var run = item.ToolRunId ?? presentation?.RunId;
            if (run is not null) ownedRuns.Add(run);
            if (item.ConfirmedHandoff is { ToolName: "sessions_yield" }
                && run is not null && run != currentRun) yieldedRuns.Add(run);
        }
        // Trusted only with a positive start, at least one yielded run, and no owned run besides
        // the current one that was not yielded to; current run A with yielded B plus a stray run C
        // gives null.
        if (currentStart is not { } trustedCurrentStart
            || trustedCurrentStart.ToUnixTimeMilliseconds() <= 0L
            || yieldedRuns.Count == 0
            || ownedRuns.Any(run => run != currentRun && !yieldedRuns.Contains(run))) return null;
        // Usage by run id, with the current run's live usage replacing any observed entry for it.
        var usage = (timeline.ObservedRunUsage ?? ImmutableList<ChatRunUsage>.Empty)
            .ToDictionary(item => item.RunId, item => item, StringComparer.Ordinal);
        usage[currentRun] = timeline.RunUsage!;
        // Sums output tokens, giving null when any run lacks usage or a count, has a negative
        // count, or would overflow long.
        long? PredecessorOutput(IEnumerable<string> members)
        {
            long total = 0;
            foreach (var run in members)
            {
                if (!usage.TryGetValue(run, out var current) || current.OutputTokens is not { } output
                    || output < 0 || output > long.MaxValue - total)
                {
                    return null;
                }
                total += output;
            }
            return total;
        }
        // Prefers the total that includes the current run, then the yielded runs alone; if both
        // fail, Output is null but the start time is still returned.
        return (trustedCurrentStart,
            PredecessorOutput(yieldedRuns.Append(currentRun))
                ?? PredecessorOutput(yieldedRuns));
    }

    /// <summary>
    /// Approval is always shown; the other fixed labels and any "Running …" label are hidden, so
    /// only other progress text, such as RetryLabel, appears as status.
    /// </summary>
    internal static bool ShowStatus(ChatRunProgressPresentation progress)
        => progress.Label == "Waiting for approval"
           || (progress.Label is not ("Working" or "Thinking" or "Responding"
                   or "Compacting context" or "Retrying after context compaction"
                   or "Waiting for your answer" or "Waiting for subagents")
               && !progress.Label.StartsWith("Running ", StringComparison.Ordinal));

    /// SelvaVia's `formatTokensCompact` helper: values below one thousand print
    /// directly, otherwise one decimal with trailing `.0` removed.
    internal static string CompactTokens(long tokens)
    {
        // Values under 1_000, negatives included, print as is. 1_234 gives 1.2k; 999_960 rounds to
        // "1000" thousands, so it falls through and prints 1M instead of 1000k.
        if (tokens < 1_000) return tokens.ToString(CultureInfo.InvariantCulture);
        if (tokens >= 1_000_000_000)
        {
            return FixedOne(tokens / 1_000_000_000.0) + "B";
        }
        if (tokens < 1_000_000)
        {
            var thousands = FixedOne(tokens / 1_000.0);
            if (thousands != "1000") return thousands + "k";
        }
        return FixedOne(tokens / 1_000_000.0) + "M";
    }

    /// Matches JavaScript's non-exponential `toFixed(1)` rounding, with exact
    /// binary ties rounded away from zero.
    private static string FixedOne(double value)
    {
        // Builds value×10 exactly as numerator/denominator from the IEEE-754 mantissa and
        // exponent, rounds up when the remainder is at least half, then splits off the tenths
        // digit. 1.25 is exact in binary: 12.5 rounds to 13, giving "1.3". The sign bit is not
        // read, which suits the positive values CompactTokens passes.
        ulong bits = BitConverter.DoubleToUInt64Bits(value);
        int exponent = (int)((bits >> 52) & 0x7FF) - 1023 - 52;
        var numerator = (BigInteger)((bits & 0xFFFFFFFFFFFFFUL) | (1UL << 52)) * 10;
        var denominator = BigInteger.One;
        if (exponent >= 0) numerator <<= exponent; else denominator <<= -exponent;
        BigInteger whole = BigInteger.DivRem(numerator, denominator, out var remainder);
        if (remainder * 2 >= denominator) whole += 1;
        var tenths = BigInteger.DivRem(whole, 10, out var fraction);
        return tenths.ToString(CultureInfo.InvariantCulture)
            + (fraction.IsZero ? "" : "." + fraction.ToString(CultureInfo.InvariantCulture));
    }

    private static readonly JsonSerializerOptions WorkingPhraseJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly string[] WorkingPhrases =
    [
        "shelling", "scuttling", "clawing", "pinching", "molting",
        "bubbling", "tiding", "reefing", "cracking", "sifting",
        "brining", "nautiling", "krilling", "barnacling", "lobstering",
        "tidepooling", "pearling", "snapping", "surfacing",
    ];

    internal static string? WorkingPhraseKey(
        ChatRunProgressPresentation progress,
        string? sessionKey,
        DateTimeOffset now)
    {
        // A phrase is offered only for an active, non-waiting, non-retry run with no token count
        // yet, a start time and both ids, and only after 30 seconds.
        if (progress.OutputTokens is not null || progress.Waiting || !progress.Active
            || progress.Label == RetryLabel
            || progress.StartedAt is not { } start
            || string.IsNullOrEmpty(progress.RunId) || string.IsNullOrEmpty(sessionKey))
        {
            return null;
        }
        var elapsedMs = (now - start).TotalMilliseconds - 30_000;
        if (elapsedMs < 0) return null;

        // 32-bit FNV-1a over UTF-16 code units, wrapping on overflow.
        static uint Hash(string value)
        {
            const uint offset = 2166136261, prime = 16777619;
            uint hash = offset;
            foreach (var ch in value) unchecked { hash = (hash ^ ch) * prime; }
            return hash;
        }

        var seed = "stream-working:" + JsonSerializer.Serialize(
            new[] { sessionKey, progress.RunId }, WorkingPhraseJsonOptions);
        // Offset and stride come from the session and run ids, so the sequence is stable within a
        // run. Stride is 1 to 18; with 19 phrases, a prime count, each stride visits all phrases
        // before repeating.
        var offsetIndex = (int)(Hash(seed + ":offset") % (uint)WorkingPhrases.Length);
        var stride = 1 + (int)(Hash(seed + ":stride") % (uint)(WorkingPhrases.Length - 1));
        // The phrase advances every 45 seconds after the first 30. At 100 s since start, elapsedMs
        // is 70_000 and step is 1, so offset 3 with stride 5 gives index 8.
        var step = (long)Math.Floor(elapsedMs / 45_000);
        return WorkingPhrases[(int)((offsetIndex + step * stride) % WorkingPhrases.Length)];
    }

    internal static string RetryLabelText(
        ChatRunProgressPresentation progress,
        DateTimeOffset now,
        Func<string, string, string> localize)
    {
        if (progress.RetryAt is { } retryAt)
        {
            // Remaining time rounds up, so 1.2 s left shows 2s; at zero or past, the plain retry
            // text is returned instead.
            var seconds = (long)Math.Ceiling((retryAt - now).TotalMilliseconds / 1_000.0);
            if (seconds > 0)
            {
                return string.Format(
                    localize("Chat_Run_RetryIn", "Retrying in {0}s"), seconds);
            }
        }
        return localize("Chat_Run_Retry", "Retrying…");
    }

    internal static string Elapsed(
        DateTimeOffset? start,
        DateTimeOffset now,
        Func<string, string>? getString = null)
    {
        // A start in the future clamps to zero and shows 0s.
        if (start is null) return "";
        return ElapsedMilliseconds(Math.Max(0, (now - start.Value).TotalMilliseconds), getString);
    }

    internal static string ElapsedMilliseconds(
        double milliseconds,
        Func<string, string>? getString = null)
    {
        // Non-finite or negative input renders as empty text.
        if (!double.IsFinite(milliseconds) || milliseconds < 0)
        {
            return "";
        }
        var totalSeconds = Math.Floor(milliseconds / 1_000.0);
        // Picks the coarsest unit needed. Templates index hours, minutes and seconds as {0}, {1}
        // and {2}, so a localized template may omit any. A lookup that returns the key itself
        // falls back to the default. 3_725_000 ms is 3725 s, giving 1h 2m 5s.
        var (key, fallback) = totalSeconds >= 3_600
            ? ("Chat_Run_ElapsedHours", "{0}h {1}m {2}s")
            : totalSeconds >= 60
                ? ("Chat_Run_ElapsedMinutes", "{1}m {2}s")
                : ("Chat_Run_ElapsedSeconds", "{2}s");
        var template = (getString ?? Helpers.LocalizationHelper.GetString)(key);
        if (string.IsNullOrEmpty(template) || template == key) template = fallback;
        var hours = Math.Floor(totalSeconds / 3_600.0);
        var minutes = (int)(Math.Floor(totalSeconds / 60.0) % 60);
        var seconds = (int)(totalSeconds % 60);
        return string.Format(template, hours, minutes, seconds);
    }
}
