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
}
