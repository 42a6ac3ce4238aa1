/*
 * Lists cron failure alert modes; an unset value reads as NotifyOnFailure.
 */
namespace SelvaVia.Shared.Cron;

public enum CronFailureAlertMode
{
    NotifyOnFailure,
    Disabled,
    Custom,
}
