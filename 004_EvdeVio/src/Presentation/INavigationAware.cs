namespace EvdeVio.Presentation;

/// <summary>A page's view model that is told when its page is shown (with the navigation parameter) and left.</summary>
internal interface INavigationAware
{
    void Activate(object? parameter);

    void Deactivate();
}
