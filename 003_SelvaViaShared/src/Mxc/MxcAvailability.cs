/*
 * Probes whether this machine can run commands in an MXC process container, and reports why not
 * when it cannot. Non-Windows hosts and platforms that MXC reports as unsupported are flagged as
 * Windows-unsupported. A failed probe or a missing base-container backend is reported as
 * unavailable without that flag.
 */
using Microsoft.Mxc.Sdk.V1;

namespace SelvaVia.Shared.Mxc;

public sealed record MxcAvailability(bool CanRunSystemRunSandbox, bool IsWindowsUnsupported, string? Reason)
{
    internal const string WindowsUnsupported = "windows_unsupported";

    public static MxcAvailability Probe(ISelvaViaLogger? logger)
    {
        if (!OperatingSystem.IsWindows())
            return Unsupported(logger, "platform");
        try
        {
            var support = MxcPlatform.GetPlatformSupport();
            if (!support.IsSupported)
                return Unsupported(logger, support.Reason ?? "platform");
            // Only a process-container backend at the base-container tier counts; other backends
            // or tiers leave the sandbox unavailable.
            var baseContainer = MxcPlatform.GetAvailableBackends().Any(backend =>
                backend.Backend == ContainmentBackend.ProcessContainer && backend.Tier == IsolationTier.BaseContainer);
            logger?.Info($"[mxc] operation=probe available={baseContainer}");
            return new MxcAvailability(baseContainer, false, baseContainer ? null : "base_container_unavailable");
        }
        catch (Exception ex) when (ex is MxcException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            logger?.Warn("[mxc] operation=probe-failed error=" + ex.GetType().Name);
            // IsWindowsUnsupported stays false here, so callers treat a failed probe as an
            // unavailable sandbox rather than an unsupported platform.
            return new MxcAvailability(false, false, "probe_failed");
        }
    }

    /// <summary>
    /// The detail reaches only the log; Reason is always windows_unsupported.
    /// </summary>
    private static MxcAvailability Unsupported(ISelvaViaLogger? logger, string detail)
    {
        logger?.Info("[mxc] operation=probe available=False reason=" + WindowsUnsupported + " detail=" + detail);
        return new MxcAvailability(false, true, WindowsUnsupported);
    }
}
