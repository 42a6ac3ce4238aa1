/*
 * Turns container component definitions into WinUI elements: Row and Column become horizontal and
 * vertical StackPanels, and Card becomes a bordered Border. Each renderer takes spacing and corner
 * radius from the theme, with fixed fallbacks when the theme leaves them unset. It asks the render
 * context for child ids and builds each one through ctx.BuildChild. Row and Column pass their
 * distribution and alignment strings to shared helpers before any children are added.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvdeVio.A2UI.Protocol;

namespace EvdeVio.A2UI.Rendering.Renderers;

public sealed class RowRenderer : IComponentRenderer
{
    public string ComponentName => "Row";

    public FrameworkElement Render(A2UIComponentDef c, RenderContext ctx)
    {
        var panel = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = ctx.Theme.Spacing ?? 8,
        };

        // When a property node is absent, the ?. operator hands the helper a null string rather
        // than throwing.
        ContainerHelpers.ApplyDistribution(panel, c.Properties["distribution"]?.GetValue<string>(), horizontal: true);
        ContainerHelpers.ApplyAlignment(panel, c.Properties["alignment"]?.GetValue<string>(), horizontal: true);

        foreach (var childId in ctx.GetExplicitChildren(c, "children"))
        {
            var child = ctx.BuildChild(childId);
            // A null result from BuildChild is skipped, so the panel holds only the children that
            // were built.
            if (child != null) panel.Children.Add(child);
        }

        return panel;
    }
}

public sealed class ColumnRenderer : IComponentRenderer
{
    public string ComponentName => "Column";

    public FrameworkElement Render(A2UIComponentDef c, RenderContext ctx)
    {
        var panel = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Vertical,
            Spacing = ctx.Theme.Spacing ?? 8,
            MinWidth = 0,
        };

        ContainerHelpers.ApplyDistribution(panel, c.Properties["distribution"]?.GetValue<string>(), horizontal: false);
        ContainerHelpers.ApplyAlignment(panel, c.Properties["alignment"]?.GetValue<string>(), horizontal: false);

        foreach (var childId in ctx.GetExplicitChildren(c, "children"))
        {
            var child = ctx.BuildChild(childId);
            if (child != null) panel.Children.Add(child);
        }

        return panel;
    }
}

public sealed class CardRenderer : IComponentRenderer
{
    public string ComponentName => "Card";

    public FrameworkElement Render(A2UIComponentDef c, RenderContext ctx)
    {
        // Nullable arithmetic: a Spacing of 6 gives 12, while a null Spacing makes the product
        // null and falls back to 16.
        var padding = ctx.Theme.Spacing * 2 ?? 16;

        var border = new Border
        {
            CornerRadius = new CornerRadius(ctx.Theme.CornerRadius ?? 8),
            Padding = new Thickness(padding),
            BorderThickness = new Thickness(1),
        };

        // If the resource is missing or is not a Brush, the border keeps its default background.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("CardBackgroundFillColorDefaultBrush", out var bgResource)
            && bgResource is Brush bgBrush)
        {
            border.Background = bgBrush;
        }

        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("CardStrokeColorDefaultBrush", out var strokeResource)
            && strokeResource is Brush strokeBrush)
        {
            border.BorderBrush = strokeBrush;
        }

        var childId = ctx.GetSingleChild(c, "child");
        if (childId != null)
        {
            // BuildChild may return null, which leaves an empty padded card.
            border.Child = ctx.BuildChild(childId);
        }

        return border;
    }
}
