/*
 * Holds one immutable board document state: load status, the board, any error, the active and
 * visited tabs, ticket failures and progress card states keyed by string, plugin widget kinds and
 * an optional gateway origin; as a record, it supports with-expressions.
 */
using System;
using System.Collections.Immutable;
using SelvaVia.Shared.Dashboards;

namespace EvdeVio.Dashboards;

/// <summary>Pure Board state: no observer re-entry, no Dashboards singleton, no time or random effects.</summary>
internal sealed record BoardDocumentSnapshot(
    DashboardLoadStatus Status,
    BoardSnapshot? Board,
    string? Error,
    string ActiveTabId,
    ImmutableHashSet<string> VisitedTabs,
    ImmutableDictionary<string, BoardWidgetTicketFailure> TicketFailures,
    ImmutableDictionary<string, BoardProgressViewState> ProgressCards,
    ImmutableArray<PluginWidgetKind> PluginWidgetKinds,
    Uri? GatewayOrigin)
{
    /// <summary>
    /// Starting state in Loading status with no board, error or gateway origin, an empty active tab
    /// id and empty collections; the initializer runs once, so every read returns the same
    /// instance.
    /// </summary>
    public static BoardDocumentSnapshot Initial { get; } = new(
        DashboardLoadStatus.Loading,
        null,
        null,
        string.Empty,
        ImmutableHashSet<string>.Empty,
        ImmutableDictionary<string, BoardWidgetTicketFailure>.Empty,
        ImmutableDictionary<string, BoardProgressViewState>.Empty,
        ImmutableArray<PluginWidgetKind>.Empty,
        null);
}
