/*
 * Loads the CUDA driver on first use and keeps its entry points as static function pointers shared
 * by every caller. TryInitialize must succeed before any reader returns data, because each reader
 * checks the initialized flag and returns null otherwise. Binding happens under a lock and is
 * retried on later calls until it succeeds, while cuInit runs on every TryInitialize call. Memory
 * can only be read with a device context current. WithContext provides this by retaining, pushing,
 * popping and releasing the device's primary context around the read.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SelvaVia.Shared.Inference;

/// <summary>
/// The CUDA driver API (<c>nvcuda.dll</c>, <c>libcuda.so.1</c> elsewhere), bound at run time so a
/// machine without the driver reads as <see cref="CudaDriverAvailability.NotInstalled"/>.
/// </summary>
internal static unsafe class NvcudaDriver
{
    /// <summary>
    /// Driver calls return 0 on success and an error code otherwise, and results are compared
    /// against this value.
    /// </summary>
    private const int CudaSuccess = 0;
    private static readonly object s_gate = new();
    /// <summary>
    /// Set only after a bind succeeds, so a missing or incompatible driver is looked for again on
    /// the next TryInitialize.
    /// </summary>
    private static bool s_bound;
    /// <summary>
    /// Recomputed on every TryInitialize, so a later cuInit failure turns all readers back to
    /// returning null.
    /// </summary>
    private static bool s_initialized;

    private static delegate* unmanaged<uint, int> s_init;
    private static delegate* unmanaged<int*, int> s_driverGetVersion;
    private static delegate* unmanaged<int*, int> s_deviceGetCount;
    private static delegate* unmanaged<int*, int, int> s_deviceGet;
    private static delegate* unmanaged<byte*, int, int, int> s_deviceGetName;
    /// <summary>
    /// The only optional entry point: it may stay null, and TryReadDeviceUuid checks for that
    /// before calling.
    /// </summary>
    private static delegate* unmanaged<byte*, int, int> s_deviceGetUuid;
    private static delegate* unmanaged<nint*, int, int> s_primaryCtxRetain;
    private static delegate* unmanaged<int, int> s_primaryCtxRelease;
    private static delegate* unmanaged<nint, int> s_ctxPushCurrent;
    private static delegate* unmanaged<nint*, int> s_ctxPopCurrent;
    private static delegate* unmanaged<nuint*, nuint*, int> s_memGetInfo;

    public static CudaDriverAvailability TryInitialize()
    {
        lock (s_gate)
        {
            if (!s_bound)
            {
                CudaDriverAvailability bound = Bind();
                if (bound != CudaDriverAvailability.Available)
                {
                    return bound;
                }
                s_bound = true;
            }
            s_initialized = s_init(0) == CudaSuccess;
            return s_initialized ? CudaDriverAvailability.Available : CudaDriverAvailability.InitializationFailed;
        }
    }

    public static int? TryReadDeviceCount()
    {
        if (!s_initialized) return null;
        int count;
        return s_deviceGetCount(&count) == CudaSuccess ? count : null;
    }

    /// <summary>The driver reports 1000 × major + 10 × minor, so 12040 is CUDA 12.</summary>
    public static int? TryReadCudaMajorVersion()
    {
        if (!s_initialized) return null;
        int version;
        // Example: 11080 / 1000 gives 11, and a zero or negative version yields null.
        return s_driverGetVersion(&version) == CudaSuccess && version > 0 ? version / 1000 : null;
    }

    public static int? TryReadDeviceHandle(int ordinal)
    {
        if (!s_initialized || ordinal < 0) return null;
        int device;
        return s_deviceGet(&device, ordinal) == CudaSuccess ? device : null;
    }

    public static string? TryReadDeviceName(int device)
    {
        if (!s_initialized) return null;
        byte* buffer = stackalloc byte[256];
        if (s_deviceGetName(buffer, 256, device) != CudaSuccess) return null;
        // The name ends at the first zero byte, and if no zero byte is found, all 256 bytes are
        // decoded. Example: 8 name bytes followed by a zero decode as just those 8 bytes, then the
        // text is trimmed, and an empty result becomes null.
        int length = new ReadOnlySpan<byte>(buffer, 256).IndexOf((byte)0);
        string name = Encoding.UTF8.GetString(buffer, length < 0 ? 256 : length).Trim();
        return name.Length == 0 ? null : name;
    }

    public static string? TryReadDeviceUuid(int device)
    {
        if (!s_initialized || s_deviceGetUuid == null) return null;
        byte* uuid = stackalloc byte[16];
        if (s_deviceGetUuid(uuid, device) != CudaSuccess) return null;
        // The 16 raw bytes become 32 lowercase hex digits grouped 8-4-4-4-12 and kept in stored
        // order. Building a Guid from them would reorder the bytes of the first three groups.
        string hex = Convert.ToHexStringLower(new ReadOnlySpan<byte>(uuid, 16));
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>Reads free and total memory of the device whose context is current.</summary>
    public static (long FreeBytes, long TotalBytes)? TryReadMemoryInfo()
    {
        if (!s_initialized) return null;
        nuint free, total;
        return s_memGetInfo(&free, &total) == CudaSuccess ? ((long)free, (long)total) : null;
    }

    /// <summary>
    /// Runs <paramref name="read"/> with the device's primary context current, and releases the
    /// context afterwards; any driver failure yields <paramref name="fallback"/>.
    /// </summary>
    public static T WithContext<T>(int device, Func<T> read, T fallback)
    {
        if (!s_initialized) return fallback;
        nint context;
        if (s_primaryCtxRetain(&context, device) != CudaSuccess) return fallback;
        try
        {
            // Once retain has succeeded, the outer finally releases the context on every path,
            // including a failed push or a read that throws.
            if (s_ctxPushCurrent(context) != CudaSuccess) return fallback;
            try
            {
                return read();
            }
            finally
            {
                // Pop runs only if push succeeded, and always before the release; its result is
                // ignored.
                nint popped;
                s_ctxPopCurrent(&popped);
            }
        }
        finally
        {
            s_primaryCtxRelease(device);
        }
    }

    private static CudaDriverAvailability Bind()
    {
        // Only Windows and Linux have a library name, so any other system reads as NotInstalled.
        string? library = OperatingSystem.IsWindows() ? "nvcuda.dll" : OperatingSystem.IsLinux() ? "libcuda.so.1" : null;
        if (library == null || !NativeLibrary.TryLoad(library, out nint handle))
        {
            return CudaDriverAvailability.NotInstalled;
        }
        nint init = Export(handle, "cuInit");
        nint driverGetVersion = Export(handle, "cuDriverGetVersion");
        nint deviceGetCount = Export(handle, "cuDeviceGetCount");
        nint deviceGet = Export(handle, "cuDeviceGet");
        nint deviceGetName = Export(handle, "cuDeviceGetName");
        nint primaryCtxRetain = Export(handle, "cuDevicePrimaryCtxRetain");
        // For these, the _v2 export is tried first, and the plain name is used only if it is
        // absent.
        nint primaryCtxRelease = Export(handle, "cuDevicePrimaryCtxRelease_v2", "cuDevicePrimaryCtxRelease");
        nint ctxPushCurrent = Export(handle, "cuCtxPushCurrent_v2", "cuCtxPushCurrent");
        nint ctxPopCurrent = Export(handle, "cuCtxPopCurrent_v2", "cuCtxPopCurrent");
        nint memGetInfo = Export(handle, "cuMemGetInfo_v2", "cuMemGetInfo");
        // Any missing required export frees the library and reports Incompatible before any
        // pointer is stored, so a partial bind is never kept.
        if (init == 0 || driverGetVersion == 0 || deviceGetCount == 0 || deviceGet == 0 || deviceGetName == 0
            || primaryCtxRetain == 0 || primaryCtxRelease == 0 || ctxPushCurrent == 0 || ctxPopCurrent == 0 || memGetInfo == 0)
        {
            NativeLibrary.Free(handle);
            return CudaDriverAvailability.Incompatible;
        }
        s_init = (delegate* unmanaged<uint, int>)init;
        s_driverGetVersion = (delegate* unmanaged<int*, int>)driverGetVersion;
        s_deviceGetCount = (delegate* unmanaged<int*, int>)deviceGetCount;
        s_deviceGet = (delegate* unmanaged<int*, int, int>)deviceGet;
        s_deviceGetName = (delegate* unmanaged<byte*, int, int, int>)deviceGetName;
        // Looked up but not required: a zero address only makes TryReadDeviceUuid return null.
        s_deviceGetUuid = (delegate* unmanaged<byte*, int, int>)Export(handle, "cuDeviceGetUuid_v2", "cuDeviceGetUuid");
        s_primaryCtxRetain = (delegate* unmanaged<nint*, int, int>)primaryCtxRetain;
        s_primaryCtxRelease = (delegate* unmanaged<int, int>)primaryCtxRelease;
        s_ctxPushCurrent = (delegate* unmanaged<nint, int>)ctxPushCurrent;
        s_ctxPopCurrent = (delegate* unmanaged<nint*, int>)ctxPopCurrent;
        s_memGetInfo = (delegate* unmanaged<nuint*, nuint*, int>)memGetInfo;
        return CudaDriverAvailability.Available;
    }

    private static nint Export(nint handle, params string[] names)
    {
        // Names are tried in order and the first export found wins; 0 means none of them exists.
        foreach (string name in names)
        {
            if (NativeLibrary.TryGetExport(handle, name, out nint address))
            {
                return address;
            }
        }
        return 0;
    }
}
