/*
 * Pairs an optional notification with its info bar severity and action; visibility depends only on
 * whether a notification is present.
 */
namespace EvdeVio.Presentation;

internal sealed record AppNotificationInfoBarPresentation(
    Services.AppNotification? Notification,
    AppNotificationInfoBarSeverity Severity,
    AppNotificationInfoBarAction Action)
{
    public static AppNotificationInfoBarPresentation Hidden { get; } = new(
        null,
        AppNotificationInfoBarSeverity.Informational,
        AppNotificationInfoBarAction.None);

    public bool IsVisible => Notification != null;
}
