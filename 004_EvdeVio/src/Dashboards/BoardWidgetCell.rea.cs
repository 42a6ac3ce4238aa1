/*
 * Immutable input for one dashboard widget cell: the widget, its body kind and label, gateway
 * origin, any ticket failure, and the callbacks the cell raises, each taking a string, with
 * content height also passing a double.
 */
#nullable enable
#pragma warning disable
#pragma warning disable MVVMTK0045
using System;
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Core.Facts;
using Microsoft.UI.Reactor.Core.Hooks;
using Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Reactor.Core.V1Protocol.Descriptor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Dashboards;
using static Microsoft.UI.Reactor.Reactor;
namespace EvdeVio.Dashboards;
/// <summary>
/// Only the first nine parameters are required; omitted ones default to motion allowed, document
/// current, connection revision zero, and null for the rest.
/// </summary>
internal sealed record BoardWidgetCellProps(BoardWidget Widget, BoardWidgetBodyKind Body, string KindLabel, Uri? GatewayOrigin, BoardWidgetTicketFailure? TicketFailure, Action<string> OnUnauthorized, Action<string> OnReady, Action<string> OnRetryAuthorization, Action<string, double> OnContentHeight, bool ReducedMotion = false, Action? OpenWebDashboards = null, double? AllocatedHeight = null, IBoardGatewayClient? ConnectionOwner = null, int ConnectionRevision = 0, bool DocumentCurrent = true, Func<bool>? IsOwnerCurrent = null, BoardProgressViewState? Progress = null, Action<string>? OnRetryProgress = null);
