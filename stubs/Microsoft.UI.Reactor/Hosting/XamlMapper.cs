// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using XamlShapes = Microsoft.UI.Xaml.Shapes;
using ReactorMenuItem = Microsoft.UI.Reactor.Core.MenuFlyoutItemBase;

namespace Microsoft.UI.Reactor.Hosting;

/// <summary>
/// Shows resolved elements as WinUI controls in the plainest mapping: one control per element, reused while the
/// element type at that place stays the same, properties and modifiers copied on every render.
/// </summary>
internal static class XamlMapper
{
    private static readonly ConditionalWeakTable<UIElement, Element> Shown = [];
    private static readonly ConditionalWeakTable<UIElement, Element> Decorated = [];

    public static UIElement? Update(UIElement? current, Element? element)
    {
        if (element is null or EmptyElement)
        {
            Release(current);
            return null;
        }

        if (element is XamlHostElement host)
        {
            var content = host.Content();
            if (content is not null) host.Update?.Invoke(content);
            return content;
        }

        if (ControlRegistry.Resolve(element.GetType()) is IDecoratorHandler decorator)
        {
            return Decorate(current, element, decorator);
        }

        var reuse = current is not null && !Decorated.TryGetValue(current, out _)
            && Shown.TryGetValue(current, out var previous) && previous.GetType() == element.GetType();
        if (!reuse)
        {
            Release(current);
            current = Create(element);
        }

        Shown.AddOrUpdate(current!, element);
        Fill(current!, element);
        if (current is FrameworkElement framework)
        {
            Apply(framework, element);
            if (!reuse)
            {
                foreach (var mounted in element.MountActions)
                {
                    mounted(framework);
                }
            }
        }

        return current;
    }

    /// <summary>A decorator element shows the control of its child; its handler mounts it, updates it in place and unmounts it.</summary>
    private static UIElement Decorate(UIElement? current, Element element, IDecoratorHandler decorator)
    {
        UIElement control;
        if (current is not null && Decorated.TryGetValue(current, out var previous) && previous.GetType() == element.GetType())
        {
            Decorated.Remove(current);
            control = decorator.Update(new UpdateContext((_, child, shown) => Update(shown, child)!), previous, element, current);
        }
        else
        {
            Release(current);
            control = decorator.Mount(new MountContext(child => Update(null, child)!), element);
        }

        Decorated.AddOrUpdate(control, element);
        return control;
    }

    private static void Release(UIElement? control)
    {
        if (control is null)
        {
            return;
        }

        if (Decorated.TryGetValue(control, out var decorated))
        {
            Decorated.Remove(control);
            ((IDecoratorHandler)ControlRegistry.Resolve(decorated.GetType())!).Unmount(decorated, control);
        }

        switch (control)
        {
            case Microsoft.UI.Xaml.Controls.Panel panel:
                foreach (var child in panel.Children)
                {
                    Release(child);
                }
                break;
            case Border border:
                Release(border.Child);
                break;
            case ContentControl content:
                Release(content.Content as UIElement);
                break;
            case ItemsView items:
                foreach (var item in (Collection<UIElement>)items.ItemsSource)
                {
                    Release(item);
                }
                break;
        }

        if (control is FrameworkElement framework && Shown.TryGetValue(control, out var element))
        {
            foreach (var unmounted in element.UnmountActions)
            {
                unmounted(framework);
            }
        }
    }

    private static T Latest<T>(object sender) where T : Element => Shown.TryGetValue((UIElement)sender, out var element) ? (T)element : default!;

    private static UIElement Create(Element element)
    {
        UIElement control = element switch
        {
            TextBlockElement => new TextBlock(),
            StackElement or FlexElement => new StackPanel(),
            GridElement => new Grid(),
            CanvasElement => new Canvas(),
            BorderElement => new Border(),
            ScrollViewerElement => new ScrollViewer(),
            ScrollViewElement => new ScrollView(),
            ViewboxElement => new Viewbox(),
            ItemContainerElement => new ItemContainer(),
            ListViewElement => new ListView(),
            ItemsViewElement => new ItemsView { ItemsSource = new ObservableCollection<UIElement>() },
            ButtonElement => new Button(),
            HyperlinkButtonElement => new HyperlinkButton(),
            ToggleButtonElement => new ToggleButton(),
            DropDownButtonElement => new DropDownButton(),
            ExpanderElement => new Expander(),
            InfoBarElement => new InfoBar(),
            ContentDialogElement => new Border(),
            FlyoutElement or MenuFlyoutElement => new Border(),
            ProgressRingElement => new ProgressRing(),
            ProgressBarElement => new ProgressBar(),
            FontIconElement => new FontIcon(),
            ImageElement => new Image(),
            PersonPictureElement => new PersonPicture(),
            AnnotatedScrollBarElement => new AnnotatedScrollBar(),
            PathElement => new XamlShapes.Path(),
            ComboBoxElement => new ComboBox(),
            SelectorBarElement => new SelectorBar(),
            TextBoxElement => new TextBox(),
            PasswordBoxElement => new PasswordBox(),
            AutoSuggestBoxElement => new AutoSuggestBox(),
            CheckBoxElement => new CheckBox(),
            RadioButtonElement => new RadioButton(),
            ToggleSwitchElement => new ToggleSwitch(),
            TimePickerElement => new TimePicker(),
            CalendarDatePickerElement => new CalendarDatePicker(),
            TabViewElement => new TabView(),
            CommandBarElement => new CommandBar(),
            _ => CreateRegistered(element),
        };
        Wire(control);
        return control;
    }

    private static UIElement CreateRegistered(Element element)
    {
        RuntimeHelpers.RunClassConstructor(element.GetType().TypeHandle);
        var handler = ControlRegistry.Resolve(element.GetType())
            ?? throw new NotSupportedException($"No control is registered for {element.GetType().Name}.");
        return (UIElement)handler.GetType().GetMethod("Create")!.Invoke(handler, [element])!;
    }

    private static void Wire(UIElement control)
    {
        switch (control)
        {
            case Button button and not DropDownButton:
                button.Click += (sender, args) =>
                {
                    switch (Shown.TryGetValue((UIElement)sender, out var e) ? e : null)
                    {
                        case ButtonElement { OnClick: { } click }: click(); break;
                        case HyperlinkButtonElement { OnClick: { } click }: click(); break;
                    }
                };
                break;
            case ToggleButton toggle when control is not CheckBox and not RadioButton:
                toggle.Click += (sender, _) => Latest<ToggleButtonElement>(sender).OnChanged?.Invoke(((ToggleButton)sender).IsChecked == true);
                break;
            case CheckBox box:
                box.Click += (sender, _) => Latest<CheckBoxElement>(sender).OnChanged?.Invoke(((CheckBox)sender).IsChecked == true);
                break;
            case RadioButton radio:
                radio.Click += (sender, _) => Latest<RadioButtonElement>(sender).OnChanged?.Invoke(((RadioButton)sender).IsChecked == true);
                break;
            case ToggleSwitch toggle:
                toggle.Toggled += (sender, _) =>
                {
                    var latest = Latest<ToggleSwitchElement>(sender);
                    if (latest.IsOn != ((ToggleSwitch)sender).IsOn) latest.OnChanged?.Invoke(((ToggleSwitch)sender).IsOn);
                };
                break;
            case TextBox box:
                box.TextChanged += (sender, _) =>
                {
                    var latest = Latest<TextBoxElement>(sender);
                    if (latest.Value != ((TextBox)sender).Text) latest.OnChanged?.Invoke(((TextBox)sender).Text);
                };
                break;
            case PasswordBox box:
                box.PasswordChanged += (sender, _) =>
                {
                    var latest = Latest<PasswordBoxElement>(sender);
                    if (latest.Value != ((PasswordBox)sender).Password) latest.OnChanged?.Invoke(((PasswordBox)sender).Password);
                };
                break;
            case AutoSuggestBox box:
                box.TextChanged += (sender, args) =>
                {
                    if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) Latest<AutoSuggestBoxElement>(sender).OnTextChanged?.Invoke(sender.Text);
                };
                box.SuggestionChosen += (sender, args) => Latest<AutoSuggestBoxElement>(sender).OnSuggestionChosen?.Invoke(args.SelectedItem?.ToString() ?? "");
                break;
            case ComboBox combo:
                combo.SelectionChanged += (sender, _) =>
                {
                    var latest = Latest<ComboBoxElement>(sender);
                    if (latest.SelectedIndex != ((ComboBox)sender).SelectedIndex) latest.OnSelectionChanged?.Invoke(((ComboBox)sender).SelectedIndex);
                };
                break;
            case SelectorBar bar:
                bar.SelectionChanged += (sender, _) =>
                {
                    var index = sender.Items.IndexOf(sender.SelectedItem);
                    var latest = Latest<SelectorBarElement>(sender);
                    if (latest.SelectedIndex != index) latest.OnSelected?.Invoke(index);
                };
                break;
            case TabView tabs:
                tabs.SelectionChanged += (sender, _) =>
                {
                    var latest = Latest<TabViewElement>(sender);
                    if (latest.SelectedIndex != ((TabView)sender).SelectedIndex) latest.OnSelected?.Invoke(((TabView)sender).SelectedIndex);
                };
                tabs.TabCloseRequested += (sender, args) =>
                    Latest<TabViewElement>(sender).Get<Action<int>>(nameof(ElementModifiers.TabCloseRequested))?.Invoke(sender.TabItems.IndexOf(args.Item));
                break;
            case Expander expander:
                expander.Expanding += (sender, _) => Latest<ExpanderElement>(sender).OnExpandedChanged?.Invoke(true);
                expander.Collapsed += (sender, _) => Latest<ExpanderElement>(sender).OnExpandedChanged?.Invoke(false);
                break;
            case InfoBar bar:
                bar.Closed += (sender, _) => Latest<InfoBarElement>(sender).OnClosed?.Invoke();
                break;
            case TimePicker picker:
                picker.SelectedTimeChanged += (sender, args) => Latest<TimePickerElement>(sender).OnChanged?.Invoke(args.NewTime ?? TimeSpan.Zero);
                break;
            case CalendarDatePicker picker:
                picker.DateChanged += (sender, args) => Latest<CalendarDatePickerElement>(sender).OnChanged?.Invoke(args.NewDate);
                break;
        }

        if (control is FrameworkElement framework)
        {
            framework.SizeChanged += (sender, args) => Handler<Action<object, SizeChangedEventArgs>>(sender, nameof(ElementModifiers.OnSizeChanged))?.Invoke(sender, args);
            framework.GotFocus += (sender, args) => Handler<Action<object, RoutedEventArgs>>(sender, nameof(ElementModifiers.OnGotFocus))?.Invoke(sender, args);
            framework.LostFocus += (sender, args) => Handler<Action<object, RoutedEventArgs>>(sender, nameof(ElementModifiers.OnLostFocus))?.Invoke(sender, args);
            framework.KeyDown += (sender, args) => Handler<Action<object, KeyRoutedEventArgs>>(sender, nameof(ElementModifiers.OnKeyDown))?.Invoke(sender, args);
            framework.PreviewKeyDown += (sender, args) => Handler<Action<object, KeyRoutedEventArgs>>(sender, nameof(ElementModifiers.OnPreviewKeyDown))?.Invoke(sender, args);
            framework.PointerEntered += (sender, args) => Handler<Action<object, PointerRoutedEventArgs>>(sender, nameof(ElementModifiers.OnPointerEntered))?.Invoke(sender, args);
            framework.PointerExited += (sender, args) => Handler<Action<object, PointerRoutedEventArgs>>(sender, nameof(ElementModifiers.OnPointerExited))?.Invoke(sender, args);
        }
    }

    private static T? Handler<T>(object sender, string name) where T : Delegate =>
        Shown.TryGetValue((UIElement)sender, out var element) ? element.Get<T>(name) : null;

    private static UIElement? Child(UIElement? current, Element? element) => Update(current, element);

    private static void Children(Microsoft.UI.Xaml.Controls.Panel panel, IEnumerable<Element?> elements)
    {
        var old = panel.Children.ToList();
        panel.Children.Clear();
        var index = 0;
        foreach (var element in elements)
        {
            if (element is null or EmptyElement)
            {
                continue;
            }

            var control = Update(index < old.Count ? old[index] : null, element);
            index++;
            if (control is not null && VisualTreeHelper.GetParent(control) is null)
            {
                panel.Children.Add(control);
            }
        }

        foreach (var rest in old.Skip(index))
        {
            Release(rest);
        }
    }

    /// <summary>An ItemsView's items are the controls of its item elements, reused by position as a panel's children are.</summary>
    private static void Items(Collection<UIElement> items, IEnumerable<Element?> elements)
    {
        var index = 0;
        foreach (var element in elements)
        {
            var current = index < items.Count ? items[index] : null;
            if (element is null or EmptyElement || Update(current, element) is not { } control)
            {
                continue;
            }

            if (current is null) items.Add(control);
            else if (control != current) items[index] = control;
            index++;
        }

        while (items.Count > index)
        {
            Release(items[index]);
            items.RemoveAt(index);
        }
    }

    private static void Fill(UIElement control, Element element)
    {
        switch (element, control)
        {
            case (TextBlockElement e, TextBlock c):
                c.Text = e.Text;
                break;
            case (StackElement e, StackPanel c):
                c.Orientation = e.Orientation;
                c.Spacing = e.Spacing;
                Children(c, e.Items);
                break;
            case (FlexElement e, StackPanel c):
                c.Orientation = Orientation.Horizontal;
                c.Spacing = e.ColumnGap;
                Children(c, e.Items);
                break;
            case (GridElement e, Grid c):
                c.ColumnSpacing = e.ColumnSpacing;
                c.RowSpacing = e.RowSpacing;
                c.ColumnDefinitions.Clear();
                foreach (var size in e.Columns) c.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(size.Value, size.Unit) });
                c.RowDefinitions.Clear();
                foreach (var size in e.Rows) c.RowDefinitions.Add(new RowDefinition { Height = new GridLength(size.Value, size.Unit) });
                Children(c, e.Items);
                break;
            case (CanvasElement e, Canvas c):
                Children(c, e.Items);
                break;
            case (ListViewElement e, ListView c):
                c.SelectionMode = e.SelectionMode;
                c.Items.Clear();
                foreach (var item in e.Items) if (Update(null, item) is { } shown) c.Items.Add(shown);
                break;
            case (ItemsViewElement e, ItemsView c):
                c.SelectionMode = e.SelectionMode;
                c.IsItemInvokedEnabled = e.IsItemInvokedEnabled;
                Items((Collection<UIElement>)c.ItemsSource, e.Items);
                break;
            case (BorderElement e, Border c):
                c.Child = Child(c.Child, e.Content);
                break;
            case (ViewboxElement e, Viewbox c):
                c.Child = Child(c.Child, e.Content);
                break;
            case (ItemContainerElement e, ItemContainer c):
                c.Child = Child(c.Child, e.Content);
                break;
            case (ScrollViewerElement e, ScrollViewer c):
                c.HorizontalScrollBarVisibility = e.HorizontalScrollBarVisibility;
                c.VerticalScrollBarVisibility = e.VerticalScrollBarVisibility;
                c.HorizontalScrollMode = e.HorizontalScrollMode;
                c.VerticalScrollMode = e.VerticalScrollMode;
                c.Content = Child(c.Content as UIElement, e.Content);
                break;
            case (ScrollViewElement e, ScrollView c):
                c.Content = Child(c.Content as UIElement, e.Content);
                break;
            case (DropDownButtonElement e, DropDownButton c):
                c.Content = Child(c.Content as UIElement, e.Content);
                c.Flyout = e.Items.Count > 0 ? Menu(e.Items) : null;
                break;
            case (ToggleButtonElement e, ToggleButton c):
                c.IsChecked = e.IsChecked;
                c.Content = Child(c.Content as UIElement, e.Content);
                break;
            case (HyperlinkButtonElement e, HyperlinkButton c):
                c.NavigateUri = e.NavigateUri;
                c.Content = Child(c.Content as UIElement, e.Content);
                break;
            case (ButtonElement e, Button c):
                c.Content = Child(c.Content as UIElement, e.Content);
                if (e.Get<bool>(nameof(ButtonElement.SubtleButton)))
                {
                    c.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                    c.BorderThickness = new Thickness(0);
                }
                break;
            case (ExpanderElement e, Expander c):
                c.Header = e.HeaderContent is null ? e.Header : Child(c.Header as UIElement, e.HeaderContent);
                c.Content = Child(c.Content as UIElement, e.Content);
                c.IsExpanded = e.IsExpanded;
                break;
            case (InfoBarElement e, InfoBar c):
                c.Title = e.Title ?? "";
                c.Message = e.Message ?? "";
                c.IsOpen = e.IsOpen;
                c.IsClosable = e.IsClosable;
                c.Severity = e.Severity;
                c.Content = Child(c.Content as UIElement, e.Content);
                c.ActionButton = e.ActionButtonContent is null ? null : ActionButton(e.ActionButtonContent, e.OnActionButtonClick);
                break;
            case (ContentDialogElement e, Border c):
                if (e.IsOpen) ShowDialog(c, e);
                break;
            case (FlyoutElement e, Border c):
                c.Child = Child(c.Child, e.Target);
                if (c.Child is FrameworkElement target)
                {
                    var flyout = new Flyout { Content = Update(null, e.Content) };
                    if (e.Get<Action>(nameof(ElementModifiers.Opened)) is { } opened) flyout.Opened += (_, _) => opened();
                    Attach(target, flyout);
                }
                break;
            case (MenuFlyoutElement e, Border c):
                c.Child = Child(c.Child, e.Target);
                if (c.Child is FrameworkElement menuTarget)
                {
                    var menu = Menu(e.Items);
                    foreach (var setter in e.NativeSetters) Invoke(setter, menu);
                    Attach(menuTarget, menu);
                }
                break;
            case (ProgressRingElement e, ProgressRing c):
                c.IsIndeterminate = e.Value is null;
                c.Value = e.Value ?? 0;
                c.IsActive = e.Modifiers.TryGetValue(nameof(ElementModifiers.IsActive), out var active) ? (bool)active! : true;
                break;
            case (ProgressBarElement e, ProgressBar c):
                c.Value = e.Value;
                break;
            case (FontIconElement e, FontIcon c):
                c.Glyph = e.Glyph;
                if (e.Size is { } iconSize) c.FontSize = iconSize;
                if (e.Foreground is { } foreground) c.Foreground = Brush(foreground);
                break;
            case (ImageElement e, Image c):
                c.Source = new BitmapImage(new Uri(e.Source));
                break;
            case (ComboBoxElement e, ComboBox c):
                c.ItemsSource = e.Items;
                c.SelectedIndex = e.SelectedIndex;
                break;
            case (SelectorBarElement e, SelectorBar c):
                c.Items.Clear();
                foreach (var item in e.Items)
                {
                    c.Items.Add(new SelectorBarItem { Text = item.Text, Icon = item.Icon is null ? null : new FontIcon { Glyph = item.Icon } });
                }
                if (e.SelectedIndex >= 0 && e.SelectedIndex < c.Items.Count) c.SelectedItem = c.Items[e.SelectedIndex];
                break;
            case (TextBoxElement e, TextBox c):
                if (c.Text != e.Value) c.Text = e.Value;
                c.PlaceholderText = e.Placeholder ?? "";
                c.Header = e.Header;
                break;
            case (PasswordBoxElement e, PasswordBox c):
                if (c.Password != e.Value) c.Password = e.Value;
                c.PlaceholderText = e.Placeholder ?? "";
                break;
            case (AutoSuggestBoxElement e, AutoSuggestBox c):
                if (c.Text != e.Text) c.Text = e.Text;
                c.PlaceholderText = e.PlaceholderText ?? "";
                c.Header = e.Header;
                c.ItemsSource = e.Suggestions;
                c.QueryIcon = e.QueryIcon is null ? null : new FontIcon { Glyph = e.QueryIcon.Glyph };
                break;
            case (CheckBoxElement e, CheckBox c):
                c.IsChecked = e.IsChecked;
                c.Content = e.Label;
                break;
            case (RadioButtonElement e, RadioButton c):
                c.IsChecked = e.IsChecked;
                c.Content = e.Label;
                c.GroupName = e.Group ?? "";
                break;
            case (ToggleSwitchElement e, ToggleSwitch c):
                c.IsOn = e.IsOn;
                c.Header = e.Header;
                c.OnContent = e.OnContent;
                c.OffContent = e.OffContent;
                break;
            case (TimePickerElement e, TimePicker c):
                c.SelectedTime = e.Time;
                break;
            case (CalendarDatePickerElement e, CalendarDatePicker c):
                c.Date = e.Date;
                break;
            case (TabViewElement e, TabView c):
                c.TabItems.Clear();
                foreach (var tab in e.Items)
                {
                    c.TabItems.Add(new TabViewItem { Header = tab.Header, IsClosable = tab.IsClosable, Content = Update(null, tab.Content) });
                }
                c.SelectedIndex = e.SelectedIndex;
                break;
            case (CommandBarElement e, CommandBar c):
                c.DefaultLabelPosition = e.DefaultLabelPosition;
                c.PrimaryCommands.Clear();
                foreach (var item in e.PrimaryCommands) c.PrimaryCommands.Add(Command(item));
                c.SecondaryCommands.Clear();
                foreach (var item in e.SecondaryCommands) c.SecondaryCommands.Add(Command(item));
                break;
            case (_, var registered) when ControlRegistry.Resolve(element.GetType()) is { } handler:
                handler.GetType().GetMethod("Update")!.Invoke(handler, [registered, element]);
                if (element.Children is [var content] && registered is ContentControl wrapper)
                {
                    wrapper.Content = Child(wrapper.Content as UIElement, content);
                }
                break;
        }
    }

    private static Button ActionButton(string content, Action? click)
    {
        var button = new Button { Content = content };
        button.Click += (_, _) => click?.Invoke();
        return button;
    }

    private static void Attach(FrameworkElement target, FlyoutBase flyout)
    {
        if (target is Button button)
        {
            button.Flyout = flyout;
        }
        else
        {
            target.ContextFlyout = flyout;
        }
    }

    private static async void ShowDialog(Border anchor, ContentDialogElement e)
    {
        if (anchor.XamlRoot is null)
        {
            anchor.Loaded += Loaded;
            return;
        }

        void Loaded(object sender, RoutedEventArgs args)
        {
            anchor.Loaded -= Loaded;
            ShowDialog(anchor, e);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = anchor.XamlRoot,
            Title = e.Title,
            Content = Update(null, e.Content),
            PrimaryButtonText = e.PrimaryButtonText,
            CloseButtonText = e.CloseButtonText ?? "",
            DefaultButton = e.DefaultButton,
            IsPrimaryButtonEnabled = e.IsPrimaryButtonEnabled,
        };
        foreach (var setter in e.NativeSetters) Invoke(setter, dialog);
        if (e.OnOpened is { } opened) dialog.Opened += (_, _) => opened();
        var result = await dialog.ShowAsync();
        e.OnClosed?.Invoke(result);
    }

    private static MenuFlyout Menu(IEnumerable<ReactorMenuItem> items)
    {
        var menu = new MenuFlyout();
        foreach (var item in items) menu.Items.Add(MenuItem(item));
        return menu;
    }

    private static Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase MenuItem(ReactorMenuItem item)
    {
        Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase control = item.Kind switch
        {
            MenuItemKind.Separator => new MenuFlyoutSeparator(),
            MenuItemKind.SubItem => SubItem(item),
            MenuItemKind.Toggle => new ToggleMenuFlyoutItem { Text = item.Text, IsChecked = item.IsChecked },
            MenuItemKind.Radio => new RadioMenuFlyoutItem { Text = item.Text, IsChecked = item.IsChecked, GroupName = item.Group ?? "" },
            _ => new MenuFlyoutItem { Text = item.Text },
        };
        control.IsEnabled = item.IsEnabled;
        control.Visibility = item.Visibility;
        if (control is MenuFlyoutItem clickable)
        {
            if (item.IconElement is { } icon) clickable.Icon = new FontIcon { Glyph = icon.Glyph };
            if (item is MenuFlyoutItemData { Description: { } description }) ToolTipService.SetToolTip(clickable, description);
            clickable.Click += (_, _) => _ = item.OnClick?.Invoke();
        }

        Common(control, item);
        return control;
    }

    private static MenuFlyoutSubItem SubItem(ReactorMenuItem item)
    {
        var sub = new MenuFlyoutSubItem { Text = item.Text };
        foreach (var child in item.Items) sub.Items.Add(MenuItem(child));
        return sub;
    }

    private static ICommandBarElement Command(AppBarItemBase item)
    {
        if (item is not AppBarButtonData e)
        {
            return new AppBarSeparator();
        }

        var button = new AppBarButton { Label = e.Label, IsEnabled = e.IsEnabled };
        if (e.Icon is { } icon)
        {
            button.Icon = Enum.TryParse<Symbol>(icon, out var symbol) ? new SymbolIcon(symbol) : new FontIcon { Glyph = icon };
        }

        button.Click += (_, _) => _ = e.OnClick?.Invoke();
        foreach (var setter in e.NativeSetters) Invoke(setter, button);
        Common(button, e);
        return button;
    }

    private static void Invoke(Delegate setter, object control)
    {
        if (setter.Method.GetParameters() is [var parameter] && parameter.ParameterType.IsInstanceOfType(control))
        {
            setter.DynamicInvoke(control);
        }
    }

    private static Brush? Brush(object? value) => value switch
    {
        Brush brush => brush,
        ThemeRef theme when Application.Current?.Resources.TryGetValue(theme.ResourceKey, out var resource) == true => resource as Brush,
        _ => null,
    };

    private static object? Resource(object value) => value is ThemeRef theme ? Brush(theme) : value;

    private static void Common(DependencyObject control, Element element)
    {
        foreach (var (name, value) in element.Modifiers)
        {
            switch (name)
            {
                case nameof(ElementModifiers.AutomationId): AutomationProperties.SetAutomationId(control, (string)value!); break;
                case nameof(ElementModifiers.AutomationName): AutomationProperties.SetName(control, (string)value!); break;
                case nameof(ElementModifiers.HelpText): AutomationProperties.SetHelpText(control, (string)value!); break;
                case nameof(ElementModifiers.ItemStatus): AutomationProperties.SetItemStatus(control, (string)value!); break;
                case nameof(ElementModifiers.AccessibilityView): AutomationProperties.SetAccessibilityView(control, (AccessibilityView)value!); break;
                case nameof(ElementModifiers.LiveRegion): AutomationProperties.SetLiveSetting(control, (AutomationLiveSetting)value!); break;
                case nameof(ElementModifiers.HeadingLevel): AutomationProperties.SetHeadingLevel(control, (AutomationHeadingLevel)value!); break;
                case nameof(ElementModifiers.Landmark): AutomationProperties.SetLandmarkType(control, (AutomationLandmarkType)value!); break;
                case nameof(ElementModifiers.Semantics): AutomationProperties.SetLocalizedControlType(control, (string)value!); break;
                case nameof(ElementModifiers.PositionInSet):
                    var (position, size) = ((int, int))value!;
                    AutomationProperties.SetPositionInSet(control, position);
                    AutomationProperties.SetSizeOfSet(control, size);
                    break;
                case nameof(ElementModifiers.ToolTip): ToolTipService.SetToolTip(control, value); break;
                case nameof(ElementModifiers.IsEnabled) when control is Control c: c.IsEnabled = (bool)value!; break;
                case nameof(ElementModifiers.IsEnabled) when control is Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase m: m.IsEnabled = (bool)value!; break;
            }
        }
    }

    private static void Apply(FrameworkElement control, Element element)
    {
        Common(control, element);
        foreach (var (name, value) in element.Modifiers)
        {
            switch (name, control)
            {
                case (nameof(ElementModifiers.Grid), _):
                    var (row, column, rowSpan, columnSpan) = ((int, int, int, int))value!;
                    Grid.SetRow(control, row);
                    Grid.SetColumn(control, column);
                    Grid.SetRowSpan(control, rowSpan);
                    Grid.SetColumnSpan(control, columnSpan);
                    break;
                case (nameof(ElementModifiers.Canvas), _):
                    var (x, y) = ((double, double))value!;
                    Canvas.SetLeft(control, x);
                    Canvas.SetTop(control, y);
                    break;
                case (nameof(ElementModifiers.HAlign), _): control.HorizontalAlignment = (HorizontalAlignment)value!; break;
                case (nameof(ElementModifiers.VAlign), _): control.VerticalAlignment = (VerticalAlignment)value!; break;
                case (nameof(ElementModifiers.Margin), _): control.Margin = (Thickness)value!; break;
                case (nameof(ElementModifiers.Width), _): control.Width = (double)value!; break;
                case (nameof(ElementModifiers.Height), _): control.Height = (double)value!; break;
                case (nameof(ElementModifiers.MinWidth), _): control.MinWidth = (double)value!; break;
                case (nameof(ElementModifiers.MinHeight), _): control.MinHeight = (double)value!; break;
                case (nameof(ElementModifiers.MaxWidth), _): control.MaxWidth = (double)value!; break;
                case (nameof(ElementModifiers.MaxHeight), _): control.MaxHeight = (double)value!; break;
                case (nameof(ElementModifiers.IsVisible), _): control.Visibility = (bool)value! ? Visibility.Visible : Visibility.Collapsed; break;
                case (nameof(ElementModifiers.Opacity), _): control.Opacity = (double)value!; break;
                case (nameof(ElementModifiers.IsHitTestVisible), _): control.IsHitTestVisible = (bool)value!; break;
                case (nameof(ElementModifiers.Translation), _): control.Translation = (global::System.Numerics.Vector3)value!; break;
                case (nameof(ElementModifiers.Resources), _):
                    foreach (var (key, resource) in ((ResourceBuilder)value!).Values) control.Resources[key] = Resource(resource);
                    break;
                case (nameof(ElementModifiers.ApplyStyle), _) when Application.Current?.Resources.TryGetValue((string)value!, out var style) == true:
                    control.Style = style as Style;
                    break;
                case (nameof(ElementModifiers.Ref), _):
                    var reference = value!.GetType().GetProperty(nameof(ElementRef<object>.Current))!;
                    if (reference.PropertyType.IsInstanceOfType(control)) reference.SetValue(value, control);
                    break;
                case (nameof(ElementModifiers.WithFlyout), _):
                    Attach(control, value is ReactorMenuItem[] items ? Menu(items) : new Flyout { Content = Update(null, (Element)value!) });
                    break;
                case (nameof(ElementModifiers.WithContextFlyout), _):
                    control.ContextFlyout = Menu((ReactorMenuItem[])value!);
                    break;
                case (nameof(ElementModifiers.Padding), Control c): c.Padding = (Thickness)value!; break;
                case (nameof(ElementModifiers.Padding), Border c): c.Padding = (Thickness)value!; break;
                case (nameof(ElementModifiers.Padding), StackPanel c): c.Padding = (Thickness)value!; break;
                case (nameof(ElementModifiers.Padding), Grid c): c.Padding = (Thickness)value!; break;
                case (nameof(ElementModifiers.Padding), TextBlock c): c.Padding = (Thickness)value!; break;
                case (nameof(ElementModifiers.Background), Control c): c.Background = Brush(value); break;
                case (nameof(ElementModifiers.Background), Border c): c.Background = Brush(value); break;
                case (nameof(ElementModifiers.Background), Microsoft.UI.Xaml.Controls.Panel c): c.Background = Brush(value); break;
                case (nameof(ElementModifiers.Foreground), Control c): c.Foreground = Brush(value); break;
                case (nameof(ElementModifiers.Foreground), TextBlock c): c.Foreground = Brush(value); break;
                case (nameof(ElementModifiers.Foreground), FontIcon c): c.Foreground = Brush(value); break;
                case (nameof(ElementModifiers.BorderBrush), Control c): c.BorderBrush = Brush(value); break;
                case (nameof(ElementModifiers.BorderBrush), Border c): c.BorderBrush = Brush(value); break;
                case (nameof(ElementModifiers.BorderThickness), Control c): c.BorderThickness = (Thickness)value!; break;
                case (nameof(ElementModifiers.BorderThickness), Border c): c.BorderThickness = (Thickness)value!; break;
                case (nameof(ElementModifiers.CornerRadius), Control c): c.CornerRadius = (CornerRadius)value!; break;
                case (nameof(ElementModifiers.CornerRadius), Border c): c.CornerRadius = (CornerRadius)value!; break;
                case (nameof(ElementModifiers.CornerRadius), Grid c): c.CornerRadius = (CornerRadius)value!; break;
                case (nameof(ElementModifiers.CornerRadius), StackPanel c): c.CornerRadius = (CornerRadius)value!; break;
                case (nameof(ElementModifiers.FontSize), Control c): c.FontSize = (double)value!; break;
                case (nameof(ElementModifiers.FontSize), TextBlock c): c.FontSize = (double)value!; break;
                case (nameof(ElementModifiers.FontWeight), Control c): c.FontWeight = (global::Windows.UI.Text.FontWeight)value!; break;
                case (nameof(ElementModifiers.FontWeight), TextBlock c): c.FontWeight = (global::Windows.UI.Text.FontWeight)value!; break;
                case (nameof(ElementModifiers.FontFamily), Control c): c.FontFamily = value as FontFamily ?? new FontFamily((string)value!); break;
                case (nameof(ElementModifiers.FontFamily), TextBlock c): c.FontFamily = value as FontFamily ?? new FontFamily((string)value!); break;
                case (nameof(ElementModifiers.IsTabStop), Control c): c.IsTabStop = (bool)value!; break;
                case (nameof(ElementModifiers.HorizontalContentAlignment), Control c): c.HorizontalContentAlignment = (HorizontalAlignment)value!; break;
                case (nameof(ElementModifiers.VerticalContentAlignment), Control c): c.VerticalContentAlignment = (VerticalAlignment)value!; break;
                case (nameof(ElementModifiers.TextWrapping), TextBlock c): c.TextWrapping = (TextWrapping)value!; break;
                case (nameof(ElementModifiers.TextWrapping), TextBox c): c.TextWrapping = (TextWrapping)value!; break;
                case (nameof(ElementModifiers.TextTrimming), TextBlock c): c.TextTrimming = (TextTrimming)value!; break;
                case (nameof(ElementModifiers.TextAlignment), TextBlock c): c.TextAlignment = (TextAlignment)value!; break;
                case (nameof(ElementModifiers.TextDecorations), TextBlock c): c.TextDecorations = (global::Windows.UI.Text.TextDecorations)value!; break;
                case (nameof(ElementModifiers.MaxLines), TextBlock c): c.MaxLines = (int)value!; break;
                case (nameof(ElementModifiers.LineHeight), TextBlock c): c.LineHeight = (double)value!; break;
                case (nameof(ElementModifiers.IsTextSelectionEnabled), TextBlock c): c.IsTextSelectionEnabled = (bool)value!; break;
                case (nameof(ElementModifiers.MaxLength), TextBox c): c.MaxLength = (int)value!; break;
                case (nameof(ElementModifiers.AcceptsReturn), TextBox c): c.AcceptsReturn = (bool)value!; break;
                case (nameof(ElementModifiers.SearchInput), TextBox c):
                    c.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Search) } };
                    break;
                case (nameof(ElementModifiers.Header), ComboBox c): c.Header = value; break;
                case (nameof(ElementModifiers.PlaceholderText), CalendarDatePicker c): c.PlaceholderText = (string)value!; break;
                case (nameof(ElementModifiers.IconSource), InfoBar c): c.IconSource = new FontIconSource { Glyph = ((FontIconElement)value!).Glyph }; break;
                case (nameof(ElementModifiers.DisplayName), PersonPicture c): c.DisplayName = (string)value!; break;
                case (nameof(ElementModifiers.IsAddTabButtonVisible), TabView c): c.IsAddTabButtonVisible = (bool)value!; break;
                case (nameof(ElementModifiers.CanDragTabs), TabView c): c.CanDragTabs = (bool)value!; break;
                case (nameof(ElementModifiers.CanReorderTabs), TabView c): c.CanReorderTabs = (bool)value!; break;
                case (nameof(ElementModifiers.TabWidthMode), TabView c): c.TabWidthMode = (TabViewWidthMode)value!; break;
                case (nameof(ElementModifiers.CloseButtonOverlayMode), TabView c): c.CloseButtonOverlayMode = (TabViewCloseButtonOverlayMode)value!; break;
                case (nameof(ElementModifiers.StrokeThickness), XamlShapes.Shape c): c.StrokeThickness = (double)value!; break;
                case (nameof(ElementModifiers.StrokeStartLineCap), XamlShapes.Shape c): c.StrokeStartLineCap = (PenLineCap)value!; break;
                case (nameof(ElementModifiers.StrokeEndLineCap), XamlShapes.Shape c): c.StrokeEndLineCap = (PenLineCap)value!; break;
                case (nameof(ElementModifiers.StrokeLineJoin), XamlShapes.Shape c): c.StrokeLineJoin = (PenLineJoin)value!; break;
                case (nameof(ElementModifiers.Stretch), XamlShapes.Shape c): c.Stretch = (Stretch)value!; break;
                case (nameof(ElementModifiers.Stretch), Viewbox c): c.Stretch = (Stretch)value!; break;
            }
        }

        foreach (var setter in element.NativeSetters)
        {
            Invoke(setter, control);
        }
    }
}
