/*
 * Immutable records hold a cron job's delivery settings, failure-alert settings, active-hours
 * window, script trigger and auto-disable state; records give them value equality.
 */
namespace SelvaVia.Shared.Cron;

using System.Text.Json;

public sealed record CronDelivery(
    string Mode,
    string? Channel = null,
    string? To = null,
    string? AccountId = null,
    string? ThreadId = null,
    bool? BestEffort = null,
    string? Target = null,
    string? DirectPolicy = null)
{
    /// <summary>
    /// Destinations stay raw JSON elements, so their shape is left to whoever reads them.
    /// </summary>
    public JsonElement? CompletionDestination { get; init; }
    public JsonElement? FailureDestination { get; init; }
}

public sealed record CronFailureAlert(
    bool Disabled,
    int? After = null,
    long? CooldownMs = null,
    string? Channel = null,
    string? To = null,
    string? Mode = null,
    string? AccountId = null,
    bool? IncludeSkipped = null)
{
    /// <summary>
    /// One shared instance with Disabled true and every other setting null.
    /// </summary>
    public static CronFailureAlert Off { get; } =
        new(Disabled: true);
}

public sealed record CronActiveHours(string Start, string End, string Timezone);

public sealed record CronTrigger(string Script, bool Once);

public sealed record CronAutoDisabled(
    string Reason,
    long? AtMs,
    int? ConsecutiveErrors)
{
    /// <summary>
    /// Case-sensitive exact match, so other spellings of the reason count as false.
    /// </summary>
    public bool IsScheduleErrors =>
        string.Equals(Reason, "schedule-errors", StringComparison.Ordinal);
}
