/*
 * Keeps a rectangle inside a work area by clamping only its origin; the size is unchanged.
 */
namespace EvdeVio.Presentation;

/// <summary>Physical-pixel placement for the desktop companion.</summary>
internal readonly record struct DesktopCompanionBounds(int X, int Y, int Width, int Height)
{
    public static DesktopCompanionBounds Clamp(int x, int y, int width, int height, DesktopCompanionBounds workArea)
    {
        // When the box is wider than the area, the maximum equals the area's left edge, so x pins
        // there: with X=0, Width=100 and width 150, maxX is 0.
        var maxX = workArea.X + Math.Max(0, workArea.Width - width);
        var maxY = workArea.Y + Math.Max(0, workArea.Height - height);
        return new DesktopCompanionBounds(
            Math.Clamp(x, workArea.X, maxX),
            Math.Clamp(y, workArea.Y, maxY),
            width,
            height);
    }
}
