// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
namespace Microsoft.UI.Reactor.Core;

/// <summary>
/// Runs a tree of components without any UI: expands components into the elements they render, keeps their
/// hook state across renders (matched by position, key and type), runs effects after each render and
/// re-renders when state is set. <see cref="Tree"/> is the resolved element tree, which can be searched and driven.
/// </summary>
public sealed class ReactorRoot : IDisposable
{
    private const int MaxPasses = 100;
    private readonly Func<Element> _render;
    private Node? _node;
    private bool _rendering, _dirty, _disposed;

    public ReactorRoot(Func<Element> render, Action<Action>? dispatch = null)
    {
        _render = render;
        Dispatch = dispatch;
        Render();
    }

    internal object Gate { get; } = new();

    /// <summary>Where re-renders requested by state changes run; null runs them at once.</summary>
    public Action<Action>? Dispatch { get; }

    public Element Tree { get; private set; } = new EmptyElement();

    /// <summary>Raised after each committed render.</summary>
    public event Action? Rendered;

    public void Render()
    {
        lock (Gate)
        {
            if (_disposed || _rendering)
            {
                _dirty = true;
                return;
            }

            _rendering = true;
            try
            {
                var passes = 0;
                do
                {
                    _dirty = false;
                    var effects = new List<Action>();
                    _node = Reconcile(_node, _render(), effects);
                    Tree = _node?.Resolved ?? new EmptyElement();
                    foreach (var effect in effects)
                    {
                        effect();
                    }
                }
                while (_dirty && !_disposed && ++passes < MaxPasses);
            }
            finally
            {
                _rendering = false;
            }
        }

        Rendered?.Invoke();
    }

    internal void Invalidate()
    {
        lock (Gate)
        {
            if (_disposed)
            {
                return;
            }

            if (_rendering)
            {
                _dirty = true;
                return;
            }
        }

        if (Dispatch is { } dispatch)
        {
            dispatch(Render);
        }
        else
        {
            Render();
        }
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Unmount(_node);
            _node = null;
            Tree = new EmptyElement();
        }
    }

    private Node? Reconcile(Node? old, Element? element, List<Action> effects)
    {
        if (element is null or EmptyElement)
        {
            Unmount(old);
            return element is null ? null : new Node(element) { Resolved = element };
        }

        if (element is ComponentElement component)
        {
            var reuse = old?.Instance is not null && old.Element is ComponentElement previous
                && previous.ComponentType == component.ComponentType && previous.Key == component.Key;
            if (!reuse)
            {
                Unmount(old);
            }

            var instance = reuse ? old!.Instance! : component.Create();
            instance.Root = this;
            instance.SetProps(component.Props);
            var ownEffects = new List<Action>();
            var output = instance.RenderWithHooks(ownEffects);
            var child = Reconcile(reuse ? old!.Children.FirstOrDefault() : null, output, effects);
            effects.AddRange(ownEffects);
            var resolved = child?.Resolved ?? new EmptyElement();
            resolved = resolved with
            {
                Key = component.Key ?? resolved.Key,
                Modifiers = resolved.Modifiers.SetItems(component.Modifiers),
                NativeSetters = resolved.NativeSetters.AddRange(component.NativeSetters),
                MountActions = resolved.MountActions.AddRange(component.MountActions),
                UnmountActions = resolved.UnmountActions.AddRange(component.UnmountActions),
            };
            return new Node(component) { Instance = instance, Children = [child], Resolved = resolved };
        }

        if (old is null || old.Instance is not null || old.Element.GetType() != element.GetType())
        {
            Unmount(old);
            old = null;
        }

        var oldChildren = old?.Children ?? [];
        var used = new bool[oldChildren.Count];
        var children = new List<Node?>();
        var resolvedChildren = new List<Element?>();
        var position = 0;
        foreach (var childElement in element.Children)
        {
            var match = -1;
            if (childElement?.Key is { } key)
            {
                match = oldChildren.FindIndex(n => n?.Element.Key == key);
            }
            else if (position < oldChildren.Count && oldChildren[position]?.Element.Key is null)
            {
                match = position;
            }

            Node? previous = null;
            if (match >= 0 && !used[match])
            {
                used[match] = true;
                previous = oldChildren[match];
            }

            var node = Reconcile(previous, childElement, effects);
            children.Add(node);
            resolvedChildren.Add(node?.Resolved);
            position++;
        }

        for (var i = 0; i < oldChildren.Count; i++)
        {
            if (!used[i])
            {
                Unmount(oldChildren[i]);
            }
        }

        var host = resolvedChildren.Count == 0 ? element : element.WithChildren(resolvedChildren);
        return new Node(element) { Children = children, Resolved = host };
    }

    private static void Unmount(Node? node)
    {
        if (node is null)
        {
            return;
        }

        foreach (var child in node.Children)
        {
            Unmount(child);
        }

        node.Instance?.Unmount();
    }

    private sealed class Node(Element element)
    {
        public Element Element { get; } = element;
        public ComponentBase? Instance { get; init; }
        public List<Node?> Children { get; init; } = [];
        public Element? Resolved { get; init; }
    }
}
