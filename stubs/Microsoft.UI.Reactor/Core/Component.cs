// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Microsoft.UI.Reactor.Core;

/// <summary>A component with its props, expanded by the render root into the element its Render returns.</summary>
public sealed record ComponentElement(Type ComponentType, object? Props, Func<ComponentBase> Create) : Element;

/// <summary>The hook machinery shared by every <see cref="Component{TProps}"/>.</summary>
public abstract class ComponentBase
{
    private readonly List<object> _slots = [];
    private List<Action>? _pendingEffects;
    private int _index;
    internal ReactorRoot? Root { get; set; }
    internal bool Unmounted { get; private set; }

    public abstract Element Render();

    internal abstract void SetProps(object? props);

    internal Element RenderWithHooks(List<Action> pendingEffects)
    {
        _index = 0;
        _pendingEffects = pendingEffects;
        try
        {
            return Render();
        }
        finally
        {
            _pendingEffects = null;
        }
    }

    internal void Unmount()
    {
        Unmounted = true;
        foreach (var effect in _slots.OfType<EffectSlot>())
        {
            var cleanup = effect.Cleanup;
            effect.Cleanup = null;
            cleanup?.Invoke();
        }
    }

    private TSlot Slot<TSlot>(Func<TSlot> create) where TSlot : class
    {
        if (_index < _slots.Count)
        {
            return (TSlot)_slots[_index++];
        }

        var slot = create();
        _slots.Add(slot);
        _index++;
        return slot;
    }

    protected (T Value, Action<T> Set) UseState<T>(T initial, bool compare = true)
    {
        var slot = Slot(() => new StateSlot<T>(initial));
        slot.Setter ??= value =>
        {
            var root = Root;
            lock (root?.Gate ?? slot)
            {
                if (compare && EqualityComparer<T>.Default.Equals(slot.Value, value))
                {
                    return;
                }

                slot.Value = value;
            }

            if (!Unmounted)
            {
                root?.Invalidate();
            }
        };
        return (slot.Value, slot.Setter);
    }

    protected Ref<T> UseRef<T>(T initial = default!) => Slot(() => new Ref<T>(initial));

    public ElementRef<T> UseElementRef<T>() where T : class => Slot(() => new ElementRef<T>());

    protected T UseMemo<T>(Func<T> factory, params object?[] deps)
    {
        var slot = Slot(() => new MemoSlot<T>());
        if (!slot.Computed || !SameDeps(slot.Deps, deps))
        {
            slot.Value = factory();
            slot.Deps = deps;
            slot.Computed = true;
        }

        return slot.Value!;
    }

    protected void UseEffect(Action effect, params object?[] deps) => UseEffect(() =>
    {
        effect();
        return null;
    }, deps);

    /// <summary>Runs after the render is committed, on mount and whenever a dependency changed; no dependencies means once.
    /// The returned cleanup runs before the next run and on unmount.</summary>
    protected void UseEffect(Func<Action?> effect, params object?[] deps)
    {
        var slot = Slot(() => new EffectSlot());
        if (slot.Deps is not null && SameDeps(slot.Deps, deps))
        {
            return;
        }

        slot.Deps = deps;
        _pendingEffects?.Add(() =>
        {
            if (Unmounted)
            {
                return;
            }

            var cleanup = slot.Cleanup;
            slot.Cleanup = null;
            cleanup?.Invoke();
            slot.Cleanup = effect();
        });
    }

    protected void UseEffect<TDependency>(Func<Action?> effect, TDependency dependency) => UseEffect(effect, new object?[] { dependency });

    protected bool UseReducedMotion() => UseMemo(static () => OperatingSystem.IsWindows() && !new global::Windows.UI.ViewManagement.UISettings().AnimationsEnabled);

    protected bool UseHighContrast() => UseMemo(static () => OperatingSystem.IsWindows() && new global::Windows.UI.ViewManagement.AccessibilitySettings().HighContrast);

    protected AnnounceHandle UseAnnounce()
    {
        var (message, setMessage) = UseState<(string Text, bool Assertive)>(("", false), compare: false);
        return new AnnounceHandle(message.Text, message.Assertive, (text, assertive) => setMessage((text, assertive)));
    }

    private static bool SameDeps(object?[]? previous, object?[] next) =>
        previous is not null && previous.Length == next.Length && previous.Zip(next).All(pair => Equals(pair.First, pair.Second));

    private sealed class StateSlot<T>(T value)
    {
        public T Value { get; set; } = value;
        public Action<T>? Setter { get; set; }
    }

    private sealed class MemoSlot<T>
    {
        public T? Value { get; set; }
        public object?[]? Deps { get; set; }
        public bool Computed { get; set; }
    }

    private sealed class EffectSlot
    {
        public object?[]? Deps { get; set; }
        public Action? Cleanup { get; set; }
    }
}

public abstract class Component<TProps> : ComponentBase
{
    protected TProps Props { get; private set; } = default!;

    internal override void SetProps(object? props) => Props = (TProps)props!;
}

/// <summary>Speaks messages through a polite or assertive live region that the component places in its tree.</summary>
public sealed class AnnounceHandle(string message, bool assertive, Action<string, bool> announce)
{
    public Element Region => new TextBlockElement(message)
        .LiveRegion(assertive ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite)
        .Size(1, 1)
        .Opacity(0);

    public void Announce(string message, bool assertive = false) => announce(message, assertive);
}
