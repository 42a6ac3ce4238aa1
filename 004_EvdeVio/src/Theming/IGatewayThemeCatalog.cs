using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelvaVia.Shared.Themes;

namespace EvdeVio.Theming
{
    /// <summary>A theme offered by the gateway catalog.</summary>
    internal sealed record GatewayThemeOption(
        GatewayThemeDescriptor Descriptor,
        GatewayThemeDefinition Definition,
        string GatewayId)
    {
        /// <summary>
        /// Id and Name read through Descriptor, so accessing them on an option built with a null
        /// Descriptor throws; the record does not check its arguments.
        /// </summary>
        public string Id => Descriptor.Id;
        public string Name => Descriptor.Name;
    }

    /// <summary>
    /// Gateway-mirrored theme catalog: built-in themes and the signed-in gateway's shared themes.
    /// </summary>
    internal interface IGatewayThemeCatalog
    {
        /// <summary>The built-in slice, when the REST contract exposes them explicitly.</summary>
        IReadOnlyList<GatewayThemeDescriptor> GatewayBuiltins => null;

        /// <summary>The themes available for selection.</summary>
        IReadOnlyList<GatewayThemeOption> Options { get; }

        GatewayThemeOption GatewayCurrent { get; }
        GatewayAppearancePreferences GatewayPreferences { get; }
        /// <summary>
        /// Carries no payload, so handlers must read Options, GatewayCurrent and GatewayPreferences
        /// again to see the new state.
        /// </summary>
        event EventHandler Changed;

        /// <summary>Re-pull the catalog.</summary>
        Task RefreshAsync();
    }
}
