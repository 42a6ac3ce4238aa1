/*
 * Keeps the app's active in-app notifications as an immutable snapshot that Show and Dismiss
 * replace under one lock and then announce through Changed outside the lock. Show merges a
 * notification into an earlier one with the same non-empty dedupe key, takes over that entry's id
 * when none is given, stamps the time from the provider and raises the occurrence count.
 * NavigateActionAsync reads the current snapshot, finds the notification's action route and hands
 * it to a caller-supplied navigation delegate, turning chat routes into "chat" plus a session key.
 */
using System.Collections.Immutable;
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvdeVio.Services;

/// <summary>An in-app notification; a later one with the same dedupe key replaces it and counts once more.</summary>
public sealed record AppNotification
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public AppNotificationSeverity Severity { get; init; }
    public string? DedupeKey { get; init; }
    public string? ActionRoute { get; init; }
    public string? ActionLabel { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public int OccurrenceCount { get; init; } = 1;
}

/// <summary>The active notifications, oldest first.</summary>
public sealed record AppNotificationSnapshot(ImmutableArray<AppNotification> ActiveNotifications)
{
    public static AppNotificationSnapshot Empty { get; } = new(ImmutableArray<AppNotification>.Empty);
}

public sealed class AppNotificationChangedEventArgs(AppNotificationSnapshot snapshot) : EventArgs
{
    public AppNotificationSnapshot Snapshot { get; } = snapshot;
}

internal sealed record AppNotificationPublishRequest(
    AppNotification? AppNotification,
    ToastContentBuilder? ToastBuilder = null,
    string? ToastTag = null,
    string? ToastDeviceId = null);

/// <summary>
/// Holds the app's active notifications. Changed may be raised on any thread that shows or
/// dismisses a notification.
/// </summary>
internal sealed class AppNotificationService(TimeProvider? time = null)
{
    private readonly object _gate = new();
    /// <summary>
    /// Defaults to the system clock; a caller may pass another TimeProvider, and every CreatedAt
    /// stamp comes from it.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>
    /// Replaced as a whole and never mutated, so a reader holding an older snapshot keeps a
    /// consistent list.
    /// </summary>
    public AppNotificationSnapshot Snapshot { get; private set; } = AppNotificationSnapshot.Empty;

    public event EventHandler<AppNotificationChangedEventArgs>? Changed;

    public void Show(AppNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        AppNotificationSnapshot snapshot;
        lock (_gate)
        {
            var active = Snapshot.ActiveNotifications;
            // A null or empty key never looks up an earlier entry, so such a notification always
            // gets an occurrence count of 1.
            var earlier = notification.DedupeKey is { Length: > 0 } key
                ? active.FirstOrDefault(item => item.DedupeKey == key)
                : null;
            // Id order is the caller's non-empty id, then the earlier entry's id, then a new GUID;
            // an earlier entry with count 2 and the same key yields count 3 and keeps its id.
            var shown = notification with
            {
                Id = notification.Id is { Length: > 0 } id ? id : earlier?.Id ?? Guid.NewGuid().ToString("N"),
                CreatedAt = _time.GetUtcNow(),
                OccurrenceCount = (earlier?.OccurrenceCount ?? 0) + 1,
            };
            // Removes both any entry with the same id and the earlier deduped entry, which can
            // differ when the caller gave its own id; appending the new one last keeps the list
            // oldest first.
            active = active.RemoveAll(item => item.Id == shown.Id || ReferenceEquals(item, earlier));
            snapshot = Snapshot = new AppNotificationSnapshot(active.Add(shown));
        }
        // Raised after the lock is released, with the snapshot this call built, so handlers can
        // call Show or Dismiss again without blocking on the lock.
        Changed?.Invoke(this, new AppNotificationChangedEventArgs(snapshot));
    }

    public void Dismiss(string id)
    {
        AppNotificationSnapshot snapshot;
        lock (_gate)
        {
            var active = Snapshot.ActiveNotifications.RemoveAll(item => item.Id == id);
            // An unknown id changes nothing, so no event is raised.
            if (active.Length == Snapshot.ActiveNotifications.Length) return;
            snapshot = Snapshot = new AppNotificationSnapshot(active);
        }
        Changed?.Invoke(this, new AppNotificationChangedEventArgs(snapshot));
    }

    /// <summary>
    /// Opens the notification's action route through tryNavigate, with the chat session the route
    /// names.
    /// </summary>
    public async Task<bool> NavigateActionAsync(string id, Func<string, string?, Task<bool>> tryNavigate)
    {
        var notification = Snapshot.ActiveNotifications.FirstOrDefault(item => item.Id == id);
        // A missing notification, or one without a non-empty route, yields false without calling
        // tryNavigate.
        if (notification?.ActionRoute is not { Length: > 0 } route) return false;
        var isChat = AppNotificationActionRoutes.TryGetChatSessionKey(route, out var sessionKey);
        // For a chat route the delegate gets "chat" and the parsed session key; otherwise it gets
        // the route itself and the key TryGetChatSessionKey set.
        return await tryNavigate(isChat ? "chat" : route, sessionKey).ConfigureAwait(false);
    }
}
