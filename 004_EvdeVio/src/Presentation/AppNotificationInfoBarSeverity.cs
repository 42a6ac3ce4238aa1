/*
 * Bar severities; the default value is Success, not Informational.
 */
namespace EvdeVio.Presentation;

internal enum AppNotificationInfoBarSeverity
{
    Success,
    Warning,
    Error,
    Informational,
}
