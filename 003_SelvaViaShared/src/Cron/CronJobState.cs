namespace SelvaVia.Shared.Cron;

/// <summary>
/// Runtime state tied to a persisted cron job.
/// </summary>
public sealed record CronJobState
{
    /// <summary>Next scheduled execution time in milliseconds since the Unix epoch.</summary>
    public long? NextRunAtMs { get; init; }

    /// <summary>Execution start time (Unix epoch ms) while the job is running.</summary>
    public long? RunningAtMs { get; init; }

    /// <summary>Most recent execution time in milliseconds since the Unix epoch.</summary>
    public long? LastRunAtMs { get; init; }

    /// <summary>Status of the last run.</summary>
    public string? LastRunStatus { get; init; }

    /// <summary>Most recent execution error summary.</summary>
    public string? LastError { get; init; }

    /// <summary>Duration of the last execution in milliseconds.</summary>
    public long? LastDurationMs { get; init; }

    /// <summary>Consecutive execution failures.</summary>
    public int? ConsecutiveErrors { get; init; }

    /// <summary>Consecutive failures while calculating the next schedule.</summary>
    public int? ScheduleErrorCount { get; init; }

    /// <summary>Why the scheduler disabled the job after repeated failures.</summary>
    public CronAutoDisabled? AutoDisabled { get; init; }

    /// <summary>Delivery status from the last run.</summary>
    public string? LastDeliveryStatus { get; init; }

    /// <summary>Delivery error summary from the last run.</summary>
    public string? LastDeliveryError { get; init; }

    /// <summary>Reason delivery of the last response was suppressed.</summary>
    public string? DeliverySuppressionReason { get; init; }

    /// <summary>Number of heartbeat trigger evaluations.</summary>
    public int? TriggerEvalCount { get; init; }

    /// <summary>Time of the last heartbeat trigger evaluation.</summary>
    public long? LastTriggerEvalAtMs { get; init; }

    /// <summary>Time of the last heartbeat trigger fire.</summary>
    public long? LastTriggerFireAtMs { get; init; }

    /// <summary>Text identity last evaluated against a cron source.</summary>
    public string? SourceIdentity { get; init; }

    /// <summary>Stream source status.</summary>
    public string? StreamStatus { get; init; }

    /// <summary>Stream source error summary.</summary>
    public string? StreamError { get; init; }

    /// <summary>Default state without runtime data.</summary>
    public static CronJobState Empty { get; } = new();
}
