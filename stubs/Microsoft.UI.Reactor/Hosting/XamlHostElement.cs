// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;

namespace Microsoft.UI.Reactor.Hosting;

/// <summary>Places an existing XAML element inside a Reactor tree; Update runs on it at every render.</summary>
public sealed record XamlHostElement(Func<UIElement?> Content, Action<UIElement>? Update) : Element;
