using System.Collections;

namespace EvdeVio.Chat;

/// <summary>Immutable projection of one conversation's observed model-stream throughput.</summary>
internal sealed record ChatThroughputStats(
    double? LatestTokensPerSecond,
    double? LiveTokensPerSecond,
    double? MeanTokensPerSecond,
    double? P95TokensPerSecond,
    int SampleCount)
{
    internal static ChatThroughputStats Empty { get; } =
        new(null, null, null, null, 0);
}

/// <summary>
/// Converts model stream progress into steady-state output throughput.
/// A segment closes at model attention/tool activity, conversation-item
/// boundaries, stream termination, or a sustained visible-model idle pause,
/// so pauses and tool execution do not count as generation. When a turn
/// reports exact usage, the final model usage is the authoritative token count
/// for the most recent segment.
/// </summary>
internal sealed class ChatThroughputTracker
{
    internal const int MaxSamples = 50;
    internal static readonly TimeSpan MinimumWindow = TimeSpan.FromMilliseconds(250);

    // A visible-text approximation when no exact usage report arrives.
    internal const double CharactersPerToken = 4.0;

    /// <summary>
    /// Guards all per-thread state. Every method named *Locked expects the caller to already hold
    /// it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, ThreadState> _threads;
    private TimeProvider _timeProvider;

    public ChatThroughputTracker(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        _threads = new Dictionary<string, ThreadState>(StringComparer.Ordinal);
    }

    public event Action<string>? Changed;

    public void StartRun(string threadId)
    {
        lock (_gate)
        {
            var state = GetOrCreateLocked(threadId);
            state.ClearSegment();
            state.RunOutputTokens = 0;
            state.RunBaselineKnown = true;
            state.RunReportsUsage = false;
            if (state.CumulativeTextLength is null)
            {
                // Older providers emit no cumulative identity, so retain the
                // event's tested incremental fallback behavior.
                state.CumulativeTextLength = 0;
                state.CumulativeRunId = null;
            }
        }
        // Raised after the lock is released, so handlers never run while _gate is held.
        Changed?.Invoke(threadId);
    }

    public void EndRun(string threadId)
    {
        lock (_gate)
        {
            if (!_threads.TryGetValue(threadId, out var state)) return;
            state.RunBaselineKnown = false;
            // A newly opened stream restarts its deltas. Discard this run's
            // cumulative position, never which runs of an identity-less stream
            // are already counted.
            state.CumulativeTextLength = null;
            // Never price one assistant text item by tokens produced before the
            // preceding tool activity. Reporting runs own each segment.
            if (state.RunReportsUsage) state.ClearSegment();
        }
        Changed?.Invoke(threadId);
    }

    public void InvalidateRuns()
    {
        string[] threadIds;
        lock (_gate)
        {
            threadIds = [.. _threads.Keys];
            foreach (var state in _threads.Values)
            {
                state.ClearSegment();
                state.RunBaselineKnown = false;
                state.CumulativeTextLength = null;
            }
        }
        foreach (var threadId in threadIds) Changed?.Invoke(threadId);
    }

    public void ObserveText(string threadId, int characters)
    {
        lock (_gate)
            ObserveTextLocked(GetOrCreateLocked(threadId), characters);
        // Only text that adds characters raises Changed.
        if (characters > 0) Changed?.Invoke(threadId);
    }

    public void ObserveCumulativeText(string threadId, string runId, int length)
    {
        // A negative length is treated as zero.
        length = Math.Max(0, length);
        int delta;
        lock (_gate)
        {
            var state = GetOrCreateLocked(threadId);
            // With no known position nothing counts. A different run id or a shorter length means
            // the stream restarted, so the whole length counts. Otherwise only the growth counts:
            // 120 after 80 adds 40.
            delta = state.CumulativeTextLength is not int previous
                ? 0
                : state.CumulativeRunId != runId || length < previous
                    ? length
                    : length - previous;
            state.CumulativeRunId = runId;
            state.CumulativeTextLength = length;
            ObserveTextLocked(state, delta);
        }
        if (delta > 0) Changed?.Invoke(threadId);
    }

    private void ObserveTextLocked(ThreadState state, int characters)
    {
        var now = _timeProvider.GetTimestamp();
        if (state.SegmentStart is null)
        {
            // The first text opens the segment. The segment then runs until the latest text.
            state.SegmentStart = now;
            state.Characters = 0;
        }
        state.LastTextAt = now;
        state.Characters += Math.Max(0, characters);
    }

    /// <summary>
    /// Marks a boundary where the assistant is no longer producing the current
    /// text stream (for example, it emitted a tool call). The next delta starts a
    /// new throughput sample.
    /// </summary>
    public void ResetSegment(string threadId)
    {
        lock (_gate)
        {
            if (!_threads.TryGetValue(threadId, out var state) || state.SegmentStart is null) return;
            state.ClearSegment();
        }
        Changed?.Invoke(threadId);
    }

    /// <summary>
    /// Records one completed usage frame's output tokens against the last
    /// segment. The delta is measured from the first frame and not the earliest
    /// text delta, so a server's initial role/metadata frame cannot reduce the
    /// measured interval to zero. A reset (new message or a runtime retry)
    /// establishes a fresh baseline.
    /// </summary>
    public bool ObserveRunUsage(string threadId, long runOutputTokens)
    {
        bool recorded;
        lock (_gate)
        {
            var state = GetOrCreateLocked(threadId);
            state.RunReportsUsage = true;
            // With no baseline, or a count below the last one after a reset or retry, this value
            // becomes the new baseline and the segment is discarded. No negative delta is ever
            // recorded.
            if (!state.RunBaselineKnown || runOutputTokens < state.RunOutputTokens)
            {
                state.RunOutputTokens = runOutputTokens;
                state.RunBaselineKnown = true;
                state.ClearSegment();
                recorded = false;
            }
            else
            {
                // For example, a report of 300 after 180 records 120 tokens for the segment.
                var outputTokens = runOutputTokens - state.RunOutputTokens;
                state.RunOutputTokens = runOutputTokens;
                recorded = RecordSegmentLocked(state, outputTokens);
            }
        }
        Changed?.Invoke(threadId);
        return recorded;
    }

    private ThreadState GetOrCreateLocked(string threadId)
    {
        if (!_threads.TryGetValue(threadId, out var state))
            _threads[threadId] = state = new ThreadState();
        return state;
    }

    /// <summary>
    /// Records the assistant turn's authoritative output-token count (when the
    /// server reported one) against that turn's last generation segment. A turn
    /// with no exact run usage falls back to its visible-text approximation.
    /// </summary>
    public bool CompleteAssistant(string threadId, int? outputTokens)
    {
        bool recorded;
        lock (_gate)
        {
            if (!_threads.TryGetValue(threadId, out var state)) return false;
            // A reporting run already recorded its tokens through ObserveRunUsage, so passing 0
            // just closes the segment without adding a sample.
            recorded = state.RunReportsUsage ? RecordSegmentLocked(state, 0) : RecordSegmentLocked(state, outputTokens ?? (long)Math.Round(state.Characters / CharactersPerToken));
        }
        Changed?.Invoke(threadId);
        return recorded;
    }

    private bool RecordSegmentLocked(ThreadState state, long outputTokens)
    {
        var start = state.SegmentStart;
        state.ClearSegment();
        // The segment is cleared before these checks, so a rejected sample still ends it.
        if (start is not long streamStart || outputTokens <= 0) return false;

        var elapsed = _timeProvider.GetElapsedTime(streamStart, _timeProvider.GetTimestamp());
        // For example, 120 tokens over 1.5 s gives 80 tokens/s, while anything under 250 ms is
        // dropped.
        if (elapsed < MinimumWindow) return false;

        state.Samples.Enqueue(outputTokens / elapsed.TotalSeconds);
        while (state.Samples.Count > MaxSamples) state.Samples.Dequeue();
        return true;
    }

    public ChatThroughputStats Get(string threadId)
    {
        lock (_gate)
        {
            if (!_threads.TryGetValue(threadId, out var state)) return ChatThroughputStats.Empty;

            // Visible-text estimate of the segment still streaming.
            double? live = null;
            if (state.SegmentStart is long streamStart && state.Characters > 0)
            {
                // Elapsed time is measured up to the last text rather than now, so an idle pause
                // does not lower the live rate. For example, 400 characters over 2 s is 100
                // tokens, or 50 tokens/s.
                var elapsed = _timeProvider.GetElapsedTime(streamStart, state.LastTextAt);
                if (elapsed >= MinimumWindow)
                    live = state.Characters / CharactersPerToken / elapsed.TotalSeconds;
            }

            int count = state.Samples.Count;
            if (count == 0)
                return new ChatThroughputStats(null, live, null, null, 0);

            var samples = state.Samples.ToArray();
            // Read before sorting, because the queue's last element is the newest sample.
            var latest = samples[^1];
            var mean = samples.Average();
            Array.Sort(samples);
            // Nearest-rank P95: the smallest sample that at least 95% of samples fall below or equal.
            var p95 = samples[(int)Math.Ceiling(0.95 * count) - 1];
            return new ChatThroughputStats(latest, live, mean, p95, count);
        }
    }

    private sealed class ThreadState
    {
        /// <summary>
        /// Null while no segment is open.
        /// </summary>
        public long? SegmentStart;
        public long LastTextAt;
        public long Characters;
        public long RunOutputTokens;
        public int? CumulativeTextLength;
        public string? CumulativeRunId;
        public readonly Queue<double> Samples = new();
        public bool RunReportsUsage;
        public bool RunBaselineKnown;

        public void ClearSegment()
        {
            SegmentStart = null;
            Characters = 0;
        }
    }
}
