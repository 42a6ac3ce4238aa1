// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
namespace Microsoft.UI.Reactor.Core;

/// <summary>Walks a resolved element tree and drives its handlers, as a person would through the controls.</summary>
public static class ElementTree
{
    public static IEnumerable<Element> Descendants(this Element root)
    {
        yield return root;
        foreach (var child in root.Children)
        {
            if (child is null)
            {
                continue;
            }

            foreach (var element in child.Descendants())
            {
                yield return element;
            }
        }
    }

    public static Element? FindById(this Element root, string automationId) =>
        root.Descendants().FirstOrDefault(element => element.AutomationId == automationId);

    /// <summary>The text the element shows: its own text, else the text of its descendants joined by spaces.</summary>
    public static string TextOf(this Element element) => element switch
    {
        TextBlockElement text => text.Text,
        TextBoxElement box => box.Value,
        PasswordBoxElement box => box.Value,
        AutoSuggestBoxElement box => box.Text,
        InfoBarElement bar => string.Join(" ", new[] { bar.Title, bar.Message, bar.Content?.TextOf() }.Where(s => !string.IsNullOrEmpty(s))),
        MenuFlyoutItemBase item => item.Text,
        SelectorBarItemElement item => item.Text,
        CheckBoxElement box => box.Label ?? "",
        RadioButtonElement button => button.Label ?? "",
        AppBarButtonData button => button.Label,
        ExpanderElement expander when expander.HeaderContent is null => string.Join(" ", new[] { expander.Header, expander.Content?.TextOf() }.Where(s => !string.IsNullOrEmpty(s))),
        TabViewItemElement tab => tab.Header,
        _ => string.Join(" ", element.Children.Where(child => child is not null).Select(child => child!.TextOf()).Where(s => s.Length > 0)),
    };

    /// <summary>Invokes the element's click handler (button, link, menu item, info bar action).</summary>
    public static Task Click(this Element element)
    {
        switch (element)
        {
            case ButtonElement { OnClick: { } click }:
                return click();
            case AppBarButtonData { OnClick: { } click }:
                return click();
            case MenuFlyoutItemBase { OnClick: { } click }:
                return click();
            case HyperlinkButtonElement { OnClick: { } click }:
                click();
                return Task.CompletedTask;
            case InfoBarElement { OnActionButtonClick: { } click }:
                click();
                return Task.CompletedTask;
            default:
                throw new InvalidOperationException($"{element.GetType().Name} has no click handler.");
        }
    }

    /// <summary>Invokes the element's change handler with a new value (text, checked state, selected index, date, time).</summary>
    public static void Change(this Element element, object? value)
    {
        switch (element)
        {
            case TextBoxElement { OnChanged: { } changed }:
                changed((string)value!);
                break;
            case PasswordBoxElement { OnChanged: { } changed }:
                changed((string)value!);
                break;
            case AutoSuggestBoxElement { OnTextChanged: { } changed }:
                changed((string)value!);
                break;
            case CheckBoxElement { OnChanged: { } changed }:
                changed((bool)value!);
                break;
            case RadioButtonElement { OnChanged: { } changed }:
                changed((bool)value!);
                break;
            case ToggleSwitchElement { OnChanged: { } changed }:
                changed((bool)value!);
                break;
            case ToggleButtonElement { OnChanged: { } changed }:
                changed((bool)value!);
                break;
            case MenuFlyoutItemBase { OnCheckedChanged: { } changed }:
                changed((bool)value!);
                break;
            case ExpanderElement { OnExpandedChanged: { } changed }:
                changed((bool)value!);
                break;
            case ComboBoxElement { OnSelectionChanged: { } changed }:
                changed((int)value!);
                break;
            case SelectorBarElement { OnSelected: { } changed }:
                changed((int)value!);
                break;
            case TabViewElement { OnSelected: { } changed }:
                changed((int)value!);
                break;
            case TimePickerElement { OnChanged: { } changed }:
                changed((TimeSpan)value!);
                break;
            case CalendarDatePickerElement { OnChanged: { } changed }:
                changed((DateTimeOffset?)value);
                break;
            case ContentDialogElement { OnClosed: { } closed }:
                closed((Microsoft.UI.Xaml.Controls.ContentDialogResult)value!);
                break;
            default:
                throw new InvalidOperationException($"{element.GetType().Name} has no change handler.");
        }
    }
}
