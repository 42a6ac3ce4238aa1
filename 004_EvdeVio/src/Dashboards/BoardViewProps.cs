/*
 * Bundles page state, gateway client, session target and connection revision with optional layout
 * settings.
 */
namespace EvdeVio.Dashboards;

using SelvaVia.Shared.Dashboards;

/// <summary>
/// Trailing parameters default to zero width, zero inset and not embedded when callers omit them.
/// </summary>
internal sealed record BoardViewProps(
    DashboardsPageState State,
    IBoardGatewayClient Client,
    BoardSessionTarget Target,
    int ConnectionRevision,
    double ViewportWidth = 0,
    double TopInset = 0,
    bool Embedded = false);
