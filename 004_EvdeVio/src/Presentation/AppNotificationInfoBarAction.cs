/*
 * An info bar action as plain data: the presenter builds it and renderers turn it into a button.
 */
namespace EvdeVio.Presentation;

/// <summary>Testable inline message contract; renderers own resource lookup.</summary>
internal enum AppNotificationInfoBarActionKind
{
    None,
    Category,
    OpenChat,
    Dismiss,
    ShowMore,
    NotificationRoute,
}

internal sealed record AppNotificationInfoBarAction(
    AppNotificationInfoBarActionKind Kind,
    string? Label,
    string? Route,
    bool IsEnabled)
{
    /// <summary>
    /// An enabled no-op action, used for a lone notification that has no route.
    /// </summary>
    public static AppNotificationInfoBarAction None { get; } =
        new(AppNotificationInfoBarActionKind.None, null, null, IsEnabled: true);
}
