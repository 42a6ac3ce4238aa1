/*
 * Turns automation data into localized display strings: schedules, timestamps, durations, job
 * states, run and delivery statuses, notices and form errors. Resource text is fetched through the
 * injected lookup, almost always via the indexer that adds the "Automations_" prefix, and is
 * filled in with the current culture. Timestamps arrive as Unix milliseconds and are shown in the
 * configured time zone. "Today" and "this year" are measured against the injected clock in that
 * same zone, so a caller can pin both. Schedule text first tries to phrase a five-field cron
 * expression in words and falls back to showing the expression literally.
 */
using System.Globalization;
using SelvaVia.Shared;
using SelvaVia.Shared.Cron;

namespace EvdeVio.Automations;

/// <summary>
/// When now or timeZone is null, the fields below fall back to DateTimeOffset.Now and
/// TimeZoneInfo.Local.
/// </summary>
internal sealed class AutomationsText(Func<string, string> lookup, Func<DateTimeOffset>? now = null,
    TimeZoneInfo? timeZone = null)
{
    public const string Unavailable = "—";
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.Now);
    private readonly TimeZoneInfo _timeZone = timeZone ?? TimeZoneInfo.Local;

    /// <summary>
    /// Every key gets the "Automations_" prefix, so this["State_Paused"] asks the lookup for
    /// "Automations_State_Paused".
    /// </summary>
    public string this[string key] => lookup("Automations_" + key);
    public string Format(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, this[key], args);

    /// <summary>
    /// With a count, the key plus "Count" is formatted with the value, e.g. CountLabel("Jobs", 3)
    /// formats "Automations_JobsCount" with 3; a null count uses the bare key.
    /// </summary>
    public string CountLabel(string key, int? count) => count is { } value
        ? Format(key + "Count", value)
        : this[key];

    private DateTimeOffset Local(long at) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(at), _timeZone);

    public string Clock(long at) => Local(at).ToString("t", CultureInfo.CurrentCulture);

    private string CalendarDate(long at, bool weekday)
    {
        var local = Local(at);
        var culture = CultureInfo.CurrentCulture;
        // The year is compared in the configured zone on both sides. When the year matches, the
        // month-day pattern is used so no year is printed.
        var currentYear = local.Year == TimeZoneInfo.ConvertTime(_now(), _timeZone).Year;
        // Full month and weekday tokens are shortened to three letters; a pattern such as "dddd,
        // MMMM d, yyyy" becomes "ddd, MMM d, yyyy".
        var pattern = (currentYear ? culture.DateTimeFormat.MonthDayPattern : culture.DateTimeFormat.LongDatePattern)
            .Replace("MMMM", "MMM", StringComparison.Ordinal)
            .Replace("dddd", "ddd", StringComparison.Ordinal);
        var date = local.ToString(pattern, culture);
        // The abbreviated weekday is prepended only for dates in the current year. For other
        // years, the only weekday shown is whatever the long date pattern itself contains.
        return weekday && currentYear ? culture.DateTimeFormat.GetAbbreviatedDayName(local.DayOfWeek) + ", " + date : date;
    }

    public string FriendlyDateTime(long at)
    {
        // Today and tomorrow are calendar dates in the configured zone, not 24-hour windows, so
        // 23:50 tonight and 00:10 tomorrow fall in different branches.
        var today = TimeZoneInfo.ConvertTime(_now(), _timeZone).Date;
        var date = Local(at).Date;
        if (date == today) return Format("Review_Today", Clock(at));
        if (date == today.AddDays(1)) return Format("Review_Tomorrow", Clock(at));
        return CalendarDate(at, false) + ", " + Clock(at);
    }

    public string NextUpTime(long at)
    {
        var today = TimeZoneInfo.ConvertTime(_now(), _timeZone).Date;
        var local = Local(at);
        // A time later today shows only the clock; any other day adds the short date.
        return local.Date == today ? Clock(at) : CalendarDate(at, false) + ", " + Clock(at);
    }

    public string RunTimestamp(long at)
    {
        var today = TimeZoneInfo.ConvertTime(_now(), _timeZone).Date;
        // Unlike FriendlyDateTime, there is no tomorrow case, since this takes only the today
        // branch.
        return Local(at).Date == today ? Format("Review_Today", Clock(at)) : CalendarDate(at, false) + ", " + Clock(at);
    }

    /// <summary>
    /// An At value that fails to parse is shown raw. An Every schedule without EveryMs and any
    /// unmatched kind fall to the unknown text. Event schedules name the event and server when they
    /// are MCP events, and the source otherwise.
    /// </summary>
    public string Schedule(CronSchedule schedule) => schedule.Kind switch
    {
        CronScheduleKind.At => CronJobForm.TryParseAt(schedule.At) is { } at ? Once(at) : Format("Schedule_Once", schedule.At ?? ""),
        CronScheduleKind.Every when schedule.EveryMs is { } everyMs => Every(everyMs),
        CronScheduleKind.Cron => Cron(schedule.Expr ?? "", schedule.Tz),
        CronScheduleKind.Event when schedule.IsMcpEvent => Format("Schedule_Event", schedule.EventName ?? "", schedule.EventServer ?? ""),
        CronScheduleKind.Event => Format("Schedule_EventSource", schedule.EventSource ?? ""),
        CronScheduleKind.Signal => Format("Schedule_OnExit", schedule.Command ?? ""),
        CronScheduleKind.Stream => Format("Schedule_Stream", schedule.Command ?? ""),
        _ => this["Schedule_Unknown"],
    };

    public string? FormSchedule(CronJobForm form)
    {
        // A missing time blocks At and Cron previews, and a missing day blocks Cron; null means no
        // preview is shown.
        if ((form.ScheduleTimeMissing && form.ScheduleKind is CronScheduleKind.At or CronScheduleKind.Cron) ||
            (form.ScheduleDayMissing && form.ScheduleKind == CronScheduleKind.Cron))
            return null;
        return form.ScheduleKind switch
        {
            CronScheduleKind.At when form.ScheduleAt is { } at => Once(at),
            CronScheduleKind.Every when CronDurations.ParseMs(form.EveryAmount, form.EveryUnit) is { } everyMs => Every(everyMs),
            CronScheduleKind.Cron => string.IsNullOrWhiteSpace(form.CronExpr) ? null : Cron(form.CronExpr.Trim(), form.CronTz.Trim()),
            _ => null,
        };
    }

    private string Once(DateTimeOffset at)
    {
        // An instant on today's local date reads as "once today at"; otherwise the message carries
        // the date, with a weekday if it is in the current year, plus the clock.
        var milliseconds = at.ToUnixTimeMilliseconds();
        var today = TimeZoneInfo.ConvertTime(_now(), _timeZone).Date;
        return Local(milliseconds).Date == today
            ? Format("Review_OnceToday", Clock(milliseconds))
            : Format("Review_OnceOn", CalendarDate(milliseconds, true), Clock(milliseconds));
    }

    public string InventorySummary(int on, int paused, int agents)
    {
        // Zero counts are left out, and the agent count appears only when it exceeds one; if
        // nothing applies, an empty string is returned.
        var parts = new List<string>();
        if (on > 0) parts.Add(Format(on == 1 ? "Review_OnOne" : "Review_OnMany", on));
        if (paused > 0) parts.Add(Format(paused == 1 ? "Review_PausedOne" : "Review_PausedMany", paused));
        if (agents > 1) parts.Add(Format("Review_AcrossAgents", agents));
        // Aggregate folds from the left, so parts A, B, C become Join(Join(A, B), C) before the
        // end template wraps the result.
        return parts.Count == 0
            ? ""
            : Format("Review_SummaryEnd", parts.Aggregate((left, right) => Format("Review_SummaryJoin", left, right)));
    }

    public string Every(long everyMs)
    {
        // The count comes back as a string. "1" selects a singular key such as
        // "Schedule_EveryOneHour"; anything else selects a plural key such as
        // "Schedule_EveryManyHours". Units outside days, hours and minutes are named as seconds.
        var (count, unit) = CronDurations.Split(everyMs);
        var unitName = unit switch
        {
            CronDurationUnit.Days => "Day",
            CronDurationUnit.Hours => "Hour",
            CronDurationUnit.Minutes => "Minute",
            _ => "Second",
        };
        return count == "1" ? this["Schedule_EveryOne" + unitName] : Format("Schedule_EveryMany" + unitName + "s", count);
    }

    public string Cron(string expr, string? tz)
    {
        // When no humanized phrase applies, the raw expression is shown through the literal
        // template; a non-blank zone is appended in either case.
        var base_ = HumanizeCron(expr) ?? Format("Schedule_CronLiteral", expr);
        return string.IsNullOrWhiteSpace(tz) ? base_ : Format("Schedule_WithTimezone", base_, tz);
    }

    private string? HumanizeCron(string expr)
    {
        // A null separator splits on any whitespace. Exactly five fields are required, and any
        // month restriction is left in literal form.
        var parts = expr.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5) return null;
        var (minute, hour, dom, month, dow) = (parts[0], parts[1], parts[2], parts[3], parts[4]);
        if (month != "*") return null;

        if (minute == "*" && hour == "*" && dom == "*" && dow == "*")
            return this["Schedule_EveryOneMinute"];

        if (minute.StartsWith("*/", StringComparison.Ordinal) && hour == "*" && dom == "*" && dow == "*" &&
            int.TryParse(minute[2..], out var step) && step > 0)
        {
            return step == 1 ? this["Schedule_EveryOneMinute"] : Format("Schedule_EveryManyMinutes", step);
        }

        if (int.TryParse(minute, out var min) && min is >= 0 and < 60 && dom == "*" && dow == "*")
        {
            if (hour == "*")
                return min == 0 ? this["Schedule_EveryOneHour"] : Format("Schedule_HourlyAt", min.ToString("00", CultureInfo.InvariantCulture));
            if (hour.StartsWith("*/", StringComparison.Ordinal) && int.TryParse(hour[2..], out var hStep) && hStep > 0 && min == 0)
                return hStep == 1 ? this["Schedule_EveryOneHour"] : Format("Schedule_EveryManyHours", hStep);
        }

        // From here on, both minute and hour must be plain integers within clock range.
        if (!(int.TryParse(minute, out var m) && int.TryParse(hour, out var h))) return null;
        if (m < 0 || m > 59 || h < 0 || h > 23) return null;
        var time = Time(h, m);

        if (dom == "*" && dow == "*") return Format("Schedule_DailyAt", time);

        if (dom == "*")
        {
            // Ranges and 7 are normalized first, so "1-5" matches weekdays and "6,7" matches {6,
            // 0}, which is weekends.
            var days = ParseDays(dow);
            if (days is null) return null;
            if (days.SetEquals(new[] { 1, 2, 3, 4, 5 })) return Format("Schedule_WeekdaysAt", time);
            if (days.SetEquals(new[] { 0, 6 })) return Format("Schedule_WeekendsAt", time);
            // Sunday (0) sorts as 7 so it comes last. Days are joined with the culture's list
            // separator, e.g. "0,3" lists Wednesday, then Sunday.
            var names = string.Join(CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ", days.OrderBy(d => d == 0 ? 7 : d)
                .Select(d => CultureInfo.CurrentCulture.DateTimeFormat.GetDayName((DayOfWeek)d)));
            return Format("Schedule_DaysAt", names, time);
        }

        // A day-of-month is named only when the weekday field is "*". Expressions that set both
        // fields, or use a range for the day, return null.
        if (dow == "*" && int.TryParse(dom, out var day) && day is >= 1 and <= 31)
            return Format("Schedule_MonthlyAt", day, time);

        return null;
    }

    /// <summary>
    /// Accepts comma-separated single days 0–7 and ascending ranges, folding 7 into 0 with % 7. Any
    /// other token, such as a step, a name or an empty piece, rejects the whole field.
    /// </summary>
    private static HashSet<int>? ParseDays(string field)
    {
        var result = new HashSet<int>();
        foreach (var part in field.Split(','))
        {
            var range = part.Split('-');
            if (range.Length == 1 && int.TryParse(range[0], out var d) && d is >= 0 and <= 7)
            {
                result.Add(d % 7);
                continue;
            }
            if (range.Length == 2 && int.TryParse(range[0], out var a) && int.TryParse(range[1], out var b) && a <= b && a >= 0 && b <= 7)
            {
                for (var n = a; n <= b; n++) result.Add(n % 7);
                continue;
            }
            return null;
        }
        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// The fixed date exists only to carry the hour and minute into the culture's short time
    /// pattern.
    /// </summary>
    private static string Time(int hour, int minute) => new DateTime(2000, 1, 1, hour, minute, 0).ToString("t", CultureInfo.CurrentCulture);

    public string DateTime(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, _timeZone).ToString("g", CultureInfo.CurrentCulture);
    public string DateTime(long ms) => DateTime(DateTimeOffset.FromUnixTimeMilliseconds(ms));

    public string Relative(long ms)
    {
        // A delta of zero or less counts as past.
        var delta = DateTimeOffset.FromUnixTimeMilliseconds(ms) - _now();
        var past = delta <= TimeSpan.Zero;
        var distance = past ? -delta : delta;
        // Anything within 45 seconds either way reads as "now".
        if (distance.TotalSeconds < 45) return this["Relative_Now"];
        // Minutes are rounded with a floor of 1, so 50 seconds shows as 1 minute. Rounding can
        // reach the next unit's threshold, so 59.6 minutes shows as 60 minutes and 23.7 hours as
        // 24 hours.
        string span = distance.TotalMinutes < 60 ? Format("Relative_Minutes", Math.Max(1, (int)Math.Round(distance.TotalMinutes)))
            : distance.TotalHours < 24 ? Format("Relative_Hours", (int)Math.Round(distance.TotalHours))
            : Format("Relative_Days", (int)Math.Round(distance.TotalDays));
        return Format(past ? "Relative_Past" : "Relative_Future", span);
    }

    public string Duration(long ms)
    {
        // Negative inputs land in the first branch and print as milliseconds.
        var span = TimeSpan.FromMilliseconds(ms);
        if (span.TotalSeconds < 1) return Format("Duration_Milliseconds", ms);
        // Seconds keep one optional decimal, so 1500 ms gives "1.5".
        if (span.TotalMinutes < 1) return Format("Duration_Seconds", span.TotalSeconds.ToString("0.#", CultureInfo.CurrentCulture));
        // An exact number of minutes reuses the Relative_Minutes text; 125000 ms gives 2 minutes 5
        // seconds.
        if (span.TotalHours < 1) return span.Seconds == 0 ? Format("Relative_Minutes", (int)span.TotalMinutes) : Format("Duration_Minutes", (int)span.TotalMinutes, span.Seconds);
        // Days are not split out, so 26 hours stays 26 hours; leftover seconds are dropped once
        // the value reaches an hour.
        return span.Minutes == 0 ? Format("Relative_Hours", (int)span.TotalHours) : Format("Duration_Hours", (int)span.TotalHours, span.Minutes);
    }

    public string JobState(CronJob job, bool running)
    {
        // Being live-running wins over every stored state. The rest are checked in order:
        // auto-disabled, failing, completed one-shot, enabled, paused.
        if (running || job.IsRunning) return this["State_Running"];

        return job.State.AutoDisabled is { } autoDisabled
            ? AutoDisabled(autoDisabled)
        : job.IsFailing ? this["State_Failing"]
            : job.IsCompletedOneShot ? this["State_Completed"]
            : job.Enabled ? this["State_Active"]
            : this["State_Paused"];
    }

    /// <summary>
    /// The generic text is used unless both Reason and ConsecutiveErrors are set. In that case the
    /// count goes into the schedule-error or run-error variant.
    /// </summary>
    public string AutoDisabled(CronAutoDisabled auto) => auto is not { Reason: not null, ConsecutiveErrors: { } count }
        ? this["Redesign_AutoDisabled"]
        : Format(auto.IsScheduleErrors ? "State_AutoDisabledSchedule" : "State_AutoDisabledRuns", count);

    public string RunStatus(string status) => status switch
    {
        "ok" => this["RunStatus_Ok"],
        "error" => this["RunStatus_Error"],
        "skipped" => this["RunStatus_Skipped"],
        _ => this["Unknown"],
    };

    public string DeliveryStatus(string status) => status switch
    {
        "delivered" => this["Delivery_Delivered"],
        "not-delivered" => this["Delivery_NotDelivered"],
        "not-requested" => this["Delivery_NotRequested"],
        _ => this["Delivery_Unknown"],
    };

    public string DeliveryMode(string mode) => mode switch
    {
        "announce" => this["DeliveryMode_Announce"],
        "webhook" => this["DeliveryMode_Webhook"],
        "none" => this["DeliveryMode_None"],
        _ => this["DeliveryMode_Legacy"],
    };

    public string SessionTarget(string target) => target switch
    {
        "main" => this["Session_Main"],
        "isolated" => this["Session_Isolated"],
        "current" => this["Session_Current"],
        _ when target.StartsWith("session:", StringComparison.Ordinal) => Format("Session_Named", target["session:".Length..]),
        _ => target,
    };

    /// <summary>
    /// Every mode other than "next-heartbeat" is labeled as wake now.
    /// </summary>
    public string WakeMode(string mode) => mode == "next-heartbeat" ? this["Wake_NextHeartbeat"] : this["Wake_Now"];

    public string PayloadKind(CronPayloadKind kind) => kind switch
    {
        CronPayloadKind.SystemEvent => this["Payload_SystemEvent"],
        CronPayloadKind.AgentTurn => this["Payload_AgentTurn"],
        CronPayloadKind.PreAgentScript => this["Field_Command"],
        CronPayloadKind.ScriptFile => this["Payload_Script"],
        _ => this["Payload_Unknown"],
    };

    public string PayloadField(CronPayloadKind kind) => kind switch
    {
        CronPayloadKind.AgentTurn => this["Field_Prompt"],
        CronPayloadKind.SystemEvent => this["Field_TimelineMessage"],
        CronPayloadKind.PreAgentScript => this["Field_Command"],
        CronPayloadKind.ScriptFile => this["Payload_Script"],
        _ => this["Field_Payload"],
    };

    public string RunNotStarted(string reason) => reason switch
    {
        "not-due" => this["RunNotStarted_NotDue"],
        "already-running" => this["RunNotStarted_AlreadyRunning"],
        "recovery-pending" => this["RunNotStarted_RecoveryPending"],
        "invalid-spec" => this["RunNotStarted_InvalidSpec"],
        "stopped" => this["RunNotStarted_Stopped"],
        _ => this["RunNotStarted_Unknown"],
    };

    public (string Title, string Message) Notice(AutomationsNotice notice)
    {
        // The RunNotStarted arms are ordered. First comes already-running with no detail, then an
        // error whose detail mentions "operator.admin", and last the generic message that appends
        // any detail after the reason text.
        return notice.Kind switch
        {
            AutomationsNoticeKind.JobCompleted => (this["Notice_JobCompletedTitle"], Format("Notice_JobCompleted", notice.JobName)),
            AutomationsNoticeKind.RunQueued => (this["Toast_RunQueued"], string.IsNullOrEmpty(notice.RunId)
                ? this["Toast_RunQueued"]
                : Format("Toast_RunQueuedWithId", notice.RunId)),
            AutomationsNoticeKind.RunNotStarted when notice.Reason == "already-running" && string.IsNullOrWhiteSpace(notice.Detail)
                => (this["Notice_RunNotStartedTitle"], Format("Toast_AlreadyRunning", notice.JobName)),
            AutomationsNoticeKind.RunNotStarted when notice.IsError && (notice.Detail?.Contains("operator.admin", StringComparison.Ordinal) ?? false)
                => (this["Notice_RunNotStartedTitle"], Format("Review_RunPermissionError", notice.JobName)),
            AutomationsNoticeKind.RunNotStarted => (this["Notice_RunNotStartedTitle"], Format("Notice_JobMessage", notice.JobName,
                string.IsNullOrWhiteSpace(notice.Detail) ? RunNotStarted(notice.Reason) : RunNotStarted(notice.Reason) + " " + notice.Detail)),
            AutomationsNoticeKind.RunFailed => (this["Notice_RunFailedTitle"], Format("Notice_JobMessage", notice.JobName, notice.Detail ?? this["RunNotStarted_Unknown"])),
            AutomationsNoticeKind.Saved => (this["Notice_SavedTitle"], Format("Notice_Saved", notice.JobName)),
            AutomationsNoticeKind.Created => (this["Notice_CreatedTitle"], Format("Notice_Created", notice.JobName)),
            AutomationsNoticeKind.Removed => (this["Notice_RemovedTitle"], Format("Toast_Removed", notice.JobName)),
            AutomationsNoticeKind.Paused => (this["Notice_PausedTitle"], Format("Notice_Paused", notice.JobName)),
            AutomationsNoticeKind.Resumed => (this["Notice_ResumedTitle"], Format("Notice_Resumed", notice.JobName)),
            AutomationsNoticeKind.VersionConflict => (this["Notice_ConflictTitle"], this["Notice_Conflict"]),
            AutomationsNoticeKind.ConflictUnloadable => (this["Notice_ConflictTitle"], this["Notice_ConflictUnloadable"]),
            AutomationsNoticeKind.MissingRevision => (this["Notice_ConflictTitle"], this["Notice_MissingRevision"]),
            AutomationsNoticeKind.JobUnavailable => (JobUnavailableMessage, JobUnavailableMessage),
            _ => (this["Notice_FailedTitle"], Format("Notice_JobMessage", notice.JobName, notice.Detail ?? "")),
        };
    }

    /// <summary>
    /// This bypasses the prefix and looks up "Search_TargetUnavailable" directly; JobUnavailable
    /// notices use it as both title and message.
    /// </summary>
    private string JobUnavailableMessage => lookup("Search_TargetUnavailable");

    public string FormError(CronFormError error) =>
        error == CronFormError.WebhookUrlRequired ? this["Error_WebhookUrlRequired"] : this["Error_" + error];

    /// <summary>
    /// A null filter stands for all agents.
    /// </summary>
    public string AgentScope(string? agentFilter) => agentFilter is null ? this["Filter_AllAgents"] : Format("AgentScope", agentFilter);

    /// <summary>
    /// Returns labels for the settings a job carries, in a fixed order. Several flags fold into one
    /// options label, and any delivery routing field yields one routing label.
    /// </summary>
    public IReadOnlyList<string> PreservedSettings(CronJob job)
    {
        var result = new List<string>();
        var schedule = job.Schedule;
        var payload = job.Payload;
        if (schedule.Kind == CronScheduleKind.Cron)
        {
            // Stagger counts only when it differs from the default stagger computed for this
            // expression.
            if (schedule.StaggerMs is { } stagger && stagger != CronDurations.DefaultStaggerMs(schedule.Expr ?? ""))
                result.Add(this["Field_Stagger"]);
        }
        if (job.ActiveHours is not null) result.Add(this["Field_ActiveHours"]);
        if (job.Trigger is not null) result.Add(this["Field_Condition"]);
        if (!string.IsNullOrWhiteSpace(payload.Model)) result.Add(this["Field_Model"]);
        if (!string.IsNullOrWhiteSpace(payload.Thinking)) result.Add(this["Field_Thinking"]);
        if (payload.TimeoutSeconds is not null) result.Add(this["Field_Timeout"]);
        // Null flags count as false.
        if ((payload.LightContext ?? false) || (payload.IncludeReasoning ?? false) || (payload.SkipIfScratchEmpty ?? false) || (job.IdleOnly ?? false))
            result.Add(this["Field_Options"]);
        if (payload.ToolsAllow is { Count: > 0 }) result.Add(this["Field_Tools"]);
        if (!string.IsNullOrWhiteSpace(job.SessionKey)) result.Add(this["Field_SessionKey"]);
        if (job.Delivery is { } delivery && (delivery.AccountId is not null || delivery.DirectPolicy is not null || delivery.ThreadId is not null || (delivery.BestEffort ?? false) || delivery.CompletionDestination is not null || delivery.FailureDestination is not null))
            result.Add(this["Field_DeliveryRouting"]);
        if (job.FailureAlert is not null) result.Add(this["Field_FailureAlerts"]);
        return result;
    }
}
