/*
 * Builds native board widget bodies from widget props and load state. Report widgets parse their
 * JSON props into typed blocks with ParseReport, which relies on the Text, Objects and Strings
 * readers to skip anything malformed, and Block then turns each block into elements. Progress,
 * website and approval widgets render directly, and every failure path ends in Error or Notice,
 * which share one centred layout with an optional detail line and action.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Helpers;

namespace EvdeVio.Dashboards;

/// <summary>
/// Native bodies of the board widgets that are not web frames: session reports, progress cards,
/// website links, approval and error notices.
/// </summary>
internal static class ReactorBoardWidgets
{
    /// <summary>
    /// A centred critical notice. The detail line and retry button are null when absent, and the
    /// stack leaves them out, so a retry button appears only when a callback is given.
    /// </summary>
    public static Element Error(string message, string? detail = null, Action? onRetry = null) =>
        Factories.VStack(8,
                DashboardsStates.Glyph("\uEA39", 20, "SystemFillColorCriticalBrush").HAlign(HorizontalAlignment.Center),
                Factories.TextBlock(message).FontSize(13).TextWrapping(TextWrapping.WrapWholeWords).TextAlignment(TextAlignment.Center),
                string.IsNullOrWhiteSpace(detail) ? null
                    : Factories.TextBlock(detail).FontSize(12).Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                        .TextWrapping(TextWrapping.WrapWholeWords).TextAlignment(TextAlignment.Center),
                onRetry is null ? null
                    : Factories.Button(LocalizationHelper.GetString("Dashboards_Retry"), onRetry)
                        .HAlign(HorizontalAlignment.Center).AutomationId("BoardWidgetRetry"))
            .Center().Margin(16).AutomationId("BoardWidgetError");

    /// <summary>
    /// Same centred layout as Error, with a badge and action chosen by the caller; the title's
    /// automation id is the notice id plus "Title".
    /// </summary>
    public static Element Notice(string id, Element badge, string title, string? detail = null, Element? action = null) =>
        Factories.VStack(8,
                badge.HAlign(HorizontalAlignment.Center),
                Factories.TextBlock(title).FontSize(14).SemiBold().TextWrapping(TextWrapping.WrapWholeWords)
                    .TextAlignment(TextAlignment.Center).AutomationId(id + "Title"),
                string.IsNullOrWhiteSpace(detail) ? null
                    : Factories.TextBlock(detail).FontSize(12).Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                        .TextWrapping(TextWrapping.WrapWholeWords).TextAlignment(TextAlignment.Center),
                action?.HAlign(HorizontalAlignment.Center))
            .Center().Margin(16).AutomationId(id);

    /// <summary>No action without a way to open the web dashboards.</summary>
    public static Element? BrowserAction(BoardWidget widget, Action? open) =>
        open is null ? null
            : Factories.Button(LocalizationHelper.GetString("Dashboards_OpenWebGallery"), open)
                .AutomationName(LocalizationHelper.GetString("Dashboards_OpenWebGallery") + ", " + widget.Label)
                .AutomationId("BoardWidgetOpenWeb_" + widget.Name);

    /// <summary>A widget waiting for the operator's grant; its declared summary tells what it asks for.</summary>
    public static Element NeedsApproval(BoardWidget widget, Action? open) =>
        Notice("BoardWidgetNeedsApproval",
            DashboardsArt.HueBadge(DashboardsGlyphsExtra.Lock, DashboardHues.Pumpkin),
            LocalizationHelper.GetString("Dashboards_Widget_NeedsApprovalTitle"),
            widget.DeclaredSummary.IsDefaultOrEmpty
                ? LocalizationHelper.GetString("Dashboards_Widget_NeedsApprovalDetail")
                : string.Join("\n", widget.DeclaredSummary),
            BrowserAction(widget, open));

    /// <summary>A session:website widget: a link to the public https page its props name.</summary>
    public static Element Website(BoardWidget widget)
    {
        // A missing, blank or non-string url, or one the website policy rejects, shows the
        // unavailable error instead of a link.
        if (Text(widget.Props, "url") is not { } url || !BoardWidgetUrlPolicy.TryParseWebsite(url, out var website))
            return Error(LocalizationHelper.GetString("Dashboards_Widget_ContentUnavailable"));
        // The description is optional; the link shows the host as its text and exposes the full
        // absolute URI to accessibility tools.
        return Factories.VStack(6,
                Text(widget.Props, "description") is { } description
                    ? Factories.TextBlock(description).FontSize(13).TextWrapping(TextWrapping.WrapWholeWords)
                    : null,
                Factories.HyperlinkButton(website.Host, website).AutomationName(website.AbsoluteUri).AutomationId("BoardWidgetWebsite_" + widget.Name))
            .Margin(16, 4, 16, 16);
    }

    /// <summary>A session:progress widget: the card's Markdown and steps, or its read state.</summary>
    public static Element Progress(BoardWidget widget, BoardProgressViewState? state, Action retry)
    {
        // With no card loaded, the status decides what shows: Error offers a retry, Denied shows
        // an authorization message without one, Ready without a card counts as unavailable, and
        // Loading or a null state shows a spinner.
        if (state?.Card is not { } card)
        {
            return state?.Status switch
            {
                BoardProgressLoadStatus.Error => Error(LocalizationHelper.GetString("Dashboards_Widget_ErrorDetail"), onRetry: retry),
                BoardProgressLoadStatus.Denied => Error(LocalizationHelper.GetString("Dashboards_Widget_AuthorizationFailed")),
                BoardProgressLoadStatus.Unavailable or BoardProgressLoadStatus.Ready => Error(LocalizationHelper.GetString("Dashboards_Widget_ContentUnavailable")),
                _ => Factories.ProgressRing().IsActive(true).Size(24, 24).Center().AutomationName(LocalizationHelper.GetString("Dashboards_Widget_Loading")),
            };
        }
        // Each step shows a status glyph, and only completed steps use the success colour; the
        // automation id pairs the widget name with the step's index.
        var steps = card.Steps.Select((step, index) => (Element?)Factories.HStack(8,
                DashboardsStates.Glyph(step.Status switch
                {
                    BoardProgressStepStatus.Completed => "\uE73E",
                    BoardProgressStepStatus.InProgress => "\uE916",
                    _ => "\uE91F",
                }, 12, step.Status == BoardProgressStepStatus.Completed ? "SystemFillColorSuccessBrush" : "TextFillColorSecondaryBrush")
                    .VAlign(VerticalAlignment.Center),
                Factories.TextBlock(step.Step).FontSize(13).TextWrapping(TextWrapping.WrapWholeWords))
            .AutomationId($"BoardProgressStep_{widget.Name}_{index}"));
        // state is non-null here because the card was read from it. A stale card keeps its content
        // and adds a retry button below the steps.
        return Factories.VStack(8, [
                string.IsNullOrWhiteSpace(card.Markdown) ? null
                    : Factories.TextBlock(card.Markdown).FontSize(13).TextWrapping(TextWrapping.WrapWholeWords).AutomationId("BoardProgressText_" + widget.Name),
                .. steps,
                state.Stale ? Factories.Button(LocalizationHelper.GetString("Dashboards_Retry"), retry).AutomationId("BoardProgressRetry_" + widget.Name) : null])
            .Margin(16, 4, 16, 16).AutomationId("BoardProgress_" + widget.Name);
    }

    /// <summary>A session:report widget: the report blocks its props carry.</summary>
    public static Element Report(BoardWidget widget)
    {
        // The props are parsed again on every render; when no block is valid, the unavailable
        // error shows instead.
        var blocks = ParseReport(widget.Props).Blocks;
        if (blocks.IsEmpty)
            return Error(LocalizationHelper.GetString("Dashboards_Widget_ContentUnavailable"));
        // Blocks are keyed by their index because they carry no id.
        return Factories.VStack(12, blocks.Select((block, index) => (Element?)Block(block).WithKey("block:" + index)).ToArray())
            .AutomationId("BoardReport_" + widget.Name);
    }

    /// <summary>
    /// Maps each block type to elements, and unknown types render as empty. A table gets one star
    /// column per header and one auto row per data row plus the header row. Cells beyond the header
    /// count are dropped, so a row of 4 cells under 3 columns shows 3.
    /// </summary>
    private static Element Block(BoardReportBlock block) => block switch
    {
        BoardReportTextBlock text => Titled(text.Title, Factories.TextBlock(text.Text).FontSize(13).TextWrapping(TextWrapping.WrapWholeWords)),
        BoardReportMetricsBlock metrics => Factories.HStack(24, metrics.Items.Select(item => (Element?)Factories.VStack(2,
                Factories.TextBlock(item.Label).FontSize(12).Foreground(Theme.Ref("TextFillColorSecondaryBrush")),
                Factories.TextBlock(item.Value).FontSize(20).SemiBold(),
                item.Detail is null ? null : Factories.TextBlock(item.Detail).FontSize(12).Foreground(Theme.Ref("TextFillColorSecondaryBrush")))).ToArray()),
        BoardReportChartBlock chart => Titled(chart.Title, Chart(chart)),
        BoardReportLinksBlock links => Titled(links.Title, Factories.VStack(4, links.Items.Select(link => (Element?)Factories.HyperlinkButton(link.Label, link.Url)
            .ToolTip(link.Detail ?? link.Url.AbsoluteUri)).ToArray())),
        BoardReportTableBlock table => Titled(table.Title, Factories.Grid(
            [.. table.Columns.Select(_ => GridSize.Star(1))],
            [.. Enumerable.Repeat(GridSize.Auto, table.Rows.Length + 1)],
            [.. table.Columns.Select((column, c) => (Element)Factories.TextBlock(column).FontSize(12).SemiBold().Grid(0, c)),
             .. table.Rows.SelectMany((row, r) => row.Take(table.Columns.Length).Select((cell, c) => (Element)Factories.TextBlock(cell).FontSize(12).Grid(r + 1, c)))])),
        _ => Factories.Empty(),
    };

    /// <summary>Bars scaled to the largest value; a line chart lists the same points.</summary>
    private static Element Chart(BoardReportChartBlock chart)
    {
        // The largest value scales every bar, and it is 0 when there are no points. Values 5 and
        // 20 give bars at 25 and 100 percent. Negative values clamp to an empty bar, and when the
        // maximum is 0 or below every bar is empty.
        var max = chart.Points.Select(point => point.Value).DefaultIfEmpty(0).Max();
        // Each row has a fixed 96-pixel label column with ellipsis, a stretching bar and the value
        // in G4 format in the current culture; 1234.567, for example, shows as 1235.
        return Factories.VStack(4, chart.Points.Select(point => (Element?)Factories.Grid(
                [GridSize.Px(96), GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
                Factories.TextBlock(point.Label).FontSize(12).TextTrimming(TextTrimming.CharacterEllipsis).Grid(0, 0),
                Factories.Progress(max > 0 ? Math.Max(0, point.Value) / max * 100 : 0).VAlign(VerticalAlignment.Center).Grid(0, 1),
                Factories.TextBlock(point.Value.ToString("G4", CultureInfo.CurrentCulture)).FontSize(12).Margin(8, 0, 0, 0).Grid(0, 2))
            .AutomationName(point.Label + ": " + point.Value.ToString("G4", CultureInfo.CurrentCulture))).ToArray());
    }

    /// <summary>
    /// A blank title leaves the body without a heading.
    /// </summary>
    private static Element Titled(string? title, Element body) =>
        string.IsNullOrWhiteSpace(title) ? body : Factories.VStack(6, Factories.TextBlock(title).FontSize(13).SemiBold(), body);

    /// <summary>Reads props.blocks; blocks of an unknown type or missing their fields are skipped.</summary>
    internal static BoardReport ParseReport(JsonElement? props)
    {
        // Collects only the blocks that parse. Props that are not an object, or that lack a blocks
        // array, give an empty report.
        var blocks = ImmutableArray.CreateBuilder<BoardReportBlock>();
        if (props is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("blocks", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                // The type string picks the parser. A text block needs non-blank text, and metrics
                // keep only items with both a label and a value. Chart points need a label and a
                // numeric value, and the chart type "line" sets the line flag. Links keep items
                // with a label and an external http url, checking the URL policy once to filter
                // and again to get the parsed Uri. Table rows must be arrays, and non-string cells
                // are stored as their raw JSON text.
                BoardReportBlock? block = Text(item, "type") switch
                {
                    "text" when Text(item, "text") is { } text => new BoardReportTextBlock(Text(item, "title") ?? "", text),
                    "metrics" => new BoardReportMetricsBlock([.. Objects(item, "items")
                        .Where(metric => Text(metric, "label") is not null && Text(metric, "value") is not null)
                        .Select(metric => new BoardReportMetric(Text(metric, "label")!, Text(metric, "value")!, Text(metric, "detail")))]),
                    "chart" => new BoardReportChartBlock(Text(item, "title"), Text(item, "chart") == "line", [.. Objects(item, "points")
                        .Where(point => Text(point, "label") is not null && point.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Number)
                        .Select(point => new BoardReportPoint(Text(point, "label")!, point.GetProperty("value").GetDouble()))]),
                    "links" => new BoardReportLinksBlock(Text(item, "title"), [.. Objects(item, "items")
                        .Where(link => Text(link, "label") is not null && BoardWidgetUrlPolicy.IsExternalHttpLink(Text(link, "url") ?? "", out _))
                        .Select(link => { BoardWidgetUrlPolicy.IsExternalHttpLink(Text(link, "url")!, out var url); return new BoardReportLink(Text(link, "label")!, url, Text(link, "detail")); })]),
                    "table" => new BoardReportTableBlock(Text(item, "title"), [.. Strings(item, "columns")],
                        [.. (item.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array ? rows.EnumerateArray() : default)
                            .Where(row => row.ValueKind == JsonValueKind.Array)
                            .Select(row => row.EnumerateArray().Select(cell => cell.ValueKind == JsonValueKind.String ? cell.GetString()! : cell.ToString()).ToImmutableArray())]),
                    _ => null,
                };
                // A null block covers both unknown types and text blocks without text.
                if (block is not null) blocks.Add(block);
            }
        }
        return new BoardReport(blocks.ToImmutable());
    }

    /// <summary>
    /// Returns a property's string only when the element is an object and the property is a
    /// non-blank string; anything else, a number included, reads as null.
    /// </summary>
    private static string? Text(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.GetString())
            ? property.GetString()
            : null;

    /// <summary>
    /// Yields only the object items of an array property; a missing or non-array property gives
    /// nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Objects(JsonElement element, string name) =>
        element.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object)
            : [];

    /// <summary>
    /// Yields only the string items of an array property, as the table column headers do; a missing
    /// or non-array property gives nothing.
    /// </summary>
    private static IEnumerable<string> Strings(JsonElement element, string name) =>
        element.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!)
            : [];
}
