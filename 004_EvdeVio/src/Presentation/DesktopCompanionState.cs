/*
 * Compares each notification snapshot with the highest occurrence count last seen per id to decide
 * which notification the companion shows.
 */
using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>Turns cumulative notification snapshots into companion appearance events.</summary>
internal sealed class DesktopCompanionState
{
    private Dictionary<string, int> _seen = new(StringComparer.Ordinal);

    public AppNotification? Current { get; private set; }

    public void Reset(AppNotificationSnapshot snapshot)
    {
        Remember(snapshot);
        Current = null;
    }

    /// <summary>Returns true when the visible or pending notification changed.</summary>
    public bool Observe(AppNotificationSnapshot snapshot, bool enabled)
    {
        // The last active notification that is new, or whose count grew, becomes current; when
        // disabled nothing appears, but counts are still recorded.
        var appeared = enabled
            ? snapshot.ActiveNotifications.LastOrDefault(item =>
                !_seen.TryGetValue(item.Id, out var previous) || item.OccurrenceCount > previous)
            : null;
        Remember(snapshot);

        if (appeared is not null)
        {
            Current = appeared;
            return true;
        }

        // Current is dropped when the feature is disabled or its id has left the snapshot.
        if (Current is not null && (!enabled || !_seen.ContainsKey(Current.Id)))
        {
            Current = null;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Duplicate ids collapse to their highest occurrence count.
    /// </summary>
    private void Remember(AppNotificationSnapshot snapshot) =>
        _seen = snapshot.ActiveNotifications
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Max(item => item.OccurrenceCount), StringComparer.Ordinal);
}
