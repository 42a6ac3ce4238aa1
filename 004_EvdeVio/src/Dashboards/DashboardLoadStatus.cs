/*
 * Load states of a dashboard, from disconnected to loading.
 */
namespace EvdeVio.Dashboards;

internal enum DashboardLoadStatus
{
    Disconnected,
    Unavailable,
    Error,
    Ready,
    Loading,
}
