/*
 * Turns Gateway automation JSON into typed records: job list pages, single jobs with their
 * schedule, payload, delivery, failure alert and state, scheduler status, and run history pages.
 * ParseListPage and ParseRunsPage check the outer shape and throw InvalidOperationException with
 * one of the fixed messages when it is unreadable. They then hand each array element to ParseJob
 * or ParseRunEntry, which return null for unusable items. Every field read goes through the
 * Str/Long/Int/Double/Bool/Strings accessors, which give null instead of throwing on a missing
 * property or wrong JSON kind. Elements stored on records are cloned so they outlive the source
 * document.
 */
using System.Text.Json;

namespace SelvaVia.Shared.Cron;

/// <summary>
/// Parses Gateway automation JSON defensively. Unknown variants become `Unknown`
/// or `null`; AgentAutomation keeps the raw elements supplied here.
/// </summary>
public static class CronJsonReader
{
    /// <summary>
    /// Messages for the InvalidOperationException thrown when a job, a list page or a run page
    /// cannot be read.
    /// </summary>
    public const string UnreadableJobMessage = "The Gateway returned an unreadable automation.";
    public const string UnreadableListMessage = "The Gateway returned an unreadable automation list.";
    public const string UnreadableRunsMessage = "The Gateway returned an unreadable run history.";
    /// <summary>
    /// Shared options reused by ParseSchedule when it re-serialises event arguments as indented
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>
    /// Builds one page of jobs; requestedOffset is only used when the payload carries no numeric
    /// offset.
    /// </summary>
    public static CronListPage ParseListPage(
        JsonElement payload,
        int requestedOffset = 0)
    {
        // Accepts either a bare array or an object with a "jobs" array. For a bare array, every
        // Int/Bool read below returns null because the accessors require an object, so offset,
        // limit and paging all come from the fallbacks.
        var arrayValue = payload.ValueKind == JsonValueKind.Array
            ? payload
            : payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("jobs", out var jobsValue)
                ? jobsValue
                : default;
        if (arrayValue.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException(UnreadableListMessage);

        // One job that ParseJob rejects fails the whole page, unlike ParseRunsPage, which skips
        // bad entries.
        var jobs = arrayValue.EnumerateArray()
            .Select(item => ParseJob(item) ??
                throw new InvalidOperationException(UnreadableJobMessage))
            .ToList();
        // Paging fallbacks, e.g. offset 20 with 5 jobs and no hasMore, nextOffset or total:
        // hasMore is false and total becomes 25. With hasMore true and no total, total stays null
        // and nextOffset becomes 25.
        var offset = Int(payload, "offset") ?? requestedOffset;
        var nextOffset = Int(payload, "nextOffset");
        var hasMore = Bool(payload, "hasMore") ?? nextOffset is not null;
        var total = Int(payload, "total") ?? (!hasMore ? offset + jobs.Count : null);
        return new CronListPage(
            jobs,
            total,
            offset,
            Int(payload, "limit") ?? jobs.Count,
            hasMore,
            nextOffset ?? (hasMore ? offset + jobs.Count : null));
    }

    /// <summary>
    /// Returns null for a non-object or an item without a non-blank string id and a literal boolean
    /// enabled; the caller decides whether that is fatal.
    /// </summary>
    public static CronJob? ParseJob(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;

        // Loads accept both a bare automation and the live Gateway's
        // {job, state} wrapper. Nested state remains authoritative because the
        // wrapper may also include derived summary fields such as consecutiveErrors.
        if (item.TryGetProperty("job", out var wrappedJobValue) &&
            wrappedJobValue.ValueKind == JsonValueKind.Object)
        {
            // Only the inner object is read; everything else on the wrapper, including any
            // top-level state, is ignored.
            return ParseJob(wrappedJobValue);
        }

        var id = Str(item, "id");
        var enabled = Bool(item, "enabled");
        // An enabled given as a string such as "true" is not a boolean here, so the job is
        // rejected.
        if (string.IsNullOrWhiteSpace(id) || enabled is null)
            return null;

        // A missing or non-object state gives CronJobState.Empty, so State is never null.
        var baseState = item.TryGetProperty("state", out var stateValue) && stateValue.ValueKind == JsonValueKind.Object
            ? ParseState(stateValue)
            : CronJobState.Empty;
        // Top-level nextRunAtMs and lastRunAtMs only fill gaps; values from the state object win
        // when both exist.
        var state = baseState with
        {
            NextRunAtMs = baseState.NextRunAtMs ?? Long(item, "nextRunAtMs"),
            LastRunAtMs = baseState.LastRunAtMs ?? Long(item, "lastRunAtMs")
        };

        // Name falls back to the id. ActiveHours needs both start and end strings, Trigger needs a
        // script string and once is true only for a literal true, and DeliveryPreview needs a
        // label. Payload gets the description as fallback text. Delivery is parsed only for an
        // object, because ParseDelivery calls TryGetProperty, which needs an object. Any
        // failureAlert value is passed on and classified by ParseFailureAlert.
        return new CronJob
        {
            Id = id,
            Name = Str(item, "name") ?? id,
            DisplayName = Str(item, "displayName"),
            Description = Str(item, "description"),
            AgentId = Str(item, "agentId"),
            EffectiveAgentId = Str(item, "effectiveAgentId"),
            SessionKey = Str(item, "sessionKey"),
            Enabled = enabled.Value,
            DeleteAfterRun = Bool(item, "deleteAfterRun"),
            CreatedAtMs = Long(item, "createdAtMs"),
            UpdatedAtMs = Long(item, "updatedAtMs"),
            ConfigRevision = Str(item, "configRevision"),
            Schedule = ParseSchedule(item.TryGetProperty("schedule", out var scheduleValue) ? scheduleValue : default),
            ActiveHours = item.TryGetProperty("activeHours", out var active) &&
                active.ValueKind == JsonValueKind.Object &&
                Str(active, "start") is { } st && Str(active, "end") is { } et
                ? new CronActiveHours(st, et, Str(active, "timezone"))
                : null,
            IdleOnly = Bool(item, "idleOnly"),
            Trigger = item.TryGetProperty("trigger", out var trigger) && trigger.ValueKind == JsonValueKind.Object &&
                Str(trigger, "script") is { } script
                ? new CronTrigger(script, Bool(trigger, "once") == true)
                : null,
            SessionTarget = Str(item, "sessionTarget"),
            WakeMode = Str(item, "wakeMode"),
            Payload = ParsePayload(
                item.TryGetProperty("payload", out var payloadValue) ? payloadValue : default,
                Str(item, "description")),
            Delivery = item.TryGetProperty("delivery", out var deliveryValue) && deliveryValue.ValueKind == JsonValueKind.Object ? ParseDelivery(deliveryValue) : null,
            FailureAlert = item.TryGetProperty("failureAlert", out var alert) ? ParseFailureAlert(alert) : null,
            State = state,
            Pacing = item.TryGetProperty("pacing", out var pacing) &&
                pacing.ValueKind == JsonValueKind.Object
                ? pacing.Clone()
                : null,
            DeliveryPreview = item.TryGetProperty("deliveryPreview", out var preview) &&
                preview.ValueKind == JsonValueKind.Object &&
                Str(preview, "label") is { } label
                ? new CronDeliveryPreview(label, Str(preview, "detail"))
                : null
        };
    }

    /// <summary>
    /// Never returns null: a bare string is shorthand for a cron expression, and other non-objects
    /// become Unknown.
    /// </summary>
    public static CronSchedule ParseSchedule(JsonElement schedule)
    {
        if (schedule.ValueKind == JsonValueKind.String)
        {
            // The empty-string fallback keeps Expr non-null.
            var expression = schedule.GetString() ?? "";
            return new(CronScheduleKind.Cron, "cron", Expr: expression)
            {
                Raw = schedule.Clone()
            };
        }
        // This path sets no Raw, unlike the two other returns.
        if (schedule.ValueKind != JsonValueKind.Object) return new(CronScheduleKind.Unknown, "");
        var kindText = Str(schedule, "kind") ?? "";
        // An unrecognised kind maps to Unknown, but its original text is still passed on as the
        // second constructor argument.
        var kind = kindText switch
        {
            "at" => CronScheduleKind.At,
            "every" => CronScheduleKind.Every,
            "cron" => CronScheduleKind.Cron,
            "event" => CronScheduleKind.Event,
            "on-exit" => CronScheduleKind.OnExit,
            "stream" => CronScheduleKind.Stream,
            _ => CronScheduleKind.Unknown
        };
        // Event fields stay null unless the kind is event and options is an object. In that case a
        // missing or non-object arguments value becomes "{}" rather than null.
        string? eventServer = null, eventName = null, eventArgs = null;
        if (kind == CronScheduleKind.Event &&
            schedule.TryGetProperty("options", out var options) &&
            options.ValueKind == JsonValueKind.Object)
        {
            eventServer = Str(options, "server");
            eventName = Str(options, "name");
            eventArgs = options.TryGetProperty("arguments", out var args) &&
                args.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Serialize(args, IndentedJson)
                : "{}";
        }

        // A string command is taken as-is. An array is joined with single spaces after dropping
        // non-string items, e.g. ["git", 1, "pull"] gives "git pull".
        string? commandText = Str(schedule, "command");
        if (commandText is null && schedule.TryGetProperty("command", out var commandValue) &&
            commandValue.ValueKind == JsonValueKind.Array)
        {
            commandText = string.Join(' ', commandValue.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!));
        }
        // Apart from EventSource, these fields are read whatever the kind, so a schedule may carry
        // values that do not match its kind.
        return new CronSchedule(
            kind,
            kindText,
            At: Str(schedule, "at"),
            EveryMs: Long(schedule, "everyMs"),
            AnchorMs: Long(schedule, "anchorMs"),
            Expr: Str(schedule, "expr"),
            Tz: Str(schedule, "tz"),
            StaggerMs: Long(schedule, "staggerMs"),
            EventSource: kind == CronScheduleKind.Event ? Str(schedule, "source") : null,
            EventServer: eventServer,
            EventName: eventName,
            EventArgumentsJson: eventArgs,
            Command: commandText,
            Cwd: Str(schedule, "cwd"))
        { Raw = schedule.Clone() };
    }

    /// <summary>
    /// Never returns null; fallbackText, from the job description in ParseJob, stands in when no
    /// text can be found.
    /// </summary>
    public static CronPayload ParsePayload(JsonElement payload, string? fallbackText = null)
    {
        // Note the empty kind text here, whereas an object with an unknown kind keeps its original
        // kind string.
        if (payload.ValueKind != JsonValueKind.Object)
            return new CronPayload(CronPayloadKind.Unknown, "", fallbackText ?? "");
        var kindText = Str(payload, "kind") ?? "";
        var kind = kindText switch
        {
            "systemEvent" => CronPayloadKind.SystemEvent,
            "agentTurn" => CronPayloadKind.AgentTurn,
            "command" => CronPayloadKind.Command,
            "script" => CronPayloadKind.Script,
            _ => CronPayloadKind.Unknown
        };
        // Each kind reads its text from a different property. A command joins its string argv
        // items with spaces, and an unknown kind tries message, then text.
        string? text = kind switch
        {
            CronPayloadKind.SystemEvent => Str(payload, "text"),
            CronPayloadKind.AgentTurn => Str(payload, "message"),
            CronPayloadKind.Command => payload.TryGetProperty("argv", out var argv) && argv.ValueKind == JsonValueKind.Array
                ? string.Join(' ', argv.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!))
                : null,
            CronPayloadKind.Script => Str(payload, "script"),
            _ => Str(payload, "message") ?? Str(payload, "text")
        };
        // The optional settings are read for every kind. A missing list gives null rather than an
        // empty list.
        return new CronPayload(
            kind,
            kindText,
            text ?? fallbackText ?? "",
            Str(payload, "model"),
            Str(payload, "thinking"),
            Double(payload, "timeoutSeconds"),
            Bool(payload, "lightContext"),
            Bool(payload, "includeReasoning"),
            Bool(payload, "skipIfScratchEmpty"),
            Strings(payload, "toolsAllow"),
            Strings(payload, "fallbacks"));
    }

    /// <summary>
    /// Expects an object, since TryGetProperty throws on other kinds. Mode defaults to "none". A
    /// numeric threadId is kept as its raw JSON text, e.g. 12345 gives "12345", so its digits are
    /// not converted; a string threadId is used directly.
    /// </summary>
    public static CronDelivery ParseDelivery(JsonElement delivery) => new(
        Str(delivery, "mode") ?? "none",
        Str(delivery, "channel"),
        Str(delivery, "to"),
        Str(delivery, "accountId"),
        delivery.TryGetProperty("threadId", out var thread) && thread.ValueKind == JsonValueKind.Number
            ? thread.GetRawText()
            : Str(delivery, "threadId"),
        Bool(delivery, "bestEffort"),
        Str(delivery, "target"),
        Str(delivery, "directPolicy"))
    {
        CompletionDestination = delivery.TryGetProperty("completionDestination", out var completion) &&
            completion.ValueKind == JsonValueKind.Object
            ? completion.Clone()
            : null,
        FailureDestination = delivery.TryGetProperty("failureDestination", out var failure) &&
            failure.ValueKind == JsonValueKind.Object
            ? failure.Clone()
            : null
    };

    /// <summary>
    /// Three outcomes: an object gives a configured alert, a literal false gives
    /// CronFailureAlert.Off, and anything else, such as true or null, gives null.
    /// </summary>
    public static CronFailureAlert? ParseFailureAlert(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => new CronFailureAlert(
            false,
            Int(value, "after"),
            Long(value, "cooldownMs"),
            Str(value, "channel"),
            Str(value, "to"),
            Str(value, "mode"),
            Str(value, "accountId"),
            Bool(value, "includeSkipped")),
        JsonValueKind.False => CronFailureAlert.Off,
        _ => null
    };

    /// <summary>
    /// Expects an object because of the TryGetProperty on autoDisabled. LastRunStatus tries
    /// lastRunStatus, then lastStatus, then maps a boolean lastRunOk to "ok" or "error".
    /// </summary>
    public static CronJobState ParseState(JsonElement state) => new()
    {
        NextRunAtMs = Long(state, "nextRunAtMs"),
        RunningAtMs = Long(state, "runningAtMs"),
        LastRunAtMs = Long(state, "lastRunAtMs"),
        LastRunStatus = Str(state, "lastRunStatus") ?? Str(state, "lastStatus") ??
            (Bool(state, "lastRunOk") is { } ok ? (ok ? "ok" : "error") : null),
        LastError = Str(state, "lastError"),
        LastDurationMs = Long(state, "lastDurationMs"),
        ConsecutiveErrors = Int(state, "consecutiveErrors"),
        ScheduleErrorCount = Int(state, "scheduleErrorCount"),
        AutoDisabled = state.TryGetProperty("autoDisabled", out var autoDisabled) &&
            autoDisabled.ValueKind == JsonValueKind.Object
            ? new CronAutoDisabled(
                Str(autoDisabled, "reason"),
                Long(autoDisabled, "atMs"),
                Int(autoDisabled, "consecutiveErrors"))
            : null,
        LastDeliveryStatus = Str(state, "lastDeliveryStatus"),
        LastDeliveryError = Str(state, "lastDeliveryError"),
        DeliverySuppressionReason = Str(state, "deliverySuppressionReason"),
        TriggerEvalCount = Int(state, "triggerEvalCount"),
        LastTriggerEvalAtMs = Long(state, "lastTriggerEvalAtMs"),
        LastTriggerFireAtMs = Long(state, "lastTriggerFireAtMs"),
        SourceIdentity = Str(state, "sourceIdentity"),
        StreamStatus = Str(state, "streamStatus"),
        StreamError = Str(state, "streamError")
    };

    /// <summary>
    /// A non-object gives a default status instead of throwing.
    /// </summary>
    public static CronSchedulerStatus ParseStatus(JsonElement payload) => payload.ValueKind == JsonValueKind.Object
        ? new CronSchedulerStatus(Bool(payload, "enabled"), Long(payload, "nextWakeAtMs"), Int(payload, "jobs"), Str(payload, "storePath"))
        : new CronSchedulerStatus();

    /// <summary>
    /// Unlike ParseListPage, the payload must be an object with an "entries" array, and a bad entry
    /// is skipped and counted rather than failing the page.
    /// </summary>
    public static CronRunsPage ParseRunsPage(
        JsonElement payload,
        int requestedOffset = 0)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("entries", out var entriesValue) ||
            entriesValue.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException(UnreadableRunsMessage);
        }

        var entries = new List<CronRunEntry>();
        var skipped = 0;
        foreach (var item in entriesValue.EnumerateArray())
        {
            if (ParseRunEntry(item) is { } run)
                entries.Add(run);
            else
                skipped++;
        }
        // Same offset and hasMore fallbacks as ParseListPage.
        var offset = Int(payload, "offset") ?? requestedOffset;
        var nextOffset = Int(payload, "nextOffset");
        var hasMore = Bool(payload, "hasMore") ?? nextOffset is not null;
        // Total is inferred only when there are no more pages and nothing was skipped, e.g. offset
        // 0 with 10 parsed and 2 skipped gives null rather than 10, because the count would leave
        // out the skipped runs.
        return new CronRunsPage(
            entries,
            Int(payload, "total") ?? ((!hasMore && skipped <= 0) ? offset + entries.Count : null),
            offset,
            Int(payload, "limit") ?? entries.Count,
            hasMore,
            nextOffset ?? (hasMore ? offset + entries.Count : null));
    }

    /// <summary>
    /// Keeps an entry only if it is an object with a string jobId and at least one of ts, runAtMs
    /// or a non-blank runId.
    /// </summary>
    public static CronRunEntry? ParseRunEntry(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object ||
            Str(item, "jobId") is not { } jobId)
        {
            return null;
        }
        var ts = Long(item, "ts");
        var runAt = Long(item, "runAtMs");
        var runId = Str(item, "runId");
        if (ts is null && runAt is null && string.IsNullOrWhiteSpace(runId)) return null;
        // When usage is absent, usage is a default element whose kind is Undefined, so the token
        // counts below become null.
        var usage = item.TryGetProperty("usage", out var usageValue) &&
            usageValue.ValueKind == JsonValueKind.Object ? usageValue : default;
        return new CronRunEntry
        {
            Ts = ts,
            JobId = jobId,
            JobName = Str(item, "jobName"),
            Status = Str(item, "status"),
            Error = Str(item, "error"),
            Summary = Str(item, "summary"),
            DiagnosticsSummary = item.TryGetProperty("diagnostics", out var diagnostics) &&
                diagnostics.ValueKind == JsonValueKind.Object
                ? Str(diagnostics, "summary")
                : null,
            DeliveryStatus = Str(item, "deliveryStatus"),
            Delivered = Bool(item, "delivered"),
            DeliveryError = Str(item, "deliveryError"),
            DeliverySuppressionReason = Str(item, "deliverySuppressionReason"),
            SessionId = Str(item, "sessionId"),
            SessionKey = Str(item, "sessionKey"),
            RunId = runId,
            RunAtMs = runAt,
            DurationMs = Long(item, "durationMs"),
            NextRunAtMs = Long(item, "nextRunAtMs"),
            Model = Str(item, "model"),
            Provider = Str(item, "provider"),
            InputTokens = usage.ValueKind == JsonValueKind.Object ? Long(usage, "input_tokens") : null,
            OutputTokens = usage.ValueKind == JsonValueKind.Object ? Long(usage, "output_tokens") : null,
            TotalTokens = usage.ValueKind == JsonValueKind.Object ? Long(usage, "total_tokens") : null,
            TriggerFired = Bool(item, "triggerFired"),
            Raw = item.Clone()
        };
    }

    /// <summary>
    /// Null for a missing property, a non-object element or a non-string value; numbers are not
    /// turned into text.
    /// </summary>
    internal static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Integers come from TryGetInt64. Fractional or oversized numbers go through GetDouble and a
    /// cast, which truncates, e.g. 1.9 gives 1.
    /// </summary>
    internal static long? Long(JsonElement el, string name) => el.ValueKind == JsonValueKind.Object &&
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.TryGetInt64(out var l) ? l : (long)v.GetDouble() : null;

    /// <summary>
    /// Built on Long, so 2.7 gives 2. Values outside the int range give null rather than wrapping,
    /// e.g. 3000000000 gives null.
    /// </summary>
    internal static int? Int(JsonElement el, string name) =>
        Long(el, name) is { } value && value is >= int.MinValue and <= int.MaxValue
            ? (int)value
            : null;

    internal static double? Double(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;

    /// <summary>
    /// Only literal true and false count; the string "true", numbers and null give null.
    /// </summary>
    internal static bool? Bool(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v)
            ? v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
            : null;
    /// <summary>
    /// Drops non-string items, e.g. ["a", 1, "b"] gives [a, b]. A missing or non-array value gives
    /// null, while an empty array gives an empty list.
    /// </summary>
    private static IReadOnlyList<string>? Strings(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : null;
}
