/*
 * Routes a canvas surface request by its destination: the capabilities and connection destinations
 * go to the supplied hub callback by name, and the canvas destination runs the request's own
 * callback.
 */
namespace EvdeVio.Services;

internal sealed record CanvasWindowRequest(CanvasSurfaceDestination Destination, Action ShowCanvas)
{
    internal void Dispatch(Action<string> showHub)
    {
        ArgumentNullException.ThrowIfNull(showHub);
        switch (Destination)
        {
            case CanvasSurfaceDestination.Capabilities: showHub("capabilities"); break;
            case CanvasSurfaceDestination.Connection: showHub("connection"); break;
            case CanvasSurfaceDestination.Canvas:
                // A null callback is not ignored; the request throws instead, so a canvas request
                // always leads to a shown surface or an exception.
                if (ShowCanvas != null) { ShowCanvas(); break; }
                throw new InvalidOperationException("A Canvas surface request requires a Canvas callback.");
            default: throw new ArgumentOutOfRangeException(nameof(Destination));
        }
    }
}
