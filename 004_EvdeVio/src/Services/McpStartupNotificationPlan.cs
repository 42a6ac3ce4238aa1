/*
 * Plans whether to show or dismiss the MCP startup notification.
 */
namespace EvdeVio.Services;

internal readonly record struct McpStartupNotificationPlan(bool ShouldShow, string Message)
{
    public bool ShouldDismiss => !ShouldShow;
}
