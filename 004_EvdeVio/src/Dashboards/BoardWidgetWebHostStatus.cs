/*
 * States of a board widget's web host, including a sandbox that cannot be reached.
 */
namespace EvdeVio.Dashboards;

public enum BoardWidgetWebHostStatus
{
    Ready,
    Loading,
    Unauthorized,
    Failed,
    Slow,
    SandboxUnreachable,
}
