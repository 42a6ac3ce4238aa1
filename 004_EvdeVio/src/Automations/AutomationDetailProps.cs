/*
 * Record grouping a host, automations snapshot, cron job and actions object.
 */
namespace EvdeVio.Automations;

internal sealed record AutomationDetailProps(
    AutomationsHost Host,
    SelvaVia.Shared.Cron.AutomationsSnapshot State,
    SelvaVia.Shared.Cron.CronJob Job,
    AutomationsActions Actions)
{
    /// <summary>
    /// Settable only in an object initializer; false when omitted.
    /// </summary>
    public bool Narrow { get; init; }
}
