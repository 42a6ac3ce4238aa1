#nullable enable
#pragma warning disable
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
namespace EvdeVio.Chat;
/// <summary>Typed Reactor element for <see cref="NativeChatWelcomeAvatar"/>.</summary>
internal partial record NativeChatWelcomeAvatarElement : Element
{
    /// <summary>v1 descriptor — handler is wired by <see cref="ControlRegistry.Register{TElement,TControl}(Func{IElementHandler{TElement, TControl}})"/> below.</summary>
    public static readonly ControlDescriptor<NativeChatWelcomeAvatarElement, NativeChatWelcomeAvatar> Descriptor =
        new() { GetSetters = static e => e.Setters };

    static NativeChatWelcomeAvatarElement()
    {
        ControlRegistry.Register<NativeChatWelcomeAvatarElement, NativeChatWelcomeAvatar>(static () => new DescriptorHandler<NativeChatWelcomeAvatarElement, NativeChatWelcomeAvatar>(Descriptor));
    }

    /// <summary>Platform setters accumulated via the <see cref="Set"/> fluent method.</summary>
    public Action<NativeChatWelcomeAvatar>[] Setters { get; init; } = [];

    /// <summary>Creates a new <see cref="NativeChatWelcomeAvatarElement"/>.</summary>
    public static NativeChatWelcomeAvatarElement NativeChatWelcomeAvatar() => new();

    /// <summary>Adds a platform setter.</summary>
    public NativeChatWelcomeAvatarElement Set(Action<NativeChatWelcomeAvatar> configure) => this with
    {
        Setters = [.. this.Setters, configure]
    };
}
