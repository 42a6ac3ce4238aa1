/*
 * States a board progress card's load can be in.
 */
namespace EvdeVio.Dashboards;

internal enum BoardProgressLoadStatus
{
    Loading,
    Unavailable,
    Ready,
    Error,
    Denied,
}
