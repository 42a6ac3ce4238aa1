/*
 * Reasons a board widget ticket can fail.
 */
namespace EvdeVio.Dashboards;

internal enum BoardWidgetTicketFailure
{
    RefreshUnavailable,
    RepeatedRejection,
    FrameUnavailable,
}
