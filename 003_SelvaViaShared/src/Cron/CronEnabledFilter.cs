/*
 * Filters cron jobs by enabled state; All, the first member, is the default.
 */
namespace SelvaVia.Shared.Cron;

public enum CronEnabledFilter
{
    All,
    Enabled,
    Disabled,
}
