/*
 * Caches per-suggestion UI state for task suggestion cards, keyed by suggestion id, and decides
 * which task snapshots get applied. Publish and Observe pass snapshots through Apply only when
 * their SnapshotRevision is higher than the latest one applied. A change of connection epoch or
 * presentation revision wipes all cached state. Otherwise Apply prunes entries to cards not yet
 * started, and settled keys to started cards. Get and SettledKey create missing values lazily, and
 * every member locks on the same dictionary.
 */
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared;
using EvdeVio.Helpers;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;

namespace EvdeVio.Chat;

/// <summary>The bounded per-fiber advisory mutation state shared with Home.</summary>
internal sealed class TaskSuggestionPresentationState
{
    /// <summary>
    /// A fresh key for each state instance, so a state recreated after a reset or prune gets a new
    /// identity.
    /// </summary>
    internal readonly string MountKey = Guid.NewGuid().ToString("N");
    internal bool Instructions;
    internal bool RepositoryOpen;
    internal bool CloudOpen;
    internal bool Copied;
    internal bool CopyFailed;
    internal string Cwd = "", Profile = "";
}

/// <summary>
/// Keeps per-suggestion mutations outside the HomeViewModel's model churn and ignores
/// snapshots that are not newer than the latest one applied.
/// </summary>
internal sealed class TaskSuggestionPresentationCache
{
    private readonly Dictionary<string, TaskSuggestionPresentationState> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _settledKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// The -1 sentinel differs from any real presentation revision until the first Apply.
    /// </summary>
    private long _presentationRevision = -1;
    private long? _epoch;
    private ChatTaskSnapshot _latest;

    internal void Clear()
    {
        // With _latest cleared, the next Publish or Observe applies a snapshot of any revision;
        // _epoch is left as it was.
        lock (_entries) { _entries.Clear(); _settledKeys.Clear(); _latest = null; _presentationRevision = -1; }
    }

    internal void Publish(ChatTaskSnapshot snapshot, Action<ChatTaskSnapshot> publish)
    {
        lock (_entries)
        {
            // Equal revisions are rejected too, so republishing one snapshot calls publish only
            // once; the callback runs while the lock is held.
            if (_latest is not null && snapshot.SnapshotRevision <= _latest.SnapshotRevision) return;
            Apply(snapshot);
            publish(snapshot);
        }
    }

    internal ChatTaskSnapshot Observe(ChatTaskSnapshot snapshot)
    {
        lock (_entries)
        {
            // Older input is ignored: with latest revision 7 and a snapshot at 5, the revision 7
            // snapshot is returned.
            if (_latest is null || snapshot.SnapshotRevision > _latest.SnapshotRevision) Apply(snapshot);
            return _latest;
        }
    }

    private void Apply(ChatTaskSnapshot snapshot)
    {
        // Even matching suggestion ids lose their state when either value changes.
        if (_epoch != snapshot.ConnectionEpoch || _presentationRevision != snapshot.PresentationRevision)
        { _entries.Clear(); _settledKeys.Clear(); _epoch = snapshot.ConnectionEpoch; _presentationRevision = snapshot.PresentationRevision; }
        var present = snapshot.Cards.Where(card => card.StartedKey is null).Select(card => card.Suggestion.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var id in _entries.Keys.Where(id => !present.Contains(id)).ToArray()) _entries.Remove(id);
        var settled = snapshot.Cards.Where(card => card.StartedKey is not null).Select(card => card.Suggestion.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var id in _settledKeys.Keys.Where(id => !settled.Contains(id)).ToArray()) _settledKeys.Remove(id);
        _latest = snapshot;
    }

    internal string SettledKey(string id)
    {
        // One key per id; it stays stable until a snapshot without that id as a started card
        // prunes it.
        lock (_entries) return _settledKeys.TryGetValue(id, out var key) ? key : _settledKeys[id] = Guid.NewGuid().ToString("N");
    }

    internal TaskSuggestionPresentationState Get(string id)
    {
        lock (_entries) return _entries.TryGetValue(id, out var state) ? state : _entries[id] = new TaskSuggestionPresentationState();
    }
}

internal sealed record TaskNavigationFocus(
    string TargetTaskId,
    string Direction,
    long Generation,
    string SessionKey);

internal sealed record ReactorTaskSuggestionCardProps(
    ChatTaskSuggestionCoordinator Coordinator,
    ChatTaskCard Card,
    TaskSuggestionPresentationState Draft,
    bool Enabled,
    bool CanAccept,
    bool CanDismiss,
    bool AdministratorRequired,
    bool CanHideLocally,
    bool CloudSupported,
    bool RefreshFailed,
    bool WholeCardScroll,
    double MaximumHeight,
    double Width,
    int Index,
    int Count,
    Action Previous,
    Action Next,
    TaskNavigationFocus NavigationFocus,
    Func<TaskNavigationFocus, bool> ConsumeNavigationFocus);
