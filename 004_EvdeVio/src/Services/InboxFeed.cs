using System;
using System.Linq;
using System.Threading.Tasks;
using EvdeVio.Presentation;

namespace EvdeVio.Services;

/// <summary>
/// Aggregated, change-notifying view of the universal-inbox pipeline: native
/// Windows toasts plus — when one is installed — the gateway's event pipeline.
/// UI code feeds on THIS instead of on <see cref="AppNotificationService"/>
/// directly, so gateway notifications surface in the inbox through the same projection.
/// </summary>
internal sealed class InboxFeed
{
    private readonly AppNotificationService _notifications;
    private readonly InboxGatewaySource? _gateway;

    public InboxFeed(AppNotificationService notifications, InboxGatewaySource? gateway)
    {
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _gateway = gateway;

        // A change in either source is re-raised with the feed as sender, so subscribers cannot
        // tell which source changed and should re-read Snapshot.
        _notifications.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        if (_gateway is not null)
            _gateway.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    /// <summary>Current state of the inbox. Gateway items from
    /// <see cref="InboxGatewaySource"/> go through the same projection
    /// (InboxProjection) as the native notifications.</summary>
    public InboxSnapshot Snapshot
    {
        get
        {
            // The snapshot is rebuilt on every read. With no gateway, null items go to the
            // projection.
            var notifications = _notifications.Snapshot;
            return InboxProjection.Build(
                notifications.ActiveNotifications,
                _gateway?.Items);
        }
    }

    /// <summary>Navigate an item's action — native notifications only. Gateway items
    /// carry no actions of their own.</summary>
    public Task<bool> NavigateNotificationAsync(
        string id,
        Func<string, string?, Task<bool>> tryNavigate)
        => InboxGatewayItems.IsGatewayItemId(id)
            ? Task.FromResult(false)
            : _notifications.NavigateActionAsync(id, tryNavigate);

    /// <summary>Dismiss a single item — native toast or gateway alert.</summary>
    public void Dismiss(string id)
    {
        // Gateway ids are routed by id alone. With no gateway source installed, such an id is
        // dropped rather than passed on to the native service.
        if (InboxGatewayItems.IsGatewayItemId(id))
        {
            _gateway?.Dismiss(id);
            return;
        }

        _notifications.Dismiss(id);
    }
}
