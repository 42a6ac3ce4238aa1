/*
 * Bundles page state, a gateway client, an agent id, a revision number and optional layout sizes
 * into one immutable value.
 */
using SelvaVia.Shared.Dashboards;

namespace EvdeVio.Dashboards;

/// <summary>
/// Record equality compares all six members, so a new ConnectionRevision makes an otherwise
/// identical instance unequal.
/// </summary>
internal sealed record DashboardGalleryProps(
    DashboardsPageState State,
    IBoardGatewayClient Client,
    string AgentId,
    int ConnectionRevision,
    double ViewportWidth = 0,
    double TopInset = 0);
