/*
 * Turns raw host measurements into percentages clamped to 0–100. Every helper returns null when an
 * input is missing or non-finite, or when the whole is not positive.
 */
namespace SelvaVia.Shared.Systems;

/// <summary>Pure resource usage calculations.</summary>
public static class SystemsMeters
{
    public static double? MemoryUsedPercent(HostMeasurements stats)
        => Percent(stats.MemoryUsedBytes, stats.MemoryTotalBytes);

    public static double? LoadPercent(HostMeasurements stats)
        => stats.Load1 is { } load && stats.CpuCount > 0 ? Percent(load, stats.CpuCount) : null;

    public static double? DiskUsedPercent(long availableBytes, long? totalBytes)
        => totalBytes is { } total ? Percent(total - availableBytes, total) : null;

    public static double? Percent(double part, double whole)
        => !double.IsFinite(part) || !double.IsFinite(whole) || whole <= 0
            ? null : Math.Clamp(part / whole * 100, 0, 100);
}

public sealed record RuntimeTargetIssue(string Code, string Message);

public sealed record WorkerMetadata(
    string ProviderId,
    string ProfileId,
    string State,
    string TunnelStatus,
    string Error,
    bool? Desktop);
