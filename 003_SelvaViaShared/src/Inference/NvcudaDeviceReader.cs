namespace SelvaVia.Shared.Inference;


/// <summary>
/// Default reader backed by the operating system's <c>nvcuda.dll</c> driver interface.
/// </summary>
internal sealed class NvcudaDeviceReader : ICudaDeviceReader
{
    /// <summary>Loads NVCUDA and attempts to initialize the driver.</summary>
    /// <returns>The availability category and the loaded library when successful.</returns>
    public CudaDriverAvailability TryInitialize() => NvcudaDriver.TryInitialize();

    /// <summary>Reads the number of visible CUDA devices.</summary>
    /// <returns>The device count when successful; otherwise <see langword="null"/>.</returns>
    public int? TryReadDeviceCount() => NvcudaDriver.TryReadDeviceCount();

    /// <summary>Reads the CUDA API version advertised by the loaded driver.</summary>
    /// <returns>The concrete version encoded by the driver.</returns>
    public int? TryReadCudaMajorVersion() => NvcudaDriver.TryReadCudaMajorVersion();

    /// <summary>Gets the opaque driver handle for a zero-based device ordinal.</summary>
    /// <param name="ordinal">The zero-based device ordinal to resolve.</param>
    /// <returns>The device handle when successful; otherwise <see langword="null"/>.</returns>
    public int? TryReadDeviceHandle(int ordinal) => NvcudaDriver.TryReadDeviceHandle(ordinal);

    /// <summary>Reads the human-readable name of a device.</summary>
    /// <param name="device">The opaque device handle returned by the driver.</param>
    /// <returns>The reported product name when successful; otherwise <see langword="null"/>.</returns>
    public string? TryReadDeviceName(int device) => NvcudaDriver.TryReadDeviceName(device);

    /// <summary>Reads the stable UUID of a device.</summary>
    /// <param name="device">The opaque device handle returned by the driver.</param>
    /// <returns>A lowercase, hyphenated UUID when obtainable; otherwise <see langword="null"/>.</returns>
    public string? TryReadDeviceUuid(int device) => NvcudaDriver.TryReadDeviceUuid(device);

    /// <summary>Reads free and total memory on a device through a scoped primary context.</summary>
    /// <param name="device">The opaque device handle returned by the driver.</param>
    /// <returns>Free and total bytes when successful; otherwise <see langword="null"/>.</returns>
    public (long FreeBytes, long TotalBytes)? TryReadMemoryInfo(int device)
        => NvcudaDriver.WithContext(device, NvcudaDriver.TryReadMemoryInfo, default((long, long)?));
}
