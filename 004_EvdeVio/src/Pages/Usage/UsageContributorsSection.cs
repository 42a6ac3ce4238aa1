/*
 * Renders the contributors section of the usage page, ranking agents, models or providers by the
 * selected metric and listing each one's loaded sessions. Render keeps the chosen kind and the set
 * of expanded row ids in state, and mirrors that set into a ref so that expander callbacks build
 * on the latest set. An effect keyed on the focus-provider request switches to the provider view,
 * expands that provider and scrolls to the section through the element captured on mount. A
 * highlights column built by Highlights sits beside the list.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Pages.Usage;

internal sealed class UsageContributorsSection : Component<UsageContributorsProps>
{
    /// <summary>
    /// The selector bar items are built in this order and the selected index is mapped back through
    /// this same array, so the tabs and the mapping always agree.
    /// </summary>
    private static readonly UsageContributorKind[] Kinds =
    {
        UsageContributorKind.Agent,
        UsageContributorKind.Model,
        UsageContributorKind.Provider
    };

    public override Element Render()
    {
        var (kind, setKind) = UseState(UsageContributorKind.Agent);
        // The ordinal comparer makes expansion ids match exactly, including the "provider/model"
        // form used in the model view.
        var initialExpanded = UseMemo(() => new HashSet<string>(StringComparer.Ordinal));
        var (expanded, setExpanded) = UseState(initialExpanded);
        // The ref is refreshed on every render. Toggle reads from it and writes back to it, so
        // several Toggle calls in one event add up instead of each starting from this render's
        // snapshot.
        var expandedRef = UseRef(expanded);
        expandedRef.Current = expanded;
        string? focus = Props.State.FocusProvider;
        void toggleOther(bool value) => Toggle("$other", value);
        var sectionRef = UseRef<Microsoft.UI.Xaml.FrameworkElement?>(null);
        // This runs whenever the request token changes. The provider view uses plain labels as
        // ids, so adding the provider label expands its row.
        UseEffect(() =>
        {
            string? selected = Props.State.FocusProvider;
            if (selected is null)
                return;
            setKind(UsageContributorKind.Provider);
            setExpanded(new HashSet<string>(expanded, StringComparer.Ordinal) { selected });
            sectionRef.Current?.StartBringIntoView();
        }, Props.State.FocusProviderRequest);
        void Toggle(string id, bool value)
        {
            // It copies the set rather than mutating it, so the state receives a new instance.
            var updated = new HashSet<string>(expandedRef.Current, StringComparer.Ordinal);
            if (value)
                updated.Add(id);
            else
                updated.Remove(id);
            expandedRef.Current = updated;
            setExpanded(updated);
        }
        var source = Props.Dashboard.Contributors[kind];
        var metric = Props.State.Metric;
        // Sorting is descending by cost or by tokens. For example, with costs 6, 3 and 1 the order
        // is 6, 3, 1.
        var ordered = source.OrderByDescending(item => metric == UsageMetric.Cost ? item.Cost : item.Tokens).ToList();
        // The first five contributors get their own rows and the rest go under a single "other"
        // expander.
        var visible = ordered.Take(5).ToList();
        var otherItems = ordered.Skip(5).ToList();
        // The total covers every contributor, hidden ones included, so the visible shares plus the
        // "other" share add up to the whole.
        double total = metric == UsageMetric.Cost ? ordered.Sum(item => item.Cost) : ordered.Sum(item => item.Tokens);
        // A total of zero or less gives every item a share of 0, which avoids dividing by zero.
        // Costs 6, 3 and 1 give shares of 0.6, 0.3 and 0.1.
        double Share(UsageContributor item) => total <= 0 ? 0
            : (metric == UsageMetric.Cost ? item.Cost : item.Tokens) / total;
        // This flag gates both the stacked bar and the percentage suffix on each row.
        bool knownShares = UsageInsights.ContributorSharesKnown(Props.Dashboard.Summary, ordered, metric);
        var segments = visible.Select(item =>
            (Share(item), UsageUi.Palette(UsageUi.PaletteIndex(item.Label)))).ToList();
        // The overflow items are folded into one segment. With seven items, the shares of items
        // six and seven are summed into it.
        if (otherItems.Count > 0) segments.Add((otherItems.Sum(Share), UsageUi.Other));
        Element Contributor(UsageContributor item)
        {
            string? parent = item.Provider;
            // In the model view, a model with a provider gets the id "provider/label", for example
            // "p/m", so the same model name under two providers keeps separate expansion state and
            // element keys.
            string id = parent == null || kind != UsageContributorKind.Model ? item.Label : parent + "/" + item.Label;
            bool isExpanded = expanded.Contains(id);
            // At most three loaded sessions are shown, and each one is a button that selects its
            // session. The amount shows as unpriced when the cost is incomplete and zero, and as a
            // dash when the metric isn't known.
            var sessions = UsageInsights.LoadedSessions(Props.Dashboard.Sessions, kind, item).Take(3)
                .Select(row => (Element)Factories.Button(
                        Factories.Grid(
                            new[] { GridSize.Star(), GridSize.Auto },
                            new[] { GridSize.Auto },
                            Factories.TextBlock(row.Title).FontSize(12)
                                .TextWrapping(Microsoft.UI.Xaml.TextWrapping.NoWrap)
                                .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis)
                                .ToolTip(row.Title).Margin(0, 0, 8, 0).Grid(0, 0, 1, 1),
                            Factories.TextBlock((metric == UsageMetric.Cost ? row.CostKnown : row.TokensKnown)
                                    ? metric == UsageMetric.Cost && row.CostIncomplete && row.Cost == 0 ? UsageUi.S("Usage_Overview_Unpriced")
                                    : UsageUi.Metric(metric, row.Tokens, row.Cost, row.LowerBound || (metric == UsageMetric.Cost && row.CostIncomplete))
                                    : UsageUi.Dash)
                                .FontSize(12).TextWrapping(Microsoft.UI.Xaml.TextWrapping.NoWrap)
                                .Grid(0, 1, 1, 1)),
                        () =>
                        {
                            Props.Actions.Controller.SelectSession(row.Key, row.AgentId);
                        })
                    .HAlign(HorizontalAlignment.Stretch)
                    .HorizontalContentAlignment(HorizontalAlignment.Stretch)
                    .SubtleButton()
                    .AutomationName(row.Title)
                    .AutomationId("UsageContributorSession_" + row.Key)
                    .WithKey(row.Key))
                .ToList();
            if (sessions.Count == 0)
                sessions.Add(UsageUi.Note(UsageUi.S("Usage_NoLoadedSessions")).WithKey("empty"));
            // The "show only" filter is offered only in the agent view, and only while server
            // filters are available. It sets the query to "agent:" followed by the label.
            if (kind == UsageContributorKind.Agent && !Props.State.ServerFiltersUnavailable)
                sessions.Add(UsageUi.SubtleButton(
                    UsageUi.F("Usage_ShowOnlyFormat", item.Label),
                    () => Props.Actions.Controller.SetQuery("agent:" + item.Label),
                    "UsageContributorFilter_" + item.Label).WithKey("filter"));
            // This follows the same rules as the session amounts but uses the contributor's
            // Unpriced flag. Incomplete cost is shown as a lower bound.
            string value = (metric == UsageMetric.Cost ? item.CostKnown : item.TokensKnown)
                ? ((item.Unpriced && metric == UsageMetric.Cost) ? UsageUi.S("Usage_Overview_Unpriced")
                    : UsageUi.Metric(metric, item.Tokens, item.Cost, item.LowerBound || (metric == UsageMetric.Cost && item.CostIncomplete)))
                : UsageUi.Dash;
            // The percentage is formatted with no decimals and is left out entirely when shares
            // aren't known.
            string share = knownShares ? " · " + UsageFormat.Percent(Share(item), UsageUi.Culture, 0) : string.Empty;
            bool narrow = Props.Layout.Narrow;
            // In the narrow layout the value moves to a second row under the label, with a top
            // margin in place of the left one.
            var content = Factories.Grid(
                new[] { GridSize.Auto, GridSize.Star(), GridSize.Auto },
                narrow ? new[] { GridSize.Auto, GridSize.Auto } : new[] { GridSize.Auto },
                Factories.Border(null).Size(10, 10).CornerRadius(2).Background(UsageUi.Palette(UsageUi.PaletteIndex(item.Label)))
                    .Margin(0, 0, 10, 0).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                Factories.TextBlock(item.Label).TextWrapping(Microsoft.UI.Xaml.TextWrapping.NoWrap)
                    .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis).ToolTip(item.Label).Grid(0, 1, 1, narrow ? 2 : 1),
                Factories.TextBlock(value + share).TextWrapping(Microsoft.UI.Xaml.TextWrapping.NoWrap)
                    .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis).ToolTip(value + share)
                    .Margin(narrow ? 0 : 12, narrow ? 4 : 0, 0, 0).Grid(narrow ? 1 : 0, narrow ? 1 : 2, 1, 1));
            // Expanding or collapsing the row goes through Toggle with the row's id. Keying the
            // element by that id keeps each expander tied to its own contributor.
            return Factories.Expander(
                    item.Label + " · " + value + share,
                    Factories.VStack(4, new Element[] { UsageUi.Note(UsageUi.S("Usage_LoadedSessions")) }.Concat(sessions).ToArray())
                        .Padding(12),
                    isExpanded,
                    expandedValue => Toggle(id, expandedValue))
                .HorizontalContentAlignment(HorizontalAlignment.Stretch)
                .HAlign(HorizontalAlignment.Stretch)
                .HeaderContent(content)
                .AutomationName(item.Label + ": " + value + share)
                .AutomationId("UsageContributor_" + kind + "_" + item.Label)
                .WithKey(id);
        }
        var children = visible.Select(Contributor).ToList();
        // When the focused provider has no usage in the provider view, a note naming it is placed
        // above the list.
        if (kind == UsageContributorKind.Provider && focus is not null &&
            !source.Any(item => item.Label == focus))
            children.Insert(0, UsageUi.Note(
                UsageUi.F("Usage_NoProviderUsageFormat", focus)).WithKey("missing-provider"));
        // The group is open when the "$other" flag is set or when any of its rows is expanded.
        // This lets the effect reveal a focused provider that ranks sixth or lower.
        if (otherItems.Count > 0)
            children.Add(Factories.Expander(
                    UsageUi.F("Usage_OtherFormat", UsageUi.Count(otherItems.Count)),
                    Factories.VStack(4, otherItems.Select(Contributor).ToArray()),
                    expanded.Contains("$other") || otherItems.Any(item => expanded.Contains(item.Provider != null && kind == UsageContributorKind.Model ? item.Provider + "/" + item.Label : item.Label)),
                    open =>
                    {
                        // Collapsing also collapses its rows, which would otherwise hold it open.
                        if (!open)
                            foreach (var item in otherItems)
                                Toggle(item.Provider != null && kind == UsageContributorKind.Model ? item.Provider + "/" + item.Label : item.Label, false);
                        // This runs after the row collapses, and through the ref all of these
                        // Toggle calls add up to one final set.
                        toggleOther(open);
                    })
                .WithKey("other"));
        if (children.Count == 0)
            children.Add(UsageUi.Note(UsageUi.S("Usage_Overview_NoAgentData")).WithKey("empty"));

        var highlights = Highlights(Props.Dashboard, metric, Props.Actions);
        var significantChildren = new Element?[]
        {
            knownShares ? UsageUi.StackedBar(segments, 10).AutomationId("UsageContributorShares") : null,
            UsageUi.Pair(
            Props.Layout.TwoColumns,
            Factories.VStack(6, children.ToArray()),
            highlights, "UsageContributorLayout")
        };
        return UsageUi.Section(UsageUi.S("Usage_Contributors_Title"), null,
                Factories.SelectorBar(Kinds.Select(value => Factories.SelectorBarItem(
                    UsageUi.S("Usage_Contributors_" + value))).ToArray(), Array.IndexOf(Kinds, kind), index =>
                {
                    // The index is checked against the array's bounds before use. Switching the
                    // kind clears expansion, because ids from one kind don't carry over to
                    // another.
                    if (index >= 0 && index < Kinds.Length)
                    {
                        setKind(Kinds[index]);
                        setExpanded(new HashSet<string>(StringComparer.Ordinal));
                    }
                })
            .AutomationName(UsageUi.S("Usage_Contributors_Label"))
            .AutomationId("UsageContributorsKind"), Factories.VStack(16,
            significantChildren), "UsageContributors", true, Props.Layout.Narrow).OnMountAdd(control =>
        {
            // Storing the mounted control lets the focus effect call StartBringIntoView on it.
            sectionRef.Current = control;
        });
    }

    /// <summary>
    /// Builds the highlights column: a title, then the costliest loaded session, the busiest day
    /// and a missing-cost note, each added only when its condition holds.
    /// </summary>
    private static Element Highlights(UsageDashboard dashboard, UsageMetric metric, UsagePageProps actions)
    {
        var children = new List<Element>
        {
            Factories.TextBlock(UsageUi.S("Usage_Highlights"))
                .FontWeight(Microsoft.UI.Text.FontWeights.SemiBold).WithKey("title")
        };
        var costly = UsageInsights.CostliestLoadedSession(dashboard);
        if (costly is not null)
            children.Add(Factories.VStack(4,
                UsageUi.Note(UsageUi.S("Usage_CostliestLoaded")),
                Factories.Button(
                        Factories.TextBlock(costly.Title).TextWrapping(Microsoft.UI.Xaml.TextWrapping.WrapWholeWords)
                            .MaxLines(2).TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis)
                            .ToolTip(costly.Title), () =>
                        {
                            // Clicking the costliest session selects it through the same
                            // controller call that the session rows use.
                            actions.Controller.SelectSession(costly.Key, costly.AgentId);
                        })
                    .HAlign(HorizontalAlignment.Stretch)
                    .HorizontalContentAlignment(HorizontalAlignment.Left)
                    .SubtleButton()
                    .AutomationName(costly.Title),
                UsageUi.Note(UsageUi.AnalysisCost(costly.Cost, costly.LowerBound)))
            .WithKey("costliest"));
        // The peak is the highest-valued day among the days that aren't pending.
        var peak = dashboard.Chart.Days.Where(day => !day.Pending).OrderByDescending(day => day.Value).FirstOrDefault();
        // The busiest day is shown only when it has a positive value, the chart covers the whole
        // range, the summary isn't partial, and no day is pending, a lower bound or missing a
        // price.
        if (peak is not null && peak.Value > 0 && dashboard.Chart.CoversRange && !dashboard.Summary.Partial &&
            dashboard.Chart.Days.All(day => !day.Pending && !day.LowerBound && !day.MissingPrice))
            children.Add(UsageUi.Note(UsageUi.F("Usage_BusiestDayFormat", UsageFormat.DayLabel(peak.Date, UsageUi.Culture),
                UsageUi.Metric(metric, peak.Tokens, peak.Cost, peak.LowerBound))).WithKey("peak"));
        // This note is added only when at least one entry is missing its cost.
        if (dashboard.Summary.MissingCostEntries > 0)
            children.Add(UsageUi.Note(UsageUi.FN("Usage_MissingCostNoteFormat", dashboard.Summary.MissingCostEntries)).WithKey("missing"));
        return Factories.VStack(12, children.ToArray()).AutomationId("UsageHighlights");
    }
}
