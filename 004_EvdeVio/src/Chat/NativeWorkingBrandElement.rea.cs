#nullable enable
#pragma warning disable
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
namespace EvdeVio.Chat;
/// <summary>Typed Reactor element for <see cref="NativeWorkingBrand"/>.</summary>
internal partial record NativeWorkingBrandElement : Element
{
    /// <summary>v1 descriptor — handler is wired by <see cref="ControlRegistry.Register{TElement,TControl}(Func{IElementHandler{TElement, TControl}})"/> below.</summary>
    public static readonly ControlDescriptor<NativeWorkingBrandElement, NativeWorkingBrand> Descriptor =
        new() { GetSetters = static e => e.Setters };

    static NativeWorkingBrandElement()
    {
        ControlRegistry.Register<NativeWorkingBrandElement, NativeWorkingBrand>(static () => new DescriptorHandler<NativeWorkingBrandElement, NativeWorkingBrand>(Descriptor));
    }

    /// <summary>Platform setters accumulated via the <see cref="Set"/> fluent method.</summary>
    public Action<NativeWorkingBrand>[] Setters { get; init; } = [];

    /// <summary>Creates a new <see cref="NativeWorkingBrandElement"/>.</summary>
    public static NativeWorkingBrandElement NativeWorkingBrand() => new();

    /// <summary>Adds a platform setter.</summary>
    public NativeWorkingBrandElement Set(Action<NativeWorkingBrand> configure) => this with
    {
        Setters = [.. this.Setters, configure]
    };
}
