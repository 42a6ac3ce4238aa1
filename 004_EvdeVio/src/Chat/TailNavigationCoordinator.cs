/*
 * Record structs that carry the counters, flags and optional measurements recorded for the initial
 * tail navigation attempt. They hold data only and define no behavior.
 */
namespace EvdeVio.Chat;

internal readonly record struct InitialTailDiagnosticSnapshot(
    int ObservedFrames,
    int Retries,
    int SettledFrames,
    bool HasExpectedTarget,
    bool HasCorrelation,
    bool BringCompleted,
    bool AttemptActive);

/// <summary>
/// Unlike the two readonly records beside it, this one is mutable, so its nullable properties can
/// be assigned after construction.
/// </summary>
internal record struct InitialTailAttemptDiagnostics(
    double? ProposedOffset,
    double? BringOffset,
    double? BringScrollableHeight,
    int? TargetIndex,
    double? CompletedOffset,
    double? CompletedScrollableHeight,
    bool? CompletionSourceItemMatches,
    double? MaxObservedOffset);

internal readonly record struct InitialTailBringOptionsObservation(
    bool? CancelAtCallback,
    bool? AnimationDesiredAtCallback);
