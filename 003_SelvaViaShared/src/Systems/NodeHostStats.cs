/*
 * Immutable records holding a host's CPU, load, memory and disk measurements, paired in
 * NodeHostStats with an update timestamp.
 */
using System;
using System.Collections.Generic;

namespace SelvaVia.Shared.Systems;

public sealed record DiskStats(string Path, long TotalBytes, long AvailableBytes);

public sealed record HostMeasurements
{
    public int CpuCount { get; init; }
    public double? Load1 { get; init; }
    public long MemoryTotalBytes { get; init; }
    public long MemoryFreeBytes { get; init; }
    public long? DiskTotalBytes { get; init; }
    public long? DiskAvailableBytes { get; init; }
    public IReadOnlyList<DiskStats>? Disks { get; init; }

    /// <summary>
    /// Clamped at zero, so free memory exceeding total (e.g. total 8, free 10) yields 0 instead of
    /// -2.
    /// </summary>
    public long MemoryUsedBytes => Math.Max(0, MemoryTotalBytes - MemoryFreeBytes);
}

public sealed record NodeHostStats(HostMeasurements Measurements, DateTimeOffset UpdatedAt);
