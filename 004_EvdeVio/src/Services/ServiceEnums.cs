/*
 * Declares the status and outcome values the services layer shares: connection and probe results,
 * gateway repair and file access sync, setup and store migration stages, profile steps, and voice
 * and recording modes. Every member has an explicit number. Zero is the value any default or
 * uninitialized field takes, and in several of these enums zero is a success case.
 */
namespace EvdeVio.Services;

/// <summary>
/// Available is 0, so an AccountFieldStatus that nothing has assigned reads as Available.
/// </summary>
internal enum AccountFieldStatus
{
    Available = 0,
    Empty = 1,
    Denied = 2,
    Unsupported = 3,
    ContextUnsupported = 4,
    TooLarge = 5,
    Failed = 6,
}

public enum AppNotificationPersistence
{
    Persistent = 0,
    AutoDismiss = 1,
}

public enum AppNotificationSeverity
{
    Informational = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}

/// <summary>
/// Enabled is 0, so an AutoStartState that was never assigned reads as Enabled rather than Unknown.
/// </summary>
internal enum AutoStartState
{
    Enabled = 0,
    Disabled = 1,
    Unknown = 2,
}

internal enum CanvasSurfaceDestination
{
    Capabilities = 0,
    Connection = 1,
    Canvas = 2,
}

internal enum CaptureConsentType
{
    Screen = 0,
    Camera = 1,
    Location = 2,
}

internal enum ConnectionStatusAccent
{
    Neutral = 0,
    Success = 1,
    Caution = 2,
    Critical = 3,
}

internal enum DiagnosticsCopyKind
{
    SupportContext = 0,
    DebugBundle = 1,
    BrowserSetupGuidance = 2,
    PortDiagnostics = 3,
    CapabilityDiagnostics = 4,
    NodeInventory = 5,
    ChannelSummary = 6,
    ActivitySummary = 7,
    ExtensibilitySummary = 8,
}

internal enum DiagnosticsExportLineKind
{
    Text = 0,
    Jsonl = 1,
}

/// <summary>
/// In GatewayDirectConnectOutcome, GatewayOperatorConnectionStatus and GatewayProbeOutcome, zero is
/// Connected or Reachable, so a result left at its default looks like a success.
/// </summary>
internal enum GatewayDirectConnectOutcome
{
    Connected = 0,
    PairingRequired = 1,
    Failed = 2,
}

internal enum GatewayFileAccessSyncStatus
{
    NotApplicable = 0,
    Synced = 1,
    NeedsConfigAccess = 2,
    MigrationRequired = 3,
    PendingApplication = 4,
    Failed = 5,
}

public enum GatewayOperatorConnectionStatus
{
    Connected = 0,
    PairingRequired = 1,
    AuthFailed = 2,
    Timeout = 3,
    Failed = 4,
}

public enum GatewayProbeOutcome
{
    Reachable = 0,
    ErrorStatus = 1,
    Unreachable = 2,
    Failed = 3,
}

public enum JsonDiffLineKind
{
    Unchanged = 0,
    Removed = 1,
    Added = 2,
}

internal enum LaunchActivationKind
{
    Launch = 0,
    Protocol = 1,
    StartupTask = 2,
    Other = 3,
}

internal enum LocalAiSetupRoute
{
    Recovery = 0,
    NewInstall = 1,
    Blocked = 2,
}

public enum ManagedLocalGatewayRepairOutcome
{
    NotEligible = 0,
    AlreadyInProgress = 1,
    AbortedGatewayChanged = 2,
    AbortedUserIntent = 3,
    AbortedNonTransportFailure = 4,
    AttemptsExhausted = 5,
    ReconnectedWithoutRestart = 6,
    RestartFailed = 7,
    PortConflictBlocked = 8,
    PortConflictRepairFailed = 9,
    ReconnectPendingVerification = 10,
    Repaired = 11,
}

internal enum McpCapabilityEnablePlan
{
    ReuseCurrent = 0,
    RebuildFromCurrentSettings = 1,
}

internal enum NativeRestartWaitFailure
{
    PreviousInstance = 0,
    RecoveryStorage = 1,
}

internal enum OpenTelemetryEndpointConnectionState
{
    Disabled = 0,
    ProbeFlushed = 1,
    Failed = 2,
}

internal enum ProfileOffer
{
    Unavailable = 0,
    NotNeeded = 1,
    Offer = 2,
}

/// <summary>
/// Zero is NotAttempted, so a default ProfileStep reads as not attempted rather than as Saved or
/// Failed.
/// </summary>
internal enum ProfileStep
{
    NotAttempted = 0,
    Saved = 1,
    AlreadySet = 2,
    Denied = 3,
    Failed = 4,
    ContextChanged = 5,
    ReconnectRequired = 6,
    Uncertain = 7,
    NotYouIdentity = 8,
    Unavailable = 9,
}

public enum RecordingType
{
    Screen = 0,
    Camera = 1,
}

internal enum ReleaseSecurityClassification
{
    Unverified = 0,
    Ordinary = 1,
    Security = 2,
}

internal enum SetupDeferredPresentation
{
    None = 0,
    CloseUnboundShell = 1,
    OfferRetry = 2,
}

public enum SetupExistingGatewayKind
{
    None = 0,
    AppOwnedLocalWsl = 1,
    ExternalOnly = 2,
}

internal enum SetupHandoffAcquisitionStatus
{
    Acquired = 0,
    Busy = 1,
    Invalid = 2,
    Unavailable = 3,
    RetryRequired = 4,
}

internal enum SetupNativeLaunchFailure
{
    Invalid = 0,
    Changed = 1,
    Unavailable = 2,
}

internal enum SshForwardPortParseResult
{
    Ok = 0,
    RemoteInvalid = 1,
    LocalInvalid = 2,
}

/// <summary>
/// Numeric order is not progress order here. ValidationFailed through StartupRefused (8 to 14) sit
/// between AwaitingRemoval and Ready, so a greater-than test treats those failures as further along
/// than AwaitingRemoval. A default stage is Inspecting.
/// </summary>
internal enum StoreMigrationStage
{
    Inspecting = 0,
    Consent = 1,
    ClosingSource = 2,
    Preparing = 3,
    Completing = 4,
    Finalizing = 5,
    CloseSource = 6,
    AwaitingRemoval = 7,
    ValidationFailed = 8,
    UpdateRequired = 9,
    Unsupported = 10,
    InspectionFailed = 11,
    Recovery = 12,
    FinalizationFailed = 13,
    StartupRefused = 14,
    Ready = 15,
}

internal enum TrayHealthSeverity
{
    Neutral = 0,
    Ok = 1,
    Caution = 2,
    Critical = 3,
}

/// <summary>
/// Deny is 0, so a decision left at its default denies the navigation.
/// </summary>
internal enum UrlNavigationApprovalDecisionKind
{
    Deny = 0,
    AllowOnce = 1,
}

public enum VoiceMode
{
    Inactive = 0,
    PushToTalk = 1,
    VoiceChat = 2,
}

/// <summary>
/// Unknown is 0, so a failure kind left at its default falls into the catch-all rather than naming
/// disk, network or integrity.
/// </summary>
internal enum VoicePackDownloadFailureKind
{
    Unknown = 0,
    DiskFull = 1,
    Network = 2,
    Integrity = 3,
}
