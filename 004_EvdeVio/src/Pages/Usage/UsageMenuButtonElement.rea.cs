#nullable enable
#pragma warning disable
using System;
using System.Collections.Generic;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
using DropDownButton = Microsoft.UI.Xaml.Controls.DropDownButton;
namespace EvdeVio.Pages.Usage;
/// <summary>Typed Reactor element for <see cref="DropDownButton"/>.</summary>
internal partial record UsageMenuButtonElement : Element
{
    /// <summary>v1 descriptor — handler is wired by <see cref="ControlRegistry.Register{TElement,TControl}(Func{IElementHandler{TElement, TControl}})"/> below.</summary>
    public static readonly ControlDescriptor<UsageMenuButtonElement, DropDownButton> Descriptor =
        new() { GetSetters = static e => e.Setters };

    static UsageMenuButtonElement()
    {
        ControlRegistry.Register<UsageMenuButtonElement, DropDownButton>(static () => new DescriptorHandler<UsageMenuButtonElement, DropDownButton>(Descriptor));
    }

    /// <summary>Platform setters accumulated via the <see cref="Set"/> fluent method.</summary>
    public Action<DropDownButton>[] Setters { get; init; } = [];

    /// <summary>The element shown as the control's <c>Content</c>.</summary>
    public Element? Content { get; init; }

    /// <summary>The content as the element's one child.</summary>
    public override IReadOnlyList<Element?> Children => [Content];

    /// <summary>A copy holding the given child as content.</summary>
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { Content = children[0] };

    /// <summary>Creates a new <see cref="UsageMenuButtonElement"/> around <paramref name="content"/>.</summary>
    public static UsageMenuButtonElement DropDownButton(Element? content) => new() { Content = content };

    /// <summary>Adds a platform setter.</summary>
    public UsageMenuButtonElement Set(Action<DropDownButton> configure) => this with
    {
        Setters = [.. this.Setters, configure]
    };
}
