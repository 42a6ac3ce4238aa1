/*
 * Builds the sessions section of the usage page, with a title, a loaded-count pill and a
 * shown-versus-loaded note above a keyed stack of session cards. The list works in two modes. With
 * client-side data, it shows notes on ordering and truncation and grows a local preview count
 * through a show-more button. With server paging, it shows sort controls and previous and next
 * buttons that call the page controller. The preview count is local state and resets whenever the
 * date range or query filter changes.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using SelvaVia.Shared.Usage;
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Pages.Usage;

internal sealed record UsageSessionsListProps(UsagePageState State, UsageSessionsView Sessions,
    UsagePageProps Props, UsagePageLayout Layout);

internal sealed class UsageSessionsList : Component<UsageSessionsListProps>
{
    /// <summary>
    /// The array order defines the combo box indices, so the selected index and the callback index
    /// both map back through this array.
    /// </summary>
    static readonly UsageSort[] Sorts =
    [
        UsageSort.Tokens,
        UsageSort.Cost,
        UsageSort.RecentlyActive,
        UsageSort.Messages,
        UsageSort.Errors,
    ];

    public override Element Render()
    {
        // Counts how many leading loaded rows the client-side list previews; it starts at
        // UsageSessionsSection.PreviewRows.
        var (shown, setShown) = UseState(UsageSessionsSection.PreviewRows);
        var state = Props.State;
        var sessions = Props.Sessions;
        var controller = Props.Props.Controller;
        UseEffect(() => setShown(UsageSessionsSection.PreviewRows),
            state.Filters.Start, state.Filters.End, state.Filters.Query);
        var rows = sessions.Rows;
        // Also receives the selected key, which lets the selected session be listed even when it
        // falls outside the preview.
        var visible = UsageInsights.VisibleSessions(sessions, shown, state.Detail?.Key);
        List<Element> children =
        [
        ];
        if (!sessions.ServerPaged)
        {
            children.Add(
                UsageUi.Note(UsageUi.S("Usage_Sessions_NewestFirst")).AutomationId("UsageSessionsNewestFirst")
                    .WithKey("order"));
            // Truncated notes show loaded versus total counts, using the partial wording when the
            // summary is partial or only a lower bound; otherwise a limit note appears when more
            // rows may exist.
            if (sessions.Truncated)
                children.Add(
                        UsageUi.Note(UsageUi.F(state.Dashboard.Summary.Partial || state.Dashboard.Summary.LowerBound
                                ? "Usage_Sessions_PartialLoadedFormat"
                                : "Usage_Sessions_TruncatedFormat",
                            UsageUi.Count(rows.Count), UsageUi.Count(sessions.Total)))
                        .AutomationId("UsageSessionsTruncated").WithKey("truncated"));
            else if (sessions.MayHaveMore)
                children.Add(
                    UsageUi.Note(UsageUi.F("Usage_Sessions_LimitReachedFormat", UsageUi.Count(rows.Count)))
                        .AutomationId("UsageSessionsLimitReached").WithKey("limit"));
        }
        else
            children.Add(Factories.HStack(8,
                    Factories.ComboBox(Sorts.Select(UsageSessionsSection.SortLabel).ToArray(),
                            Math.Max(0, Array.IndexOf(Sorts, state.Filters.Sort)),
                            index => controller.SetSort(Sorts[Math.Clamp(index, 0, Sorts.Length - 1)]))
                        .AutomationName(UsageUi.S("Usage_Sessions_Sort")).AutomationId("UsageSessionsSort"),
                    UsageUi.IconButton(state.Filters.SortDescending ? "\uE74B" : "\uE74A",
                        UsageUi.S("Usage_Sessions_Sort"), controller.ToggleSortDirection, "UsageSessionsDirection"))
                .HAlign(Props.Layout.Narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right)
                .WithKey("sort"));
        foreach (var row in visible)
        {
            // Reveal is set only in client mode, for the selected row when it is not among the
            // first `shown` rows, i.e. a row listed beyond the preview that needs scrolling to.
            var reveal = !sessions.ServerPaged && row.Key == state.Detail?.Key &&
                         !rows.Take(shown).Any(candidate => candidate.Key == row.Key);
            // Keying each card by session key keeps each card's open state and reveal handle
            // attached to the same session when rows reorder.
            children.Add(Factories.Component<UsageSessionCard, UsageSessionCardProps>(
                new(row, state, Props.Props, Props.Layout, reveal)).WithKey("row:" + row.Key));
        }
        // Reports "none in range" only when the report knows its sessions and the total is zero;
        // any other empty case is treated as not yet loaded.
        if (rows.Count == 0)
            children.Add(UsageUi.EmptyText(UsageUi.S(
                    state.Report?.SessionsKnown == true && sessions.Total == 0
                        ? "Usage_Sessions_NoneInRange"
                        : "Usage_Daily_NotLoaded"), "UsageSessionsEmpty")
                .WithKey("empty"));
        // Each click reveals 10 more of the already loaded rows; the button disappears once every
        // loaded row is visible.
        if (!sessions.ServerPaged && rows.Count > visible.Count)
            children.Add(Factories.Button(Factories.TextBlock(UsageUi.S("Usage_ShowMoreLoaded"))
                        .TextWrapping(TextWrapping.NoWrap), () => setShown(shown + 10))
                    .AutomationName(UsageUi.S("Usage_ShowMoreLoaded")).AutomationId("UsageSessionsShowAll")
                .WithKey("more"));
        // Example: Offset 50, Limit 50, 30 rows, Total 80 gives "51 to 80 of 80", with Previous
        // enabled since Offset > 0 and Next disabled since 100 is not below 80.
        if (sessions.ServerPaged && sessions.Total > sessions.Limit)
            children.Add(Factories.HStack(8,
                Factories.TextBlock(UsageUi.F("Usage_Sessions_PageFormat", UsageUi.Count(sessions.Offset + 1),
                            UsageUi.Count(Math.Min(sessions.Offset + rows.Count, sessions.Total)),
                            UsageUi.Count(sessions.Total))).TextWrapping(TextWrapping.NoWrap)
                    .AutomationId("UsageSessionsPage"),
                UsageUi.IconButton("\uE76B", UsageUi.S("Usage_Sessions_PreviousPage"),
                    () => controller.SetPage(sessions.Offset - sessions.Limit), "UsageSessionsPrevious",
                    sessions.Offset > 0),
                UsageUi.IconButton("\uE76C", UsageUi.S("Usage_Sessions_NextPage"),
                    () => controller.SetPage(sessions.Offset + sessions.Limit), "UsageSessionsNext",
                    sessions.Offset + sessions.Limit < sessions.Total)).WithKey("paging"));
        return Factories.VStack(12, Factories.HStack(8,
                    Factories.TextBlock(UsageUi.S("Usage_Sessions_Title")).FontSize(20)
                        .FontWeight(Microsoft.UI.Text.FontWeights.SemiBold),
                    UsageUi.Pill(UsageUi.Count(rows.Count), "UsageSessionsCount")
                        .HelpText(UsageUi.S("Usage_LoadedSessions"))),
                UsageUi.Note(UsageUi.F("Usage_Sessions_ShownLoadedFormat", UsageUi.Count(visible.Count),
                        UsageUi.Count(rows.Count))).AutomationId("UsageSessionsShownLoaded"),
                Factories.VStack(UsageSessionsSection.CardGap, [.. children]))
            .AutomationId("UsageSessions");
    }
}
