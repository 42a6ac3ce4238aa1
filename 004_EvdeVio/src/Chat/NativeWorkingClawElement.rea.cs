#nullable enable
#pragma warning disable
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
namespace EvdeVio.Chat;
/// <summary>Typed Reactor element for <see cref="NativeWorkingClaw"/>.</summary>
internal partial record NativeWorkingClawElement : Element
{
    /// <summary>v1 descriptor — handler is wired by <see cref="ControlRegistry.Register{TElement,TControl}(Func{IElementHandler{TElement, TControl}})"/> below.</summary>
    public static readonly ControlDescriptor<NativeWorkingClawElement, NativeWorkingClaw> Descriptor =
        new() { GetSetters = static e => e.Setters };

    static NativeWorkingClawElement()
    {
        ControlRegistry.Register<NativeWorkingClawElement, NativeWorkingClaw>(static () => new DescriptorHandler<NativeWorkingClawElement, NativeWorkingClaw>(Descriptor));
    }

    /// <summary>Platform setters accumulated via the <see cref="Set"/> fluent method.</summary>
    public Action<NativeWorkingClaw>[] Setters { get; init; } = [];

    /// <summary>Creates a new <see cref="NativeWorkingClawElement"/>.</summary>
    public static NativeWorkingClawElement NativeWorkingClaw() => new();

    /// <summary>Adds a platform setter.</summary>
    public NativeWorkingClawElement Set(Action<NativeWorkingClaw> configure) => this with
    {
        Setters = [.. this.Setters, configure]
    };
}
