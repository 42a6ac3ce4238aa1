/*
 * Declares the small enums shared by gateway code: approval kinds and scopes, speech failures,
 * handshake phases, error kinds and device token restore outcomes. It also declares an empty
 * marker for a cleared patch field.
 */
namespace SelvaVia.Shared;

public enum GatewayApprovalKind
{
    Exec,
    Plugin,
    SystemAgent,
    Device
}

public enum GatewayApprovalScopeKind
{
    StandingGrant,
    MessageSend,
    Payment,
    ExternalPost
}

public enum GatewaySpeechFailure
{
    Disconnected,
    Unsupported,
    PermissionRequired,
    InvalidAudio,
    UnsupportedAudio,
    TextTooLong,
    Synthesis,
    Playback,
    TimedOut,
    /// <summary>
    /// An alias with the same value, so a switch can cover only one of the two names.
    /// </summary>
    Permission = PermissionRequired
}

public enum GatewayRequestOutcomeUnknownReason
{
    ConnectionLost
}

public enum GatewayHandshakePhase
{
    Connecting,
    Challenge,
    Authenticating,
    Connected,
    Failed
}

public enum GatewayErrorKind
{
    Network,
    Timeout,
    Protocol,
    Unauthorized,
    Unavailable
}

public enum DeviceTokenRestoreOutcome
{
    Restored,
    NothingToRestore,
    Failed
}

/// <summary>Marks a patch field as cleared.</summary>
public readonly record struct PatchFieldClear;
