using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using EvdeVio.Pages;
using EvdeVio.Presentation;

namespace EvdeVio.Services;

internal interface IPageActivator
{
    /// <summary>Ends the shown page's view model.</summary>
    void Reset();

    /// <summary>Gives a page that has a view model its own, activated with the navigation tag.</summary>
    void OnNavigatedTo(object page, string? tag);
}

/// <summary>One DI scope per shown page; ending it disposes the page's view model.</summary>
internal sealed class NavigationScopeManager(IServiceScopeFactory scopes)
{
    private IServiceScope? _current;

    public IServiceProvider Begin()
    {
        End();
        _current = scopes.CreateScope();
        return _current.ServiceProvider;
    }

    public void End()
    {
        _current?.Dispose();
        _current = null;
    }
}

/// <summary>
/// Resolves the view model of the page the hub shell navigated to from the app's services, sets it
/// as the page's DataContext and activates it. A view model whose optional services were not
/// supplied is not registered, and its page stays without one.
/// </summary>
internal sealed class PageActivator(NavigationScopeManager scopes) : IPageActivator
{
    private static readonly Dictionary<Type, Type> s_viewModels = new()
    {
        [typeof(SettingsPage)] = typeof(SettingsPageViewModel),
        [typeof(DefaultModelPage)] = typeof(DefaultModelPageViewModel),
        [typeof(PermissionsPage)] = typeof(PermissionsPageViewModel),
        [typeof(LocalAiPage)] = typeof(LocalAiPageViewModel),
    };

    private INavigationAware? _active;

    public void OnNavigatedTo(object page, string? tag)
    {
        Reset();
        if (page is not FrameworkElement element || !s_viewModels.TryGetValue(page.GetType(), out var type)) return;
        var viewModel = scopes.Begin().GetService(type);
        if (viewModel is null) return;
        element.DataContext = viewModel;
        _active = viewModel as INavigationAware;
        _active?.Activate(tag);
    }

    public void Reset()
    {
        _active?.Deactivate();
        _active = null;
        scopes.End();
    }
}
