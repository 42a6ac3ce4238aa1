/*
 * Chooses between a due run and a forced run; Due is the default.
 */
namespace SelvaVia.Shared.Cron;

public enum CronRunMode
{
    Due,
    Force,
}
