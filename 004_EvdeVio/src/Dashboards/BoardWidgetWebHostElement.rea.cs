#nullable enable
#pragma warning disable
#pragma warning disable MVVMTK0045
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.Facts;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
using Microsoft.UI.Reactor.Wrappers;
using SelvaVia.Shared.Dashboards;
namespace EvdeVio.Dashboards;
/// <summary>Typed Reactor element for <see cref="BoardWidgetWebHost"/>.</summary>
[GenerateReactorWrapper(typeof(BoardWidgetWebHost), AutoDiscover = false, RegisterAssembly = false)]
internal record BoardWidgetWebHostElement : Element
{
    /// <summary>v1 descriptor — handler is wired by <see cref="ControlRegistry.Register{TElement,TControl}(Func{IElementHandler{TElement, TControl}})"/> below.</summary>
    public static readonly ControlDescriptor<BoardWidgetWebHostElement, BoardWidgetWebHost> Descriptor =
        new() { GetSetters = static e => e.Setters };

    /// <summary>
    /// Runs once, before the first instance is created or any static member is used, so the handler
    /// is registered before any element of this type can be built.
    /// </summary>
    static BoardWidgetWebHostElement()
    {
        // Descriptor is already set here because static field initializers run before this body.
        // Each factory call builds a new handler over the one shared descriptor.
        ControlRegistry.Register<BoardWidgetWebHostElement, BoardWidgetWebHost>(static () => new DescriptorHandler<BoardWidgetWebHostElement, BoardWidgetWebHost>(Descriptor));
    }

    /// <summary>Platform setters accumulated via the <see cref="Set"/> fluent method.</summary>
    public Action<BoardWidgetWebHost>[] Setters { get; init; } = [];

    /// <summary>Creates a new <see cref="BoardWidgetWebHostElement"/>.</summary>
    public static BoardWidgetWebHostElement BoardWidgetWebHost() => new();

    /// <summary>Adds a platform setter.</summary>
    public BoardWidgetWebHostElement Set(Action<BoardWidgetWebHost> configure) => this with
    {
        Setters = [.. this.Setters, configure]
    };
}
