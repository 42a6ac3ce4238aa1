namespace SelvaVia.Shared.Cron;

/// <summary>
/// A scheduled automation job.
/// </summary>
public sealed record CronJob
{
    /// <summary>Stable identifier the agent generated on creation.</summary>
    public required string Id { get; init; }

    /// <summary>Underlying user-visible name as saved on the wire.</summary>
    public required string Name { get; init; }

    /// <summary>Optional human title (wire `displayName`). CLI uses <see cref="Title"/>.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Optional free-text description shown alongside title in some UIs.</summary>
    public string? Description { get; init; }

    /// <summary>Optional persistent ACP agent id ("who owns").</summary>
    public string? AgentId { get; init; }

    /// <summary>Server-resolved owner.</summary>
    public string? EffectiveAgentId { get; init; }

    /// <summary>Optional explicit session namespace for shared-agent routing.</summary>
    public string? SessionKey { get; init; }

    /// <summary>True when the schedule is wired up.</summary>
    public bool Enabled { get; init; }

    /// <summary>Prune this one-shot job after successful completion.</summary>
    public bool? DeleteAfterRun { get; init; }

    /// <summary>
    /// Millisecond timestamps; null when absent.
    /// </summary>
    public long? CreatedAtMs { get; init; }
    public long? UpdatedAtMs { get; init; }

    /// <summary>Optimistic concurrency fencing token from the last
    /// revision-aware mutation. Echo the prior revision on <c>cron.update</c>
    /// / <c>cron.delete</c> to fail fast on stale-writer conflicts instead of
    /// silently clobbering a concurrent edit.</summary>
    public string? ConfigRevision { get; init; }

    /// <summary>The when.</summary>
    public required CronSchedule Schedule { get; init; }

    /// <summary>Optional active-hours gate: the job only runs inside the window.</summary>
    public CronActiveHours? ActiveHours { get; init; }

    /// <summary>When true the job fires only while the device is idle.</summary>
    public bool? IdleOnly { get; init; }

    /// <summary>Event / file / cron / webhook source that can start this job.</summary>
    public CronTrigger? Trigger { get; init; }

    /// <summary>Wire <c>sessionTarget</c> from newer upstream Gateways.</summary>
    public string? SessionTarget { get; init; }

    /// <summary>Wire <c>wakeMode</c> from newer upstream Gateways.</summary>
    public string? WakeMode { get; init; }

    /// <summary>The what.</summary>
    public required CronPayload Payload { get; init; }

    /// <summary>Optional result-routing directive.</summary>
    public CronDelivery? Delivery { get; init; }

    /// <summary>Optional per-job failure notification override (wire <c>failureAlert</c>).</summary>
    public CronFailureAlert? FailureAlert { get; init; }

    /// <summary>Runtime state the scheduler updates after each run.</summary>
    public CronJobState State { get; init; } = CronJobState.Empty;

    /// <summary>Optional per-job pacing override, kept as opaque JSON.</summary>
    public System.Text.Json.JsonElement? Pacing { get; init; }

    /// <summary>Display-only routing context for result delivery.</summary>
    public CronDeliveryPreview? DeliveryPreview { get; init; }

    // ------------------------------------------------------------------
    // Computed conveniences.
    // ------------------------------------------------------------------

    public string Title => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Name;

    /// <summary>
    /// A whitespace-only AgentId falls back to EffectiveAgentId, which may itself be null.
    /// </summary>
    public string? Owner => !string.IsNullOrWhiteSpace(AgentId) ? AgentId : EffectiveAgentId;

    /// <summary>
    /// Null, zero or negative RunningAtMs all read as not running.
    /// </summary>
    public bool IsRunning => State.RunningAtMs is > 0;

    public bool IsAutoDisabled => State.AutoDisabled is not null;

    public bool HasTrigger => Trigger is not null;

    /// <summary>
    /// Auto-disabled jobs count as failing even though they are no longer enabled; a disabled job
    /// whose last status is "error" does not. The status match is case-sensitive.
    /// </summary>
    public bool IsFailing => IsAutoDisabled
        || (Enabled && string.Equals(State.LastRunStatus, "error", StringComparison.Ordinal));

    /// <summary>
    /// Counts as finished only for an At schedule that is now disabled and has a positive last-run
    /// time; the last run status is not checked, so a one-shot whose run failed also matches.
    /// </summary>
    public bool IsCompletedOneShot => Schedule.Kind == CronScheduleKind.At
        && !Enabled
        && State.LastRunAtMs is > 0;
}

/// <summary>
/// Total and NextOffset are nullable, so a page may carry neither a count nor a next position.
/// </summary>
public sealed record CronListPage(
    IReadOnlyList<CronJob> Jobs,
    int? Total,
    int Offset,
    int Limit,
    bool HasMore,
    int? NextOffset);

/// <summary>
/// Every field is nullable; a missing value reads as null rather than false or zero.
/// </summary>
public sealed record CronSchedulerStatus(
    bool? Enabled = null,
    long? NextWakeAtMs = null,
    int? JobCount = null,
    string? StorePath = null);
