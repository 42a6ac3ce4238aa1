// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;
using MenuFlyoutItemBase = Microsoft.UI.Reactor.Core.MenuFlyoutItemBase;

namespace Microsoft.UI.Reactor;

/// <summary>The element factories.</summary>
public static class Factories
{
    public static Element Empty() => new EmptyElement();
    public static Element When(bool condition, Func<Element> render) => condition ? render() : Empty();
    public static Element Component<TComponent, TProps>(TProps props) where TComponent : Component<TProps>, new() =>
        new ComponentElement(typeof(TComponent), props, static () => new TComponent());

    public static TextBlockElement TextBlock(string text) => new(text);
    public static StackElement VStack(params Element?[] children) => new(Orientation.Vertical, 0, children);
    public static StackElement VStack(double spacing, params Element?[] children) => new(Orientation.Vertical, spacing, children);
    public static StackElement HStack(params Element?[] children) => new(Orientation.Horizontal, 0, children);
    public static StackElement HStack(double spacing, params Element?[] children) => new(Orientation.Horizontal, spacing, children);
    public static GridElement Grid(GridSize[] columns, GridSize[] rows, params Element?[] children) => new(columns, rows, children);
    public static FlexElement FlexRow(params Element?[] children) => new(children);
    public static CanvasElement Canvas(params Element?[] children) => new(children);
    public static BorderElement Border(Element? child = null) => new(child);
    public static ScrollViewerElement ScrollViewer(Element? content) => new(content);
    public static ScrollViewElement ScrollView(Element? content) => new(content);
    public static ViewboxElement Viewbox(Element? content) => new(content);
    public static ItemContainerElement ItemContainer(Element? content) => new(content);
    public static ListViewElement ListView(Element? header, Element? footer, params Element?[] items) => new([header, .. items, footer]);
    public static ItemsViewElement ItemsView<T>(IReadOnlyList<T> items, Func<T, string> key, Func<T, int, Element> render) =>
        new([.. items.Select((item, index) => render(item, index).WithKey(key(item)))]);

    public static ButtonElement Button(string label, Action onClick) => Button(TextBlock(label), onClick);
    public static ButtonElement Button(string label, Func<Task> onClick) => Button(TextBlock(label), onClick);
    public static ButtonElement Button(Element content) => new(content, null);
    public static ButtonElement Button(Element content, Action onClick) => new(content, Run(onClick));
    public static ButtonElement Button(Element content, Func<Task> onClick) => new(content, onClick);
    public static ButtonElement SubtleButton(ButtonElement button) => button.SubtleButton();
    public static HyperlinkButtonElement HyperlinkButton(string content, Uri? navigateUri = null, Action? onClick = null) => new(TextBlock(content), navigateUri, onClick);
    public static HyperlinkButtonElement HyperlinkButton(Element content, Uri? navigateUri = null, Action? onClick = null) => new(content, navigateUri, onClick);
    public static ToggleButtonElement ToggleButton(Element content, bool isChecked, Action<bool> onChanged) => new(content, isChecked, onChanged);
    public static DropDownButtonElement DropDownButton(string label, MenuFlyoutItemBase[]? items = null) => new(TextBlock(label), items ?? []);
    public static AppBarButtonData AppBarButton(string label, Action onClick, string? icon) => new(label, icon, Run(onClick));
    public static AppBarButtonData AppBarButton(string label, Func<Task> onClick, string? icon) => new(label, icon, onClick);
    public static AppBarSeparatorData AppBarSeparator() => new();
    public static CommandBarElement CommandBar(AppBarItemBase[]? primary, AppBarItemBase[]? secondary = null) => new(primary ?? [], secondary ?? []);

    public static MenuFlyoutItemData MenuItem(string text, Action? onClick = null) => new(text, onClick is null ? null : Run(onClick));
    public static MenuFlyoutItemData MenuItem(string text, Func<Task> onClick) => new(text, onClick);
    public static MenuFlyoutItemBase[] MenuItems(params MenuFlyoutItemBase[] items) => items;
    public static MenuFlyoutItemBase MenuSeparator() => new(MenuItemKind.Separator, "", null);
    public static MenuFlyoutItemBase MenuSubItem(string text, params MenuFlyoutItemBase[] items) => new(MenuItemKind.SubItem, text, null) { Items = items };
    public static MenuFlyoutItemBase ToggleMenuItem(string text, bool isChecked, Action<bool> onChanged) =>
        new(MenuItemKind.Toggle, text, Run(() => onChanged(!isChecked))) { IsChecked = isChecked, OnCheckedChanged = onChanged };
    public static RadioMenuFlyoutItemData RadioMenuItem(string text, string group, bool isChecked, Action onClick) => new(text, group, isChecked, onClick);
    public static MenuFlyoutElement MenuFlyout(Element target, params MenuFlyoutItemBase[] items) => new(target, items);
    public static FlyoutElement Flyout(Element target, Element content) => new(target, content);

    public static InfoBarElement InfoBar(string? title = null, string? message = null) => new(title, message);
    public static ExpanderElement Expander(string header, Element content, bool isExpanded = false, Action<bool>? onExpandedChanged = null) =>
        new(header, content, isExpanded, onExpandedChanged);
    public static ContentDialogElement ContentDialog(string title, Element content, string primaryButtonText) => new(title, content, primaryButtonText);
    public static TabViewItemElement Tab(string header, Element content) => new(header, content);
    public static TabViewElement TabView(int selectedIndex, Action<int> onSelected, params TabViewItemElement[] items) => new(selectedIndex, onSelected, items);
    public static SelectorBarElement SelectorBar(SelectorBarItemElement[] items, int selectedIndex, Action<int> onSelected) => new(items, selectedIndex, onSelected);
    public static SelectorBarItemElement SelectorBarItem(string text, string? icon = null) => new(text, icon);

    public static TextBoxElement TextBox(string value, Action<string>? onChanged, string? placeholder = null, string? header = null) =>
        new(value, onChanged, placeholder) { Header = header };
    public static PasswordBoxElement PasswordBox(Optional<string> value, Action<string> onChanged, string? placeholder = null) =>
        new(value.HasValue ? value.Value! : "", onChanged, placeholder);
    public static AutoSuggestBoxElement AutoSuggestBox(string text, Action<string> onTextChanged, Action<string> onSuggestionChosen) =>
        new(text, onTextChanged, onSuggestionChosen);
    public static ComboBoxElement ComboBox(string[] items, int selectedIndex, Action<int> onSelectionChanged) => new(items, selectedIndex, onSelectionChanged);
    public static CheckBoxElement CheckBox(bool isChecked, Action<bool> onChanged, string? label = null) => new(isChecked, onChanged, label);
    public static RadioButtonElement RadioButton(string? content, bool isChecked, Action<bool> onChanged, string? group = null) => new(content, isChecked, onChanged, group);
    public static ToggleSwitchElement ToggleSwitch(bool isOn, Action<bool> onChanged, string? header = null, string? onContent = null, string? offContent = null) =>
        new(isOn, onChanged, header, onContent, offContent);
    public static TimePickerElement TimePicker(TimeSpan time, Action<TimeSpan> onChanged) => new(time, onChanged);
    public static CalendarDatePickerElement CalendarDatePicker(DateTimeOffset? date, Action<DateTimeOffset?> onChanged) => new(date, onChanged);

    public static ProgressRingElement ProgressRing() => new((double?)null);
    public static ProgressRingElement ProgressRing(double value) => new(value);
    public static ProgressBarElement Progress(double value) => new(value);
    public static FontIconElement FontIcon(string glyph, double? size = null, ThemeRef? foreground = null) => new(glyph, size, foreground);
    public static FontIconElement Icon(FontIconElement icon) => icon;
    public static ImageElement Image(string source) => new(source);
    public static PersonPictureElement PersonPicture() => new();
    public static AnnotatedScrollBarElement AnnotatedScrollBar() => new();
    public static PathElement Path2D() => new();

    internal static Func<Task> Run(Action action) => () =>
    {
        action();
        return Task.CompletedTask;
    };
}

/// <summary>The modifiers as plain static functions. Those named like a XAML type are extension methods on the
/// element types they are called with, so that <c>using static</c> does not hide that type.</summary>
public static class ElementExtensions
{
    public static T WithKey<T>(T e, string key) where T : Element => e.WithKey(key);
    public static T AutomationId<T>(T e, string id) where T : Element => e.AutomationId(id);
    public static T AutomationName<T>(T e, string name) where T : Element => e.AutomationName(name);
    public static T ItemStatus<T>(T e, string status) where T : Element => e.ItemStatus(status);
    public static T HeadingLevel<T>(T e, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel level) where T : Element => e.HeadingLevel(level);
    public static T PositionInSet<T>(T e, int position, int size) where T : Element => e.PositionInSet(position, size);
    public static T HAlign<T>(T e, Microsoft.UI.Xaml.HorizontalAlignment alignment) where T : Element => e.HAlign(alignment);
    public static T VAlign<T>(T e, Microsoft.UI.Xaml.VerticalAlignment alignment) where T : Element => e.VAlign(alignment);
    public static T Margin<T>(T e, double uniform) where T : Element => e.Margin(uniform);
    public static T Margin<T>(T e, double horizontal, double vertical) where T : Element => e.Margin(horizontal, vertical);
    public static T Margin<T>(T e, double left, double top, double right, double bottom) where T : Element => e.Margin(left, top, right, bottom);
    public static T Padding<T>(T e, double uniform) where T : Element => e.Padding(uniform);
    public static T Padding<T>(T e, double horizontal, double vertical) where T : Element => e.Padding(horizontal, vertical);
    public static T Padding<T>(T e, double left, double top, double right, double bottom) where T : Element => e.Padding(left, top, right, bottom);
    public static T MaxWidth<T>(T e, double width) where T : Element => e.MaxWidth(width);
    public static T MinWidth<T>(T e, double width) where T : Element => e.MinWidth(width);
    public static T MinHeight<T>(T e, double height) where T : Element => e.MinHeight(height);
    public static T IsEnabled<T>(T e, bool enabled) where T : Element => e.IsEnabled(enabled);
    public static T Foreground<T>(T e, ThemeRef brush) where T : Element => e.Foreground(brush);
    public static T Background<T>(T e, ThemeRef brush) where T : Element => e.Background(brush);
    public static T BorderBrush<T>(T e, ThemeRef brush) where T : Element => e.BorderBrush(brush);
    public static T BorderThickness<T>(T e, double uniform) where T : Element => e.BorderThickness(uniform);
    public static T BorderThickness<T>(T e, double left, double top, double right, double bottom) where T : Element => e.BorderThickness(left, top, right, bottom);
    public static T CornerRadius<T>(T e, double uniform) where T : Element => e.CornerRadius(uniform);
    public static T FontSize<T>(T e, double size) where T : Element => e.FontSize(size);
    public static T MaxLength<T>(T e, int length) where T : Element => e.MaxLength(length);
    public static TextBlockElement FontWeight(this TextBlockElement e, global::Windows.UI.Text.FontWeight weight) => ElementModifiers.FontWeight(e, weight);
    public static TextBlockElement TextWrapping(this TextBlockElement e, Microsoft.UI.Xaml.TextWrapping wrapping) => ElementModifiers.TextWrapping(e, wrapping);
    public static ButtonElement SubtleButton(ButtonElement e) => e.SubtleButton();
    public static TextBlockElement Set(TextBlockElement e, Action<TextBlock> configure) => e.Set(configure);
    public static GridElement Set(GridElement e, Action<Microsoft.UI.Xaml.Controls.Grid> configure) => e.Set(configure);
    public static ButtonElement Set(ButtonElement e, Action<Button> configure) => e.Set(configure);
}

public static class GridExtensions
{
    public static T Grid<T>(T e, int row = 0, int column = 0, int rowSpan = 1, int columnSpan = 1) where T : Element => e.Grid(row, column, rowSpan, columnSpan);
}

public static class StackExtensions;

public static class TreeExtensions;

public static class Reactor;

/// <summary>A value that may be absent.</summary>
public readonly record struct Optional<T>(bool HasValue, T? Value)
{
    public static implicit operator Optional<T>(T value) => new(true, value);
}

