/*
 * Reduces gateway connection state to one OverallConnectionState and maps it to a status pill
 * label key and accent. Overall reads the manager's operator role. Pill and IsLiveOrPending use
 * the overall state when they get one; otherwise Resolve derives it from the client's
 * ConnectionStatus.
 */
using SelvaVia.Connection;
using SelvaVia.Shared;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>Connection state for the status pill, the account menu and the connection page.</summary>
internal static class ConnectionStatusPresenter
{
    /// <summary>
    /// A manager that still holds its lost client while connecting is retrying, so that is
    /// Reconnecting; a refused token makes an error AuthenticationBlocked.
    /// </summary>
    public static OverallConnectionState Overall(IGatewayConnectionManager manager)
    {
        // The state and the error code are both read from this one snapshot.
        var snapshot = manager.CurrentSnapshot;
        return snapshot.OperatorState switch
        {
            RoleConnectionState.Connected => OverallConnectionState.Connected,
            RoleConnectionState.Connecting => manager.OperatorClient is null ? OverallConnectionState.Connecting : OverallConnectionState.Reconnecting,
            RoleConnectionState.Error => snapshot.ErrorCode is "UNAUTHORIZED" or "FORBIDDEN"
                ? OverallConnectionState.AuthenticationBlocked
                : OverallConnectionState.Failed,
            _ => OverallConnectionState.Disconnected,
        };
    }

    /// <summary>Without an overall state the client's status stands in for it.</summary>
    public static (string LabelKey, ConnectionStatusAccent Accent) Pill(OverallConnectionState? overall, ConnectionStatus status)
    {
        var state = Resolve(overall, status);
        // Connecting, Handshaking, Reconnecting and any other state fall to Caution. Neither
        // Overall nor Resolve produces Handshaking; it arrives here only as the overall argument.
        var accent = state switch
        {
            OverallConnectionState.Connected => ConnectionStatusAccent.Success,
            OverallConnectionState.AuthenticationBlocked or OverallConnectionState.Failed => ConnectionStatusAccent.Critical,
            OverallConnectionState.Disconnected => ConnectionStatusAccent.Neutral,
            _ => ConnectionStatusAccent.Caution,
        };
        return (LabelKey(state), accent);
    }

    /// <summary>
    /// The key embeds the enum member name, so Failed gives "ConnectionStatus_Failed" and renaming
    /// a member changes its resource key.
    /// </summary>
    public static string LabelKey(OverallConnectionState state) => $"ConnectionStatus_{state}";

    public static bool IsLiveOrPending(OverallConnectionState? overall, ConnectionStatus status)
        => Resolve(overall, status) is OverallConnectionState.Connected or OverallConnectionState.Connecting
            or OverallConnectionState.Handshaking or OverallConnectionState.Reconnecting;

    public static bool IsOperatorChannelLive(GatewayConnectionSnapshot snapshot)
        => snapshot.OperatorState == RoleConnectionState.Connected;

    /// <summary>
    /// A known overall state wins over any status. For example, overall Reconnecting with status
    /// Error still counts as live or pending.
    /// </summary>
    private static OverallConnectionState Resolve(OverallConnectionState? overall, ConnectionStatus status)
        => overall ?? status switch
        {
            ConnectionStatus.Connected => OverallConnectionState.Connected,
            ConnectionStatus.Connecting => OverallConnectionState.Connecting,
            ConnectionStatus.Error => OverallConnectionState.Failed,
            _ => OverallConnectionState.Disconnected,
        };
}
