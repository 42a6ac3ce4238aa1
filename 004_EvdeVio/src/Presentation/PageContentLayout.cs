/*
 * Sizes a page's content column to its Page. Setting the attached IsEnabled flag on a Grid or
 * StackPanel stores a private ColumnState in a hidden attached property. While the column is
 * loaded, that state finds the nearest enclosing Page, listens to its size changes, and resizes,
 * centres and pads the column. Unloading the column or turning the flag off unhooks those
 * handlers.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace EvdeVio.Presentation;

public static class PageContentLayout
{
    /// <summary>
    /// Each change runs OnEnabledChanged, which builds a new state rather than reusing the old one.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(PageContentLayout),
            new PropertyMetadata(false, OnEnabledChanged));

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(object), typeof(PageContentLayout), new PropertyMetadata(null));

    public static bool GetIsEnabled(DependencyObject target) => (bool)target.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject target, bool value) => target.SetValue(IsEnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        // This check runs before the new value is read, so even setting false on another element
        // type throws.
        if (target is not Grid && target is not StackPanel)
        {
            throw new ArgumentException("Page content layout requires a Grid or StackPanel.", nameof(target));
        }

        // Detaching first matters: without it the old state's Loaded, Unloaded and SizeChanged
        // handlers would stay hooked beside the new ones.
        if (target.GetValue(StateProperty) is ColumnState current)
        {
            current.Detach();
        }

        target.SetValue(StateProperty, (bool)args.NewValue ? new ColumnState((FrameworkElement)target) : null);
    }

    private sealed class ColumnState
    {
        private readonly FrameworkElement _column;
        private Page? _page;

        public ColumnState(FrameworkElement column)
        {
            _column = column;
            column.Loaded += OnLoaded;
            column.Unloaded += OnUnloaded;
            // An already loaded column raises no further Loaded event, so it attaches at once.
            if (column.IsLoaded)
            {
                AttachPage();
            }
        }

        public void Detach()
        {
            _column.Loaded -= OnLoaded;
            _column.Unloaded -= OnUnloaded;
            DetachPage();
        }

        private void OnLoaded(object sender, RoutedEventArgs args) => AttachPage();
        private void OnUnloaded(object sender, RoutedEventArgs args) => DetachPage();

        private void AttachPage()
        {
            // Prevents a repeated Loaded from adding a second SizeChanged handler.
            DetachPage();
            // Walks from the column itself upward and stops at the first Page; reaching the root
            // with none throws.
            for (DependencyObject? current = _column; current is not null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is Page page)
                {
                    _page = page;
                    page.SizeChanged += OnPageSizeChanged;
                    Apply();
                    return;
                }
            }

            throw new InvalidOperationException("Page content layout must be inside a Page.");
        }

        private void DetachPage()
        {
            if (_page is not null)
            {
                _page.SizeChanged -= OnPageSizeChanged;
            }

            _page = null;
        }

        private void OnPageSizeChanged(object sender, SizeChangedEventArgs args) => Apply();

        private void Apply()
        {
            var width = _page!.ActualWidth;
            var horizontalPadding = PageResponsiveLayout.HorizontalPadding(PageResponsiveLayout.TierFor(width));
            // Padding sits inside Width, so adding it on both sides leaves exactly ContentWidth
            // for the children: a content width of 600 with padding 24 gives 648.
            _column.Width = PageResponsiveLayout.ContentWidth(width) + (2 * horizontalPadding);
            _column.MaxWidth = PageResponsiveLayout.ContentMaxWidth + (2 * horizontalPadding);
            _column.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
            var padding = new Thickness(horizontalPadding, PageResponsiveLayout.PaddingTop, horizontalPadding, PageResponsiveLayout.PaddingBottom);
            if (_column is Grid grid) grid.Padding = padding;
            else if (_column is StackPanel panel) panel.Padding = padding;
        }
    }
}
