/*
 * Pure predicates deciding a connection row's controls: whether Connect appears and whether its
 * status badge is drawn or allows disconnect.
 */
using EvdeVio;
using EvdeVio.Chat;
using EvdeVio.Helpers;
using SelvaVia.Connection;
using EvdeVio.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Reactor = Microsoft.UI.Reactor;

namespace EvdeVio.Pages;

internal static class ConnectionPageRowState
{
    /// <summary>
    /// Any live affordance hides Connect; otherwise it shows when inactive, or when active with
    /// toggling allowed.
    /// </summary>
    internal static bool ShouldShowConnect(bool isActive, bool hasLiveAffordance, bool allowConnectionToggle)
        => !hasLiveAffordance && (!isActive || allowConnectionToggle);

    internal static bool CanDisconnectFromBadge(OverallConnectionState state)
        => state is OverallConnectionState.Connected
            or OverallConnectionState.Reconnecting
            or OverallConnectionState.Handshaking
            or OverallConnectionState.AuthenticationBlocked
            or OverallConnectionState.Failed;

    /// <summary>
    /// Connecting draws a badge but cannot disconnect from it.
    /// </summary>
    internal static bool HasActiveRowBadge(OverallConnectionState state)
        => CanDisconnectFromBadge(state) || state == OverallConnectionState.Connecting;
}
