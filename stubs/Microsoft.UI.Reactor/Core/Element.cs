// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using System.Collections.Immutable;
using Microsoft.UI.Xaml;

namespace Microsoft.UI.Reactor.Core;

/// <summary>An immutable description of one piece of UI; modifiers copy values into <see cref="Modifiers"/>.</summary>
public abstract record Element
{
    public string? Key { get; init; }
    public ImmutableDictionary<string, object?> Modifiers { get; init; } = ImmutableDictionary<string, object?>.Empty;
    public ImmutableList<Delegate> NativeSetters { get; init; } = [];
    public ImmutableList<Action<FrameworkElement>> MountActions { get; init; } = [];
    public ImmutableList<Action<FrameworkElement>> UnmountActions { get; init; } = [];

    /// <summary>The child elements, in order; null slots are empty.</summary>
    public virtual IReadOnlyList<Element?> Children => [];

    /// <summary>A copy holding the given children in place of <see cref="Children"/>.</summary>
    public virtual Element WithChildren(IReadOnlyList<Element?> children) => this;

    public T? Get<T>(string modifier) => Modifiers.TryGetValue(modifier, out var value) && value is T typed ? typed : default;

    public string? AutomationId => Get<string>(nameof(AutomationId));

    internal Element With(string modifier, object? value) => this with { Modifiers = Modifiers.SetItem(modifier, value) };

    internal Element AddSetter(Delegate setter) => this with { NativeSetters = NativeSetters.Add(setter) };
}

/// <summary>Renders nothing.</summary>
public sealed record EmptyElement : Element;
