/*
 * Gathers host memory, Local AI disk space and CUDA GPUs into one record. Probe reads each part
 * fresh on every call. GPU discovery goes through an ICudaDeviceReader, which must report the
 * driver available before the device count, version and per-device details are read.
 */
namespace SelvaVia.Shared.Inference;

/// <summary>The host facts local inference eligibility is decided on.</summary>
public sealed record HostHardwareInfo
{
    public long? TotalPhysicalMemoryBytes { get; init; }
    public LocalAiDiskSpaceInfo? LocalAiDiskSpace { get; init; }
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = Array.Empty<GpuInfo>();
}

public interface IHostHardwareProbe
{
    HostHardwareInfo Probe();
}

/// <summary>Reads memory, Local AI disk space and the CUDA devices of this machine.</summary>
internal sealed class CudaHostHardwareProbe : IHostHardwareProbe
{
    private readonly ICudaDeviceReader _reader;

    public CudaHostHardwareProbe()
        : this(new NvcudaDeviceReader())
    {
    }

    /// <summary>
    /// Lets any reader be supplied in place of the default one.
    /// </summary>
    internal CudaHostHardwareProbe(ICudaDeviceReader reader) => _reader = reader;

    public HostHardwareInfo Probe()
    {
        // A value of zero or less becomes null, so a missing memory figure is never reported as 0
        // bytes.
        long total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return new HostHardwareInfo
        {
            TotalPhysicalMemoryBytes = total > 0 ? total : null,
            LocalAiDiskSpace = LocalAiDiskSpaceProbe.TryRead(),
            Gpus = ReadGpus(),
        };
    }

    /// <summary>
    /// A device whose handle or name cannot be read is skipped; unreadable memory leaves its
    /// sizes null.
    /// </summary>
    internal IReadOnlyList<GpuInfo> ReadGpus()
    {
        int? count = _reader.TryInitialize() == CudaDriverAvailability.Available ? _reader.TryReadDeviceCount() : null;
        // Null, zero and negative counts all give an empty list.
        if (count is not > 0)
        {
            return Array.Empty<GpuInfo>();
        }
        // The driver version is read once and applied to every device.
        int? cudaMajor = _reader.TryReadCudaMajorVersion();
        List<GpuInfo> gpus = new();
        for (int ordinal = 0; ordinal < count.Value; ordinal++)
        {
            // Example: with two devices and no readable name on device 0, the result holds a
            // single entry, for device 1.
            if (_reader.TryReadDeviceHandle(ordinal) is not { } device || _reader.TryReadDeviceName(device) is not { } name)
            {
                continue;
            }
            var memory = _reader.TryReadMemoryInfo(device);
            gpus.Add(new GpuInfo(
                GpuVendor.Nvidia,
                name,
                GpuVisibleMemoryBytes: memory?.TotalBytes,
                FreeGpuVisibleMemoryBytes: memory?.FreeBytes,
                CudaMajorVersion: cudaMajor,
                StableId: _reader.TryReadDeviceUuid(device)));
        }
        return gpus;
    }
}
