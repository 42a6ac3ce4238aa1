/*
 * Kinds of body a board widget can render.
 */
namespace EvdeVio.Dashboards;

internal enum BoardWidgetBodyKind
{
    Progress,
    OpaqueReport,
    Frame,
    Chart,
    Markdown,
    NeedsApproval,
    Rejected,
    McpApp,
    DisabledPlugin,
    Unsupported,
}
