namespace EvdeVio.Systems;

internal enum DesktopSectionKind
{
    Available,
    Offline,
    NotReady,
}
