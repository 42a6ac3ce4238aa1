using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace EvdeVio.Windows;

internal static class TitleBarDragRegions
{
    /// <summary>
    /// Gives the window's caption the title bar's interactive parts as passthrough regions: its
    /// buttons and the hit areas placed on its canvases. The rest of the title bar drags the window.
    /// </summary>
    public static void RecomputeDragRegions(this TitleBar titleBar)
    {
        if (titleBar.XamlRoot is not { ContentIslandEnvironment: { } island } root) return;
        var rects = new List<RectInt32>();
        Collect(titleBar, root.RasterizationScale, rects);
        InputNonClientPointerSource.GetForWindowId(island.AppWindowId).SetRegionRects(NonClientRegionKind.Passthrough, [.. rects]);
    }

    private static void Collect(DependencyObject parent, double scale, List<RectInt32> rects)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            if (VisualTreeHelper.GetChild(parent, i) is not FrameworkElement child || child.Visibility != Visibility.Visible) continue;
            if (child is ButtonBase || parent is Canvas)
            {
                var origin = child.TransformToVisual(null).TransformPoint(default);
                rects.Add(new RectInt32((int)(origin.X * scale), (int)(origin.Y * scale),
                    (int)(child.ActualWidth * scale), (int)(child.ActualHeight * scale)));
                continue;
            }
            Collect(child, scale, rects);
        }
    }
}
