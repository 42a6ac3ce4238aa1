// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Xaml;

namespace Microsoft.UI.Reactor.Core;

public readonly record struct GridSize(double Value, GridUnitType Unit)
{
    public static GridSize Auto => new(1, GridUnitType.Auto);
    public static GridSize Star(double weight = 1) => new(weight, GridUnitType.Star);
    public static GridSize Px(double pixels) => new(pixels, GridUnitType.Pixel);
}

/// <summary>A brush looked up by resource key when the element is shown.</summary>
public sealed record ThemeRef(string ResourceKey);

public static class Theme
{
    public static ThemeRef Ref(string resourceKey) => new(resourceKey);
    public static ThemeRef PrimaryText { get; } = new("TextFillColorPrimaryBrush");
    public static ThemeRef SecondaryText { get; } = new("TextFillColorSecondaryBrush");
    public static ThemeRef TertiaryText { get; } = new("TextFillColorTertiaryBrush");
    public static ThemeRef AccentText { get; } = new("AccentTextFillColorPrimaryBrush");
    public static ThemeRef Accent { get; } = new("AccentFillColorDefaultBrush");
    public static ThemeRef CardStroke { get; } = new("CardStrokeColorDefaultBrush");
    public static ThemeRef CardBackground { get; } = new("CardBackgroundFillColorDefaultBrush");
    public static ThemeRef SubtleFill { get; } = new("SubtleFillColorSecondaryBrush");
    public static ThemeRef LayerFill { get; } = new("LayerFillColorDefaultBrush");
    public static ThemeRef DividerStroke { get; } = new("DividerStrokeColorDefaultBrush");
    public static ThemeRef SystemCritical { get; } = new("SystemFillColorCriticalBrush");
    public static ThemeRef SystemCriticalBackground { get; } = new("SystemFillColorCriticalBackgroundBrush");
    public static ThemeRef SystemSuccess { get; } = new("SystemFillColorSuccessBrush");
    public static ThemeRef SystemSuccessBackground { get; } = new("SystemFillColorSuccessBackgroundBrush");
    public static ThemeRef SystemCaution { get; } = new("SystemFillColorCautionBrush");
    public static ThemeRef SystemAttentionBackground { get; } = new("SystemFillColorAttentionBackgroundBrush");
    public static ThemeRef SystemNeutralBackground { get; } = new("SystemFillColorNeutralBackgroundBrush");
}

/// <summary>Reads non-brush values from the app's theme resources.</summary>
public static class ThemeResource
{
    public static Thickness Thickness(string resourceKey) =>
        OperatingSystem.IsWindows() && Application.Current?.Resources.TryGetValue(resourceKey, out var value) == true && value is Thickness thickness
            ? thickness
            : default;
}

public sealed class Ref<T>(T current)
{
    public T Current { get; set; } = current;
}

/// <summary>Holds the control an element was shown as, once it is mounted.</summary>
public sealed class ElementRef<T> where T : class
{
    public T? Current { get; set; }
}

/// <summary>Makes typed elements of another assembly mountable: element type to handler factory.</summary>
public interface IElementHandler<TElement, TControl> where TElement : Element where TControl : FrameworkElement
{
    TControl Create(TElement element);
    void Update(TControl control, TElement element);
}

public static class ControlRegistry
{
    private static readonly Dictionary<Type, Func<object>> Handlers = [];

    public static void Register<TElement, TControl>(Func<IElementHandler<TElement, TControl>> factory)
        where TElement : Element where TControl : FrameworkElement
    {
        lock (Handlers)
        {
            Handlers[typeof(TElement)] = factory;
        }
    }

    /// <summary>A decorator element: its handler mounts, updates and unmounts it around the control of its child.</summary>
    public static void Register<TElement>(Func<IDecoratorElementHandler<TElement>> factory) where TElement : Element
    {
        lock (Handlers)
        {
            Handlers[typeof(TElement)] = () => new DecoratorHandler<TElement>(factory());
        }
    }

    internal static object? Resolve(Type elementType)
    {
        lock (Handlers)
        {
            return Handlers.TryGetValue(elementType, out var factory) ? factory() : null;
        }
    }
}
