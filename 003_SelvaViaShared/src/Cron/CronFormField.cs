/*
 * Names the cron form fields. default(CronFormField) is Name, and members are numbered from zero
 * in the order listed.
 */
namespace SelvaVia.Shared.Cron;

public enum CronFormField
{
    Name,
    ScheduleAt,
    ScheduleTime,
    ScheduleDay,
    EveryAmount,
    CronExpr,
    CronTz,
    StaggerAmount,
    PayloadText,
    TimeoutSeconds,
    DeliveryMode,
    DeliveryTo,
    FailureAlertAfter,
    FailureAlertCooldown,
    ActiveHoursStart,
    ActiveHoursEnd,
    ActiveHoursTimezone,
    TriggerScript,
    Prompt,
    RunDate,
    RunTime,
    CalendarDay,
    Kind,
    Timing,
}
