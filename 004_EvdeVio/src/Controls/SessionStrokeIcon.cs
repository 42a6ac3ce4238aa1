/*
 * Draws a small stroked line icon from a fixed table of path geometries on a 24-by-24 canvas,
 * scaled into a Viewbox. Setting Kind parses the matching path string into the Path's Data, and a
 * kind with no entry clears it. Stroke, and fill when IsFilled is set, are bound to a Foreground
 * property: the control's own if set locally, otherwise its ContentPresenter parent's. The source
 * is chosen in the constructor and again on Loaded, because the visual parent only exists once the
 * control is in the tree.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using System.Collections.Generic;

namespace EvdeVio.Controls;

public sealed class SessionStrokeIcon : UserControl
{
    /// <summary>
    /// Coordinates are in a 24-unit space matching the Canvas below; None has no entry, so it draws
    /// nothing.
    /// </summary>
    private static readonly IReadOnlyDictionary<SessionStrokeIconKind, string> PathData = new Dictionary<SessionStrokeIconKind, string>
    {
        [SessionStrokeIconKind.Hand] = "M18 11V6a2 2 0 0 0-4 0v5 M14 10V4a2 2 0 0 0-4 0v6 M10 10.5V6a2 2 0 0 0-4 0v8 M6 14v-2a2 2 0 0 0-4 0v4c0 4.4 3.6 8 8 8h2c4.4 0 8-3.6 8-8v-5a2 2 0 0 0-4 0v2",
        [SessionStrokeIconKind.AlertTriangle] = "M21.73 18l-8-14a2 2 0 0 0-3.46 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3 M12 9v4 M12 17h0.01",
        [SessionStrokeIconKind.Pin] = "M12 17v5 M5 17h14v-1.76a2 2 0 0 0-1.11-1.79l-1.78-0.9A2 2 0 0 1 15 10.76V6h1a2 2 0 0 0 0-4H8a2 2 0 0 0 0 4h1v4.76a2 2 0 0 1-1.11 1.79l-1.78 0.9A2 2 0 0 0 5 15.24Z",
        [SessionStrokeIconKind.Archive] = "M3 3h18a1 1 0 0 1 1 1v3a1 1 0 0 1-1 1H3a1 1 0 0 1-1-1V4a1 1 0 0 1 1-1Z M4 8v11a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8 M10 12h4",
        [SessionStrokeIconKind.Braces] = "M8 3H7a2 2 0 0 0-2 2v5a2 2 0 0 1-2 2 2 2 0 0 1 2 2v5c0 1.1 0.9 2 2 2h1 M16 21h1a2 2 0 0 0 2-2v-5c0-1.1 0.9-2 2-2a2 2 0 0 1-2-2V5a2 2 0 0 0-2-2h-1",
        [SessionStrokeIconKind.Book] = "M4 19.5v-15A2.5 2.5 0 0 1 6.5 2H20v20H6.5a2.5 2.5 0 0 1 0-5H20",
        [SessionStrokeIconKind.Monitor] = "M4 3h16a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2Z M8 21h8 M12 17v4",
        [SessionStrokeIconKind.Bot] = "M12 8V4H8 M6 8h12a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2v-8a2 2 0 0 1 2-2Z M2 14h2 M20 14h2 M15 13v2 M9 13v2",
        [SessionStrokeIconKind.Kanban] = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2Z M8 7v7 M12 7v4 M16 7v9",
        [SessionStrokeIconKind.Coins] = "M2 8a6 6 0 1 0 12 0a6 6 0 1 0-12 0 M18.09 10.37A6 6 0 1 1 10.34 18 M7 6h1v4 M16.71 13.88l0.7 0.71l-2.82 2.82"
    };

    private readonly Path _path;
    private readonly Viewbox _box;
    private SessionStrokeIconKind _kind;
    private bool _isFilled;
    private DependencyObject? _paintSource;

    public SessionStrokeIcon()
    {
        // Thickness 2 is in canvas units, so at the default 16-pixel box it renders at about 2 ×
        // 16/24 ≈ 1.33 pixels.
        _path = new Path
        {
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };

        // The icon is decorative: not focusable, not hit-testable, and shown to automation only in
        // the Raw view.
        IsTabStop = false;
        IsHitTestVisible = false;
        _box = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Width = 16,
            Height = 16,
            Child = new Canvas { Width = 24, Height = 24, Children = { _path } }
        };
        Content = _box;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        BindPaint();
        Loaded += OnLoaded;
    }

    public SessionStrokeIconKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            // ConvertValue parses the path mini-language string into a Geometry on every set.
            _path.Data = PathData.TryGetValue(value, out var data)
                ? (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data)
                : null;
        }
    }

    public double IconSize
    {
        get => _box.Width;
        // Both sides get the same value to keep the icon square; the getter reads only Width.
        set => _box.Width = _box.Height = value;
    }

    public double StrokeWidth
    {
        get => _path.StrokeThickness;
        set => _path.StrokeThickness = value;
    }

    public bool IsFilled
    {
        get => _isFilled;
        set
        {
            _isFilled = value;
            BindFill();
        }
    }

    internal Path Shape => _path;

    /// <summary>
    /// Matching is exact and case-sensitive, so "Book" or an unknown id yields None and an empty
    /// icon.
    /// </summary>
    public static SessionStrokeIconKind ForSessionIcon(string iconId) => iconId switch
    {
        "braces" => SessionStrokeIconKind.Braces,
        "book" => SessionStrokeIconKind.Book,
        "monitor" => SessionStrokeIconKind.Monitor,
        "bot" => SessionStrokeIconKind.Bot,
        "kanban" => SessionStrokeIconKind.Kanban,
        "coins" => SessionStrokeIconKind.Coins,
        _ => SessionStrokeIconKind.None
    };

    private void BindPaint()
    {
        // A locally set Foreground wins; otherwise a ContentPresenter parent supplies the brush;
        // with any other parent or none, the control binds to itself.
        DependencyObject source = ReadLocalValue(ForegroundProperty) != DependencyProperty.UnsetValue
            || VisualTreeHelper.GetParent(this) is not ContentPresenter presenter
                ? this
                : presenter;
        // Rebinding only when the source changes keeps Loaded from replacing identical bindings.
        if (ReferenceEquals(source, _paintSource)) return;

        _paintSource = source;
        _path.SetBinding(Microsoft.UI.Xaml.Shapes.Shape.StrokeProperty, PaintBinding());
        // Fill binds to the same source, so it must follow a source change.
        BindFill();
    }

    private void BindFill()
    {
        // Without a paint source, or when not filled, any fill is cleared.
        if (_isFilled && _paintSource is not null)
            _path.SetBinding(Microsoft.UI.Xaml.Shapes.Shape.FillProperty, PaintBinding());
        else
            _path.ClearValue(Microsoft.UI.Xaml.Shapes.Shape.FillProperty);
    }

    /// <summary>
    /// Both Control and ContentPresenter expose a Foreground property, so this property path
    /// resolves on either source.
    /// </summary>
    private Binding PaintBinding() => new()
    {
        Source = _paintSource!,
        Path = new PropertyPath(nameof(Foreground))
    };

    /// <summary>
    /// By Loaded the parent is known, so the source is picked again.
    /// </summary>
    private void OnLoaded(object _, RoutedEventArgs __) => BindPaint();
}
