namespace EvdeVio.Services;

/// <summary>
/// Outcome of an in-app update check, distinguishing the old-gateway
/// <c>/releases/latest</c> path (no selected release) from release-matching
/// (a <see cref="UpdateReleaseCandidate"/>), even when both fall back to the
/// generic releases page.
/// </summary>
internal sealed record UpdateCheckOutcome(
    bool UpdateFound,
    UpdateReleaseCandidate? SelectedRelease = null,
    string? ActivatedFallbackTag = null);
