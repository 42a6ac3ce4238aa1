#nullable enable
#pragma warning disable
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
namespace EvdeVio.Chat;
/// <summary>Typed Reactor element for <see cref="NativeChatPlacementPicker"/>.</summary>
internal partial record NativeChatPlacementPickerElement : Element
{
    /// <summary>v1 descriptor — handler is wired by <see cref="ControlRegistry.Register{TElement,TControl}(Func{IElementHandler{TElement, TControl}})"/> below.</summary>
    public static readonly ControlDescriptor<NativeChatPlacementPickerElement, NativeChatPlacementPicker> Descriptor =
        new() { GetSetters = static e => e.Setters };

    static NativeChatPlacementPickerElement()
    {
        ControlRegistry.Register<NativeChatPlacementPickerElement, NativeChatPlacementPicker>(static () => new DescriptorHandler<NativeChatPlacementPickerElement, NativeChatPlacementPicker>(Descriptor));
    }

    /// <summary>Platform setters accumulated via the <see cref="Set"/> fluent method.</summary>
    public Action<NativeChatPlacementPicker>[] Setters { get; init; } = [];

    /// <summary>Creates a new <see cref="NativeChatPlacementPickerElement"/>.</summary>
    public static NativeChatPlacementPickerElement NativeChatPlacementPicker() => new();

    /// <summary>Adds a platform setter.</summary>
    public NativeChatPlacementPickerElement Set(Action<NativeChatPlacementPicker> configure) => this with
    {
        Setters = [.. this.Setters, configure]
    };
}
