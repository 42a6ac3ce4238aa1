namespace EvdeVio.Controls;

/// <summary>
/// Action callbacks consumed by InboxView.
/// </summary>
internal sealed record InboxViewCommands(
    Action<string> OpenGatewayRoute,
    Func<string, string, Task<bool>> TryNavigateAsync,
    Action OpenSettings,
    Action OpenDashboard,
    Action? OpenPage = null,
    Action<string>? AskSelvaVia = null);
