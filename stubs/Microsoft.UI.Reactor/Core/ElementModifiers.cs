// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using Microsoft.UI.Reactor.Animation;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace Microsoft.UI.Reactor.Core;

/// <summary>The fluent modifiers: each returns a copy of the element (of the same type) holding one more value.</summary>
public static class ElementModifiers
{
    private static T M<T>(T e, string name, object? value) where T : Element => (T)e.With(name, value);

    public static T WithKey<T>(this T e, string key) where T : Element => e with { Key = key };
    public static T Set<T>(this T e, string resourceKey, object value) where T : Element => e.Resources(r => r.Set(resourceKey, value));

    public static T AutomationId<T>(this T e, string id) where T : Element => M(e, nameof(AutomationId), id);
    public static T AutomationName<T>(this T e, string name) where T : Element => M(e, nameof(AutomationName), name);
    public static T HelpText<T>(this T e, string text) where T : Element => M(e, nameof(HelpText), text);
    public static T ItemStatus<T>(this T e, string status) where T : Element => M(e, nameof(ItemStatus), status);
    public static T AccessibilityView<T>(this T e, AccessibilityView view) where T : Element => M(e, nameof(AccessibilityView), view);
    public static T AccessibilityHidden<T>(this T e) where T : Element => e.AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    public static T LiveRegion<T>(this T e, AutomationLiveSetting setting) where T : Element => M(e, nameof(LiveRegion), setting);
    public static T HeadingLevel<T>(this T e, AutomationHeadingLevel level) where T : Element => M(e, nameof(HeadingLevel), level);
    public static T Landmark<T>(this T e, AutomationLandmarkType landmark) where T : Element => M(e, nameof(Landmark), landmark);
    public static T PositionInSet<T>(this T e, int position, int size) where T : Element => M(e, nameof(PositionInSet), (position, size));
    public static T Semantics<T>(this T e, string role) where T : Element => M(e, nameof(Semantics), role);
    public static T ToolTip<T>(this T e, object? tip) where T : Element => M(e, nameof(ToolTip), tip);

    public static T Grid<T>(this T e, int row = 0, int column = 0, int rowSpan = 1, int columnSpan = 1) where T : Element =>
        M(e, nameof(Grid), (row, column, rowSpan, columnSpan));
    public static T Canvas<T>(this T e, double x, double y) where T : Element => M(e, nameof(Canvas), (x, y));
    public static T Flex<T>(this T e, int grow, int shrink, int basis) where T : Element => M(e, nameof(Flex), (grow, shrink, basis));
    public static T HAlign<T>(this T e, HorizontalAlignment alignment) where T : Element => M(e, nameof(HAlign), alignment);
    public static T VAlign<T>(this T e, VerticalAlignment alignment) where T : Element => M(e, nameof(VAlign), alignment);
    public static T VCenter<T>(this T e) where T : Element => e.VAlign(VerticalAlignment.Center);
    public static T Center<T>(this T e) where T : Element => e.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center);
    public static T HorizontalContentAlignment<T>(this T e, HorizontalAlignment alignment) where T : Element => M(e, nameof(HorizontalContentAlignment), alignment);
    public static T VerticalContentAlignment<T>(this T e, VerticalAlignment alignment) where T : Element => M(e, nameof(VerticalContentAlignment), alignment);
    public static T Margin<T>(this T e, double uniform) where T : Element => M(e, nameof(Margin), new Thickness(uniform));
    public static T Margin<T>(this T e, double horizontal, double vertical) where T : Element => M(e, nameof(Margin), new Thickness(horizontal, vertical, horizontal, vertical));
    public static T Margin<T>(this T e, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : Element => M(e, nameof(Margin), new Thickness(left, top, right, bottom));
    public static T Margin<T>(this T e, Thickness margin) where T : Element => M(e, nameof(Margin), margin);
    public static T Padding<T>(this T e, Thickness padding) where T : Element => M(e, nameof(Padding), padding);
    public static T Padding<T>(this T e, double uniform) where T : Element => M(e, nameof(Padding), new Thickness(uniform));
    public static T Padding<T>(this T e, double horizontal, double vertical) where T : Element => M(e, nameof(Padding), new Thickness(horizontal, vertical, horizontal, vertical));
    public static T Padding<T>(this T e, double left, double top, double right, double bottom) where T : Element => M(e, nameof(Padding), new Thickness(left, top, right, bottom));
    public static T Size<T>(this T e, double width, double height) where T : Element => e.Width(width).Height(height);
    public static T Width<T>(this T e, double width) where T : Element => M(e, nameof(Width), width);
    public static T Height<T>(this T e, double height) where T : Element => M(e, nameof(Height), height);
    public static T MinWidth<T>(this T e, double width) where T : Element => M(e, nameof(MinWidth), width);
    public static T MinHeight<T>(this T e, double height) where T : Element => M(e, nameof(MinHeight), height);
    public static T MaxWidth<T>(this T e, double width) where T : Element => M(e, nameof(MaxWidth), width);
    public static T MaxHeight<T>(this T e, double height) where T : Element => M(e, nameof(MaxHeight), height);
    public static T IsEnabled<T>(this T e, bool enabled) where T : Element => M(e, nameof(IsEnabled), enabled);
    public static T IsVisible<T>(this T e, bool visible) where T : Element => M(e, nameof(IsVisible), visible);
    public static T Opacity<T>(this T e, double opacity) where T : Element => M(e, nameof(Opacity), opacity);
    public static T IsHitTestVisible<T>(this T e, bool visible) where T : Element => M(e, nameof(IsHitTestVisible), visible);
    public static T IsTabStop<T>(this T e, bool tabStop) where T : Element => M(e, nameof(IsTabStop), tabStop);

    public static T Foreground<T>(this T e, ThemeRef brush) where T : Element => M(e, nameof(Foreground), brush);
    public static T Foreground<T>(this T e, Brush brush) where T : Element => M(e, nameof(Foreground), brush);
    public static T Background<T>(this T e, ThemeRef brush) where T : Element => M(e, nameof(Background), brush);
    public static T Background<T>(this T e, Brush brush) where T : Element => M(e, nameof(Background), brush);
    public static T BorderBrush<T>(this T e, ThemeRef brush) where T : Element => M(e, nameof(BorderBrush), brush);
    public static T BorderBrush<T>(this T e, Brush brush) where T : Element => M(e, nameof(BorderBrush), brush);
    public static T BorderThickness<T>(this T e, double uniform) where T : Element => M(e, nameof(BorderThickness), new Thickness(uniform));
    public static T BorderThickness<T>(this T e, double left, double top, double right, double bottom) where T : Element => M(e, nameof(BorderThickness), new Thickness(left, top, right, bottom));
    public static T WithBorder<T>(this T e, ThemeRef brush, double thickness) where T : Element => e.BorderBrush(brush).BorderThickness(thickness);
    public static T CornerRadius<T>(this T e, double uniform) where T : Element => M(e, nameof(CornerRadius), new CornerRadius(uniform));
    public static T CornerRadius<T>(this T e, double topLeft, double topRight, double bottomRight, double bottomLeft) where T : Element =>
        M(e, nameof(CornerRadius), new CornerRadius(topLeft, topRight, bottomRight, bottomLeft));
    public static T ThemedCorner<T>(this T e, double uniform) where T : Element => e.CornerRadius(uniform);
    public static T ThemedCorner<T>(this T e, Func<CornerRadius> radius) where T : Element => M(e, nameof(CornerRadius), radius());
    public static T Resources<T>(this T e, Action<ResourceBuilder> build) where T : Element
    {
        var builder = new ResourceBuilder(e.Get<ResourceBuilder>(nameof(Resources))?.Values ?? []);
        build(builder);
        return M(e, nameof(Resources), builder);
    }
    public static T Resources<T>(this T e, Func<ResourceBuilder, ResourceBuilder> build) where T : Element => e.Resources(r => { build(r); });

    public static T FontSize<T>(this T e, double size) where T : Element => M(e, nameof(FontSize), size);
    public static T FontWeight<T>(this T e, FontWeight weight) where T : Element => M(e, nameof(FontWeight), weight);
    public static T SemiBold<T>(this T e) where T : Element => e.FontWeight(FontWeights.SemiBold);
    public static T FontFamily<T>(this T e, FontFamily family) where T : Element => M(e, nameof(FontFamily), family);
    public static T FontFamily<T>(this T e, string family) where T : Element => M(e, nameof(FontFamily), family);
    public static T TextWrapping<T>(this T e, TextWrapping wrapping) where T : Element => M(e, nameof(TextWrapping), wrapping);
    public static T TextTrimming<T>(this T e, TextTrimming trimming) where T : Element => M(e, nameof(TextTrimming), trimming);
    public static T TextAlignment<T>(this T e, TextAlignment alignment) where T : Element => M(e, nameof(TextAlignment), alignment);
    public static T TextDecorations<T>(this T e, TextDecorations decorations) where T : Element => M(e, nameof(TextDecorations), decorations);
    public static T MaxLines<T>(this T e, int lines) where T : Element => M(e, nameof(MaxLines), lines);
    public static T LineHeight<T>(this T e, double height) where T : Element => M(e, nameof(LineHeight), height);
    public static T IsTextSelectionEnabled<T>(this T e, bool enabled = true) where T : Element => M(e, nameof(IsTextSelectionEnabled), enabled);

    public static T AccentButton<T>(this T e) where T : Element => e.ApplyStyle("AccentButtonStyle");
    public static T ApplyStyle<T>(this T e, string styleKey) where T : Element => M(e, nameof(ApplyStyle), styleKey);
    public static T Header<T>(this T e, string header) where T : Element => e is TextBoxElement box ? (T)(Element)(box with { Header = header }) : M(e, nameof(Header), header);
    public static T PlaceholderText<T>(this T e, string text) where T : Element =>
        e is AutoSuggestBoxElement box ? (T)(Element)(box with { PlaceholderText = text }) : M(e, nameof(PlaceholderText), text);
    public static AutoSuggestBoxElement QueryIcon(this AutoSuggestBoxElement e, FontIconElement icon) => e with { QueryIcon = icon };
    public static TextBoxElement SearchInput(this TextBoxElement e) => M(e, nameof(SearchInput), true);
    public static T MaxLength<T>(this T e, int length) where T : Element => M(e, nameof(MaxLength), length);
    public static T AcceptsReturn<T>(this T e, bool accepts) where T : Element => M(e, nameof(AcceptsReturn), accepts);
    public static T IsActive<T>(this T e, bool active = true) where T : Element => M(e, nameof(IsActive), active);
    public static T IsClosable<T>(this T e, bool closable) where T : Element => e switch
    {
        InfoBarElement bar => (T)(Element)(bar with { IsClosable = closable }),
        TabViewItemElement tab => (T)(Element)(tab with { IsClosable = closable }),
        _ => M(e, nameof(IsClosable), closable),
    };
    public static InfoBarElement Severity(this InfoBarElement e, InfoBarSeverity severity) => e with { Severity = severity };
    public static InfoBarElement Error(this InfoBarElement e) => e.Severity(InfoBarSeverity.Error);
    public static InfoBarElement Warning(this InfoBarElement e) => e.Severity(InfoBarSeverity.Warning);
    public static InfoBarElement Informational(this InfoBarElement e) => e.Severity(InfoBarSeverity.Informational);
    public static InfoBarElement IconSource(this InfoBarElement e, FontIconElement icon) => M(e, nameof(IconSource), icon);
    public static T Content<T>(this T e, Element content) where T : ContentElement => e with { Content = content };
    public static ExpanderElement HeaderContent(this ExpanderElement e, Element header) => e with { HeaderContent = header };
    public static FlyoutElement Opened(this FlyoutElement e, Action opened) => M(e, nameof(Opened), opened);
    public static T WithFlyout<T>(this T e, Element flyout) where T : Element => M(e, nameof(WithFlyout), flyout);
    public static T WithFlyout<T>(this T e, MenuFlyoutItemBase[] items) where T : Element => M(e, nameof(WithFlyout), items);
    public static T WithContextFlyout<T>(this T e, MenuFlyoutItemBase[] items) where T : Element => M(e, nameof(WithContextFlyout), items);
    public static PersonPictureElement DisplayName(this PersonPictureElement e, string name) => M(e, nameof(DisplayName), name);

    public static TabViewElement IsAddTabButtonVisible(this TabViewElement e, bool visible) => M(e, nameof(IsAddTabButtonVisible), visible);
    public static TabViewElement CanDragTabs(this TabViewElement e, bool can) => M(e, nameof(CanDragTabs), can);
    public static TabViewElement CanReorderTabs(this TabViewElement e, bool can) => M(e, nameof(CanReorderTabs), can);
    public static TabViewElement TabWidthMode(this TabViewElement e, TabViewWidthMode mode) => M(e, nameof(TabWidthMode), mode);
    public static TabViewElement CloseButtonOverlayMode(this TabViewElement e, TabViewCloseButtonOverlayMode mode) => M(e, nameof(CloseButtonOverlayMode), mode);
    public static TabViewElement TabCloseRequested(this TabViewElement e, Action<int> closeRequested) => M(e, nameof(TabCloseRequested), closeRequested);

    public static T StrokeThickness<T>(this T e, double thickness) where T : Element => M(e, nameof(StrokeThickness), thickness);
    public static T StrokeStartLineCap<T>(this T e, PenLineCap cap) where T : Element => M(e, nameof(StrokeStartLineCap), cap);
    public static T StrokeEndLineCap<T>(this T e, PenLineCap cap) where T : Element => M(e, nameof(StrokeEndLineCap), cap);
    public static T StrokeLineJoin<T>(this T e, PenLineJoin join) where T : Element => M(e, nameof(StrokeLineJoin), join);
    public static T Stretch<T>(this T e, Stretch stretch) where T : Element => M(e, nameof(Stretch), stretch);

    public static T Translation<T>(this T e, float x, float y, float z) where T : Element => M(e, nameof(Translation), new global::System.Numerics.Vector3(x, y, z));
    public static T Transition<T>(this T e, Transition transition, Curve? curve = null) where T : Element => M(e, nameof(Transition), (transition, curve));
    public static T OpacityTransition<T>(this T e) where T : Element => M(e, nameof(OpacityTransition), true);
    public static T WithMotion<T>(this T e, bool enabled) where T : Element => M(e, nameof(WithMotion), enabled);
    public static T Stagger<T>(this T e, TimeSpan interval) where T : Element => M(e, nameof(Stagger), interval);
    public static T Keyframes<T>(this T e, string name, bool loop, Func<KeyframesBuilder, KeyframesBuilder> build) where T : Element =>
        M(e, "Keyframes:" + name, build(new KeyframesBuilder(loop, 0)));
    public static T Keyframes<T>(this T e, string name, int delay, Func<KeyframesBuilder, KeyframesBuilder> build) where T : Element =>
        M(e, "Keyframes:" + name, build(new KeyframesBuilder(false, delay)));

    public static T Ref<T, TControl>(this T e, ElementRef<TControl> reference) where T : Element where TControl : class => M(e, nameof(Ref), reference);
    public static T OnMount<T>(this T e, Action<FrameworkElement> mounted) where T : Element => e with { MountActions = [mounted] };
    public static T OnMountAdd<T>(this T e, Action<FrameworkElement> mounted) where T : Element => e with { MountActions = e.MountActions.Add(mounted) };
    public static T OnUnmount<T>(this T e, Action<FrameworkElement> unmounted) where T : Element => e with { UnmountActions = [unmounted] };
    public static T OnUnmountAdd<T>(this T e, Action<FrameworkElement> unmounted) where T : Element => e with { UnmountActions = e.UnmountActions.Add(unmounted) };
    public static T OnSizeChanged<T>(this T e, Action<object, SizeChangedEventArgs> handler) where T : Element => M(e, nameof(OnSizeChanged), handler);
    public static T OnGotFocus<T>(this T e, Action<object, RoutedEventArgs> handler) where T : Element => M(e, nameof(OnGotFocus), handler);
    public static T OnLostFocus<T>(this T e, Action<object, RoutedEventArgs> handler) where T : Element => M(e, nameof(OnLostFocus), handler);
    public static T OnKeyDown<T>(this T e, Action<object, KeyRoutedEventArgs> handler) where T : Element => M(e, nameof(OnKeyDown), handler);
    public static T OnPreviewKeyDown<T>(this T e, Action<object, KeyRoutedEventArgs> handler) where T : Element => M(e, nameof(OnPreviewKeyDown), handler);
    public static T OnPointerEntered<T>(this T e, Action<object, PointerRoutedEventArgs> handler) where T : Element => M(e, nameof(OnPointerEntered), handler);
    public static T OnPointerExited<T>(this T e, Action<object, PointerRoutedEventArgs> handler) where T : Element => M(e, nameof(OnPointerExited), handler);
}
