#nullable enable
#pragma warning disable
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
namespace EvdeVio.Chat;
/// <summary>Typed Reactor element for <see cref="NativeChatModelPicker"/>.</summary>
internal partial record NativeChatModelPickerElement : Element
{
    /// <summary>v1 descriptor — handler is wired by <see cref="ControlRegistry.Register{TElement,TControl}(Func{IElementHandler{TElement, TControl}})"/> below.</summary>
    public static readonly ControlDescriptor<NativeChatModelPickerElement, NativeChatModelPicker> Descriptor =
        new() { GetSetters = static e => e.Setters };

    static NativeChatModelPickerElement()
    {
        ControlRegistry.Register<NativeChatModelPickerElement, NativeChatModelPicker>(static () => new DescriptorHandler<NativeChatModelPickerElement, NativeChatModelPicker>(Descriptor));
    }

    /// <summary>Platform setters accumulated via the <see cref="Set"/> fluent method.</summary>
    public Action<NativeChatModelPicker>[] Setters { get; init; } = [];

    /// <summary>Creates a new <see cref="NativeChatModelPickerElement"/>.</summary>
    public static NativeChatModelPickerElement NativeChatModelPicker() => new();

    /// <summary>Adds a platform setter.</summary>
    public NativeChatModelPickerElement Set(Action<NativeChatModelPicker> configure) => this with
    {
        Setters = [.. this.Setters, configure]
    };
}
