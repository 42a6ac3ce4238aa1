namespace SelvaVia.Shared.Inference;

public enum GpuVendor
{
    Unknown,
    Nvidia
}

/// <summary>Whether the CUDA driver library could be loaded and initialized.</summary>
public enum CudaDriverAvailability
{
    Available,
    NotInstalled,
    Incompatible,
    InitializationFailed
}

/// <summary>Reads CUDA devices through the driver interface.</summary>
internal interface ICudaDeviceReader
{
    CudaDriverAvailability TryInitialize();
    int? TryReadDeviceCount();
    int? TryReadCudaMajorVersion();
    int? TryReadDeviceHandle(int ordinal);
    string? TryReadDeviceName(int device);
    string? TryReadDeviceUuid(int device);
    (long FreeBytes, long TotalBytes)? TryReadMemoryInfo(int device);
}
