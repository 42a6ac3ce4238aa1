/*
 * Models the cron job editor as an immutable record and converts between saved jobs, form state
 * and the JSON definition that is sent back. `FromJob` and `FromClone` turn a `CronJob` into text
 * and flag fields, then run `Normalize` so the session target, payload kind and delivery mode
 * agree. The form changes through `with` copies: `WithScheduleKind` and `WithStaleThreadCleared`
 * handle schedule switches and stale threads. `Validate` and `ValidateForNative` return
 * field-keyed errors without throwing. `BuildDefinition` normalizes again and writes a full object
 * for a new job, but for an update writes only changed fields, using explicit JSON nulls to clear
 * saved values.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Cron;

/// <summary>Time unit used by forms such as interval, retry/stagger, and cooldown.</summary>
public enum CronDurationUnit
{
    /// <summary>
    /// Seconds has value 0, so it is the default for any unit property left unset, such as
    /// `StaggerUnit`. Milliseconds comes last, so the member order does not follow unit size.
    /// </summary>
    Seconds,
    Minutes,
    Hours,
    Days,
    Milliseconds,
}

/// <summary>The primary schedule picker selection. Stream/onExit are exposed but outside these UI semantics.</summary>
public enum CronScheduleKind
{
    /// <summary>
    /// Only At, Every and Cron have form fields and a `BuildSchedule` branch. For every other kind
    /// `BuildSchedule` returns null, and `ValidateForNative` reports the timing as web-managed
    /// unless the kind matches the saved job.
    /// </summary>
    At,
    Every,
    Cron,
    Stream,
    Event,
    OnExit,
    Hook,
    Boot,
    Startup,
    Condition,
    Signal,
    UnixInterval,
    Webhook,
    Unknown,
}

/// <summary>Editing model for an agent turn or system event. Other payload kinds stay read-only.</summary>
public enum CronPayloadKind
{
    /// <summary>
    /// `BuildPayload` writes only SystemEvent and AgentTurn. Any other kind has to stay locked, or
    /// building its payload throws.
    /// </summary>
    SystemEvent,
    AgentTurn,
    Command,
    Script,
    SpawnAgent,
    QueryLoop,
    DeadlineTask,
    PreAgentScript,
    ScriptFile,
    Unknown,
}

/// <summary>Immutable value model for the cron job form. Validation is independent from rendering.</summary>
public sealed record CronJobForm
{
    // Runtime's default when the job wake mode is unset.
    private const string DefaultWakeMode = "now";

    /// <summary>
    /// Matches only two-digit 24-hour times from 00:00 to 23:59. `Validate` also accepts the
    /// literal "24:00" for the end time.
    /// </summary>
    private static readonly Regex HourMinute = new("^([01][0-9]|2[0-3]):[0-5][0-9]$", RegexOptions.CultureInvariant);

    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string AgentId { get; init; } = "";

    /// <summary>Conversation destination.</summary>
    public string SessionKey { get; init; } = "";

    public bool Enabled { get; init; } = true;

    /// <summary>User-selected cleanup behaviour. Defaults depend on <see cref="ScheduleKind"/>.</summary>
    public bool DeleteAfterRun { get; init; }
    /// <summary>
    /// New forms start as an interval schedule of 30 minutes, from the `EveryAmount` and
    /// `EveryUnit` defaults below.
    /// </summary>
    public CronScheduleKind ScheduleKind { get; init; } = CronScheduleKind.Every;

    /// <summary>Selected local instant. Must be present for an at schedule.</summary>
    public DateTimeOffset? ScheduleAt { get; init; }

    /// <summary>True when the at time picker has no required local minute.</summary>
    public bool ScheduleTimeMissing { get; init; }

    /// <summary>True when a weekday cron job has no selected day.</summary>
    public bool ScheduleDayMissing { get; init; }

    /// <summary>
    /// Kept as raw text. `CronDurations.ParseMs` turns it into milliseconds with `EveryUnit` and
    /// returns null when the text is not a usable amount.
    /// </summary>
    public string EveryAmount { get; init; } = "30";
    public CronDurationUnit EveryUnit { get; init; } = CronDurationUnit.Minutes;

    /// <summary>
    /// In standard five-field cron this fires at 07:00 every day.
    /// </summary>
    public string CronExpr { get; init; } = "0 7 * * *";
    public string CronTz { get; init; } = "";
    public bool ScheduleExact { get; init; }

    /// <summary>Empty text derives the expression's default stagger.</summary>
    public string StaggerAmount { get; init; } = "";

    /// <summary>
    /// Left unset this is Seconds, the zero value of the enum.
    /// </summary>
    public CronDurationUnit StaggerUnit { get; init; }
    public bool ActiveHoursEnabled { get; init; }
    /// <summary>
    /// Both defaults pass the `HourMinute` pattern, so turning active hours on does not raise a
    /// validation error by itself.
    /// </summary>
    public string ActiveHoursStart { get; init; } = "09:00";
    public string ActiveHoursEnd { get; init; } = "17:00";

    /// <summary>Empty preserves the job timezone or local inheritance.</summary>
    public string ActiveHoursTimezone { get; init; } = "";

    public bool IdleOnly { get; init; }
    /// <summary>
    /// When set, `Validate` requires a non-blank script, a schedule of Every, Cron or Stream, and a
    /// payload that is not Script. An Every interval must also be at least
    /// `CronProtocol.TriggerMinIntervalMs`.
    /// </summary>
    public bool TriggerEnabled { get; init; }
    public string TriggerScript { get; init; } = "";
    public bool TriggerOnce { get; init; }

    /// <summary>Editable for new and preserved user-editable agent-turn jobs.</summary>
    public string SessionTarget { get; init; } = "isolated";

    /// <summary>Editable for new and preserved user-editable agent-turn jobs.</summary>
    public string WakeMode { get; init; } = DefaultWakeMode;

    /// <summary>System Event is added for a new main-session job; agent turn for a new isolated job.</summary>
    public CronPayloadKind PayloadKind { get; init; } = CronPayloadKind.AgentTurn;

    /// <summary>
    /// Copied from the saved payload's `IsReadOnly`. While set, payload text is not required and an
    /// update leaves a read-only saved payload out of the definition.
    /// </summary>
    public bool PayloadLocked { get; init; }
    public string PayloadText { get; init; } = "";
    public string PayloadModel { get; init; } = "";
    public string PayloadThinking { get; init; } = "";
    public bool PayloadLightContext { get; init; }
    public bool PayloadIncludeReasoning { get; init; }
    public bool PayloadSkipIfScratchEmpty { get; init; }
    /// <summary>
    /// Kept as text. Blank means no timeout. Otherwise it must parse as a finite, non-negative
    /// invariant-culture number, so "NaN" and "-1" fail.
    /// </summary>
    public string TimeoutSeconds { get; init; } = "";
    /// <summary>
    /// `FromJob` sets this to "" when the saved job has no delivery or uses a mode other than none,
    /// announce or webhook. `BuildDelivery` then returns null and no delivery is written.
    /// </summary>
    public string DeliveryMode { get; init; } = "none";
    /// <summary>
    /// When true, an empty `DeliveryMode` is accepted and means the saved delivery stays as it is.
    /// When false, an empty mode is a validation error.
    /// </summary>
    public bool KeepSavedDelivery { get; init; }
    public string DeliveryChannel { get; init; } = "last";
    public string DeliveryTo { get; init; } = "";
    /// <summary>
    /// Holds the saved webhook URL only when the job was loaded with webhook delivery. While
    /// `DeliveryTo` still equals it, the URL may stay http; any other value must be https.
    /// </summary>
    public string? SavedWebhookTo { get; init => field = value; }
    public string DeliveryAccountId { get; init; } = "";
    public bool DeliveryBestEffort { get; init; }
    /// <summary>
    /// Null means no thread. `WithStaleThreadCleared` drops an unchanged thread when the
    /// destination moves. `BuildDelivery` never sends a thread for an owner target.
    /// </summary>
    public string? DeliveryThreadId { get; init => field = value; }

    /// <summary>Owner is reserved for a legacy cron:owner job; empty is the ordinary current target.</summary>
    public string DeliveryTarget { get; init; } = "";

    public string DeliveryDirectPolicy { get; init; } = "";
    /// <summary>
    /// Both destinations are opaque JSON. They are only copied between the saved job and the
    /// definition, and the completion destination is written only in announce mode.
    /// </summary>
    public JsonElement? DeliveryCompletionDestination { get; init; }
    public JsonElement? DeliveryFailureDestination { get; init; }
    /// <summary>
    /// `FromJob` sets Disabled when the saved alert is disabled, Custom when an enabled alert
    /// exists, and NotifyOnFailure when there is no alert.
    /// </summary>
    public CronFailureAlertMode FailureAlertMode { get; init; }
    public string FailureAlertAfter { get; init; } = "";
    /// <summary>
    /// Seconds as text. `CronDurations.MsToSecondsText` produces it from saved milliseconds, and
    /// `CronDurations.ParseCooldownMs` reads it back.
    /// </summary>
    public string FailureAlertCooldownSeconds { get; init; } = "";
    public string FailureAlertChannel { get; init; } = "last";
    public string FailureAlertTo { get; init; } = "";
    public string FailureAlertDeliveryMode { get; init; } = "";
    public string FailureAlertAccountId { get; init; } = "";

    /// <summary>
    /// A null agent id becomes "", so the trimming and length checks later never see null.
    /// </summary>
    public static CronJobForm CreateDefault(string agentId) => new() { AgentId = agentId ?? "" };

    /// <summary>
    /// A system event defaults to the main session and every other payload kind to an isolated one.
    /// `FromJob` and `BuildDefinition` both use this to find a job's effective target when it has
    /// none saved.
    /// </summary>
    private static string DefaultSessionTarget(CronPayloadKind kind) =>
        kind != CronPayloadKind.SystemEvent ? "isolated" : "main";

    /// <summary>
    /// Maps a saved job onto form fields. Agent-turn-only settings such as model, thinking and
    /// timeout are read only from an agent-turn payload. Delivery target and direct policy are read
    /// only for non-webhook delivery. Custom alert fields are read only from an enabled alert.
    /// </summary>
    public static CronJobForm FromJob(CronJob job)
    {
        var payload = job.Payload;
        var payloadEdit = payload.Kind == CronPayloadKind.AgentTurn ? payload : null;
        var delivery = job.Delivery;
        var failure = job.FailureAlert is { Disabled: false } alert ? alert : null;
        // `DeleteAfterRun` falls back to true only for an At schedule, because `==` binds tighter
        // than `??`. `FailureAlertMode` checks Disabled before the presence of an alert, so a
        // disabled saved alert is never shown as Custom.
        var form = new CronJobForm
        {
            Name = job.Name,
            Description = job.Description ?? "",
            AgentId = job.AgentId ?? "",
            SessionKey = job.SessionKey ?? "",
            Enabled = job.Enabled,
            DeleteAfterRun = job.DeleteAfterRun ?? job.Schedule.Kind == CronScheduleKind.At,
            ScheduleKind = job.Schedule.Kind,
            ActiveHoursEnabled = job.ActiveHours is not null,
            ActiveHoursStart = job.ActiveHours?.Start ?? "09:00",
            ActiveHoursEnd = job.ActiveHours?.End ?? "17:00",
            ActiveHoursTimezone = job.ActiveHours?.Timezone ?? "",
            IdleOnly = job.IdleOnly ?? false,
            PayloadSkipIfScratchEmpty = payloadEdit?.SkipIfScratchEmpty ?? false,
            DeliveryTarget = delivery is not null && delivery.Mode != "webhook"
                ? delivery.Target ?? "" : "",
            SavedWebhookTo = delivery is not null && delivery.Mode == "webhook" ? delivery.To : null,
            DeliveryDirectPolicy = delivery is not null && delivery.Mode != "webhook"
                ? delivery.DirectPolicy ?? "" : "",
            TriggerEnabled = job.Trigger is not null,
            TriggerScript = job.Trigger?.Script ?? "",
            TriggerOnce = job.Trigger?.Once ?? false,
            SessionTarget = job.SessionTarget ?? DefaultSessionTarget(payload.Kind),
            WakeMode = job.WakeMode ?? DefaultWakeMode,
            PayloadKind = payload.Kind,
            PayloadLocked = payload.IsReadOnly,
            PayloadText = payload.Text,
            PayloadModel = payloadEdit?.Model ?? "",
            PayloadThinking = payloadEdit?.Thinking ?? "",
            PayloadLightContext = payloadEdit?.LightContext ?? false,
            PayloadIncludeReasoning = payloadEdit?.IncludeReasoning ?? false,
            TimeoutSeconds = payloadEdit?.TimeoutSeconds?.ToString(CultureInfo.InvariantCulture) ?? "",
            DeliveryMode = delivery is null
                ? ""
                : IsCanonicalDeliveryMode(delivery.Mode) ? delivery.Mode : "",
            KeepSavedDelivery = delivery is null || !IsCanonicalDeliveryMode(delivery.Mode),
            DeliveryChannel = delivery?.Channel ?? "last",
            DeliveryTo = delivery?.To ?? "",
            DeliveryAccountId = delivery?.AccountId ?? "",
            DeliveryBestEffort = delivery?.BestEffort ?? false,
            DeliveryThreadId = delivery?.ThreadId,
            DeliveryCompletionDestination = delivery?.Mode == "announce"
                ? delivery.CompletionDestination : null,
            DeliveryFailureDestination = delivery?.FailureDestination,
            FailureAlertMode = job.FailureAlert?.Disabled == true
                ? CronFailureAlertMode.Disabled
                : failure is not null ? CronFailureAlertMode.Custom : CronFailureAlertMode.NotifyOnFailure,
            FailureAlertAfter = failure?.After?.ToString(CultureInfo.InvariantCulture) ?? "",
            FailureAlertCooldownSeconds = failure?.CooldownMs is { } cooldown
                ? CronDurations.MsToSecondsText(cooldown) : "",
            FailureAlertChannel = failure?.Channel ?? "last",
            FailureAlertTo = failure?.To ?? "",
            FailureAlertDeliveryMode = failure?.Mode ?? "",
            FailureAlertAccountId = failure?.AccountId ?? "",
        };

        // Only these three kinds fill schedule-specific fields. Every other kind keeps the
        // defaults, and `BuildDefinition` avoids rewriting such a schedule when it is unchanged.
        switch (job.Schedule.Kind)
        {
            case CronScheduleKind.At:
                form = form with { ScheduleAt = TryParseAt(job.Schedule.At) };
                break;
            // An interval with no saved `EveryMs` skips this case and keeps the default 30
            // minutes.
            case CronScheduleKind.Every when job.Schedule.EveryMs is { } everyMs:
                var (amount, unit) = CronDurations.Split(everyMs);
                form = form with { EveryAmount = amount, EveryUnit = unit };
                break;
            case CronScheduleKind.Cron:
                var (exact, staggerAmount, staggerUnit) = CronDurations.SplitStagger(job.Schedule.StaggerMs);
                form = form with
                {
                    CronExpr = job.Schedule.Expr ?? "",
                    CronTz = job.Schedule.Tz ?? "",
                    ScheduleExact = exact,
                    StaggerAmount = staggerAmount,
                    StaggerUnit = staggerUnit,
                };
                break;
        }

        // Runs without `sessionTargetChanged`. A saved system event with a non-main target is
        // therefore shown with the target snapped to "main", and its payload kind is kept.
        return form.Normalize();
    }

    /// <summary>
    /// The copy starts from `FromJob` but is treated as a new job. `SavedWebhookTo` is cleared, so
    /// a copied webhook URL must be https. A saved delivery in a non-canonical mode no longer
    /// counts as kept, so the user has to pick a mode.
    /// </summary>
    public static CronJobForm FromClone(CronJob job, string copyName)
    {
        var clone = FromJob(job) with
        {
            Name = copyName,
            KeepSavedDelivery = job.Delivery is null,
            SavedWebhookTo = null,
        };
        // An editable payload already carries content that can be submitted, so the copy is
        // returned without renormalizing.
        if (!clone.PayloadLocked)
        {
            return clone;
        }

        // A copy must always submit explicit editable content (never a skipped payload).
        return (clone with { PayloadLocked = false, PayloadKind = CronPayloadKind.AgentTurn, PayloadText = "" })
            .Normalize();
    }

    /// <summary>
    /// Applies three rules in order. An editable agent turn aimed at "main" becomes a system event.
    /// An editable system event off "main" either becomes an agent turn, when
    /// `sessionTargetChanged` is true, or pulls the target back to "main". Announce delivery falls
    /// back to "none" wherever `SupportsAnnounce` would be false. The third rule runs last so it
    /// sees the payload kind settled by the first two.
    /// </summary>
    public CronJobForm Normalize(bool sessionTargetChanged = false)
    {
        var result = this;

        if (!result.PayloadLocked
            && result.PayloadKind == CronPayloadKind.AgentTurn
            && result.SessionTarget == "main")
        {
            result = result with { PayloadKind = CronPayloadKind.SystemEvent };
        }

        // Example: the user switches the target from "main" to "isolated" while the payload is a
        // system event. With `sessionTargetChanged` true the payload becomes an agent turn. With
        // the default false the target is reset to "main".
        if (!result.PayloadLocked && result.PayloadKind == CronPayloadKind.SystemEvent && result.SessionTarget != "main")
        {
            result = sessionTargetChanged
                ? result with { PayloadKind = CronPayloadKind.AgentTurn }
                : result with { SessionTarget = "main" };
        }

        // This condition is the exact negation of `SupportsAnnounce`, so after normalizing,
        // announce survives only where the picker would offer it.
        if (result.DeliveryMode == "announce"
            && result.PayloadKind != CronPayloadKind.AgentTurn
            && (result.SessionTarget == "main" || !result.PayloadLocked))
        {
            result = result with { DeliveryMode = "none" };
        }

        return result;
    }

    /// <summary>Clears a hidden thread carried from one delivery destination to another.</summary>
    public CronJobForm WithStaleThreadCleared(CronJobForm next)
    {
        // Agent ids are compared trimmed, like channel, account and recipient. Mode and target are
        // compared exactly.
        static string Agent(CronJobForm f) => f.AgentId.Trim();
        // Call it on the current form with the proposed next form. The thread is dropped only when
        // some destination field changed and the thread id did not, so a thread the user picked
        // for the new destination is kept.
        return (next.DeliveryMode != DeliveryMode
            || next.DeliveryTarget != DeliveryTarget
            || next.DeliveryChannel.Trim() != DeliveryChannel.Trim()
            || next.DeliveryAccountId.Trim() != DeliveryAccountId.Trim()
            || next.DeliveryTo.Trim() != DeliveryTo.Trim()
            || Agent(next) != Agent(this))
            && next.DeliveryThreadId == DeliveryThreadId
            ? next with { DeliveryThreadId = null }
            : next;
    }

    /// <summary>
    /// Returning `this` on an unchanged kind keeps the missing-time and missing-day flags, which a
    /// real switch resets.
    /// </summary>
    public CronJobForm WithScheduleKind(CronScheduleKind kind)
    {
        if (kind == ScheduleKind)
        {
            return this;
        }

        var result = this with { ScheduleKind = kind, ScheduleTimeMissing = false, ScheduleDayMissing = false };

        if (kind == CronScheduleKind.At)
        {
            // Entering At turns on delete-after-run. An existing selected instant is kept;
            // otherwise it defaults to the next whole hour.
            result = result with { DeleteAfterRun = true, ScheduleAt = ScheduleAt ?? NextWholeHour(DateTimeOffset.Now) };
        }
        else if (ScheduleKind == CronScheduleKind.At)
        {
            // Leaving At turns delete-after-run off. Switching between two other kinds leaves it
            // untouched.
            result = result with { DeleteAfterRun = false };
        }

        return result;
    }

    /// <summary>
    /// Announce is offered for agent-turn payloads, and for locked payloads that do not target the
    /// main session.
    /// </summary>
    public bool SupportsAnnounce =>
        PayloadKind == CronPayloadKind.AgentTurn || (SessionTarget != "main" && PayloadLocked);

    /// <summary>
    /// Returns an empty map when the form is valid. Each field keeps one error, and a later check
    /// for the same key replaces an earlier one. For example, blank editable text overwrites the
    /// event-needs-agent-turn error on `PayloadText`.
    /// </summary>
    public IReadOnlyDictionary<CronFormField, CronFormError> Validate()
    {
        var errors = new Dictionary<CronFormField, CronFormError>();

        if (string.IsNullOrWhiteSpace(Name))
        {
            errors[CronFormField.Name] = CronFormError.NameRequired;
        }

        if (ScheduleKind == CronScheduleKind.Event && PayloadKind != CronPayloadKind.AgentTurn)
        {
            errors[CronFormField.PayloadText] = CronFormError.EventAgentTurnRequired;
        }

        // Only the active schedule kind's fields are checked, so stale values from an abandoned
        // kind never block saving.
        if (ScheduleKind == CronScheduleKind.At)
        {
            if (ScheduleAt is null)
            {
                errors[CronFormField.ScheduleAt] = CronFormError.ScheduleAtInvalid;
            }

            if (ScheduleTimeMissing)
            {
                errors[CronFormField.ScheduleTime] = CronFormError.TimeRequired;
            }
        }
        else if (ScheduleKind == CronScheduleKind.Every)
        {
            var everyMs = CronDurations.ParseMs(EveryAmount, EveryUnit);
            if (everyMs is null)
            {
                errors[CronFormField.EveryAmount] = CronFormError.EveryAmountInvalid;
            }
            else if (TriggerEnabled && everyMs.Value < CronProtocol.TriggerMinIntervalMs)
            {
                errors[CronFormField.EveryAmount] = CronFormError.TriggerIntervalTooShort;
            }
        }
        else if (ScheduleKind == CronScheduleKind.Cron)
        {
            if (ScheduleTimeMissing)
            {
                errors[CronFormField.ScheduleTime] = CronFormError.TimeRequired;
            }

            if (ScheduleDayMissing)
            {
                errors[CronFormField.ScheduleDay] = CronFormError.WeekdayRequired;
            }

            if (string.IsNullOrWhiteSpace(CronExpr))
            {
                errors[CronFormField.CronExpr] = CronFormError.CronExprRequired;
            }

            if (!IsValidTimezone(CronTz, allowAliases: false))
            {
                errors[CronFormField.CronTz] = CronFormError.TimezoneInvalid;
            }

            // Exact timing and blank stagger text both skip the check. Blank text lets
            // `BuildSchedule` derive the expression's default stagger.
            if (!ScheduleExact && StaggerAmount.Trim().Length > 0)
            {
                var staggerMs = ParseStagger(StaggerAmount, StaggerUnit);
                if (staggerMs is null)
                {
                    errors[CronFormField.StaggerAmount] = CronFormError.StaggerAmountInvalid;
                }
            }
        }

        if (TriggerEnabled)
        {
            // The three trigger errors share a key and are exclusive. A script payload wins, then
            // an unsupported schedule, then missing script text.
            if (PayloadKind == CronPayloadKind.Script)
            {
                errors[CronFormField.TriggerScript] = CronFormError.TriggerScriptPayloadUnsupported;
            }
            else if (ScheduleKind is not (CronScheduleKind.Every or CronScheduleKind.Cron or CronScheduleKind.Stream))
            {
                errors[CronFormField.TriggerScript] = CronFormError.TriggerScheduleUnsupported;
            }
            else if (string.IsNullOrWhiteSpace(TriggerScript))
            {
                errors[CronFormField.TriggerScript] = CronFormError.TriggerScriptRequired;
            }
        }

        if (!PayloadLocked && string.IsNullOrWhiteSpace(PayloadText))
        {
            errors[CronFormField.PayloadText] =
                PayloadKind == CronPayloadKind.SystemEvent ? CronFormError.SystemEventTextRequired : CronFormError.AgentTurnTextRequired;
        }

        if (!PayloadLocked && PayloadKind == CronPayloadKind.AgentTurn && TimeoutSeconds.Trim().Length > 0)
        {
            if (!double.TryParse(TimeoutSeconds.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                || !double.IsFinite(seconds)
                || seconds < 0)
            {
                errors[CronFormField.TimeoutSeconds] = CronFormError.TimeoutInvalid;
            }
        }

        if (string.IsNullOrEmpty(DeliveryMode) && !KeepSavedDelivery)
        {
            errors[CronFormField.DeliveryMode] = CronFormError.DeliveryModeRequired;
        }

        if (ActiveHoursEnabled)
        {
            if (!HourMinute.IsMatch(ActiveHoursStart))
            {
                errors[CronFormField.ActiveHoursStart] = CronFormError.ActiveHoursTimeInvalid;
            }

            // "24:00" is accepted only as the end time, so a window can run to the end of the day.
            if (!HourMinute.IsMatch(ActiveHoursEnd) && ActiveHoursEnd != "24:00")
            {
                errors[CronFormField.ActiveHoursEnd] = CronFormError.ActiveHoursTimeInvalid;
            }

            // Active hours accept the aliases "local" and "user" as well as blank. The cron
            // timezone accepts only blank or a system time zone id.
            if (!IsValidTimezone(ActiveHoursTimezone, allowAliases: true))
            {
                errors[CronFormField.ActiveHoursTimezone] = CronFormError.ActiveHoursTimezoneInvalid;
            }
        }

        // https is required whenever `DeliveryTo` differs from the saved webhook URL. A new form
        // has no saved URL, so any webhook it enters must be https.
        if (DeliveryMode == "webhook"
            && ValidateWebhookUrl(
                    DeliveryTo,
                    !string.Equals(SavedWebhookTo, DeliveryTo, StringComparison.Ordinal)) is { } webhookError)
        {
            errors[CronFormField.DeliveryTo] = webhookError;
        }

        if (FailureAlertMode == CronFailureAlertMode.Custom)
        {
            var after = FailureAlertAfter.Trim();
            // Blank inherits the default. Otherwise the value must be a finite number of at least
            // 1, so "0.5" fails while "2.7" passes and is later floored to 2.
            if (after.Length > 0
                && (!double.TryParse(after, NumberStyles.Float, CultureInfo.InvariantCulture, out var failures)
                    || !double.IsFinite(failures)
                    || failures < 1))
            {
                errors[CronFormField.FailureAlertAfter] = CronFormError.FailureAlertAfterInvalid;
            }

            var cooldown = FailureAlertCooldownSeconds.Trim();
            if (cooldown.Length > 0 && CronDurations.ParseCooldownMs(cooldown) is null)
            {
                errors[CronFormField.FailureAlertCooldown] = CronFormError.FailureAlertCooldownInvalid;
            }
        }

        return errors;
    }

    /// <summary>
    /// Validate, keyed by the native editor's fields. Timing settings the editor has no control
    /// for, and a schedule it cannot write, report TimingWebManaged; a changed web-managed delivery
    /// reports DeliveryWebManaged.
    /// </summary>
    public IReadOnlyDictionary<CronFormField, CronFormError> ValidateForNative(CronJob? editing, CronJob? cloneSource)
    {
        // Moves `Validate` errors onto the native editor's fields. Several source fields can
        // collapse onto `Timing`, and the last one written wins, though all of them carry the same
        // error.
        var errors = new Dictionary<CronFormField, CronFormError>();
        foreach (var (field, error) in Validate())
        {
            switch (field)
            {
                case CronFormField.PayloadText:
                    errors[CronFormField.Prompt] = error;
                    break;
                case CronFormField.ScheduleAt:
                    errors[CronFormField.RunDate] = CronFormError.DateRequired;
                    break;
                case CronFormField.ScheduleTime:
                    errors[CronFormField.RunTime] = error;
                    break;
                case CronFormField.ScheduleDay:
                    errors[CronFormField.CalendarDay] = CronFormError.DayRequired;
                    break;
                case CronFormField.CronExpr:
                    errors[CronFormField.Kind] = error;
                    break;
                case CronFormField.StaggerAmount or CronFormField.ActiveHoursStart or CronFormField.ActiveHoursEnd
                    or CronFormField.ActiveHoursTimezone or CronFormField.TriggerScript:
                    errors[CronFormField.Timing] = CronFormError.TimingWebManaged;
                    break;
                default:
                    errors[field] = error;
                    break;
            }
        }

        var original = editing ?? cloneSource;
        // A schedule kind outside At, Every and Cron is acceptable only when it matches the saved
        // or cloned job. A new form with such a kind has no original to match, so it always
        // reports this error.
        if (ScheduleKind is not (CronScheduleKind.At or CronScheduleKind.Every or CronScheduleKind.Cron)
            && original?.Schedule.Kind != ScheduleKind)
        {
            errors[CronFormField.Timing] = CronFormError.TimingWebManaged;
        }

        // Delivery with a web-managed target may be kept but not changed here.
        // `PreservesSavedDelivery` compares against the form `FromJob` would produce from the
        // saved job.
        if (editing is not null && HasWebManagedDelivery(editing) && !PreservesSavedDelivery(editing))
        {
            errors[CronFormField.DeliveryMode] = CronFormError.DeliveryWebManaged;
        }

        return errors;
    }

    /// <summary>
    /// Returns null when the URL is usable. Checks run in order: blank, missing http or https
    /// scheme with any letter case, https when required, then a parse as an absolute URI with no
    /// user info and a non-empty host without '%'.
    /// </summary>
    public static CronFormError? ValidateWebhookUrl(string? value, bool requireHttps = false)
    {
        var url = (value ?? "").Trim();
        if (url.Length == 0)
        {
            return CronFormError.WebhookUrlRequired;
        }

        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return CronFormError.WebhookUrlInvalid;
        }

        if (requireHttps && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return CronFormError.WebhookUrlInvalid;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.UserInfo.Length > 0
            || uri.Host.Contains('%')
            || uri.Host.Length == 0)
        {
            return CronFormError.WebhookUrlInvalid;
        }

        return null;
    }

    /// <summary>
    /// Blank means inherit and is always valid. Other ids are resolved with
    /// `TimeZoneInfo.TryFindSystemTimeZoneById`, so the result depends on the time zone data on the
    /// host.
    /// </summary>
    public static bool IsValidTimezone(string? value, bool allowAliases)
    {
        var timezone = (value ?? "").Trim();
        if (timezone.Length == 0 || (allowAliases && (timezone == "local" || timezone == "user")))
        {
            return true;
        }

        return TimeZoneInfo.TryFindSystemTimeZoneById(timezone, out _);
    }

    /// <summary>
    /// True when either the form or the saved job has a delivery target, such as "owner".
    /// </summary>
    public bool HasWebManagedDelivery(CronJob? source = null)
        => !string.IsNullOrEmpty(DeliveryTarget) || !string.IsNullOrEmpty(source?.Delivery?.Target);

    private bool PreservesSavedDelivery(CronJob editing)
    {
        // Rebuilding the saved job through `FromJob` lets the comparison use the same defaults as
        // the form, such as "last" for a missing channel. Two missing destinations count as equal.
        var saved = FromJob(editing);
        return DeliveryMode == saved.DeliveryMode
            && DeliveryTarget == saved.DeliveryTarget
            && DeliveryChannel == saved.DeliveryChannel
            && DeliveryTo == saved.DeliveryTo
            && DeliveryAccountId == saved.DeliveryAccountId
            && DeliveryThreadId == saved.DeliveryThreadId
            && DeliveryBestEffort == saved.DeliveryBestEffort
            && DeliveryDirectPolicy == saved.DeliveryDirectPolicy
            && DeliveryCompletionDestination.Equals(saved.DeliveryCompletionDestination)
            && DeliveryFailureDestination.Equals(saved.DeliveryFailureDestination);
    }

    /// <summary>
    /// Pass `editing` for an update, or `cloneSource` for a copy. In update mode most sections are
    /// written only when they differ from the saved job, and a JSON null clears a saved value. For
    /// a create or clone, sections are written whenever the form has a value. Name, description and
    /// enabled are always written.
    /// </summary>
    public JsonObject BuildDefinition(CronJob? editing = null, CronJob? cloneSource = null)
    {
        var normalized = Normalize();
        var original = editing ?? cloneSource;
        var update = editing is not null;
        var definition = new JsonObject
        {
            ["name"] = normalized.Name.Trim(),
            ["description"] = normalized.Description.Trim(),
        };

        var agentId = normalized.AgentId.Trim();
        if (agentId.Length > 0)
        {
            definition["agentId"] = agentId;
        }

        var sessionKey = normalized.SessionKey.Trim();
        if (sessionKey.Length > 0)
        {
            definition["sessionKey"] = sessionKey;
        }
        else if (!string.IsNullOrEmpty(editing?.SessionKey))
        {
            definition["sessionKey"] = null;
        }

        definition["enabled"] = normalized.Enabled;
        // Delete-after-run is sent only for one-shot kinds, At and OnExit, even when the form
        // holds a value for other kinds.
        if (normalized.ScheduleKind is CronScheduleKind.At or CronScheduleKind.OnExit)
        {
            definition["deleteAfterRun"] = normalized.DeleteAfterRun;
        }

        // On update the target is compared with the saved job's effective target, so a saved null
        // that defaults to the same value is not rewritten.
        if (!update || normalized.SessionTarget != (editing!.SessionTarget ?? DefaultSessionTarget(editing.Payload.Kind)))
        {
            definition["sessionTarget"] = normalized.SessionTarget;
        }

        if (!update || normalized.WakeMode != (editing!.WakeMode ?? DefaultWakeMode))
        {
            definition["wakeMode"] = normalized.WakeMode;
        }

        var triggerScript = normalized.TriggerScript.Trim();
        if (normalized.TriggerEnabled)
        {
            var savedTrigger = editing?.Trigger;
            // An unchanged enabled trigger is omitted on update. A create or clone always sends
            // it, because there is no saved trigger to compare.
            if (savedTrigger is null || savedTrigger.Script != triggerScript || savedTrigger.Once != normalized.TriggerOnce)
            {
                definition["trigger"] = new JsonObject { ["script"] = triggerScript, ["once"] = normalized.TriggerOnce };
            }
        }
        else if (editing?.Trigger is not null)
        {
            definition["trigger"] = null;
        }

        var activeHours = normalized.ActiveHoursEnabled
            ? new CronActiveHours(
                normalized.ActiveHoursStart,
                normalized.ActiveHoursEnd,
                normalized.ActiveHoursTimezone.Trim().Length > 0 ? normalized.ActiveHoursTimezone.Trim() : null)
            : null;
        if (activeHours is not null)
        {
            // A blank timezone is stored as null in the compared value and left out of the JSON,
            // so the job inherits its timezone.
            if (!update || activeHours != editing!.ActiveHours)
            {
                JsonObject activeCfg = new()
                {
                    ["start"] = normalized.ActiveHoursStart,
                    ["end"] = normalized.ActiveHoursEnd,
                };
                if (normalized.ActiveHoursTimezone.Trim().Length > 0)
                {
                    activeCfg["timezone"] = normalized.ActiveHoursTimezone.Trim();
                }

                definition["activeHours"] = activeCfg;
            }
        }
        else if (editing?.ActiveHours is not null)
        {
            definition["activeHours"] = null;
        }

        // A create writes idleOnly only when true. An update writes it when it differs from the
        // saved value, with a missing saved value counting as false.
        if (!update ? normalized.IdleOnly : normalized.IdleOnly != (editing!.IdleOnly ?? false))
        {
            definition["idleOnly"] = normalized.IdleOnly;
        }

        // Delivery is skipped only when an update keeps a web-managed delivery unchanged.
        // `BuildDelivery` can still return null when the mode is empty.
        if (editing is null || !normalized.HasWebManagedDelivery(editing) || !normalized.PreservesSavedDelivery(editing))
        {
            var delivery = normalized.BuildDelivery(editing);
            if (delivery is not null)
            {
                definition["delivery"] = delivery;
            }
        }

        // The alert is compared with the saved or cloned job, but clearing saved values happens
        // only on update.
        var (includeFailure, failureNode) = normalized.BuildFailureAlert(original?.FailureAlert, update);
        if (includeFailure)
        {
            definition["failureAlert"] = failureNode;
        }

        JsonNode? schedule = null;
        // An unchanged schedule is left out of an update so the saved one stays. A clone copies
        // the saved raw schedule, which keeps kinds the form cannot build.
        if (original is not null && normalized.HasUnchangedSchedule(original))
        {
            schedule = update ? null : ToNode(original.Schedule.Raw);
        }
        else
        {
            // `previous` is only the edited job's schedule. A clone has no saved stagger to
            // preserve here.
            schedule = normalized.BuildSchedule(editing?.Schedule);
        }
        if (schedule is not null)
        {
            definition["schedule"] = schedule;
        }

        // Pacing is touched only when the saved job had it. A clone copies it for every or cron
        // schedules. An update keeps it by omission, unless a schedule of another kind is being
        // written, in which case it is cleared.
        if (original?.Pacing is { } preservedPacing)
        {
            var scheduleKind = schedule?["kind"]?.GetValue<string>();
            if (scheduleKind is "every" or "cron")
            {
                if (!update)
                {
                    definition["pacing"] = ToNode(preservedPacing);
                }
            }
            else if (update && schedule is not null)
            {
                definition["pacing"] = null;
            }
        }

        // The payload is left out only when an update keeps a read-only saved payload locked.
        // Every other case rebuilds it through `BuildPayload`.
        if (!update || !normalized.PayloadLocked || !editing!.Payload.IsReadOnly)
        {
            definition["payload"] = normalized.BuildPayload(original?.Payload, update);
        }

        return definition;
    }

    /// <summary>
    /// Kinds without a case here are treated as unchanged whenever the kind matches. At times match
    /// to the minute and need both sides present. Cron stagger is compared after splitting the
    /// saved value the same way `FromJob` does.
    /// </summary>
    public bool HasUnchangedSchedule(CronJob job)
    {
        var schedule = job.Schedule;
        if (ScheduleKind != schedule.Kind)
        {
            return false;
        }

        switch (schedule.Kind)
        {
            case CronScheduleKind.At:
                return ScheduleAt is { } selected && TryParseAt(schedule.At) is { } saved
                    && TruncateToMinute(selected) == TruncateToMinute(saved);
            case CronScheduleKind.Every:
                // An interval amount that fails to parse gives null and so differs from a saved
                // `EveryMs`.
                var everyMs = CronDurations.ParseMs(EveryAmount, EveryUnit);
                return everyMs == schedule.EveryMs;
            case CronScheduleKind.Cron:
                var (exact, amount, unit) = CronDurations.SplitStagger(schedule.StaggerMs);
                return CronExpr.Trim() == schedule.Expr
                    && CronTz.Trim() == (schedule.Tz ?? "")
                    && ScheduleExact == exact
                    && StaggerAmount.Trim() == amount
                    && StaggerUnit == unit;
        }

        return true;
    }

    /// <summary>
    /// Throws `FormatException` for input `Validate` would have flagged, and returns null for kinds
    /// the form cannot build. `previous` matters only for cron stagger.
    /// </summary>
    public JsonObject? BuildSchedule(CronSchedule? previous = null)
    {
        switch (ScheduleKind)
        {
            case CronScheduleKind.At:
                if (ScheduleAt is not { } at)
                {
                    throw new FormatException("Run time is required.");
                }

                JsonObject absoluteSchedule = new() { ["kind"] = "at" };
                // Seconds are dropped, and the instant is sent in UTC with a millisecond fraction
                // and a trailing Z. For example, 09:30 local at offset +02:00 becomes
                // 07:30:00.000Z.
                absoluteSchedule["at"] = TruncateToMinute(at).ToUniversalTime().ToString(
                    "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
                return absoluteSchedule;
            case CronScheduleKind.Every:
                if (CronDurations.ParseMs(EveryAmount, EveryUnit) is not { } everyMs)
                {
                    throw new FormatException("Invalid interval amount.");
                }

                JsonObject everySchedule = new() { ["kind"] = "every" };
                everySchedule["everyMs"] = everyMs;
                return everySchedule;
            case CronScheduleKind.Cron:
                var expr = CronExpr.Trim();
                if (expr.Length == 0)
                {
                    throw new FormatException("Cron expression required.");
                }

                long? staggerBody;
                // Exact timing sends a stagger of 0.
                if (ScheduleExact)
                {
                    staggerBody = 0;
                }
                else if (StaggerAmount.Trim().Length == 0)
                {
                    // A hidden value is preserved only when untouched. Editing text back to
                    // empty derives this expression's runtime default; changing the
                    // expression without a selected stagger has no hidden value to preserve.
                    var preserveHidden = previous is { Kind: CronScheduleKind.Cron }
                        && previous.StaggerMs is not null
                        && previous.Expr == expr;
                    // A default derived from the expression wins. Without one, 0 is sent when the
                    // saved cron job had a stagger and the expression is unchanged; otherwise
                    // `staggerMs` is left out.
                    staggerBody = CronDurations.DefaultStaggerMs(expr)
                        ?? (preserveHidden ? 0 : null);
                }
                else
                {
                    // Typed text goes through `ParseStagger`, so notations such as "1e3" are
                    // normalized before `CronDurations.ParseMs` sees them.
                    staggerBody = ParseStagger(StaggerAmount, StaggerUnit) ?? throw new FormatException("Invalid stagger amount.");
                }

                JsonObject cronSchedule = new() { ["kind"] = "cron", ["expr"] = expr };
                if (CronTz.Trim().Length > 0)
                {
                    cronSchedule["tz"] = CronTz.Trim();
                }

                if (staggerBody is not null)
                {
                    cronSchedule["staggerMs"] = staggerBody;
                }

                return cronSchedule;
        }

        return null;
    }

    /// <summary>
    /// A system event writes "text" and an agent turn writes "message". Tool allow-lists and
    /// fallbacks are copied only when not updating, which applies to clones. An update leaves them
    /// out so the saved values stay.
    /// </summary>
    private JsonObject BuildPayload(CronPayload? source, bool isUpdate)
    {
        var preservedTools = isUpdate ? null : source?.ToolsAllow;

        if (PayloadKind == CronPayloadKind.SystemEvent)
        {
            JsonObject payload = new()
            {
                ["kind"] = "systemEvent",
                ["text"] = PayloadText.Trim(),
            };
            if (preservedTools is not null)
            {
                payload["toolsAllow"] = ToArray(preservedTools);
            }

            return payload;
        }

        if (PayloadKind != CronPayloadKind.AgentTurn)
        {
            throw new InvalidOperationException("Command and script payloads are read-only.");
        }

        // Saved agent-turn settings are used only when the saved payload is itself an agent turn.
        // This decides which blank fields need an explicit clear.
        var agentSource = source?.Kind == CronPayloadKind.AgentTurn ? source : null;
        JsonObject agentPayload = new()
        {
            ["kind"] = "agentTurn",
            ["message"] = PayloadText.Trim(),
        };
        // Blank model or thinking values are cleared only on update, and only where the saved
        // payload had them.
        SetOrClear(agentPayload, "model", PayloadModel, isUpdate && agentSource?.Model is not null);
        SetOrClear(agentPayload, "thinking", PayloadThinking, isUpdate && agentSource?.Thinking is not null);

        var timeout = TimeoutSeconds.Trim();
        // Invalid timeout text, which `Validate` would reject, is treated like blank, and so on
        // update a saved timeout is cleared.
        if (timeout.Length > 0 && double.TryParse(timeout, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && double.IsFinite(seconds) && seconds >= 0)
        {
            agentPayload["timeoutSeconds"] = seconds;
        }
        else if (isUpdate && agentSource?.TimeoutSeconds is not null)
        {
            agentPayload["timeoutSeconds"] = null;
        }

        // The flag is written when it is on, or when the saved payload had a value, so turning it
        // off overwrites a saved true. `skipIfScratchEmpty` and `includeReasoning` follow the same
        // rule below.
        if (PayloadLightContext || agentSource?.LightContext is not null)
        {
            agentPayload["lightContext"] = PayloadLightContext;
        }

        if (PayloadSkipIfScratchEmpty || agentSource?.SkipIfScratchEmpty is not null)
        {
            agentPayload["skipIfScratchEmpty"] = PayloadSkipIfScratchEmpty;
        }

        if (preservedTools is not null)
        {
            agentPayload["toolsAllow"] = ToArray(preservedTools);
        }

        if (!isUpdate && agentSource?.Fallbacks is { } preservedFallbacks)
        {
            agentPayload["fallbacks"] = ToArray(preservedFallbacks);
        }

        if (PayloadIncludeReasoning || agentSource?.IncludeReasoning is not null)
        {
            agentPayload["includeReasoning"] = PayloadIncludeReasoning;
        }

        return agentPayload;
    }

    /// <summary>
    /// Returns null for an empty mode, leaving the saved delivery as is. Owner routing applies only
    /// to announce with target "owner". Clears for a saved target or direct policy look only at
    /// non-webhook saved deliveries.
    /// </summary>
    private JsonObject? BuildDelivery(CronJob? editing)
    {
        var mode = DeliveryMode;
        if (string.IsNullOrEmpty(mode))
        {
            return null;
        }

        var accountId = DeliveryAccountId.Trim();
        var owner = mode == "announce" && DeliveryTarget == "owner";
        var originalCanonical = editing?.Delivery is { Mode: not "webhook" } original ? original : null;
        var explicitChannel = DeliveryChannel != "last" && DeliveryChannel.Trim().Length > 0
            ? DeliveryChannel.Trim() : null;

        JsonObject delivery = new() { ["mode"] = mode };
        // Mode "none" sends best-effort only when true, and sends channel and account only for an
        // owner target.
        if (mode == "none")
        {
            if (DeliveryBestEffort)
            {
                delivery["bestEffort"] = true;
            }

            if (DeliveryTarget == "owner")
            {
                delivery["target"] = "owner";
                if (explicitChannel is not null)
                {
                    delivery["channel"] = explicitChannel;
                }
                if (accountId.Length > 0)
                {
                    delivery["accountId"] = accountId;
                }
            }

            if (DeliveryDirectPolicy.Length > 0)
            {
                delivery["directPolicy"] = DeliveryDirectPolicy;
            }
        }
        else
        {
            if (owner)
            {
                if (explicitChannel is not null)
                {
                    delivery["channel"] = explicitChannel;
                }
                else if (editing?.Delivery?.Channel is not null)
                {
                    delivery["channel"] = null;
                }
            }
            else if (mode == "announce")
            {
                // "last" is written only when a saved channel exists and must be reset. Otherwise
                // it is left out, since an absent channel is read back as "last".
                var channel = DeliveryChannel.Trim();
                var clearsSavedChannel = !string.IsNullOrEmpty(editing?.Delivery?.Channel);
                if (channel.Length > 0 && (channel != "last" || clearsSavedChannel))
                {
                    delivery["channel"] = channel;
                }
            }

            // An owner target ignores any typed recipient, and a saved recipient is cleared only
            // in announce mode.
            var to = owner ? "" : DeliveryTo.Trim();
            if (to.Length > 0)
            {
                delivery["to"] = to;
            }
            else if (mode == "announce" && !string.IsNullOrEmpty(editing?.Delivery?.To))
            {
                delivery["to"] = null;
            }

            if (owner)
            {
                delivery["target"] = "owner";
            }
            else if (originalCanonical?.Target is not null)
            {
                delivery["target"] = null;
            }

            if (mode == "announce")
            {
                if (DeliveryDirectPolicy.Length > 0)
                {
                    delivery["directPolicy"] = DeliveryDirectPolicy;
                }
                else if (originalCanonical?.DirectPolicy is not null)
                {
                    delivery["directPolicy"] = null;
                }

                if (accountId.Length > 0)
                {
                    delivery["accountId"] = accountId;
                }
                else if (!string.IsNullOrEmpty(editing?.Delivery?.AccountId))
                {
                    delivery["accountId"] = null;
                }
            }

            // Every mode other than "none" always writes best-effort, false included.
            delivery["bestEffort"] = DeliveryBestEffort;
        }

        // An owner target never sends a thread. A saved thread is cleared whenever no thread is
        // sent, the owner case included.
        if (!owner && DeliveryThreadId is not null)
        {
            delivery["threadId"] = DeliveryThreadId;
        }
        else if (editing?.Delivery?.ThreadId is not null)
        {
            delivery["threadId"] = null;
        }

        if (mode == "announce" && DeliveryCompletionDestination is { } completionDestination)
        {
            delivery["completionDestination"] = ToNode(completionDestination);
        }

        if (DeliveryFailureDestination is { } failureDestination)
        {
            delivery["failureDestination"] = ToNode(failureDestination);
        }

        return delivery;
    }

    /// <summary>
    /// `Include` says whether `failureAlert` should be written. A Disabled mode writes the literal
    /// false. NotifyOnFailure writes null, clearing the saved alert, only on update. Custom always
    /// writes an object, and it may be empty.
    /// </summary>
    private (bool Include, JsonNode? Node) BuildFailureAlert(CronFailureAlert? source, bool isUpdate)
    {
        if (FailureAlertMode == CronFailureAlertMode.Disabled)
        {
            return (true, JsonValue.Create(false));
        }

        if (FailureAlertMode != CronFailureAlertMode.Custom)
        {
            return (isUpdate && source is not null, null);
        }

        // A disabled saved alert counts as absent, so its old fields are neither reused nor
        // cleared.
        var savedAlert = source is { Disabled: false } ? source : null;

        CronFailureAlert? updatePrevious = isUpdate ? savedAlert : null;

        JsonObject alert = [];

        // Counts are floored. For example, "3.9" becomes 3. Zero, negative or unparseable text
        // sends nothing, or null on update when the saved alert had a count.
        if (double.TryParse(FailureAlertAfter.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var failures) && failures > 0)
        {
            alert["after"] = (int)Math.Floor(failures);
        }
        else if (updatePrevious?.After is not null)
        {
            alert["after"] = null;
        }

        var channel = FailureAlertChannel.Trim();
        // As with delivery, "last" is written only to replace a saved channel. This uses the saved
        // alert even for clones.
        if (channel.Length > 0 && (channel != "last" || !string.IsNullOrEmpty(savedAlert?.Channel)))
        {
            alert["channel"] = channel;
        }

        var to = FailureAlertTo.Trim();
        if (to.Length > 0)
        {
            alert["to"] = to;
        }
        else if (!string.IsNullOrEmpty(updatePrevious?.To))
        {
            alert["to"] = null;
        }

        if (CronDurations.ParseCooldownMs(FailureAlertCooldownSeconds) is { } cooldownMs)
        {
            alert["cooldownMs"] = cooldownMs;
        }
        else if (updatePrevious?.CooldownMs is not null)
        {
            alert["cooldownMs"] = null;
        }

        if (FailureAlertDeliveryMode.Length > 0)
        {
            alert["mode"] = FailureAlertDeliveryMode;
        }
        else if (updatePrevious?.Mode is not null)
        {
            alert["mode"] = null;
        }

        var accountId = FailureAlertAccountId.Trim();
        if (accountId.Length > 0)
        {
            alert["accountId"] = accountId;
        }
        else if (!string.IsNullOrEmpty(updatePrevious?.AccountId))
        {
            alert["accountId"] = null;
        }

        // This setting has no form field, so the saved value is carried over on every Custom
        // write.
        if (savedAlert?.IncludeSkipped is { } includeSkipped)
        {
            alert["includeSkipped"] = includeSkipped;
        }

        return (true, alert);
    }

    /// <summary>
    /// Accepts ISO-style text and keeps any offset or UTC marker through round-trip parsing, then
    /// converts to local time. Null or unparseable text gives null.
    /// </summary>
    public static DateTimeOffset? TryParseAt(string? value)
    {
        return !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)
            ? null
            : date.ToLocalTime();
    }

    /// <summary>
    /// Finite numbers written in other ways, such as "1e3", "+5" or "-2", are rewritten in
    /// round-trip form ("1000", "5", "-2"). Plain digit forms like "1.5" stay as typed.
    /// `CronDurations.ParseMs` then makes the final decision.
    /// </summary>
    private static long? ParseStagger(string amount, CronDurationUnit unit)
    {
        var text = amount.Trim();
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value)
            && !Regex.IsMatch(text, @"^(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)$"))
        {
            text = value.ToString("R", CultureInfo.InvariantCulture);
        }

        return CronDurations.ParseMs(text, unit);
    }

    /// <summary>
    /// Keeps the original offset and drops seconds and sub-second ticks, so two instants that
    /// differ only below a minute compare equal.
    /// </summary>
    private static DateTimeOffset TruncateToMinute(DateTimeOffset value) =>
        new(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, value.Offset);

    /// <summary>
    /// Example: 14:37:22 truncates to 14:37:00, goes back 37 minutes to 14:00:00, then adds one
    /// hour to give 15:00:00.
    /// </summary>
    private static DateTimeOffset NextWholeHour(DateTimeOffset now)
    {
        var minute = TruncateToMinute(now);
        minute = minute.AddMinutes(-now.Minute);
        return minute.AddHours(1);
    }

    /// <summary>
    /// Only these modes are edited directly. Any other saved mode is kept through
    /// `KeepSavedDelivery`.
    /// </summary>
    private static bool IsCanonicalDeliveryMode(string mode) =>
        mode is "none" or "announce" or "webhook";

    /// <summary>
    /// Writes a trimmed non-blank value. A blank value becomes an explicit null only when
    /// `clearWhenBlank` is set, and otherwise the property is left out.
    /// </summary>
    private static void SetOrClear(JsonObject target, string name, string value, bool clearWhenBlank)
    {
        var trimmed = value.Trim();
        if (trimmed.Length > 0)
        {
            target[name] = trimmed;
        }
        else if (clearWhenBlank)
        {
            target[name] = null;
        }
    }

    private static JsonArray ToArray(IEnumerable<string> values) => new([.. values.Select(v => JsonValue.Create(v))]);

    /// <summary>
    /// Parsing the raw text again gives a fresh node that the definition can own, since a
    /// `JsonNode` can have only one parent.
    /// </summary>
    private static JsonNode? ToNode(JsonElement? element)
        => element is { } value ? JsonNode.Parse(value.GetRawText()) : null;
}
