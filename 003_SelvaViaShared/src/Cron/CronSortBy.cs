/*
 * Keys a cron job list can be sorted by; NextRunAtMs is the default.
 */
namespace SelvaVia.Shared.Cron;

public enum CronSortBy
{
    NextRunAtMs,
    UpdatedAtMs,
    Name,
}
