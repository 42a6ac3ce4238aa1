namespace EvdeVio.Services;

/// <summary>The operator connection as the app shows it, derived by ConnectionStatusPresenter.Overall.</summary>
internal enum OverallConnectionState
{
    Disconnected,
    Connecting,
    Handshaking,
    Connected,
    Reconnecting,
    AuthenticationBlocked,
    Failed,
}
