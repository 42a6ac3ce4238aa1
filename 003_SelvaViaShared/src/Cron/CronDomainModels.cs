namespace SelvaVia.Shared.Cron;
using System;
using System.Collections.Generic;
using System.Text.Json;
/// <summary>
/// One entry parsed from a run-log JSONL file.
/// Fields are preserved verbatim from the file so callers that need more
/// detail can inspect Raw.
/// </summary>
public sealed record CronRunEntry
{
    /// <summary>Unix-epoch ms when the run was written to the log.</summary>
    public long? Ts { get; init; }
    public required string JobId { get; init; }
    /// <summary>Human-readable job name, if written by the gateway.</summary>
    public string? JobName { get; init; }
    /// <summary>"ok" | "error" | "timeout" | "received" | etc.</summary>
    public string? Status { get; init; }
    /// <summary>Error message when Status == "error".</summary>
    public string? Error { get; init; }
    /// <summary>Short human-readable summary of what the run did.</summary>
    public string? Summary { get; init; }
    public string? DiagnosticsSummary { get; init; }
    /// <summary>"delivered" | "suppressed" | "not-requested" | etc.</summary>
    public string? DeliveryStatus { get; init; }
    public bool? Delivered { get; init; }
    public string? DeliveryError { get; init; }
    public string? DeliverySuppressionReason { get; init; }
    public string? SessionId { get; init; }
    public string? SessionKey { get; init; }
    public string? RunId { get; init; }
    /// <summary>
    /// Takes precedence over Ts in EffectiveRunAtMs, so sorting and keys use this when both are
    /// present.
    /// </summary>
    public long? RunAtMs { get; init; }
    public long? DurationMs { get; init; }
    public long? NextRunAtMs { get; init; }
    public string? Model { get; init; }
    public string? Provider { get; init; }
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
    /// <summary>
    /// Kept as its own field, not computed from InputTokens and OutputTokens, so it need not equal
    /// their sum.
    /// </summary>
    public long? TotalTokens { get; init; }
    public bool? TriggerFired { get; init; }
    /// <summary>The raw JSON element, for forward-compatible inspection.</summary>
    public JsonElement Raw { get; init; }
    /// <summary>Effective timestamp used for sorting and lookback checks.</summary>
    public long? EffectiveRunAtMs => RunAtMs ?? Ts;
    /// <summary>Stable deduplication key: runId when present, otherwise jobId + timestamp.</summary>
    public string Key
    {
        get
        {
            // A whitespace-only RunId counts as absent and falls back to the job/timestamp key.
            if (!string.IsNullOrWhiteSpace(RunId))
                return RunId!;

            // With no RunId and neither RunAtMs nor Ts set, the key becomes "jobId:" and every
            // such entry of that job collides. Example: JobId "a", RunAtMs 1700 gives "a:1700".
            return $"{JobId}:{EffectiveRunAtMs}";
        }
    }
}
/// <summary>
/// Paginated view over run-log entries for a single job or all jobs.
/// </summary>
public sealed record CronRunsPage(
    IReadOnlyList<CronRunEntry> Entries,
    // Total matching entries before pagination, when the caller computes it.
    int? Total,
    int Offset,
    int Limit,
    // True when at least one more entry exists after this page.
    bool HasMore,
    int? NextOffset);
/// <summary>
/// Protocol constants for cron jobs.
/// </summary>
public static class CronProtocol
{
    public const string McpEventsSource = "mcp-events";
    public const string ChannelLast = "last";
    public const string AdminScope = "operator.admin";
    // Error code returned when the job was modified since the caller last read it.
    public const string JobChangedCode = "CRON_JOB_CHANGED";
    public const string JobNotFoundCode = "CRON_JOB_NOT_FOUND";
    public const int DefaultPageSize = 50;
    /// <summary>
    /// 30_000 ms is 30 seconds between triggers.
    /// </summary>
    public const long TriggerMinIntervalMs = 30_000;
    /// <summary>
    /// 300_000 ms is a 5-minute stagger window.
    /// </summary>
    public const long DefaultTopOfHourStaggerMs = 300_000;
    /// <summary>Returns the Web UI path for the given job id.</summary>
    public static string WebPath(string jobId)
        => string.IsNullOrWhiteSpace(jobId)
            ? "cron"
            : $"cron?job={Uri.EscapeDataString(jobId)}";
}
