/*
 * Tracks one attempt to land a list at its tail, fed by per-frame Observe calls and by correlated
 * bring-into-view callbacks. Reset starts a generation and an attempt. BringingIntoView or
 * OffsetCorrectionStarted records a correlation id that only a matching ScrollCompleted can mark
 * complete. Observe then counts idle frames and returns a verdict. Generations from Reset and
 * Invalidate let callers drop stale work through IsCurrent, and offsets are recorded in the
 * diagnostics only when they are finite.
 */
namespace EvdeVio.Chat;

/// <summary>
/// Completion-gated tail-landing state. Layout callbacks provide evidence; they are never a landing time.
/// The row bring must have completed before the list is considered settled.
/// </summary>
internal sealed class InitialTailConfirmation
{
    /// <summary>
    /// The decision needs 4 idle frames after a completed bring, or 30 when no bring was ever
    /// correlated. MaxObservedFrames caps all attempts since the last Reset.
    /// </summary>
    public const int SettledFramesBeforeDecision = 4;
    public const int MaxRetries = 3;
    public const int MaxObservedFrames = 120;
    public const int MissingBringFramesBeforeDecision = 30;
    private int _settledFrames;
    private int _retries;
    private int _observedFrames;
    private int _generation;
    private int? _correlationId;
    private object? _targetItem;
    private bool _bringCompleted;
    private bool _attemptActive;
    private bool _offsetCorrection;
    private InitialTailAttemptDiagnostics _attemptDiagnostics;
    private InitialTailBringOptionsObservation _bringOptionsObservation;

    public InitialTailBringOptionsObservation BringOptionsObservation => _bringOptionsObservation;

    public InitialTailAttemptDiagnostics AttemptDiagnostics => _attemptDiagnostics;

    /// <summary>
    /// Unlike BeginAttempt, this also zeroes the retry count and the frame budget. It returns the
    /// new generation.
    /// </summary>
    public int Reset(object? targetItem = null)
    {
        _retries = 0;
        _observedFrames = 0;
        BeginAttempt(targetItem);
        return ++_generation;
    }

    public bool IsCurrent(int generation) =>
        generation == _generation;

    /// <summary>
    /// This is true only after Observe has ended the attempt with a completed bring for the same
    /// item, compared by reference.
    /// </summary>
    public bool CanCorrectOffset(object targetItem) =>
        !_attemptActive &&
        _bringCompleted &&
        _correlationId is not null &&
        targetItem is not null &&
        _targetItem == targetItem;

    /// <summary>
    /// Bumping the generation makes every earlier generation fail IsCurrent. Clearing the target
    /// keeps CanCorrectOffset false until a new attempt begins.
    /// </summary>
    public void Invalidate()
    {
        _generation++;
        _attemptActive = false;
        _targetItem = null;
        _attemptDiagnostics = default;
        _bringOptionsObservation = default;
    }

    public void BeginAttempt(object? targetItem = null)
    {
        _settledFrames = 0;
        _correlationId = null;
        _targetItem = targetItem;
        _bringCompleted = false;
        _attemptActive = true;
        _offsetCorrection = false;
        _attemptDiagnostics = default;
        _bringOptionsObservation = default;
    }

    /// <summary>
    /// Once set, the correction flag makes BringingIntoView ignored for the rest of this attempt.
    /// Only ScrollCompleted with this id can finish the attempt.
    /// </summary>
    public void OffsetCorrectionStarted(int correlationId)
    {
        if (!_attemptActive || _targetItem is null || correlationId < 0)
            return;
        _offsetCorrection = true;
        _correlationId = correlationId;
        _bringCompleted = false;
        _settledFrames = 0;
    }

    public void BringingIntoView(
        int correlationId,
        object targetItem,
        (double Offset, double BringOffset, double ScrollableHeight)? geometry = null,
        int? targetIndex = null)
    {
        // Targets are compared by reference, so an equal but distinct object is ignored.
        if (!_attemptActive || _offsetCorrection || correlationId < 0 || _targetItem is null || _targetItem != targetItem)
            return;
        _correlationId = correlationId;
        _bringCompleted = false;
        _settledFrames = 0;
        _bringOptionsObservation = default;
        _attemptDiagnostics.ProposedOffset = Finite(geometry?.Offset);
        _attemptDiagnostics.BringOffset = Finite(geometry?.BringOffset);
        _attemptDiagnostics.BringScrollableHeight = Finite(geometry?.ScrollableHeight);
        _attemptDiagnostics.TargetIndex = targetIndex;
        _attemptDiagnostics.CompletedOffset = null;
        _attemptDiagnostics.CompletedScrollableHeight = null;
        _attemptDiagnostics.CompletionSourceItemMatches = null;
        // The correlation id is already set, so ObserveOffset does not skip this value.
        ObserveOffset(geometry?.BringOffset);
    }

    public void ObserveBringOptions(
        int correlationId,
        object targetItem,
        bool? cancelAtCallback,
        bool? animationDesiredAtCallback)
    {
        // Options from an earlier or unrelated bring are dropped.
        if (!_attemptActive || _correlationId != correlationId || _targetItem is null || _targetItem != targetItem)
        {
            return;
        }

        _bringOptionsObservation = new(cancelAtCallback, animationDesiredAtCallback);
    }

    /// <summary>
    /// The list's BringIntoView coroutine finished (real, not a timer). The row position is now fixed;
    /// only the containing scroll offset may still be refining. ONLY this proves the settle is complete.
    /// </summary>
    public void ScrollCompleted(int correlationId, (double Offset, double ScrollableHeight)? geometry = null, object? currentSourceItem = null, bool sourceReadSucceeded = false)
    {
        if (!_attemptActive || _correlationId != correlationId)
            return;
        _bringCompleted = true;
        _settledFrames = 0;
        _attemptDiagnostics.CompletedOffset = Finite(geometry?.Offset);
        _attemptDiagnostics.CompletedScrollableHeight = Finite(geometry?.ScrollableHeight);
        // The result is null when the source could not be read, which keeps "unknown" apart from a
        // real mismatch.
        _attemptDiagnostics.CompletionSourceItemMatches = sourceReadSucceeded
            ? _targetItem is not null && _targetItem == currentSourceItem
            : null;
        ObserveOffset(geometry?.Offset);
    }

    public void ObserveOffset(double? offset)
    {
        if (!_attemptActive || _correlationId is null)
        {
            return;
        }

        var finite = Finite(offset);
        if (finite is not { } value)
        {
            return;
        }

        // The first finite value seeds the maximum. For example, after 10 and then 7 the maximum
        // stays 10.
        _attemptDiagnostics.MaxObservedOffset = Math.Max(_attemptDiagnostics.MaxObservedOffset ?? value, value);
    }

    /// <summary>
    /// NaN and infinities become null, so they never reach the diagnostics.
    /// </summary>
    private static double? Finite(double? value) =>
        value is { } number && double.IsFinite(number) ? number : null;

    /// <summary>The panel laid out - row positions changed, so it has not landed again and needs more frames.</summary>
    public void GeometryChanged() => _settledFrames = 0;

    public InitialTailLanding Observe(bool idle, bool nearBottom)
    {
        // Only Reset zeroes this counter. The 121st call since then returns GiveUp, and so does
        // every later call.
        if (++_observedFrames > MaxObservedFrames)
        {
            return InitialTailLanding.GiveUp;
        }
        // A correlated bring that has not completed, or a busy frame, restarts the settled streak.
        if (!idle || !_attemptActive || (_correlationId is not null && !_bringCompleted))
        {
            _settledFrames = 0;
            return InitialTailLanding.Wait;
        }

        // The streak must be consecutive. After a completed bring the 4th idle call decides;
        // without a bring, the 30th call decides.
        int requiredSettledFrames = _bringCompleted ? SettledFramesBeforeDecision : MissingBringFramesBeforeDecision;
        if (++_settledFrames < requiredSettledFrames)
        {
            return InitialTailLanding.Wait;
        }

        // The attempt ends before the verdict, so Retry and CorrectOffset need a new BeginAttempt
        // before Observe can decide again.
        _attemptActive = false;
        if (nearBottom)
        {
            return InitialTailLanding.Landed;
        }
        // With MaxRetries at 3, the fourth decision that is not near the bottom gives up.
        if (_retries >= MaxRetries)
        {
            return InitialTailLanding.GiveUp;
        }

        _retries++;
        _settledFrames = 0;
        // A completed bring means the row was placed and only the offset needs correcting; without
        // one, the bring is retried.
        return _bringCompleted ? InitialTailLanding.CorrectOffset : InitialTailLanding.Retry;
    }
}
