using SelvaVia.Shared.Inference.Catalog;

namespace SelvaVia.Shared.Inference;

/// <summary>
/// Free space visible to the SelvaVia tray (runtime package) and the Hugging Face model
/// cache. The runtime lives under LocalAppData; models live under the hub cache root — often
/// two different volumes, which is why callers must not sum the two.
/// </summary>
/// <param name="RuntimeAvailableBytes">Bytes available to the caller on the volume holding the managed runtime.</param>
/// <param name="ModelCacheAvailableBytes">Bytes available to the caller on the volume holding the HF hub cache.</param>
/// <param name="SharesVolume">True when both roots resolve to the same volume.</param>
public sealed record LocalAiDiskSpaceInfo(long RuntimeAvailableBytes, long ModelCacheAvailableBytes, bool SharesVolume)
{
    /// <summary>
    /// Headroom that is free on every destination: the tighter of the two volumes.
    /// </summary>
    public long AvailableBytes => Math.Min(RuntimeAvailableBytes, ModelCacheAvailableBytes);

    /// <summary>
    /// Bytes that must be free on a <i>single</i> volume. When the runtime root and the cache
    /// root sit on the same volume, two copies are required.
    /// </summary>
    /// <param name="perDestinationBytes">Bytes demanded on one destination.</param>
    public long RequiredBytes(long perDestinationBytes) =>
        SharesVolume ? checked(2 * perDestinationBytes) : perDestinationBytes;
}

/// <summary>Reads free space for the runtime / cache roots the setup flow writes to.</summary>
internal static class LocalAiDiskSpaceProbe
{
    /// <summary>Probes both roots; null on non-Windows or on a read failure.</summary>
    public static LocalAiDiskSpaceInfo? TryRead()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // The first override variable wins over the second, and the LocalAppData folder is
            // used only when neither is set.
            var runtimeDrive = ReadVolume(
                Environment.GetEnvironmentVariable("SELVAVIA_TRAY_LOCALAPPDATA_DIR")
                    ?? Environment.GetEnvironmentVariable("SELVAVIA_TRAY_LOCAL_DATA_DIR")
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            var cacheDrive = ReadVolume(HuggingFaceHubCache.ResolveCacheRoot());

            // Roots are compared ignoring case, so "c:\" and "C:\" count as one volume and the
            // download is needed twice there.
            return new LocalAiDiskSpaceInfo(
                runtimeDrive.AvailableFreeSpace,
                cacheDrive.AvailableFreeSpace,
                string.Equals(runtimeDrive.Name, cacheDrive.Name, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Only these failure kinds map to null. Any other exception reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// The full path is made absolute first, so a relative override resolves against the current
    /// directory, then cut to its root, e.g. "D:\models\hub" becomes "D:\".
    /// </summary>
    private static DriveInfo ReadVolume(string path) =>
        new(Path.GetPathRoot(Path.GetFullPath(path))!);
}
