/*
 * Builds the shared visual pieces of the systems page: glyph chips and machine avatars, cards,
 * status badges, tags, value and note text, and a row layout that packs elements into equal-width
 * columns. Switch helpers map a status or device to a glyph string and a theme brush key, and the
 * avatar and badge builders use them so icon and colour stay in step. Detail-row helpers append a
 * labelled value to a caller's list only when there is something to show. A nested component
 * measures its own width and passes it to Rows, so stat tiles reflow as the page resizes.
 */
using System.Runtime.CompilerServices;
using SelvaVia.Connection;
using SelvaVia.Shared.Systems;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Services;
using Windows.UI.ViewManagement;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using static Microsoft.UI.Reactor.Factories;
using NativeFontWeights = Microsoft.UI.Text.FontWeights;
using NativeScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode;
using NativeScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;
using NativeSlider = Microsoft.UI.Xaml.Controls.Slider;
using NativeButton = Microsoft.UI.Xaml.Controls.Button;
using NativeButtonBase = Microsoft.UI.Xaml.Controls.Primitives.ButtonBase;
using NativeCheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using NativeComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using NativeContentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;
using NativeControl = Microsoft.UI.Xaml.Controls.Control;
using NativeToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;
using NativeInfoBadge = Microsoft.UI.Xaml.Controls.InfoBadge;
using NativeRelativePanel = Microsoft.UI.Xaml.Controls.RelativePanel;
using NativeGridView = Microsoft.UI.Xaml.Controls.GridView;
using NativeListView = Microsoft.UI.Xaml.Controls.ListView;
using NativeTemplatedControl = Microsoft.UI.Xaml.Controls.Control;
using NativeTextBox = Microsoft.UI.Xaml.Controls.TextBox;
using NativeToggleButton = Microsoft.UI.Xaml.Controls.Primitives.ToggleButton;
using NativeToggleSwitch = Microsoft.UI.Xaml.Controls.ToggleSwitch;
using NativeAccessibilityView = Microsoft.UI.Xaml.Automation.Peers.AccessibilityView;
using RowHandlerKey = Microsoft.UI.Xaml.Controls.Control;

namespace EvdeVio.Systems;
internal sealed partial class SystemsPageView : Component<SystemsPageProps>
{
    /// <summary>
    /// Square chip whose corner radius is 30% of the side, rounded; size 40 gives radius 12.
    /// Colours come from the hue's Brush and Tint theme keys, and the Raw view keeps the decorative
    /// icon out of the automation tree.
    /// </summary>
    private static BorderElement GlyphChip(
        string glyph,
        SystemsHue hue,
        double size,
        double glyphSize) => Border(
        Glyph(glyph, glyphSize)
            .Foreground(Theme.Ref(hue.Brush))
            .HAlign(HorizontalAlignment.Center)
            .VAlign(VerticalAlignment.Center))
        .Size(size, size)
        .CornerRadius(Math.Round(size * 0.3))
        .Background(Theme.Ref(hue.Tint))
        .AccessibilityView(NativeAccessibilityView.Raw);

    private static Element MachineAvatar(
        SystemRow row,
        SystemStatus status,
        double size,
        double glyphSize)
    {
        // The badge diameter is 30% of the avatar size, rounded; size 32 gives 9.6, which becomes
        // 10, with a corner radius of 5 so it is a circle.
        var badgeSize = Math.Round(size * 0.3);
        // A single-cell grid stacks the chip and the badge in the same spot. The badge sits at the
        // bottom right, and its negative margin pushes it 3px past the chip edge. Offline machines
        // get a chip dimmed to 0.7.
        return Grid(
            [GridSize.Px(size)],
            [GridSize.Px(size)],
            GlyphChip(DeviceGlyph(row), SystemsHue.ForKind(row.Kind), size, glyphSize)
                .Opacity(status == SystemStatus.Offline ? 0.7 : 1),
            Border()
                .Size(badgeSize, badgeSize)
                .CornerRadius(badgeSize / 2)
                .Background(Theme.Ref("SolidBackgroundFillColorBaseBrush"))
                .BorderBrush(Theme.Ref(StatusBrush(status)))
                .BorderThickness(2)
                .Margin(0, 0, -3, -3)
                .VAlign(VerticalAlignment.Bottom)
                .HAlign(HorizontalAlignment.Right))
            .AccessibilityView(NativeAccessibilityView.Raw);
    }

    /// <summary>
    /// Rounded, bordered container whose fill and stroke come from theme keys.
    /// </summary>
    private static BorderElement Card(Element child) => Border(child)
        .CornerRadius(8)
        .BorderThickness(1)
        .Background(Theme.Ref("CardBackgroundFillColorDefaultBrush"))
        .BorderBrush(Theme.Ref("CardStrokeColorDefaultBrush"));

    /// <summary>
    /// Splits children into rows of `columns` items. Each row is a grid of columns*2-1 tracks that
    /// alternate star cells and fixed gutters of `spacing` width. Items go in the even tracks.
    /// Expects columns of at least 1. An empty list yields an empty stack.
    /// </summary>
    private static Element Rows(
        IReadOnlyList<Element> children,
        int columns,
        double spacing = GroupHeadingTopMargin,
        bool stretchLastSingle = false)
    {
        var rows = new List<Element>();
        for (var start = 0; start < children.Count; start += columns)
        {
            var row = children.Skip(start).Take(columns).ToArray();
            var cells = new List<Element>();
            for (var column = 0; column < row.Length; column++)
            {
                cells.Add(row[column].Grid(
                    row: 0,
                    column: column * 2,
                    columnSpan: stretchLastSingle && row.Length == 1
                        ? columns * 2 - 1
                        : 1));
            }

            var gridColumns = Enumerable.Range(0, columns * 2 - 1)
                .Select(index => index % 2 == 0 ? GridSize.Star(1) : GridSize.Px(spacing))
                .ToArray();
            rows.Add(Grid(
                    gridColumns,
                    [GridSize.Auto],
                    cells.ToArray())
                .WithKey("row" + start));
        }

        // The vertical gap between rows reuses the gutter width, so horizontal and vertical
        // spacing match.
        return VStack(spacing, rows.ToArray());
    }

    /// <summary>
    /// A supplied label replaces the status text in both the visible text and the automation name.
    /// The glyph colour uses the same StatusBrush key as the avatar ring.
    /// </summary>
    private static Element StatusBadge(SystemStatus status, string? label = null) => HStack(
        4,
        Glyph(StatusGlyph(status), GroupHeadingTopMargin)
            .Foreground(Theme.Ref(StatusBrush(status)))
            .VAlign(VerticalAlignment.Center),
        TextBlock(label ?? SystemsText.Status(status)).FontSize(GroupHeadingTopMargin))
        .HAlign(HorizontalAlignment.Left)
        .AutomationName(SystemsText.F("Status_Name", label ?? SystemsText.Status(status)))
        .AutomationId("SystemsStatusBadge");

    /// <summary>
    /// Pill-shaped secondary label. Its automation name is the text itself.
    /// </summary>
    private static Element Tag(string text) => Border(TextBlock(text).FontSize(GroupHeadingTopMargin).Foreground(Theme.Ref("TextFillColorSecondaryBrush")))
        .Padding(8, 2)
        .CornerRadius(10)
        .BorderThickness(1)
        .Background(Theme.Ref("ControlAltFillColorSecondaryBrush"))
        .BorderBrush(Theme.Ref("ControlStrokeColorDefaultBrush"))
        .AutomationName(text);

    /// <summary>
    /// Wraps at word breaks, ends with an ellipsis when out of room, and shows the full text in a
    /// tooltip. Text is selectable so users can copy values. It returns TextBlockElement so callers
    /// such as AddTime can replace the tooltip.
    /// </summary>
    private static TextBlockElement Value(string text) => TextBlock(text)
        .TextWrapping(TextWrapping.WrapWholeWords)
        .TextTrimming(TextTrimming.CharacterEllipsis)
        .ToolTip(text)
        .IsTextSelectionEnabled();

    /// <summary>
    /// Secondary-coloured explanatory text, capped at 800 wide.
    /// </summary>
    private static Element Note(string text) => TextBlock(text)
        .TextWrapping(TextWrapping.WrapWholeWords)
        .TextTrimming(TextTrimming.CharacterEllipsis)
        .ToolTip(text)
        .Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
        .MaxWidth(800);

    /// <summary>
    /// Icon text in the catalog's symbol font. It is kept out of the automation tree, so callers
    /// add names on the surrounding element.
    /// </summary>
    private static TextBlockElement Glyph(string glyph, double size) => TextBlock(glyph)
        .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
        .FontSize(size)
        .AccessibilityView(NativeAccessibilityView.Raw);

    private static void AddIf(
        List<(string Label, Element Value)> rows,
        string label,
        string? value)
    {
        // Null, empty and whitespace-only values add no row.
        if (!string.IsNullOrWhiteSpace(value))
            rows.Add((label, Value(value)));
    }

    private static void AddTime(
        List<(string Label, Element Value)> rows,
        string label,
        DateTimeOffset? value,
        DateTimeOffset now)
    {
        // A null timestamp adds no row. The visible text is relative to `now`, so a caller can
        // measure every row against one instant. The tooltip shows the full formatted date and
        // time instead of the relative text.
        if (value is { } timestamp)
            rows.Add((label, Value(SystemsText.Ago(timestamp, now)).ToolTip(SystemsText.FormatDateTime(timestamp))));
    }

    private static string? Join(params string?[] parts)
    {
        // Blank parts are dropped before joining: ("a", null, " ", "b") gives "a · b". If every
        // part is blank, the result is null, which AddIf then skips.
        var items = parts.Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();
        return items.Length == 0 ? null : string.Join(" · ", items);
    }

    /// <summary>
    /// NeedsApproval and NeedsAttention share one glyph. Any status not listed falls to the default
    /// glyph.
    /// </summary>
    internal static string StatusGlyph(SystemStatus status) => status switch
    {
        SystemStatus.Online => "\uF13E",
        SystemStatus.Offline => "\uF140",
        SystemStatus.NeedsApproval or SystemStatus.NeedsAttention => "\uE895",
        SystemStatus.UpdateRequired => "\uEA39",
        _ => "\uF142",
    };

    /// <summary>
    /// Returns a theme resource key for Theme.Ref, not a brush. Offline uses the tertiary text
    /// brush, and unlisted statuses use the secondary one.
    /// </summary>
    private static string StatusBrush(SystemStatus status) => status switch
    {
        SystemStatus.Online => "SystemFillColorSuccessBrush",
        SystemStatus.NeedsApproval or SystemStatus.NeedsAttention => "SystemFillColorAttentionBrush",
        SystemStatus.UpdateRequired => "SystemFillColorCriticalBrush",
        SystemStatus.Offline => "TextFillColorTertiaryBrush",
        _ => "TextFillColorSecondaryBrush",
    };

    internal static string DeviceGlyph(SystemRow row)
    {
        // Gateway and Local rows are decided by kind alone, before any device metadata is read.
        if (row.Kind == SystemKind.Gateway)
            return "\uE968";
        if (row.Kind == SystemKind.Local)
            return "\uE753";

        // Node data takes priority over instance data. Values are trimmed and lower-cased, and
        // missing values become empty strings that match no case below.
        var family = (row.Node?.DeviceFamily ?? row.Instance?.DeviceFamily ?? "").Trim().ToLowerInvariant();
        var model = (row.Node?.ModelIdentifier ?? row.Instance?.ModelIdentifier ?? "").Trim().ToLowerInvariant();
        var platform = (row.Platform ?? "").Trim().ToLowerInvariant();
        // Phones are checked before tablets. "ipados" does not start with "ios", so iPad platforms
        // reach the next check.
        if (family is "iphone" or "android" || platform.StartsWith("ios") || platform.StartsWith("android"))
            return "\uE8EA";
        if (family == "ipad" || platform.StartsWith("ipados"))
            return "\uE70A";
        // A Mac model containing "macbook" gets the same glyph as Windows machines. Other Macs get
        // their own glyph.
        if (family == "mac" || platform.StartsWith("macos"))
            return model.Contains("macbook") ? "\uE7F8" : "\uE977";
        if (family == "windows" || platform.StartsWith("windows"))
            return "\uE7F8";
        // When nothing matches, the glyph depends only on whether the row is an Instance.
        return row.Kind == SystemKind.Instance ? "\uE774" : "\uE950";
    }

    private sealed record SystemsStatRowsProps(IReadOnlyList<Element> Tiles);

    private sealed class SystemsStatRows : Component<SystemsStatRowsProps>
    {
        public override Element Render()
        {
            // Width starts at 0 and is updated from OnSizeChanged. Each new width triggers a
            // re-render that recomputes the tile column count.
            var (width, setWidth) = UseState(0.0);
            return Rows(
                    Props.Tiles,
                    PageResponsiveLayout.TileColumns(width, SystemsLayout.StatTileMinWidth, int.MaxValue, GroupHeadingTopMargin),
                    stretchLastSingle: true)
                .OnSizeChanged((_, args) => setWidth(args.NewSize.Width))
                .AutomationId("SystemsStatRows");
        }
    }
}
