/*
 * Lists cron calendar patterns. The default value is Hourly, not None, because Hourly is first.
 */
namespace SelvaVia.Shared.Cron;

public enum CronCalendarPattern
{
    Hourly,
    Daily,
    Weekdays,
    Weekly,
    Monthly,
    None,
    Workdays,
    Weekends,
}
