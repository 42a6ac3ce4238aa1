using System;
using System.Collections.Generic;
using System.Linq;

namespace SelvaVia.Shared.Cron;

/// <summary>
/// A named bucket of the agenda and the jobs in it.
/// </summary>
public sealed record CronAgendaGroup(string Key, IReadOnlyList<CronJob> Jobs);

/// <summary>
/// "What runs and when", derived from the jobs' schedules and run state.
/// </summary>
public sealed record CronAgenda(
    IReadOnlyList<CronAgendaGroup> Groups,
    IReadOnlyList<CronJob> Repeating,
    IReadOnlyList<CronJob> WaitingForEvents,
    IReadOnlyList<CronJob> EarlierToday)
{
    /// <summary>
    /// Sorts the scheduled jobs (enabled and not auto-disabled) into Running, Hour
    /// (due today within the next hour), Today and Tomorrow, each in next-due order;
    /// empty buckets are left out. Scheduled jobs that are not running and repeat, or
    /// wait for an event, are listed apart. Jobs that ran earlier today are listed
    /// failures first, then most recent first.
    /// </summary>
    public static CronAgenda Create(
        IEnumerable<CronJob> inventory, DateTimeOffset now, TimeZoneInfo zone)
    {
        // The inventory is enumerated once; both the scheduled jobs and the earlier-today list
        // come from this array.
        var jobs = inventory.ToArray();
        // Day buckets compare calendar dates in the given zone, so "today" follows the zone, not
        // the offset carried by now.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date; // in the active zone
        // This is an absolute instant compared against NextRunAtMs. Near midnight it spills into
        // the next day: at 23:30 a run due at 00:10 fails the today check and lands in Tomorrow,
        // not Hour.
        var hour = now.AddHours(1).ToUnixTimeMilliseconds();
        var tomorrow = today.AddDays(1);
        // Exclusive bound: Tomorrow takes due times from the midnight after today up to, but not
        // including, the midnight after that.
        var end = today.AddDays(2);

        // Only enabled jobs that are not auto-disabled count as scheduled.
        var scheduled = jobs.Where(j => j.Enabled && !j.IsAutoDisabled).ToArray();
        var running = scheduled.Where(j => j.IsRunning).ToArray();
        // Only called on jobs already filtered to a non-null NextRunAtMs. Gives the wall-clock
        // time in the zone.
        DateTime DueAt(CronJob j) => TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(j.State.NextRunAtMs!.Value), zone).DateTime;
        // Sorted once here, and each bucket's Where keeps this order. A run due before today falls
        // in no bucket. One overdue earlier today still has NextRunAtMs <= hour, so it shows under
        // Hour.
        var dated = scheduled
            .Where(j => !j.IsRunning && j.State.NextRunAtMs is not null)
            .OrderBy(j => j.State.NextRunAtMs)
            .ToArray();

        // Hour holds runs due today within the next hour, Today the rest of today,
        // Tomorrow the day after. Empty buckets are dropped.
        var groups = new[]
        {
            new CronAgendaGroup("Running", running),
            new CronAgendaGroup(
                "Hour", dated.Where(j => DueAt(j).Date == today && j.State.NextRunAtMs <= hour).ToArray()),
            new CronAgendaGroup(
                "Today", dated.Where(j => DueAt(j).Date == today && j.State.NextRunAtMs > hour).ToArray()),
            new CronAgendaGroup(
                "Tomorrow", dated.Where(j => DueAt(j) >= tomorrow && DueAt(j) < end).ToArray())
        }.Where(g => g.Jobs.Count > 0).ToArray();

        // Earlier today draws on all jobs, disabled ones too, and leaves out a LastRunAtMs after
        // now. Sorting descending on the bool puts errors (true) first.
        return new CronAgenda(
            groups.ToArray(),
            scheduled.Where(j => !j.IsRunning && IsRepeating(j.Schedule)).ToArray(),
            scheduled.Where(j => !j.IsRunning
                         && j.Schedule.Kind is CronScheduleKind.Hook or CronScheduleKind.Boot or CronScheduleKind.Startup or CronScheduleKind.Event).ToArray(),
            jobs.Where(j => j.State.LastRunAtMs is { } last
                         && last <= now.ToUnixTimeMilliseconds()
                         && TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(last), zone).Date == today)
                .OrderByDescending(j => j.State.LastRunStatus == "error")
                .ThenByDescending(j => j.State.LastRunAtMs)
                .ToArray());
    }

    /// <summary>
    /// An interval schedule repeats; a cron expression repeats when it has five
    /// fields, its day-of-month, month and day-of-week are <c>*</c>, and its hour is
    /// <c>*</c> or a <c>*/n</c> step.
    /// </summary>
    private static bool IsRepeating(CronSchedule schedule)
    {
        if (schedule.Kind == CronScheduleKind.Every) return true;
        if (schedule.Kind != CronScheduleKind.Cron) return false;
        // A null Expr splits to no fields and so does not repeat.
        var parts = (schedule.Expr ?? "").Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 5 &&
               parts[2] == "*" && parts[3] == "*" && parts[4] == "*" &&
               (parts[1] == "*" || parts[1].StartsWith("*/", StringComparison.Ordinal));
    }
}
