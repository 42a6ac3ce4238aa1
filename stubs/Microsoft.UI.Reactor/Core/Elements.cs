// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using Microsoft.UI.Reactor.Layout;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using XamlShapes = Microsoft.UI.Xaml.Shapes;

namespace Microsoft.UI.Reactor.Core;

public sealed record TextBlockElement(string Text) : Element
{
    public TextBlockElement Set(Action<TextBlock> configure) => (TextBlockElement)AddSetter(configure);
}

/// <summary>Base of the elements that hold a list of child elements.</summary>
public abstract record ItemsElement(IReadOnlyList<Element?> Items) : Element
{
    public override IReadOnlyList<Element?> Children => Items;
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { Items = children };
}

public sealed record StackElement(Orientation Orientation, double Spacing, IReadOnlyList<Element?> Items) : ItemsElement(Items)
{
    public StackElement Set(Action<StackPanel> configure) => (StackElement)AddSetter(configure);
}

public sealed record GridElement(IReadOnlyList<GridSize> Columns, IReadOnlyList<GridSize> Rows, IReadOnlyList<Element?> Items) : ItemsElement(Items)
{
    public double ColumnSpacing { get; init; }
    public double RowSpacing { get; init; }
    public GridElement Set(Action<Grid> configure) => (GridElement)AddSetter(configure);
}

public sealed record FlexElement(IReadOnlyList<Element?> Items) : ItemsElement(Items)
{
    public FlexWrap Wrap { get; init; }
    public double ColumnGap { get; init; }
    public double RowGap { get; init; }
    public FlexAlign AlignItems { get; init; } = FlexAlign.Stretch;
}

public sealed record CanvasElement(IReadOnlyList<Element?> Items) : ItemsElement(Items);

/// <summary>Base of the elements that hold one content element.</summary>
public abstract record ContentElement(Element? Content) : Element
{
    public override IReadOnlyList<Element?> Children => [Content];
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { Content = children[0] };
}

public sealed record BorderElement(Element? Child) : ContentElement(Child)
{
    public BorderElement Set(Action<Border> configure) => (BorderElement)AddSetter(configure);
}

public sealed record ScrollViewerElement(Element? Child) : ContentElement(Child)
{
    public ScrollBarVisibility HorizontalScrollBarVisibility { get; init; } = ScrollBarVisibility.Disabled;
    public ScrollBarVisibility VerticalScrollBarVisibility { get; init; } = ScrollBarVisibility.Auto;
    public ScrollMode HorizontalScrollMode { get; init; } = ScrollMode.Disabled;
    public ScrollMode VerticalScrollMode { get; init; } = ScrollMode.Enabled;
    public ScrollViewerElement Set(Action<ScrollViewer> configure) => (ScrollViewerElement)AddSetter(configure);
}

public sealed record ScrollViewElement(Element? Child) : ContentElement(Child)
{
    public ScrollViewElement Set(Action<ScrollView> configure) => (ScrollViewElement)AddSetter(configure);
}

public sealed record ViewboxElement(Element? Child) : ContentElement(Child)
{
    public ViewboxElement Set(Action<Viewbox> configure) => (ViewboxElement)AddSetter(configure);
}

public sealed record ItemContainerElement(Element? Child) : ContentElement(Child)
{
    public ItemContainerElement Set(Action<ItemContainer> configure) => (ItemContainerElement)AddSetter(configure);
}

public sealed record ButtonElement(Element? Label, Func<Task>? OnClick) : ContentElement(Label)
{
    public ButtonElement Set(Action<Button> configure) => (ButtonElement)AddSetter(configure);
    public ButtonElement SubtleButton() => (ButtonElement)With(nameof(SubtleButton), true);
}

public sealed record HyperlinkButtonElement(Element? Label, Uri? NavigateUri, Action? OnClick) : ContentElement(Label)
{
    public HyperlinkButtonElement Set(Action<HyperlinkButton> configure) => (HyperlinkButtonElement)AddSetter(configure);
}

public sealed record ToggleButtonElement(Element? Label, bool IsChecked, Action<bool>? OnChanged) : ContentElement(Label)
{
    public ToggleButtonElement Set(Action<ToggleButton> configure) => (ToggleButtonElement)AddSetter(configure);
}

public sealed record DropDownButtonElement(Element? Label, IReadOnlyList<MenuFlyoutItemBase> Items) : ContentElement(Label)
{
    public override IReadOnlyList<Element?> Children => [Content, .. Items];
    public override Element WithChildren(IReadOnlyList<Element?> children) =>
        this with { Content = children[0], Items = [.. children.Skip(1).OfType<MenuFlyoutItemBase>()] };
    public DropDownButtonElement Set(Action<DropDownButton> configure) => (DropDownButtonElement)AddSetter(configure);
}

public sealed record ExpanderElement(string Header, Element? Body, bool IsExpanded, Action<bool>? OnExpandedChanged) : ContentElement(Body)
{
    public Element? HeaderContent { get; init; }
    public override IReadOnlyList<Element?> Children => [HeaderContent, Content];
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { HeaderContent = children[0], Content = children[1] };
    public ExpanderElement Set(Action<Expander> configure) => (ExpanderElement)AddSetter(configure);
}

public sealed record InfoBarElement(string? Title, string? Message) : ContentElement((Element?)null)
{
    public bool IsOpen { get; init; } = true;
    public bool IsClosable { get; init; } = true;
    public InfoBarSeverity Severity { get; init; }
    public string? ActionButtonContent { get; init; }
    public Action? OnActionButtonClick { get; init; }
    public Action? OnClosed { get; init; }
    public InfoBarElement Set(Action<InfoBar> configure) => (InfoBarElement)AddSetter(configure);
}

public sealed record ContentDialogElement(string Title, Element? Body, string PrimaryButtonText) : ContentElement(Body)
{
    public bool IsOpen { get; init; }
    public ContentDialogButton DefaultButton { get; init; }
    public string? CloseButtonText { get; init; }
    public bool IsPrimaryButtonEnabled { get; init; } = true;
    public Action? OnOpened { get; init; }
    public Action<ContentDialogResult>? OnClosed { get; init; }
    public ContentDialogElement Set(Action<ContentDialog> configure) => (ContentDialogElement)AddSetter(configure);
}

public sealed record FlyoutElement(Element Target, Element? Body) : ContentElement(Body)
{
    public override IReadOnlyList<Element?> Children => [Target, Content];
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { Target = children[0]!, Content = children[1] };
    public FlyoutElement Set(Action<Flyout> configure) => (FlyoutElement)AddSetter(configure);
}

public sealed record MenuFlyoutElement(Element Target, IReadOnlyList<MenuFlyoutItemBase> Items) : Element
{
    public override IReadOnlyList<Element?> Children => [Target, .. Items];
    public override Element WithChildren(IReadOnlyList<Element?> children) =>
        this with { Target = children[0]!, Items = [.. children.Skip(1).OfType<MenuFlyoutItemBase>()] };
    public MenuFlyoutElement Set(Action<MenuFlyout> configure) => (MenuFlyoutElement)AddSetter(configure);
}

public enum MenuItemKind { Item, Separator, SubItem, Toggle, Radio }

public record MenuFlyoutItemBase(MenuItemKind Kind, string Text, Func<Task>? OnClick) : Element
{
    public bool IsEnabled { get; init; } = true;
    public bool IsChecked { get; init; }
    public string? Group { get; init; }
    public Action<bool>? OnCheckedChanged { get; init; }
    public FontIconElement? IconElement { get; init; }
    public Visibility Visibility { get; init; }
    public IReadOnlyList<MenuFlyoutItemBase> Items { get; init; } = [];
    public override IReadOnlyList<Element?> Children => Items;
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { Items = [.. children.OfType<MenuFlyoutItemBase>()] };
}

/// <summary>A plain menu item; <see cref="Description"/> is shown as its tooltip.</summary>
public sealed record MenuFlyoutItemData : MenuFlyoutItemBase
{
    public MenuFlyoutItemData(string text, Func<Task>? onClick) : base(MenuItemKind.Item, text, onClick) { }
    public string? Description { get; init; }
}

public sealed record RadioMenuFlyoutItemData : MenuFlyoutItemBase
{
    public RadioMenuFlyoutItemData(string text, string group, bool isChecked, Action onClick)
        : base(MenuItemKind.Radio, text, Factories.Run(onClick))
    {
        Group = group;
        IsChecked = isChecked;
    }
}

public sealed record ProgressRingElement(double? Value) : Element
{
    public ProgressRingElement Set(Action<ProgressRing> configure) => (ProgressRingElement)AddSetter(configure);
}

public sealed record ProgressBarElement(double Value) : Element
{
    public ProgressBarElement Set(Action<ProgressBar> configure) => (ProgressBarElement)AddSetter(configure);
}

public sealed record FontIconElement(string Glyph, double? Size, ThemeRef? Foreground) : Element
{
    public FontIconElement Set(Action<FontIcon> configure) => (FontIconElement)AddSetter(configure);
}

public sealed record ImageElement(string Source) : Element
{
    public ImageElement Set(Action<Image> configure) => (ImageElement)AddSetter(configure);
}

public sealed record PersonPictureElement : Element
{
    public PersonPictureElement Set(Action<PersonPicture> configure) => (PersonPictureElement)AddSetter(configure);
}

public sealed record AnnotatedScrollBarElement : Element;

public sealed record PathElement : Element
{
    public PathElement Set(Action<XamlShapes.Path> configure) => (PathElement)AddSetter(configure);
}

public sealed record ComboBoxElement(IReadOnlyList<string> Items, int SelectedIndex, Action<int>? OnSelectionChanged) : Element
{
    public ComboBoxElement Set(Action<ComboBox> configure) => (ComboBoxElement)AddSetter(configure);
}

public sealed record SelectorBarItemElement(string Text, string? Icon) : Element;

public sealed record SelectorBarElement(IReadOnlyList<SelectorBarItemElement> Items, int SelectedIndex, Action<int>? OnSelected) : Element
{
    public override IReadOnlyList<Element?> Children => Items;
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { Items = [.. children.OfType<SelectorBarItemElement>()] };
    public SelectorBarElement Set(Action<SelectorBar> configure) => (SelectorBarElement)AddSetter(configure);
}

public sealed record TextBoxElement(string Value = "", Action<string>? OnChanged = null, string? Placeholder = null) : Element
{
    public TextBoxElement(string? placeholder) : this("", null, placeholder) { }
    public string? Header { get; init; }
    public TextBoxElement Set(Action<TextBox> configure) => (TextBoxElement)AddSetter(configure);
}

public sealed record PasswordBoxElement(string Value, Action<string>? OnChanged, string? Placeholder) : Element
{
    public PasswordBoxElement Set(Action<PasswordBox> configure) => (PasswordBoxElement)AddSetter(configure);
}

public sealed record AutoSuggestBoxElement(string Text, Action<string>? OnTextChanged, Action<string>? OnSuggestionChosen) : Element
{
    public AutoSuggestBoxElement(Action<string>? onTextChanged, Action<string>? onSuggestionChosen) : this("", onTextChanged, onSuggestionChosen) { }
    public string? PlaceholderText { get; init; }
    public FontIconElement? QueryIcon { get; init; }
    public string? Header { get; init; }
    public IReadOnlyList<string> Suggestions { get; init; } = [];
    public AutoSuggestBoxElement Set(Action<AutoSuggestBox> configure) => (AutoSuggestBoxElement)AddSetter(configure);
}

public sealed record CheckBoxElement(bool IsChecked, Action<bool>? OnChanged, string? Label) : Element
{
    public CheckBoxElement Set(Action<CheckBox> configure) => (CheckBoxElement)AddSetter(configure);
}

public sealed record RadioButtonElement(string? Label, bool IsChecked, Action<bool>? OnChanged, string? Group) : Element
{
    public RadioButtonElement Set(Action<RadioButton> configure) => (RadioButtonElement)AddSetter(configure);
}

public sealed record ToggleSwitchElement(bool IsOn, Action<bool>? OnChanged, string? Header, string? OnContent, string? OffContent) : Element
{
    public ToggleSwitchElement Set(Action<ToggleSwitch> configure) => (ToggleSwitchElement)AddSetter(configure);
}

public sealed record TimePickerElement(TimeSpan Time, Action<TimeSpan>? OnChanged) : Element
{
    public TimePickerElement Set(Action<TimePicker> configure) => (TimePickerElement)AddSetter(configure);
}

public sealed record CalendarDatePickerElement(DateTimeOffset? Date, Action<DateTimeOffset?>? OnChanged) : Element
{
    public CalendarDatePickerElement Set(Action<CalendarDatePicker> configure) => (CalendarDatePickerElement)AddSetter(configure);
}

public sealed record TabViewItemElement(string Header, Element? Body) : ContentElement(Body)
{
    public bool IsClosable { get; init; } = true;
    public TabViewItemElement Set(Action<TabViewItem> configure) => (TabViewItemElement)AddSetter(configure);
}

public sealed record TabViewElement(int SelectedIndex, Action<int>? OnSelected, IReadOnlyList<TabViewItemElement> Items) : Element
{
    public override IReadOnlyList<Element?> Children => Items;
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { Items = [.. children.OfType<TabViewItemElement>()] };
    public TabViewElement Set(Action<TabView> configure) => (TabViewElement)AddSetter(configure);
}

public sealed record ListViewElement(IReadOnlyList<Element?> Items) : ItemsElement(Items)
{
    public ListViewSelectionMode SelectionMode { get; init; } = ListViewSelectionMode.None;
    public ListViewElement Set(Action<ListView> configure) => (ListViewElement)AddSetter(configure);
}

public enum ItemsViewLayoutKind { Stack }

public sealed record ItemsViewElement(IReadOnlyList<Element?> Items) : ItemsElement(Items)
{
    public ItemsViewSelectionMode SelectionMode { get; init; } = ItemsViewSelectionMode.None;
    public ItemsViewLayoutKind LayoutKind { get; init; }
    public bool IsItemInvokedEnabled { get; init; }
    public ItemsViewElement Set(Action<ItemsView> configure) => (ItemsViewElement)AddSetter(configure);
}

/// <summary>Base of the command bar's items.</summary>
public abstract record AppBarItemBase : Element;

public sealed record AppBarButtonData(string Label, string? Icon, Func<Task>? OnClick) : AppBarItemBase
{
    public bool IsEnabled { get; init; } = true;
    public AppBarButtonData Set(Action<AppBarButton> configure) => (AppBarButtonData)AddSetter(configure);
}

public sealed record AppBarSeparatorData : AppBarItemBase;

public sealed record CommandBarElement(IReadOnlyList<AppBarItemBase> PrimaryCommands, IReadOnlyList<AppBarItemBase> SecondaryCommands) : Element
{
    public CommandBarDefaultLabelPosition DefaultLabelPosition { get; init; }
    public override IReadOnlyList<Element?> Children => [.. PrimaryCommands, .. SecondaryCommands];
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with
    {
        PrimaryCommands = [.. children.Take(PrimaryCommands.Count).OfType<AppBarItemBase>()],
        SecondaryCommands = [.. children.Skip(PrimaryCommands.Count).OfType<AppBarItemBase>()],
    };
    public CommandBarElement Set(Action<CommandBar> configure) => (CommandBarElement)AddSetter(configure);
}
