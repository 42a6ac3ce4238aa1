#nullable enable
#pragma warning disable
using System;
using System.Collections.Generic;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
namespace EvdeVio.Chat;
/// <summary>Typed Reactor element for <see cref="ChatSubagentWaitTabScope"/>.</summary>
internal sealed partial record ChatSubagentWaitTabScopeElement : Element
{
    /// <summary>v1 descriptor — handler is wired by <see cref="ControlRegistry.Register{TElement,TControl}(Func{IElementHandler{TElement, TControl}})"/> below.</summary>
    public static readonly ControlDescriptor<ChatSubagentWaitTabScopeElement, ChatSubagentWaitTabScope> Descriptor =
        new() { GetSetters = static e => e.Setters };

    static ChatSubagentWaitTabScopeElement()
    {
        ControlRegistry.Register<ChatSubagentWaitTabScopeElement, ChatSubagentWaitTabScope>(static () => new DescriptorHandler<ChatSubagentWaitTabScopeElement, ChatSubagentWaitTabScope>(Descriptor));
    }

    /// <summary>Platform setters accumulated via the <see cref="Set"/> fluent method.</summary>
    public Action<ChatSubagentWaitTabScope>[] Setters { get; init; } = [];

    /// <summary>The element shown as the control's <c>Content</c>.</summary>
    public Element? Content { get; init; }

    /// <summary>The content as the element's one child.</summary>
    public override IReadOnlyList<Element?> Children => [Content];

    /// <summary>A copy holding the given child as content.</summary>
    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { Content = children[0] };

    /// <summary>Creates a new <see cref="ChatSubagentWaitTabScopeElement"/> around <paramref name="content"/>.</summary>
    public static ChatSubagentWaitTabScopeElement ChatSubagentWaitTabScope(Element? content) => new() { Content = content };

    /// <summary>Adds a platform setter.</summary>
    public ChatSubagentWaitTabScopeElement Set(Action<ChatSubagentWaitTabScope> configure) => this with
    {
        Setters = [.. this.Setters, configure]
    };
}
