using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvdeVio.A2UI.Rendering.Renderers;

/// <summary>
/// Places a container along its main axis (distribution) and across it (alignment): "start",
/// "center", "end" or "stretch". A stack cannot spread its children, so other values keep the default.
/// </summary>
internal static class ContainerHelpers
{
    public static void ApplyDistribution(StackPanel panel, string? distribution, bool horizontal) => Apply(panel, distribution, horizontal);

    public static void ApplyAlignment(StackPanel panel, string? alignment, bool horizontal) => Apply(panel, alignment, !horizontal);

    private static void Apply(StackPanel panel, string? value, bool horizontalAxis)
    {
        // Both alignment enums number start, center, end and stretch alike.
        int? position = value switch { "start" => 0, "center" => 1, "end" => 2, "stretch" => 3, _ => null };
        if (position is not { } p) return;
        if (horizontalAxis) panel.HorizontalAlignment = (HorizontalAlignment)p;
        else panel.VerticalAlignment = (VerticalAlignment)p;
    }
}
