/*
 * Immutable set of inputs for a settings expander: identifying text, optional element slots,
 * expansion state, and callbacks for expansion changes and control tracking.
 */
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared.Systems;

namespace EvdeVio.Systems;

/// <summary>
/// Record equality compares the delegates too, so a fresh capturing lambda makes otherwise
/// identical props unequal.
/// </summary>
internal sealed record SystemsSettingsExpanderProps(
    string Id,
    string Name,
    string Help,
    Element? Header,
    Element? Actions,
    Element? Details,
    Element? MachineDetails,
    bool IsExpanded,
    Action<bool> Expanded,
    Action<Control> Track);
