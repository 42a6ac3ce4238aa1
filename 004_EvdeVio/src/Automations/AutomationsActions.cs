/*
 * Bundles the callbacks for creating a new job, editing one, and duplicating one.
 */
using SelvaVia.Shared.Cron;

namespace EvdeVio.Automations;

internal sealed record AutomationsActions(Action New, Action<CronJob> Edit, Action<CronJob> Duplicate);
