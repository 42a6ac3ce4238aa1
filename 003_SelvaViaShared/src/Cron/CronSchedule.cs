/*
 * Describes when a cron job fires: a parsed kind with its raw text, plus optional fields for
 * timed, interval, expression, event and command schedules.
 */
using System.Text.Json;

namespace SelvaVia.Shared.Cron;

public sealed record CronSchedule(
    CronScheduleKind Kind,
    string RawKind,
    string? At = null,
    long? EveryMs = null,
    long? AnchorMs = null,
    string? Expr = null,
    string? Tz = null,
    long? StaggerMs = null,
    string? EventSource = null,
    string? EventServer = null,
    string? EventName = null,
    string? EventArgumentsJson = null,
    string? Command = null,
    string? Cwd = null)
{
    public JsonElement? Raw { get; init; }

    /// <summary>
    /// Needs both the Event kind and an exact, case-sensitive source match.
    /// </summary>
    public bool IsMcpEvent => Kind == CronScheduleKind.Event && EventSource == "mcp-events";
    /// <summary>
    /// Any kind other than At, Every and Cron counts as web-managed, including Event.
    /// </summary>
    public bool IsWebManaged => Kind is not (CronScheduleKind.At or CronScheduleKind.Every or CronScheduleKind.Cron);
}
