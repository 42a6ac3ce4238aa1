/*
 * Declares the value sets the presentation layer uses for tray menu elements and icons, workspace
 * pages and session menus, setup warnings and sandbox status. Each member carries an explicit
 * number, so the integer behind a name stays the same if members are reordered. Any cast between
 * an int and one of these enums depends on those numbers.
 */
namespace EvdeVio.Presentation;

internal enum SandboxStatus
{
    /// <summary>
    /// Checking is 0, so a default or zero-initialized SandboxStatus reads as still checking rather
    /// than as a settled result.
    /// </summary>
    Checking = 0,
    Enabled = 1,
    Unsupported = 2,
    Unavailable = 3,
    Disabled = 4,
}

public enum SettingsExitCause
{
    History = 0,
    SidebarActivation = 1,
}

internal enum SetupNativeChatWarning
{
    None = 0,
    Unavailable = 1,
    AuthorityUnconfirmed = 2,
    RenderingFailed = 3,
}

/// <summary>
/// Has the same names and numbers as ConnectionStatusAccent, so a cast between the two keeps its
/// meaning. TrayHealthSeverity matches the numbers but calls 1 Ok instead of Success, so a by-name
/// conversion fails for that member.
/// </summary>
internal enum TrayMenuAccent
{
    Neutral = 0,
    Success = 1,
    Caution = 2,
    Critical = 3,
}

internal enum TrayMenuElementKind
{
    BrandHeader = 0,
    DashboardGlance = 1,
    ActiveSession = 2,
    GatewayCard = 3,
    DeviceCard = 4,
    SessionsSummary = 5,
    UsageSummary = 6,
    Action = 7,
    Flyout = 8,
    Separator = 9,
    Header = 10,
    StatusCard = 11,
    ErrorText = 12,
    KeyValue = 13,
    Spacer = 14,
    SessionCard = 15,
    Capability = 16,
    UsageTotals = 17,
    UsageProvider = 18,
    UsageWindow = 19,
    Toggle = 20,
    Text = 21,
}

internal enum TrayMenuIconIdentity
{
    None = 0,
    Approvals = 1,
    Permissions = 2,
    Dashboard = 3,
    Chat = 4,
    Canvas = 5,
    Diagnostics = 6,
    Setup = 7,
    Settings = 8,
    About = 9,
    Close = 10,
    System = 11,
    Terminal = 12,
    Browser = 13,
    Camera = 14,
    Screen = 15,
    Location = 16,
    Voice = 17,
    Speech = 18,
    Clipboard = 19,
    TextToSpeech = 20,
    Device = 21,
    App = 22,
    Document = 23,
    Ollama = 24,
}

public enum WorkspaceHomeTab
{
    Home = 0,
    AskSelvaVia = 1,
}

/// <summary>
/// AskSelvaVia is 3 here but 1 in WorkspaceHomeTab, so convert between the two by name, not by
/// casting.
/// </summary>
internal enum WorkspacePageId
{
    Home = 0,
    Notifications = 1,
    Settings = 2,
    AskSelvaVia = 3,
}

internal enum WorkspaceSessionMenuAction
{
    TogglePin = 0,
    Rename = 1,
    ToggleUnread = 2,
    ToggleArchive = 3,
    Fork = 4,
    CopyKey = 5,
    CopySessionId = 6,
    CopyMarkdown = 7,
    Reset = 8,
    Compact = 9,
    ExportTranscript = 10,
    Delete = 11,
}

internal enum WorkspaceSessionMenuEntryKind
{
    Item = 0,
    SubMenu = 1,
    Separator = 2,
}

internal enum WorkspaceSessionMenuIcon
{
    None = 0,
    Pin = 1,
    Unpin = 2,
    Rename = 3,
    MarkUnread = 4,
    MarkRead = 5,
    Archive = 6,
    Unarchive = 7,
    Fork = 8,
    Copy = 9,
    Reset = 10,
    Compact = 11,
    Export = 12,
    Delete = 13,
}
