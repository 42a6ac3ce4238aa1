/*
 * Shows a built toast at once; a tag and a device id, when given, become the toast's tag and
 * group, and null leaves either unset.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvdeVio.Services;

/// <summary>Shows desktop toasts through the Windows toast notifier.</summary>
internal sealed class ToastNotificationPublisher : IToastNotificationPublisher
{
    public void ShowToast(ToastContentBuilder builder, string? toastTag = null, string? deviceId = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Show(toast =>
        {
            if (toastTag is not null) toast.Tag = toastTag;
            if (deviceId is not null) toast.Group = deviceId;
        });
    }
}
