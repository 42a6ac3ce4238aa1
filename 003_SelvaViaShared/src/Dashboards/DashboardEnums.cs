/*
 * Defines the value sets that dashboard board widgets use for content kind, framing, height,
 * grant, progress step and gallery sort, plus a named grid rectangle with position and size.
 */
namespace SelvaVia.Shared.Dashboards;

/// <summary>
/// LocalDocument, Mcp and Remote are the later names of Html and McpApp.
/// </summary>
public enum BoardWidgetContentKind
{
    Ui,
    Html,
    McpApp,
    Plugin,
    /// <summary>
    /// These aliases share the values of Html and McpApp, so a switch cannot list an alias and its
    /// original as separate cases.
    /// </summary>
    LocalDocument = Html,
    Mcp = McpApp,
    Remote = McpApp
}

public enum BoardWidgetPresentation
{
    Card,
    Frameless,
    FullBleed,
    /// <summary>
    /// Card is zero, so an unset presentation is already Card.
    /// </summary>
    Default = Card
}

public enum BoardWidgetHeightMode
{
    Auto,
    Fixed
}

public enum BoardWidgetGrantState
{
    None,
    Pending,
    Granted,
    Rejected
}

public enum BoardProgressStepStatus
{
    Pending,
    InProgress,
    Completed
}

public enum DashboardGallerySort
{
    Updated,
    Title
}

public readonly record struct BoardGridRect(
    string Name,
    int X,
    int Y,
    int W,
    int H);
