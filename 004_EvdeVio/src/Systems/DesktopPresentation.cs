using SelvaVia.Shared.Systems;

namespace EvdeVio.Systems;

internal static class DesktopPresentation
{
    /// <summary>Null when the system declares no desktop.</summary>
    public static DesktopSectionKind? Resolve(SystemRow row, bool connected) =>
        row.Environment?.Desktop != true ? null
        : !connected || row.Status == SystemStatus.Offline ? DesktopSectionKind.Offline
        : row.Status == SystemStatus.Online ? DesktopSectionKind.Available
        : DesktopSectionKind.NotReady;
}
