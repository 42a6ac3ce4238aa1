/*
 * Immutable record pairing a cron job list with its client, connection epoch, load and error
 * state, and last sync time.
 */
namespace SelvaVia.Shared.Cron;

using System.Collections.Immutable;

public sealed record AutomationsOverviewSnapshot
{
    public ImmutableArray<CronJob> Jobs { get; init; } = ImmutableArray<CronJob>.Empty;

    public IOperatorGatewayClient? Client { get; init; }

    public long? ConnectionEpoch { get; init; }

    public bool HasLoaded { get; init; }

    public bool IsCurrent { get; init; }

    public bool IsLoading { get; init; }

    public string? Error { get; init; }

    public long? LastSyncAtMs { get; init; }

    /// <summary>
    /// Null rather than zero unless IsCurrent; otherwise the number of jobs whose IsFailing is
    /// true.
    /// </summary>
    public int? AttentionCount =>
        IsCurrent
            ? Jobs.Count(static job => job.IsFailing)
            : null;
}
