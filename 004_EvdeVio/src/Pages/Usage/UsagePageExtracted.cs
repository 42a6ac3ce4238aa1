/*
 * Builds parts of the usage page as Reactor elements: a generated DropDownButton wrapper, a search
 * box that keeps its own draft text, and static section helpers. Activity reads dashboard.Activity
 * and turns it into four inline stats for messages, tool calls, errors and cache hit rate, showing
 * a dash where data is missing. Columns then places those stats in a grid whose column count comes
 * from UsagePageLayout.ActivityColumns(width). Daily, Contributors and Providers only pack their
 * arguments into props for their section components, and Fact builds a larger stacked metric cell.
 */
using System.Linq.Expressions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Wrappers;
using Windows.Foundation.Metadata;
using EvdeVio.Presentation.Usage;
using FontIcon = Microsoft.UI.Xaml.Controls.FontIcon;
using Button = Microsoft.UI.Xaml.Controls.Button;
using AutoSuggestBox = Microsoft.UI.Reactor.Core.AutoSuggestBoxElement;

namespace EvdeVio.Pages.Usage;

/// <summary>Hand-extracted DropDownButton wrapper; content group opts into content-slot binding.</summary>
[GenerateReactorWrapper(typeof(DropDownButton), AutoDiscover = false, RegisterAssembly = false)]
[WrapContent(nameof(DropDownButtonElement.Content))]
internal partial record UsageMenuButtonElement;

internal sealed record UsageQueryBoxProps(string Query, Action<string> Submit);
/// <summary>Uncontrolled search input that submits without replacing the saved query on every key.</summary>
internal sealed class UsageQueryBox : Component<UsageQueryBoxProps>
{
    public override Element Render()
    {
        // Typed text lives here, so each keystroke changes only this component's state and not the
        // parent's saved query.
        var (draft, setDraft) = UseState(Props.Query);
        // Because the state is seeded from Props.Query, this effect resyncs the draft whenever the
        // saved query changes from outside, so the box shows the new value instead of earlier
        // typing.
        UseEffect(() => setDraft(Props.Query), Props.Query);
        // Only Props.Submit reaches the parent, and setDraft takes the edits.
        return Factories.AutoSuggestBox(draft, setDraft, Props.Submit)
            .PlaceholderText(UsageUi.S("Usage_Query_Placeholder"))
            .QueryIcon(Factories.FontIcon("\uE71C"))
            .AutomationName(UsageUi.S("Usage_Query_Label"))
            .AutomationId("UsageQuery");
    }
}

internal static class UsageSections
{
    /// <summary>
    /// Lays items out row by row in equal-width star columns of a single grid.
    /// </summary>
    public static Element Columns(int columns, IReadOnlyList<Element> items, double gap = 12)
    {
        // Clamping to at least one column keeps the row and column arithmetic below from dividing
        // by zero.
        columns = Math.Max(1, columns);
        // Ceiling division: 4 items in 3 columns gives (4+2)/3 = 2 rows, and an empty list still
        // gets one Auto row.
        var rows = Math.Max(1, (items.Count + columns - 1) / columns);
        // Item i goes to row i/columns and column i%columns, so index 4 with 3 columns lands at
        // row 1, column 1. Unkeyed items get a key from their position.
        var cells = items.Select((item, index) => item.Grid(index / columns, index % columns).WithKey(item.Key ?? $"cell:{index}")).ToArray();
        // Star(1) columns share the width equally, and Auto rows size to their content. Gap is
        // used for both spacings.
        return Factories.Grid(Enumerable.Repeat(GridSize.Star(1), columns).ToArray(), Enumerable.Repeat(GridSize.Auto, rows).ToArray(), cells) with
        {
            ColumnSpacing = gap,
            RowSpacing = gap
        };
    }

    /// <summary>
    /// These three helpers only wrap their arguments into props records for their section
    /// components.
    /// </summary>
    public static Element Daily(UsagePageState state, UsageDashboard dashboard, UsagePageProps props, double width) =>
        Factories.Component<UsageDailySection, UsageDailyProps>(new(state, dashboard, props.Controller, width));

    public static Element Contributors(UsagePageState state, UsageDashboard dashboard, UsagePageProps props, UsagePageLayout layout) =>
        Factories.Component<UsageContributorsSection, UsageContributorsProps>(
            new(state, dashboard, props, layout));

    public static Element Providers(UsagePageState state, UsagePageController controller) =>
        Factories.Component<UsageProvidersSection, UsageProvidersProps>(new(state, controller));

    public static Element Activity(UsageDashboard dashboard, double width)
    {
        var activity = dashboard.Activity;
        // Errors use the singular format key when the count is exactly 1. The format is filled
        // with an empty argument and trimmed, which leaves just the label words. A rate above 0
        // but below 0.01 gets one decimal so a small nonzero rate is not rounded to zero.
        var cells = new[]
        {
            InlineStat(
                activity.Messages.HasData ? UsageUi.Count(activity.Messages.Total) : UsageUi.Dash,
                UsageUi.S("Usage_Overview_Messages").ToLower(UsageUi.Culture),
                activity.Messages.HasData
                    ? UsageUi.F("Usage_Activity_MessageSplitFormat", UsageUi.Count(activity.Messages.User), UsageUi.Count(activity.Messages.Assistant))
                    : null,
                "UsageStatMessages"),
            InlineStat(
                activity.ToolCallsKnown ? UsageUi.Count(activity.ToolCalls) : UsageUi.Dash,
                UsageUi.S("Usage_Overview_ToolCalls").ToLower(UsageUi.Culture),
                null,
                "UsageStatToolCalls"),
            InlineStat(
                activity.Messages.HasData ? UsageUi.Count(activity.Messages.Errors) : UsageUi.Dash,
                activity.Messages.HasData ? UsageUi.F(activity.Messages.Errors == 1 ? "Usage_Overview_ErrorsCountFormatOne" : "Usage_Overview_ErrorsCountFormat", "").Trim() : UsageUi.S("Usage_Overview_Errors").ToLower(UsageUi.Culture),
                activity.ErrorRate is { } errorRate
                    ? UsageFormat.Percent(errorRate, UsageUi.Culture, errorRate > 0 && errorRate < 0.01 ? 1 : 0)
                    : null,
                "UsageStatErrors"),
            InlineStat(
                activity.CacheHitRate is { } cacheHit
                    ? UsageFormat.Percent(cacheHit, UsageUi.Culture, 0)
                    : UsageUi.Dash,
                UsageUi.S("Usage_Overview_CacheHitRate").ToLower(UsageUi.Culture),
                null,
                "UsageStatCacheHit"),
        };
        // The column count depends on the available width, and Columns clamps it to at least one.
        return Columns(UsagePageLayout.ActivityColumns(width), cells).AutomationId("UsageActivity");
    }

    /// <summary>
    /// The value sits in an Auto column and the label fills the Star column. The label is written
    /// as "label (sub)" and trimmed with an ellipsis, and the tooltip holds the same full text.
    /// </summary>
    private static Element InlineStat(string value, string label, string? sub, string id) =>
        Factories.Grid(
            new[] { GridSize.Auto, GridSize.Star(1) },
            new[] { GridSize.Auto },
            Factories.TextBlock(value)
                .FontSize(12)
                .FontWeight(FontWeights.SemiBold)
                .TextWrapping(TextWrapping.NoWrap)
                .Margin(new Thickness(0, 0, 4, 0))
                .Grid(0, 0)
                .AutomationId($"{id}Value"),
            Factories.TextBlock($"{label}{(sub is null ? "" : $" ({sub})")}")
                .FontSize(12)
                .Foreground(UsageUi.SecondaryText)
                .TextWrapping(TextWrapping.NoWrap)
                .TextTrimming(TextTrimming.CharacterEllipsis)
                .ToolTip($"{label}{(sub is null ? "" : $" ({sub})")}")
                .Grid(0, 1))
            .AutomationId(id);

    /// <summary>One metric cell: a large value, its label and an optional sub line.</summary>
    internal static Element Fact(string label, string value, string? sub, string id) =>
        Factories
            .VStack(3,
                Factories.TextBlock(value).FontSize(22).FontWeight(FontWeights.SemiBold)
                    .TextWrapping(TextWrapping.NoWrap)
                    .TextTrimming(TextTrimming.CharacterEllipsis)
                    .ToolTip(value)
                    .AutomationId($"{id}Value"),
                Factories.TextBlock(label).FontSize(12).Foreground(UsageUi.SecondaryText).TextWrapping(TextWrapping.WrapWholeWords),
                sub == null ? null : Factories.TextBlock(sub).FontSize(11).Foreground(UsageUi.SecondaryText).TextWrapping(TextWrapping.WrapWholeWords))
            .AutomationName($"{label}: {value}. {sub}")
            .AutomationId(id);
}

/// <summary>
/// Carries state, dashboard, controller and width into UsageDailySection, and is built by
/// UsageSections.Daily.
/// </summary>
internal sealed record UsageDailyProps(UsagePageState State, UsageDashboard Dashboard, UsagePageController Controller, double Width);
