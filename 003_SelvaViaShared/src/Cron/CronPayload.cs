/*
 * Describes what a cron job runs: a parsed kind kept beside its raw text, the job text, and
 * optional per-run settings that stay null when unset.
 */
using System.Collections.Generic;

namespace SelvaVia.Shared.Cron;

public sealed record CronPayload(
    CronPayloadKind Kind,
    string RawKind,
    string Text,
    string? Model = null,
    string? Thinking = null,
    double? TimeoutSeconds = null,
    bool? LightContext = null,
    bool? IncludeReasoning = null,
    bool? SkipIfScratchEmpty = null,
    IReadOnlyList<string>? ToolsAllow = null,
    IReadOnlyList<string>? Fallbacks = null)
{
    /// <summary>
    /// Only the spawn-agent, query-loop and deadline-task kinds count as read-only; every other
    /// kind yields false.
    /// </summary>
    public bool IsReadOnly => Kind is CronPayloadKind.SpawnAgent or CronPayloadKind.QueryLoop or CronPayloadKind.DeadlineTask;
}
