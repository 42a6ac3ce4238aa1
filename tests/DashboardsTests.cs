/*
 * Checks the pure dashboard helpers, with no gateway involved. `BoardGridLayout` places items on a
 * twelve-column grid in order-then-name sequence, filling each item into the first free space. It
 * also clamps sizes and derives a widget's row count from a measured content height.
 * `DashboardProtocol.ParseBoardSnapshot` cleans up a raw board JSON: it drops invalid or duplicate
 * tabs and widgets and fills in defaults.
 */
using System.Text.Json;
using SelvaVia.Shared.Dashboards;
using Xunit;

namespace SelvaVia.Tests;

public sealed class DashboardsTests
{
    /// <summary>
    /// Shorthand for a grid item: a name, a width and height in cells, and a sort order.
    /// </summary>
    private static BoardGridItem Item(string name, int w, int h, int order) => new(name, w, h, order);

    [Fact]
    public void FullWidthItemsStackInOrderThenName()
    {
        // Items are sorted by order and then by name. `c` (order 0, height 1) sits at y 0. `a`
        // (order 1, height 3) goes before `b` because of its name and sits at y 1. `b` lands at 1
        // + 3 = 4, and the row count is 4 + 2 = 6.
        var rects = BoardGridLayout.Layout([Item("b", 12, 2, 1), Item("a", 12, 3, 1), Item("c", 12, 1, 0)]);

        Assert.Equal(["c", "a", "b"], rects.Select(rect => rect.Name));
        Assert.Equal([0, 1, 4], rects.Select(rect => rect.Y));
        Assert.Equal(6, BoardGridLayout.RowCount(rects));
    }

    [Fact]
    public void FirstFitBackfillsFreeCellsBesideTallerItems()
    {
        // `tall` takes columns 0–5 on rows 0–3. `wide` needs 8 columns, which no row beside `tall`
        // can offer, so it drops to row 4. `small` is placed later but still back-fills columns
        // 6–11 at row 0.
        var rects = BoardGridLayout.Layout([Item("tall", 6, 4, 0), Item("wide", 8, 1, 1), Item("small", 6, 2, 2)]);

        Assert.Equal(new BoardGridRect("tall", 0, 0, 6, 4), rects[0]);
        Assert.Equal(new BoardGridRect("wide", 0, 4, 8, 1), rects[1]);
        Assert.Equal(new BoardGridRect("small", 6, 0, 6, 2), rects[2]);
    }

    [Fact]
    public void SizesAreClampedToTheCanvas()
    {
        // A width of 40 is cut to the 12 columns, and a height of 99 to `maxItemRows` 5. A zero
        // width and height are raised to 1 × 1, and that item then stacks below at row 5.
        var rects = BoardGridLayout.Layout([Item("x", 40, 99, 0), Item("y", 0, 0, 1)], maxItemRows: 5);

        Assert.Equal(new BoardGridRect("x", 0, 0, 12, 5), rects[0]);
        Assert.Equal(new BoardGridRect("y", 0, 5, 1, 1), rects[1]);
    }

    /// <summary>
    /// Only `Ui` widgets in `Auto` height mode follow the measured height. With a card, 300 gives 6
    /// rows and 130 gives 3, while frameless at 130 gives 4. The result is floored at 2 and capped
    /// at 20. Fixed mode, `Html` content and a NaN measurement all fall back to `SizeH` 3.
    /// </summary>
    [Theory]
    [InlineData(BoardWidgetContentKind.Ui, BoardWidgetHeightMode.Auto, BoardWidgetPresentation.Card, 300d, 6)]
    [InlineData(BoardWidgetContentKind.Ui, BoardWidgetHeightMode.Auto, BoardWidgetPresentation.Card, 130d, 3)]
    [InlineData(BoardWidgetContentKind.Ui, BoardWidgetHeightMode.Auto, BoardWidgetPresentation.Frameless, 130d, 4)]
    [InlineData(BoardWidgetContentKind.Ui, BoardWidgetHeightMode.Auto, BoardWidgetPresentation.Card, 10d, 2)]
    [InlineData(BoardWidgetContentKind.Ui, BoardWidgetHeightMode.Auto, BoardWidgetPresentation.Card, 5000d, 20)]
    [InlineData(BoardWidgetContentKind.Ui, BoardWidgetHeightMode.Fixed, BoardWidgetPresentation.Card, 300d, 3)]
    [InlineData(BoardWidgetContentKind.Html, BoardWidgetHeightMode.Auto, BoardWidgetPresentation.Card, 300d, 3)]
    [InlineData(BoardWidgetContentKind.Ui, BoardWidgetHeightMode.Auto, BoardWidgetPresentation.Card, double.NaN, 3)]
    public void OnlyAutoHeightUiWidgetsSizeToTheirContent(BoardWidgetContentKind kind, BoardWidgetHeightMode mode, BoardWidgetPresentation presentation, double height, int rows)
    {
        var widget = new BoardWidget
        {
            Name = "w", TabId = "main", ContentKind = kind, HeightMode = mode, Presentation = presentation,
            SizeW = 6, SizeH = 3, Position = 0, Revision = 1
        };

        Assert.Equal(rows, BoardGridLayout.EffectiveRows(widget, height));
    }

    [Fact]
    public void BoardSnapshotKeepsValidUniqueWidgetsWithDefaults()
    {
        // The input mixes good and bad entries: a negative revision, a blank title, a duplicate
        // tab id and an id containing a space. It also has a duplicate widget name, an unknown
        // presentation, and two widgets rejected by the assertions below (`ui` content and
        // revision 0).
        var snapshot = DashboardProtocol.ParseBoardSnapshot(JsonDocument.Parse("""
            {"sessionKey":"agent:main:board","revision":-3,
             "tabs":[{"tabId":"main","title":" "},{"tabId":"main","title":"dup"},{"tabId":"Bad Id"}],
             "widgets":[
               {"name":"chart","tabId":"main","contentKind":"mcp-app","revision":2,"sizeW":30,"presentation":"frameless","heightMode":"fixed","grantState":"granted"},
               {"name":"chart","tabId":"main","contentKind":"html","revision":1},
               {"name":"page","tabId":"main","contentKind":"html","revision":1,"presentation":"odd"},
               {"name":"nokind","tabId":"main","contentKind":"ui","revision":1},
               {"name":"norev","tabId":"main","contentKind":"plugin","revision":0}]}
            """).RootElement);

        // A negative revision is normalised to 0, and the only tab kept is the first `main`, whose
        // blank title is replaced by its id.
        Assert.Equal(0, snapshot.Revision);
        Assert.Equal("main", Assert.Single(snapshot.Tabs).Title);
        // The first `chart` wins over its duplicate. `nokind` and `norev` are dropped, and `page`
        // survives despite its unknown presentation.
        Assert.Equal(["chart", "page"], snapshot.Widgets.Select(widget => widget.Name));
        var chart = snapshot.Widgets[0];
        // `sizeW` 30 is clamped to 12, and the explicitly given presentation, height mode and
        // grant state are all taken as written.
        Assert.Equal((BoardWidgetContentKind.McpApp, 12, BoardWidgetPresentation.Frameless, BoardWidgetHeightMode.Fixed, BoardWidgetGrantState.Granted),
            (chart.ContentKind, chart.SizeW, chart.Presentation!.Value, chart.HeightMode, chart.GrantState));
        // An unrecognised presentation value becomes `Card`.
        Assert.Equal(BoardWidgetPresentation.Card, snapshot.Widgets[1].Presentation);
    }

    [Fact]
    public void BoardSnapshotWithoutSessionKeyIsRejected()
        => Assert.Throws<InvalidOperationException>(() =>
            DashboardProtocol.ParseBoardSnapshot(JsonDocument.Parse("""{"tabs":[],"widgets":[]}""").RootElement));
}
