/*
 * Tests the shared cron code at several levels. CronJobForm turns a parsed CronJob into editable
 * fields and back into a definition or update patch. Its native validation reports at most one
 * error per editor field. CronCalendar maps simple five-field expressions to calendar patterns and
 * back, and CronAgenda sorts jobs into buckets relative to a fixed now. AutomationsStore,
 * AutomationsSnapshot and CronListQuery hold the filter, selection and request parameters for the
 * list, and CronRunHistoryDisplay picks the text shown for a run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SelvaVia.Shared.Cron;
using Xunit;

namespace SelvaVia.Tests;

public sealed class CronTests
{
    /// <summary>
    /// This is the baseline form for the validation theory, which checks that it has no errors
    /// before each row. Each error case changes one or two fields with a with-expression, so any
    /// error comes from that change.
    /// </summary>
    private static readonly CronJobForm Valid =
        CronJobForm.CreateDefault("main") with { Name = "Standup", PayloadText = "Summarize" };

    /// <summary>
    /// The reader's result is nullable. The ! assumes every literal in this class parses, so a bad
    /// literal fails later with a null dereference instead of failing here.
    /// </summary>
    private static CronJob ParseJob(string json) =>
        CronJsonReader.ParseJob(JsonDocument.Parse(json).RootElement)!;

    /// <summary>
    /// This job sets a non-default value in every section the form round-trips: a cron schedule
    /// with timezone and stagger, an isolated session, a payload with model and timeout, announce
    /// delivery and a failure alert. A field dropped by FromJob or BuildDefinition then shows up as
    /// a mismatch.
    /// </summary>
    private static readonly CronJob Standup = ParseJob("""
        {"id":"j1","name":"Standup","enabled":true,"agentId":"main","configRevision":"r1",
         "schedule":{"kind":"cron","expr":"30 9 * * 1-5","tz":"UTC","staggerMs":120000},
         "sessionTarget":"isolated","wakeMode":"now",
         "payload":{"kind":"agentTurn","message":"Summarize","model":"m1","timeoutSeconds":90},
         "delivery":{"mode":"announce","channel":"slack","to":"#ops","bestEffort":false},
         "failureAlert":{"after":3,"cooldownMs":60000}}
        """);

    [Fact]
    public void FormBuiltFromJobWritesTheSameJobBack()
    {
        // With no editing job, BuildDefinition returns the full definition as a JSON object that
        // can be indexed and changed.
        var definition = CronJobForm.FromJob(Standup).BuildDefinition();
        // An id is set before re-reading it. The comparison below leaves Id out, so its value does
        // not matter.
        definition["id"] = "copy";
        // SerializeToElement turns the object into a JsonElement, so the copy goes through the
        // same reader that built Standup.
        var copy = CronJsonReader.ParseJob(JsonSerializer.SerializeToElement(definition))!;

        // Comparing two tuples lets one assertion cover every scalar field. Delivery and
        // FailureAlert are compared whole below through their own Equals.
        Assert.Equal(
            (Standup.Name, Standup.Enabled, Standup.AgentId, Standup.SessionTarget, Standup.Schedule.Kind,
                Standup.Schedule.Expr, Standup.Schedule.Tz, Standup.Schedule.StaggerMs, Standup.Payload.Kind,
                Standup.Payload.Text, Standup.Payload.Model, Standup.Payload.TimeoutSeconds),
            (copy.Name, copy.Enabled, copy.AgentId, copy.SessionTarget, copy.Schedule.Kind,
                copy.Schedule.Expr, copy.Schedule.Tz, copy.Schedule.StaggerMs, copy.Payload.Kind,
                copy.Payload.Text, copy.Payload.Model, copy.Payload.TimeoutSeconds));
        Assert.Equal(Standup.Delivery, copy.Delivery);
        Assert.Equal(Standup.FailureAlert, copy.FailureAlert);
    }

    [Fact]
    public void UpdateLeavesOutUnchangedFieldsAndSendsChangedSchedule()
    {
        var form = CronJobForm.FromJob(Standup);
        // Passing editing turns the result into an update patch. A form built from the job and
        // left unchanged must send no schedule, sessionTarget or wakeMode.
        var unchanged = form.BuildDefinition(editing: Standup);
        Assert.False(unchanged.ContainsKey("schedule"));
        Assert.False(unchanged.ContainsKey("sessionTarget"));
        Assert.False(unchanged.ContainsKey("wakeMode"));

        // CronCalendar.Build(Daily, 10:00) gives "0 10 * * *". The patch then carries the whole
        // schedule object, keeping tz UTC and staggerMs 120000 from the job rather than sending
        // only the new expr.
        var changed = (form with { CronExpr = CronCalendar.Build(CronCalendarPattern.Daily, new TimeSpan(10, 0, 0)) })
            .BuildDefinition(editing: Standup);
        Assert.Equal("""{"kind":"cron","expr":"0 10 * * *","tz":"UTC","staggerMs":120000}""",
            changed["schedule"]!.ToJsonString());
    }

    /// <summary>
    /// The job's everyMs is 3600000. Sixty minutes, one hour, 3600 seconds and 3600000 ms all equal
    /// it, so the comparison must convert to milliseconds rather than compare the amount text. Two
    /// hours is 7200000 ms and counts as a change.
    /// </summary>
    [Theory]
    [InlineData("60", CronDurationUnit.Minutes, true)]
    [InlineData("1", CronDurationUnit.Hours, true)]
    [InlineData("3600", CronDurationUnit.Seconds, true)]
    [InlineData("3600000", CronDurationUnit.Milliseconds, true)]
    [InlineData("2", CronDurationUnit.Hours, false)]
    public void EveryScheduleComparesParsedInterval(string amount, CronDurationUnit unit, bool unchanged)
    {
        var job = ParseJob("""{"id":"e","enabled":true,"schedule":{"kind":"every","everyMs":3600000},"payload":{"kind":"agentTurn","message":"x"}}""");
        var form = CronJobForm.FromJob(job) with { EveryAmount = amount, EveryUnit = unit };
        // HasUnchangedSchedule and whether the update patch omits schedule must agree in every
        // row.
        Assert.Equal(unchanged, form.HasUnchangedSchedule(job));
        Assert.Equal(unchanged, !form.BuildDefinition(editing: job).ContainsKey("schedule"));
    }

    /// <summary>
    /// Each row holds a form, the one field and error native validation must report, or null and
    /// null for a form that must pass. Triggers, a bad stagger, a malformed active-hours start and
    /// event schedules all end as TimingWebManaged on the Timing field. A trigger with a 10-second
    /// interval gets TriggerIntervalTooShort instead. An end of 24:00 and a timeout of 0 pass,
    /// while -1 fails. A plain http webhook passes only when it equals SavedWebhookTo.
    /// </summary>
    public static TheoryData<CronJobForm, CronFormField?, CronFormError?> NativeErrorCases => new()
    {
        { Valid with { Name = " " }, CronFormField.Name, CronFormError.NameRequired },
        { Valid with { PayloadText = "" }, CronFormField.Prompt, CronFormError.AgentTurnTextRequired },
        { Valid with { PayloadKind = CronPayloadKind.SystemEvent, SessionTarget = "main", PayloadText = "" },
            CronFormField.Prompt, CronFormError.SystemEventTextRequired },
        { Valid with { ScheduleKind = CronScheduleKind.At, ScheduleAt = null }, CronFormField.RunDate, CronFormError.DateRequired },
        { Valid with { ScheduleKind = CronScheduleKind.At, ScheduleAt = DateTimeOffset.Now, ScheduleTimeMissing = true },
            CronFormField.RunTime, CronFormError.TimeRequired },
        { Valid with { EveryAmount = "0" }, CronFormField.EveryAmount, CronFormError.EveryAmountInvalid },
        { Valid with { TriggerEnabled = true, TriggerScript = "check.sh", EveryAmount = "10", EveryUnit = CronDurationUnit.Seconds },
            CronFormField.EveryAmount, CronFormError.TriggerIntervalTooShort },
        { Valid with { TriggerEnabled = true, TriggerScript = " " }, CronFormField.Timing, CronFormError.TimingWebManaged },
        { Valid with { ScheduleKind = CronScheduleKind.Cron, CronExpr = " " }, CronFormField.Kind, CronFormError.CronExprRequired },
        { Valid with { ScheduleKind = CronScheduleKind.Cron, CronTz = "Mars/Olympus" }, CronFormField.CronTz, CronFormError.TimezoneInvalid },
        { Valid with { ScheduleKind = CronScheduleKind.Cron, ScheduleDayMissing = true }, CronFormField.CalendarDay, CronFormError.DayRequired },
        { Valid with { ScheduleKind = CronScheduleKind.Cron, StaggerAmount = "soon" }, CronFormField.Timing, CronFormError.TimingWebManaged },
        { Valid with { ActiveHoursEnabled = true, ActiveHoursStart = "9:00" }, CronFormField.Timing, CronFormError.TimingWebManaged },
        { Valid with { ActiveHoursEnabled = true, ActiveHoursEnd = "24:00" }, null, null },
        { Valid with { ScheduleKind = CronScheduleKind.Event }, CronFormField.Timing, CronFormError.TimingWebManaged },
        { Valid with { DeliveryMode = "" }, CronFormField.DeliveryMode, CronFormError.DeliveryModeRequired },
        { Valid with { DeliveryMode = "webhook", DeliveryTo = "" }, CronFormField.DeliveryTo, CronFormError.WebhookUrlRequired },
        { Valid with { DeliveryMode = "webhook", DeliveryTo = "http://hooks.test/x" }, CronFormField.DeliveryTo, CronFormError.WebhookUrlInvalid },
        { Valid with { DeliveryMode = "webhook", DeliveryTo = "http://hooks.test/x", SavedWebhookTo = "http://hooks.test/x" }, null, null },
        { Valid with { TimeoutSeconds = "-1" }, CronFormField.TimeoutSeconds, CronFormError.TimeoutInvalid },
        { Valid with { TimeoutSeconds = "0" }, null, null },
        { Valid with { FailureAlertMode = CronFailureAlertMode.Custom, FailureAlertAfter = "0" },
            CronFormField.FailureAlertAfter, CronFormError.FailureAlertAfterInvalid },
    };

    [Theory]
    [MemberData(nameof(NativeErrorCases))]
    public void NativeValidationReportsOneErrorPerEditorField(CronJobForm form, CronFormField? field, CronFormError? error)
    {
        // Checking Valid first in each row shows that any error reported next comes from that
        // row's own change.
        Assert.Empty(Valid.ValidateForNative(null, null));
        var errors = form.ValidateForNative(null, null);
        // Assert.Single with a predicate finds the entry for the expected field and returns it.
        if (field is null) Assert.Empty(errors);
        else Assert.Equal(error, Assert.Single(errors, e => e.Key == field).Value);
        // The count check rules out extra errors on other fields, which the single-entry lookup
        // would not catch.
        Assert.Equal(field is null ? 0 : 1, errors.Count);
    }

    [Fact]
    public void WebManagedScheduleAndDeliveryPassOnlyWhileUnchanged()
    {
        // The schedule kind is event, which a new form reports as TimingWebManaged in the theory
        // above. Here it passes because it comes from the job.
        var onEvent = ParseJob("""
            {"id":"ev","name":"On mail","enabled":true,"schedule":{"kind":"event","source":"mail"},
             "payload":{"kind":"agentTurn","message":"Triage"},
             "delivery":{"mode":"announce","target":"owner","channel":"slack"}}
            """);
        var form = CronJobForm.FromJob(onEvent);
        Assert.Empty(form.ValidateForNative(onEvent, null));
        // The job is also accepted when it is passed only as the second argument.
        Assert.Empty(form.ValidateForNative(null, onEvent));

        var rerouted = form with { DeliveryChannel = "teams" };
        // Changing only DeliveryChannel gives DeliveryWebManaged on the DeliveryMode field when
        // the job is the first argument.
        Assert.Equal(CronFormError.DeliveryWebManaged, rerouted.ValidateForNative(onEvent, null)[CronFormField.DeliveryMode]);
        // The same change passes when the job is given only as the second argument.
        Assert.Empty(rerouted.ValidateForNative(null, onEvent));
    }

    /// <summary>
    /// Each row goes from pattern and time to an expression with Build, back to the pair with
    /// TryParse, and to a day with WeeklyDay. For the daily, weekday and monthly rows the expected
    /// day is Monday, while weekly Sunday is written as 0.
    /// </summary>
    [Theory]
    [InlineData(CronCalendarPattern.Daily, 7, 5, DayOfWeek.Monday, "5 7 * * *")]
    [InlineData(CronCalendarPattern.Weekdays, 9, 30, DayOfWeek.Monday, "30 9 * * 1-5")]
    [InlineData(CronCalendarPattern.Weekly, 18, 0, DayOfWeek.Sunday, "0 18 * * 0")]
    [InlineData(CronCalendarPattern.Monthly, 6, 0, DayOfWeek.Monday, "0 6 1 * *")]
    public void CalendarPatternsRoundTrip(CronCalendarPattern pattern, int hour, int minute, DayOfWeek day, string expr)
    {
        var time = new TimeSpan(hour, minute, 0);
        Assert.Equal(expr, CronCalendar.Build(pattern, time, day));
        Assert.Equal((pattern, time), CronCalendar.TryParse(expr));
        Assert.Equal(day, CronCalendar.WeeklyDay(expr));
    }

    [Theory]
    [InlineData("09 7 * * *")]
    [InlineData("0 24 * * *")]
    [InlineData("0 7 * 1 *")]
    [InlineData("*/5 * * * *")]
    [InlineData("0 7 * *")]
    public void CalendarLeavesHandWrittenExpressionsAlone(string expr) => Assert.Null(CronCalendar.TryParse(expr));

    [Fact]
    public void CalendarReadsHourlyAndSundaySeven()
    {
        // Repeated spaces between fields are accepted. An hourly expression has no hour, so it
        // reports CronCalendar.DefaultTime.
        Assert.Equal((CronCalendarPattern.Hourly, CronCalendar.DefaultTime), CronCalendar.TryParse("0  *  * * *"));
        // Day 7 is read as Sunday, the same as 0. The 1-5 range reports Monday.
        Assert.Equal(DayOfWeek.Sunday, CronCalendar.WeeklyDay("0 9 * * 7"));
        Assert.Equal(DayOfWeek.Monday, CronCalendar.WeeklyDay("0 9 * * 1-5"));
    }

    /// <summary>
    /// Builds a job directly instead of through JSON. Every-kind jobs get a 60000 ms interval, the
    /// raw kind text is the enum name, a running job gets RunningAtMs 1, and autoDisabled attaches
    /// a fixed CronAutoDisabled record.
    /// </summary>
    private static CronJob Job(string id, CronScheduleKind kind, string? expr = null, bool enabled = true,
        DateTimeOffset? next = null, bool running = false, DateTimeOffset? last = null, string? status = null,
        bool autoDisabled = false) => new()
    {
        Id = id,
        Name = id,
        Enabled = enabled,
        Schedule = new CronSchedule(kind, kind.ToString(), Expr: expr, EveryMs: kind == CronScheduleKind.Every ? 60_000 : null),
        Payload = new CronPayload(CronPayloadKind.AgentTurn, "agentTurn", "x"),
        State = new CronJobState
        {
            NextRunAtMs = next?.ToUnixTimeMilliseconds(),
            RunningAtMs = running ? 1 : null,
            LastRunAtMs = last?.ToUnixTimeMilliseconds(),
            LastRunStatus = status,
            AutoDisabled = autoDisabled ? new CronAutoDisabled("schedule-errors", null, 3) : null,
        },
    };

    [Fact]
    public void AgendaSortsScheduledJobsIntoBuckets()
    {
        // Now is 10:00 UTC. With TimeZoneInfo.Utc the buckets follow UTC days, so now+22h (08:00
        // the next day) is Tomorrow and now+4h (14:00) is still Today.
        var now = new DateTimeOffset(2026, 3, 10, 10, 0, 0, TimeSpan.Zero);
        var jobs = new[]
        {
            Job("tomorrow", CronScheduleKind.Cron, "0 8 * * *", next: now.AddHours(22)),
            Job("later", CronScheduleKind.Cron, "0 */2 * * *", next: now.AddHours(4)),
            Job("soon", CronScheduleKind.Every, next: now.AddMinutes(30)),
            Job("run", CronScheduleKind.Every, running: true, next: now.AddMinutes(5)),
            Job("far", CronScheduleKind.Cron, "0 8 1 * *", next: now.AddDays(3)),
            Job("off", CronScheduleKind.At, enabled: false, next: now.AddMinutes(20), last: now.AddHours(-1), status: "ok"),
            Job("broken", CronScheduleKind.Cron, "0 8 * * *", autoDisabled: true, next: now.AddMinutes(10)),
            Job("failed", CronScheduleKind.At, last: now.AddHours(-2), status: "error"),
            Job("yesterday", CronScheduleKind.At, last: now.AddHours(-11), status: "error"),
            Job("boot", CronScheduleKind.Boot),
            Job("event", CronScheduleKind.Event),
        };

        var agenda = CronAgenda.Create(jobs, now, TimeZoneInfo.Utc);

        // The running job leads even though its next run is 5 minutes out. Thirty minutes ahead is
        // Hour. The disabled job, the auto-disabled job and the one three days away appear in no
        // group.
        Assert.Equal(
            ["Running:run", "Hour:soon", "Today:later", "Tomorrow:tomorrow"],
            agenda.Groups.SelectMany(g => g.Jobs.Select(j => $"{g.Key}:{j.Id}")));
        // Only the two enabled, not-running jobs with sub-daily intervals appear: every two hours
        // and every minute. The daily, monthly, running and auto-disabled ones do not.
        Assert.Equal(["later", "soon"], agenda.Repeating.Select(j => j.Id));
        // The boot and event jobs, which have no next run time here, are listed as waiting.
        Assert.Equal(["boot", "event"], agenda.WaitingForEvents.Select(j => j.Id));
        // The last runs at 08:00 and 09:00 fall on the current UTC day. The one at now-11h is
        // 23:00 the previous day, so it is left out.
        Assert.Equal(["failed", "off"], agenda.EarlierToday.Select(j => j.Id));
    }

    [Fact]
    public void StoreAgentFilterRetiresSelectionOnlyWhenNarrowing()
    {
        // A blank agent argument falls back to main for both AgentId and AgentFilter. The last
        // argument invokes each action at once, so state changes are visible right after each
        // call.
        using var store = new AutomationsStore(" ", () => null, action => action());
        Assert.Equal(("main", "main"), (store.State.AgentId, store.State.AgentFilter));

        store.Select("job-1");
        // A blank filter means all agents. That widens the view, so the selection survives.
        store.SetAgentFilter(" ");
        Assert.True(store.State.IsAllAgents);
        Assert.Equal("job-1", store.State.SelectedJobId);

        // Narrowing trims the value, clears the selected job and points the runs query at that
        // agent.
        store.SetAgentFilter(" ops ");
        Assert.Equal("ops", store.State.AgentFilter);
        Assert.Null(store.State.SelectedJobId);
        Assert.Equal("ops", store.State.RunsQuery.AgentId);

        // SetQuery keeps the store's agent filter over the query's own AgentId and resets Offset
        // from 40 to 0, but keeps the text query.
        store.SetQuery(new CronListQuery { AgentId = "other", Offset = 40, Query = "mail" });
        Assert.Equal(("ops", 0, "mail"), (store.State.ListQuery.AgentId, store.State.ListQuery.Offset, store.State.ListQuery.Query));
        Assert.Equal("ops", store.State.DefaultAgentId);
    }

    /// <summary>
    /// A snapshot counts as filtered when the text has non-whitespace content or the enabled or
    /// schedule-kind filter is not all.
    /// </summary>
    [Theory]
    [InlineData("", CronEnabledFilter.All, "all", false)]
    [InlineData("  ", CronEnabledFilter.All, "all", false)]
    [InlineData("mail", CronEnabledFilter.All, "all", true)]
    [InlineData("", CronEnabledFilter.Disabled, "all", true)]
    [InlineData("", CronEnabledFilter.All, "cron", true)]
    public void StoreSnapshotKnowsWhenTheListIsFiltered(string query, CronEnabledFilter enabled, string scheduleKind, bool filtered)
    {
        var snapshot = new AutomationsSnapshot
        {
            ListQuery = new CronListQuery { Query = query, Enabled = enabled, ScheduleKind = scheduleKind },
        };
        Assert.Equal(filtered, snapshot.IsFiltered);
    }

    [Fact]
    public void StoreOffersConnectedAgentFirstThenKnownAgentsSorted()
    {
        var snapshot = new AutomationsSnapshot
        {
            AgentFilter = "zed",
            Jobs = [Job("a", CronScheduleKind.Every) with { AgentId = " ", EffectiveAgentId = "Beta" }],
        };
        // main comes first. The rest comes from the passed list, the job's EffectiveAgentId (used
        // because its AgentId is blank) and the current filter, all trimmed with blanks dropped.
        // These are sorted ignoring case, which puts alpha before Beta.
        Assert.Equal(["main", "alpha", "Beta", "ops", "zed"], snapshot.FilterAgents([" ops ", "", "main", "alpha"]));
    }

    [Fact]
    public void ListQueryClampsPagingAndSendsAdvancedFiltersTogether()
    {
        // ToParameters trims the agent id and clamps Limit 500 to 200 and Offset -3 to 0.
        var narrowed = new CronListQuery
        {
            AgentId = " ops ", Enabled = CronEnabledFilter.Disabled, Limit = 500, Offset = -3,
            LastRunStatus = "error", SortBy = CronSortBy.Name, Descending = true,
        }.ToParameters();
        // Once an advanced filter is set, scheduleKind, lastRunStatus and trigger are sent
        // together, with all for the ones left at their default.
        Assert.Equal(
            """{"agentId":"ops","includeDisabled":false,"includeDeliveryPreviews":false,"limit":200,"offset":0,"enabled":"disabled","scheduleKind":"all","lastRunStatus":"error","trigger":"all","sortBy":"name","sortDir":"desc"}""",
            narrowed.ToJsonString());

        // Limit 0 is raised to 1. With no advanced filter, scheduleKind, lastRunStatus and trigger
        // are left out, and includeDisabled is true.
        var plain = new CronListQuery { Limit = 0 }.ToParameters();
        Assert.Equal(
            """{"includeDisabled":true,"includeDeliveryPreviews":false,"limit":1,"offset":0,"enabled":"all","sortBy":"nextRunAtMs","sortDir":"asc"}""",
            plain.ToJsonString());
    }

    /// <summary>
    /// For a failed run the error wins. Its preview collapses whitespace runs to one space while
    /// the full text keeps them. For a good run the error is ignored and summary blocks are joined
    /// by a space in the preview and a blank line in the full text. A whitespace-only summary gives
    /// null for both.
    /// </summary>
    [Theory]
    [InlineData("""{"status":"error","error":"Timed  out\nafter 90s","summary":"partial"}""", true, "Timed out after 90s", "Timed  out\nafter 90s")]
    [InlineData("""{"status":"ok","error":"ignored","summary":[{"type":"text","text":"One"},{"text":"Two"}]}""", false, "One Two", "One\n\nTwo")]
    [InlineData("""{"status":"ok","summary":"   "}""", false, null, null)]
    public void RunHistoryShowsErrorForFailedRunsAndSummaryOtherwise(string json, bool isError, string? preview, string? full)
    {
        var display = CronRunHistoryDisplay.ExtractText(JsonDocument.Parse(json).RootElement, isError);
        Assert.Equal((preview, full), (display.PreviewText, display.FullText));
    }
}
