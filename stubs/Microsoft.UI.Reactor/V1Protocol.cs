// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;

namespace Microsoft.UI.Reactor.Core.V1Protocol.Descriptor
{
    public sealed class ControlDescriptor<TElement, TControl> where TElement : Element where TControl : FrameworkElement
    {
        public Func<TElement, Action<TControl>[]> GetSetters { get; init; } = static _ => [];
    }

    /// <summary>Creates the control with its parameterless constructor; updating runs the element's setters on it.</summary>
    public sealed class DescriptorHandler<TElement, TControl>(ControlDescriptor<TElement, TControl> descriptor) : IElementHandler<TElement, TControl>
        where TElement : Element where TControl : FrameworkElement
    {
        public TControl Create(TElement element) => Activator.CreateInstance<TControl>();

        public void Update(TControl control, TElement element)
        {
            foreach (var setter in descriptor.GetSetters(element))
            {
                setter(control);
            }
        }
    }
}

namespace Microsoft.UI.Reactor.Core.V1Protocol
{
    public enum V1UnmountDisposition { StructuralDispose }

    public interface IDecoratorElementHandler<TElement> where TElement : Element
    {
        UIElement Mount(MountContext context, TElement element);
        UIElement Update(UpdateContext context, TElement oldElement, TElement newElement, UIElement control);
        V1UnmountDisposition Unmount(UnmountContext context, TElement element, UIElement control);
    }

    public sealed class ReactorBinding<T>(FrameworkElement target, T element)
    {
        public ReactorBinding<T> Reference<TRef>(Func<T, TRef> select, Action<DependencyObject, TRef> apply)
        {
            apply(target, select(element));
            return this;
        }
    }

    public sealed class MountContext(Func<Element, UIElement> mountChild)
    {
        public UIElement MountChild(Element element) => mountChild(element);
        public ReactorBinding<TElement> BindFor<TElement>(FrameworkElement target, TElement element) => new(target, element);
    }

    public sealed class UpdateContext(Func<Element?, Element?, UIElement, UIElement> reconcileChild)
    {
        public UIElement ReconcileChild(Element? oldElement, Element? newElement, UIElement control) => reconcileChild(oldElement, newElement, control);
        public ReactorBinding<TElement> BindFor<TElement>(FrameworkElement target, TElement element) => new(target, element);
    }

    public sealed class UnmountContext;
}
