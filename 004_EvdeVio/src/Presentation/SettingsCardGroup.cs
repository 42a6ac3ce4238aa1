/*
 * Attached properties that turn a Border into a grouped list of settings rows. Setting IsEnabled
 * on a Border hooks Loaded. Apply then walks the Border's content with Collect, gathering visible
 * SettingsCards and Borders marked IsRow. Each row gets a transparent background, a top divider
 * from the second row on, and outer corners rounded only at the list ends. Every visited element
 * is watched, so a later visibility change reruns Apply.
 */
using CommunityToolkit.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Runtime.CompilerServices;

namespace EvdeVio.Presentation;

/// <summary>
/// Joins SettingsCards into one list with Windows 11 Settings inner corners
/// while retaining their individual cards and keyboard-focus visuals.
/// </summary>
public static class SettingsCardGroup
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SettingsCardGroup),
            new PropertyMetadata(defaultValue: false, OnEnabledChanged));

    /// <summary>
    /// Marks a Border as one row, so Collect adds it instead of searching inside it.
    /// </summary>
    public static readonly DependencyProperty IsRowProperty =
        DependencyProperty.RegisterAttached(
            "IsRow",
            typeof(bool),
            typeof(SettingsCardGroup),
            new PropertyMetadata(defaultValue: false));

    private const double InnerCornerRadius = 7;
    /// <summary>
    /// Records which elements already carry a visibility callback, without keeping them alive, so
    /// repeated Apply runs do not register duplicates.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, object> Watched = [];

    public static bool GetIsEnabled(DependencyObject target) =>
        (bool)target.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject target, bool value) =>
        target.SetValue(IsEnabledProperty, value);

    public static bool GetIsRow(DependencyObject target) =>
        (bool)target.GetValue(IsRowProperty);

    public static void SetIsRow(DependencyObject target, bool value) =>
        target.SetValue(IsRowProperty, value);

    private static void OnEnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not Border group)
        {
            // Any non-Border target throws, even when the value is set to false.
            throw new ArgumentException("A settings card group requires a Border.", nameof(target));
        }

        // Unsubscribing first keeps repeated enabling from adding a second Loaded handler;
        // disabling leaves any styling already applied in place.
        group.Loaded -= OnLoaded;
        if (!(bool)args.NewValue)
        {
            return;
        }

        group.Loaded += OnLoaded;
        // An already loaded Border will not raise Loaded for this change, so it is styled
        // immediately.
        if (group.IsLoaded)
        {
            Apply(group);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs args) =>
        Apply((Border)sender);

    private static void Apply(Border group)
    {
        // The row list is rebuilt on every run, so corners and dividers follow the current visible
        // set.
        var rows = new List<FrameworkElement>();
        Collect(group.Child, rows, group);

        for (var index = 0; index < rows.Count; index++)
        {
            var firstOffset = index > 0 ? 1 : 0;
            // Order is top-left, top-right, bottom-right, bottom-left. With three rows: row 0 gets
            // (7,7,0,0) and top thickness 0, row 1 gets (0,0,0,0) and top 1, and row 2 gets
            // (0,0,7,7) and top 1. A single row rounds all four corners.
            var corners = new CornerRadius(
                index == 0 ? InnerCornerRadius : 0,
                index == 0 ? InnerCornerRadius : 0,
                index == rows.Count - 1 ? InnerCornerRadius : 0,
                index == rows.Count - 1 ? InnerCornerRadius : 0);
            // Only the top edge is drawn, and only from the second row, giving one divider between
            // neighbors.
            var borderThickness = new Thickness(0, firstOffset, 0, 0);

            switch (rows[index])
            {
                case SettingsCard card:
                    card.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                    card.BorderThickness = borderThickness;
                    card.CornerRadius = corners;
                    break;
                case Border row:
                    row.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                    row.BorderThickness = borderThickness;
                    row.CornerRadius = corners;
                    break;
            }
        }
    }

    private static void Collect(object? node, List<FrameworkElement> rows, Border group)
    {
        if (node is UIElement element)
        {
            // Watching happens before the collapsed check, so an element hidden now still triggers
            // Apply when it becomes visible.
            Watch(element, group);
            if (element.Visibility == Visibility.Collapsed)
            {
                // A collapsed element is skipped together with all of its descendants.
                return;
            }
        }

        switch (node)
        {
            case SettingsCard card:
                rows.Add(card);
                break;
            // This case must come before the general Border case, or a marked row would be
            // searched as a container.
            case Border row when GetIsRow(row):
                rows.Add(row);
                break;
            case Border container:
                Collect(container.Child, rows, group);
                break;
            case Panel panel:
                foreach (var child in panel.Children)
                {
                    Collect(child, rows, group);
                }
                break;
            case ContentControl contentControl:
                Collect(contentControl.Content, rows, group);
                break;
        }
    }

    private static void Watch(UIElement element, Border group)
    {
        if (Watched.TryGetValue(element, out _))
        {
            return;
        }

        Watched.Add(element, new object());

        // Do not let this bookkeeping element keep a whole settings page
        // alive after the page is unloaded.
        var weakGroup = new WeakReference<Border>(group);
        // Any visibility change on the element reruns Apply on the group.
        _ = element.RegisterPropertyChangedCallback(
            UIElement.VisibilityProperty,
            (_, _) =>
            {
                // Once the group has been collected, the callback does nothing.
                if (weakGroup.TryGetTarget(out var current))
                {
                    Apply(current);
                }
            });
    }
}
