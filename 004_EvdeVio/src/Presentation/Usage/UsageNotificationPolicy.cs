/*
 * Decides how long a usage notification stays visible. A whole-number
 * SELVAVIA_USAGE_NOTIFICATION_MS of at least 1000 is used; otherwise it is 7000 ms with an action
 * or 4000 ms without.
 */
using System;

namespace EvdeVio.Presentation.Usage;

internal static class UsageNotificationPolicy
{
    public const int DefaultAutoDismissMs = 7000;
    public const int DefaultPassiveAutoDismissMs = 4000;

    public static int AutoDismissMs(bool hasAction)
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable("SELVAVIA_USAGE_NOTIFICATION_MS"), out var milliseconds) ||
            milliseconds < 1000)
        {
            return hasAction ? DefaultAutoDismissMs : DefaultPassiveAutoDismissMs;
        }

        return milliseconds;
    }
}
