/*
 * Decides whether the chat transcript may navigate to its last item. A request is captured only
 * for a tail index within range and a non-empty displayed tail key. Before the request runs, it is
 * checked again against the current tail. TailNavigationQueue keeps one pending request with its
 * version, so repeated enqueues share a single scheduled drain.
 */
using System;

namespace EvdeVio.Chat;

internal readonly record struct TailNavigationRequest(
    int Index,
    string DisplayedTailKey);

internal readonly record struct InitialTailNavigationRequest(int Version)
{
    public bool TryResolve(
        int currentVersion,
        int currentTailIndex,
        string? currentDisplayedTailKey,
        int itemCount,
        out TailNavigationRequest request)
    {
        // The out value must be assigned even when a version mismatch short-circuits TryCapture.
        request = default;
        return Version == currentVersion &&
            TailNavigationPolicy.TryCapture(
                currentTailIndex,
                currentDisplayedTailKey,
                itemCount,
                out request);
    }
}

/// <summary>
/// Pure rules for the chat transcript's bottom navigation boundary.
/// </summary>
internal static class TailNavigationPolicy
{
    private const double TailVisibilityTolerance = 1.0;

    /// <summary>
    /// For example, offset 499.5 with height 500 differs by 0.5 and counts as bottom, while offset
    /// 498 differs by 2 and does not.
    /// </summary>
    public static bool IsAtBottom(double verticalOffset, double scrollableHeight) =>
        Math.Abs(scrollableHeight - verticalOffset) <= TailVisibilityTolerance;

    public static bool TryCapture(
        int tailIndex,
        string? displayedTailKey,
        int itemCount,
        out TailNavigationRequest request)
    {
        // An empty list (itemCount 0) always fails here, whatever the index.
        if (tailIndex < 0 ||
            tailIndex >= itemCount ||
            string.IsNullOrEmpty(displayedTailKey))
        {
            request = default;
            return false;
        }

        request = new TailNavigationRequest(tailIndex, displayedTailKey);
        return true;
    }

    public static bool CanExecute(
        TailNavigationRequest request,
        int currentTailIndex,
        string? currentDisplayedTailKey,
        int itemCount)
    {
        // Both the index and the ordinal key must still match, so a replaced tail item at the same
        // index is rejected.
        return request.Index >= 0 &&
            request.Index < itemCount &&
            request.Index == currentTailIndex &&
            string.Equals(
                request.DisplayedTailKey,
                currentDisplayedTailKey,
                StringComparison.Ordinal);
    }

    // Layout may finish while reflow correction is pending. A user who has
    // already left tail navigates under Native ownership.
    public static bool CanDispatch(bool reflowCorrection, bool following) =>
        !reflowCorrection || following;

    public static bool CanFollowTail(bool following, bool initialPending) =>
        following && !initialPending;
}

internal sealed class TailNavigationQueue
{
    /// <summary>
    /// Each Enqueue overwrites this, dropping any older target.
    /// </summary>
    private (int Version, TailNavigationRequest Request)? _pending;

    public bool IsScheduled { get; private set; }

    /// <summary>
    /// Retains only the newest tail target. Returns true when the caller must
    /// schedule a drain; false when an active drain will observe this target.
    /// </summary>
    public bool Enqueue(int version, TailNavigationRequest request)
    {
        _pending = (version, request);
        if (IsScheduled)
        {
            return false;
        }

        IsScheduled = true;
        return true;
    }

    public bool TryDequeue(int currentVersion, out TailNavigationRequest request)
    {
        // Reset first so the next Enqueue schedules a new drain, even if this dequeue yields
        // nothing.
        IsScheduled = false;
        var pending = _pending;
        _pending = null;
        // A target enqueued at version 3 is discarded if the current version is 4.
        if (pending is not { Version: var version, Request: var dequeued } ||
            version != currentVersion)
        {
            request = default;
            return false;
        }

        request = dequeued;
        return true;
    }

    public void Clear()
    {
        // IsScheduled is left unchanged, so an already scheduled drain will find nothing and
        // return false.
        _pending = null;
    }

    public void SchedulingFailed()
    {
        // Both are reset so a later Enqueue returns true and scheduling is tried again.
        IsScheduled = false;
        _pending = null;
    }
}
