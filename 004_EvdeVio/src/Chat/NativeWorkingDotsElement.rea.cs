#nullable enable
#pragma warning disable
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
namespace EvdeVio.Chat;
/// <summary>Typed Reactor element for <see cref="NativeWorkingDots"/>.</summary>
internal partial record NativeWorkingDotsElement : Element
{
    /// <summary>v1 descriptor — handler is wired by <see cref="ControlRegistry.Register{TElement,TControl}(Func{IElementHandler{TElement, TControl}})"/> below.</summary>
    public static readonly ControlDescriptor<NativeWorkingDotsElement, NativeWorkingDots> Descriptor =
        new() { GetSetters = static e => e.Setters };

    static NativeWorkingDotsElement()
    {
        ControlRegistry.Register<NativeWorkingDotsElement, NativeWorkingDots>(static () => new DescriptorHandler<NativeWorkingDotsElement, NativeWorkingDots>(Descriptor));
    }

    /// <summary>Platform setters accumulated via the <see cref="Set"/> fluent method.</summary>
    public Action<NativeWorkingDots>[] Setters { get; init; } = [];

    /// <summary>Creates a new <see cref="NativeWorkingDotsElement"/>.</summary>
    public static NativeWorkingDotsElement NativeWorkingDots() => new();

    /// <summary>Adds a platform setter.</summary>
    public NativeWorkingDotsElement Set(Action<NativeWorkingDots> configure) => this with
    {
        Setters = [.. this.Setters, configure]
    };
}
