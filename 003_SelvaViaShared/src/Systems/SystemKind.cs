/*
 * Declares the shared status vocabularies: kinds of system entry, system status, desktop lock
 * state, and the presence status that InstanceMerger derives from beacon age, disconnect reasons
 * and recent input.
 */
namespace SelvaVia.Shared.Systems;

public enum SystemKind
{
    Gateway,
    Node,
    Client,
    Host,
    Local,
    LocalInstance,
    Instance,
    ThisDevice,
    Machine,
    Worker,
    Pod,
    ConnectedApp,
    BrowserPresence,
    Cpu,
    Memory,
    Storage
}

public enum SystemStatus
{
    Unknown,
    Online,
    Offline,
    Starting,
    Stopping,
    Error,
    NeedsApproval,
    NeedsAttention,
    UpdateRequired
}

public enum DesktopLockState
{
    Unknown,
    Locked,
    Unlocked
}

public enum PresenceStatus
{
    Unknown,
    Connected,
    ObservedActivity,
    Stale,
    Disconnected
}
