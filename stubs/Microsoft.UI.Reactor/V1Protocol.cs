// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using System.Runtime.CompilerServices;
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

    /// <summary>Applies what the element refers to on the target now, and again whenever a later element of the target refers to another.</summary>
    public sealed class ReactorBinding<T>(FrameworkElement target, T element)
    {
        private static readonly ConditionalWeakTable<UIElement, List<Action<T>>> Bindings = [];

        public ReactorBinding<T> Reference<TRef>(Func<T, TRef> select, Action<DependencyObject, TRef> apply)
        {
            var applied = select(element);
            apply(target, applied);
            Bindings.GetOrCreateValue(target).Add(next =>
            {
                if (!EqualityComparer<TRef>.Default.Equals(select(next), applied)) apply(target, applied = select(next));
            });
            return this;
        }

        internal static void Update(UIElement target, T element)
        {
            if (Bindings.TryGetValue(target, out var bindings)) foreach (var binding in bindings.ToArray()) binding(element);
        }

        internal static void Clear(UIElement target) => Bindings.Remove(target);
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

    /// <summary>A registered decorator handler as the mapper drives it: mount, update (then the element's bindings) and unmount.</summary>
    internal interface IDecoratorHandler
    {
        UIElement Mount(MountContext context, Element element);
        UIElement Update(UpdateContext context, Element oldElement, Element newElement, UIElement control);
        void Unmount(Element element, UIElement control);
    }

    internal sealed class DecoratorHandler<TElement>(IDecoratorElementHandler<TElement> handler) : IDecoratorHandler where TElement : Element
    {
        public UIElement Mount(MountContext context, Element element) => handler.Mount(context, (TElement)element);

        public UIElement Update(UpdateContext context, Element oldElement, Element newElement, UIElement control)
        {
            var shown = handler.Update(context, (TElement)oldElement, (TElement)newElement, control);
            ReactorBinding<TElement>.Update(shown, (TElement)newElement);
            return shown;
        }

        public void Unmount(Element element, UIElement control)
        {
            handler.Unmount(new UnmountContext(), (TElement)element, control);
            ReactorBinding<TElement>.Clear(control);
        }
    }
}
