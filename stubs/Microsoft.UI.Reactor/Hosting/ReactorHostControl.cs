// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;

namespace Microsoft.UI.Reactor.Hosting;

/// <summary>Shows a Reactor tree as WinUI controls; re-renders run on the control's dispatcher queue.</summary>
public sealed class ReactorHostControl : ContentControl, IDisposable
{
    private ReactorRoot? _root;

    public void Mount(Func<ReactorHostControl, Element> render)
    {
        _root?.Dispose();
        var queue = DispatcherQueue;
        _root = new ReactorRoot(() => render(this), work => queue.TryEnqueue(() => work()));
        _root.Rendered += Show;
        Show();
    }

    public void Dispose()
    {
        _root?.Dispose();
        _root = null;
        Content = XamlMapper.Update(Content as Microsoft.UI.Xaml.UIElement, null);
    }

    private void Show()
    {
        if (_root is { } root)
        {
            Content = XamlMapper.Update(Content as Microsoft.UI.Xaml.UIElement, root.Tree);
        }
    }
}
