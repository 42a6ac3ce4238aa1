using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>
/// Chooses what the hub's notification bar shows: the newest active notification the user has not
/// closed, with "show more" while others wait, else the notification's own route.
/// </summary>
internal sealed class AppNotificationInfoBarPresenter
{
    private const string NotificationsTag = "notifications";
    private readonly HashSet<(string Id, int Count)> _hidden = [];

    public AppNotificationInfoBarPresentation Present(
        AppNotificationSnapshot snapshot,
        string? previousId,
        bool isOpen,
        string? currentTag,
        string showMoreLabel)
    {
        var visible = snapshot.ActiveNotifications.Where(item => !_hidden.Contains((item.Id, item.OccurrenceCount))).ToList();
        if (visible.Count == 0) return AppNotificationInfoBarPresentation.Hidden;

        // While the bar is open, the shown notification stays until it leaves the active set.
        var notification = (isOpen ? visible.FirstOrDefault(item => item.Id == previousId) : null) ?? visible[^1];
        var action = visible.Count > 1
            ? new AppNotificationInfoBarAction(AppNotificationInfoBarActionKind.ShowMore, showMoreLabel, NotificationsTag, IsEnabled: true)
            : notification.ActionRoute is { Length: > 0 } route
                ? new AppNotificationInfoBarAction(AppNotificationInfoBarActionKind.NotificationRoute, notification.ActionLabel, route, IsEnabled: true)
                : AppNotificationInfoBarAction.None;
        return UpdateCurrentTag(new AppNotificationInfoBarPresentation(notification, ToSeverity(notification.Severity), action), currentTag);
    }

    /// <summary>"Show more" is disabled on the notifications page itself.</summary>
    public AppNotificationInfoBarPresentation UpdateCurrentTag(AppNotificationInfoBarPresentation presentation, string? currentTag) =>
        presentation.Action.Kind == AppNotificationInfoBarActionKind.ShowMore
            ? presentation with { Action = presentation.Action with { IsEnabled = currentTag != NotificationsTag } }
            : presentation;

    /// <summary>The user closed the bar: these notifications stay hidden until they occur again.</summary>
    public void HideActiveNotifications(AppNotificationSnapshot snapshot)
    {
        foreach (var item in snapshot.ActiveNotifications) _hidden.Add((item.Id, item.OccurrenceCount));
    }

    private static AppNotificationInfoBarSeverity ToSeverity(AppNotificationSeverity severity) => severity switch
    {
        AppNotificationSeverity.Success => AppNotificationInfoBarSeverity.Success,
        AppNotificationSeverity.Warning => AppNotificationInfoBarSeverity.Warning,
        AppNotificationSeverity.Error => AppNotificationInfoBarSeverity.Error,
        _ => AppNotificationInfoBarSeverity.Informational,
    };
}
