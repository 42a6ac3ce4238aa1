namespace SelvaVia.Shared.Cron;

/// <summary>
/// User-facing preview of a resolved cron delivery destination.
/// </summary>
public sealed record CronDeliveryPreview(string Label, string Detail);
