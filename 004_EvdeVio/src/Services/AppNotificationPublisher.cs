/*
 * Sends one notification request to a desktop toast channel and an in-app notification service,
 * and tries both even if the first throws. The public overload wraps an
 * IToastNotificationPublisher in a delegate and forwards it to the internal overload. That
 * overload validates the request, runs each channel whose content and target are both present, and
 * collects the failures. A single failure is rethrown as-is, and two become an AggregateException.
 * Show builds an AppNotification from separate fields and does nothing when the service is null.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvdeVio.Services;

/// <summary>
/// Publishes app notification candidates to both the app notification service
/// and desktop toast channels.
/// </summary>
internal static class AppNotificationPublisher
{
    public static void Publish(
        AppNotificationService? appNotificationService,
        IToastNotificationPublisher? toastService,
        AppNotificationPublishRequest request)
    {
        // A null toast service becomes a null delegate, so toast content is silently skipped
        // instead of failing.
        Action<ToastContentBuilder, string, string>? showToast = toastService is null
            ? null
            : (builder, tag, deviceId) => toastService.ShowToast(builder, tag, deviceId);
        Publish(appNotificationService, showToast, request);
    }

    internal static void Publish(
        AppNotificationService? appNotificationService,
        Action<ToastContentBuilder, string, string>? showToast,
        AppNotificationPublishRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // At least one payload is required, whereas a missing target service only skips its
        // channel.
        if (request.AppNotification is null && request.ToastBuilder is null)
        {
            throw new ArgumentException(
                "Publish request must include an app notification, a toast builder, or both.",
                nameof(request));
        }

        // Created lazily, so a run with no failures allocates no list.
        List<Exception>? exceptions = null;

        // The toast goes first; if it throws, the in-app notification is still attempted.
        if (request.ToastBuilder is not null && showToast is not null)
        {
            try
            {
                showToast(request.ToastBuilder, request.ToastTag, request.ToastDeviceId);
            }
            catch (Exception ex)
            {
                (exceptions ??= []).Add(ex);
            }
        }

        if (request.AppNotification is not null && appNotificationService is not null)
        {
            try
            {
                appNotificationService.Show(request.AppNotification);
            }
            catch (Exception ex)
            {
                (exceptions ??= []).Add(ex);
            }
        }

        if (exceptions is null)
        {
            return;
        }
        if (exceptions.Count == 1)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the original type and stack trace, so
            // callers see the same exception a direct call would raise.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exceptions[0]).Throw();
        }

        // Reached only when both channels threw, with the toast's exception first.
        throw new AggregateException(exceptions);
    }

    public static void Show(
        AppNotificationService? service,
        string title,
        string message,
        string source,
        string category,
        AppNotificationSeverity severity,
        string? dedupeKey,
        string? actionRoute,
        string? actionLabel,
        string? id = null)
    {
        if (service is null)
        {
            return;
        }

        service.Show(new AppNotification
        {
            Id = id ?? string.Empty,
            Title = title,
            Message = message,
            Source = source,
            Category = category,
            Severity = severity,
            DedupeKey = dedupeKey,
            ActionRoute = actionRoute,
            ActionLabel = actionLabel,
        });
    }
}
