/*
 * Draws a ring with a centred dot in the accent brush; setting MarkSize sizes the grid and scales
 * the dot to match.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace EvdeVio.Chat;

/// <summary>The brand's mark: a ring around a dot in the accent colour, MarkSize pixels across.</summary>
internal sealed class BrandMark : Grid
{
    /// <summary>
    /// The ring has no size of its own, so it takes the grid's size.
    /// </summary>
    private readonly Ellipse _ring = new() { StrokeThickness = 2 };
    private readonly Ellipse _dot = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    public BrandMark()
    {
        // When the accent resource is missing or is not a brush, neither shape gets a stroke or
        // fill, so nothing is drawn.
        if (Application.Current.Resources.TryGetValue("AccentFillColorDefaultBrush", out var accent) && accent is Brush brush)
        {
            _ring.Stroke = brush;
            _dot.Fill = brush;
        }
        Children.Add(_ring);
        Children.Add(_dot);
    }

    public double MarkSize
    {
        // This returns Width, which is unset (NaN) until MarkSize has been assigned.
        get => Width;
        set
        {
            Width = Height = value;
            // The dot is 40% of the mark: a MarkSize of 20 gives an 8-pixel dot inside a 20-pixel
            // ring.
            _dot.Width = _dot.Height = value * 0.4;
        }
    }
}
