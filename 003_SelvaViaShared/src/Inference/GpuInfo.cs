using System;

namespace SelvaVia.Shared.Inference;

/// <summary>One GPU visible to the current desktop session.</summary>
public sealed record GpuInfo(
    GpuVendor Vendor,
    string Name,
    long? GpuVisibleMemoryBytes = null,
    long? FreeGpuVisibleMemoryBytes = null,
    long? SharedGpuMemoryBytes = null,
    long? FreeSharedGpuMemoryBytes = null,
    string? DriverVersion = null,
    int? CudaMajorVersion = null,
    string? StableId = null)
{
    /// <summary>True when the GPU name contains "RTX Spark".</summary>
    public bool IsRtxSpark => Name.Contains("RTX Spark", StringComparison.OrdinalIgnoreCase);
}
