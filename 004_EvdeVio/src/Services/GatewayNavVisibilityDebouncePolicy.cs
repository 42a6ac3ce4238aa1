using SelvaVia.Shared;

namespace EvdeVio.Services;

internal enum GatewayNavVisibilityDecision
{
    /// <summary>Connected: cancel pending hide and show gateway nav immediately.</summary>
    ShowNow,

    /// <summary>Non-connected without debounce: cancel timer and hide now.</summary>
    HideNow,

    /// <summary>Non-connected with debounce: arm the 2s timer.</summary>
    ScheduleHide
}

/// <summary>
/// Sync policy for gateway nav visibility.
/// </summary>
internal static class GatewayNavVisibilityDebouncePolicy
{
    /// <summary>Window after a disconnect before hiding gateway nav.</summary>
    public static readonly TimeSpan DisconnectHideDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Only Connected shows nav. Every other status hides it, and the hide is delayed only when
    /// debounceDisconnected is set.
    /// </summary>
    public static GatewayNavVisibilityDecision GetDecision(
        ConnectionStatus status,
        bool debounceDisconnected)
    {
        if (status == ConnectionStatus.Connected)
            return GatewayNavVisibilityDecision.ShowNow;

        // A scheduled hide must still be confirmed with ShouldHideAfterDelay when the timer fires,
        // since the connection may have returned.
        return debounceDisconnected
            ? GatewayNavVisibilityDecision.ScheduleHide
            : GatewayNavVisibilityDecision.HideNow;
    }

    /// <summary>
    /// At timer fire: true when still not connected (safe to hide gateway nav).
    /// </summary>
    public static bool ShouldHideAfterDelay(ConnectionStatus status) =>
        status != ConnectionStatus.Connected;
}
