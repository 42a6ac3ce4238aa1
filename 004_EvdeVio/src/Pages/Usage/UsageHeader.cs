/*
 * Builds the Usage page header as a declarative element tree from the current page state: a mast
 * with a cost headline, a caption and action buttons, followed by a filter row. Render is the
 * entry point. It derives the cost text, the incomplete reason and the contributor caption through
 * private helpers, composes them with PageHero.Header, and then appends RangeRow unless access is
 * unsupported or forbidden. User input never changes state here: every control passes a callback
 * to UsagePageController or to the page's action props. The Presets array must stay in the same
 * order as the four selector bar labels in RangeRow, because the selector index maps straight into
 * it.
 */
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using static Microsoft.UI.Reactor.Factories;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Usage;
using EvdeVio.Presentation;
using EvdeVio.Presentation.Usage;
using EvdeVio.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UI = Microsoft.UI.Xaml.Controls;

namespace EvdeVio.Pages.Usage;

/// <summary>The five-zone surface mast: title, micro-headline, secondary actions, and command-dock filter row.</summary>
internal static class UsageHeader
{
    public static Element Render(UsagePageState state, UsagePageProps actions, UsagePageLayout layout, bool highContrast)
    {
        // Summary is null until a dashboard has loaded, so every later use goes through
        // null-conditional access or a null check.
        var summary = state.Dashboard?.Summary;
        var accessUnavailable = state.Availability is UsageAvailability.Unsupported or UsageAvailability.Forbidden;
        var hasCost = summary?.CostKnown == true;
        // Picks the cost text in three steps. If cost is not known, it shows a dash. If the cost
        // is exactly zero but some entries lack a price, it shows the unpriced label instead of a
        // misleading zero. Otherwise it formats the cost and marks it as a lower bound when the
        // summary says so or any entry is unpriced. For example, Cost 0 with 3 missing entries
        // gives the unpriced label, and Cost 12.5 with 1 missing entry gives a lower-bound cost.
        var cost = !hasCost
            ? UsageUi.Dash
            : summary!.Cost == 0 && summary.MissingCostEntries > 0
                ? UsageUi.S("Usage_Overview_Unpriced")
                : UsageUi.Cost(summary.Cost, summary.LowerBound || summary.MissingCostEntries > 0);
        // When access is unavailable, the headline is the unsupported or forbidden title.
        // Otherwise it is a two-column grid: the cost is capped at half the content width, and the
        // range text fills the rest and shows the full range caption as its tooltip.
        Element headline = accessUnavailable
            ? TextBlock(UsageUi.S(state.Availability == UsageAvailability.Unsupported
                ? "Usage_Unsupported_Title" : "Usage_Forbidden_Title"))
                .FontSize(14).FontWeight(FontWeights.SemiBold)
                .TextWrapping(TextWrapping.WrapWholeWords).MaxLines(2).TextTrimming(TextTrimming.CharacterEllipsis)
            : Grid([GridSize.Auto, GridSize.Star(1)], [GridSize.Auto],
                TextBlock(cost).AutomationId("UsageSummaryCostValue").FontSize(14).FontWeight(FontWeights.SemiBold)
                    .Foreground(UsageUi.AccentText).TextWrapping(TextWrapping.WrapWholeWords)
                    .MaxWidth(layout.ContentWidth / 2).ToolTip(cost).Margin(0, 0, 8, 0).Grid(0, 0),
                TextBlock(HeadlineRange(state)).AutomationId("UsageSummaryRange").FontSize(14)
                    .Foreground(UsageUi.SecondaryText).TextWrapping(TextWrapping.WrapWholeWords)
                    .ToolTip(HeadlineCaption(state)).HelpText(HeadlineCaption(state)).Grid(0, 1));
        // A non-null reason adds the partial pill next to the headline and also a note in the
        // caption stack below.
        var incomplete = IncompleteReason(state);
        if (incomplete is not null)
        {
            // Wraps the headline built above in an outer grid. The star column lets the headline
            // take the remaining width while the pill keeps its natural size on the right.
            headline = Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
                headline.Grid(0, 0),
                UsageUi.Pill(UsageUi.S("Usage_PartialShort"), "UsageIncompleteChip")
                    .HelpText(incomplete).ToolTip(incomplete).Margin(8, 0, 0, 0).Grid(0, 1));
        }
        // With access unavailable, the caption explains the unsupported or forbidden state instead
        // of describing contributors and session counts.
        var leftCaption = accessUnavailable
            ? UsageUi.S(state.Availability == UsageAvailability.Unsupported
                ? "Usage_Unsupported_Message" : "Usage_Forbidden_Message")
            : ContributorText(state);
        // Null is passed where a note does not apply: the incomplete reason when there is none,
        // and the missing-cost note unless at least one entry lacks a price.
        var left = VStack(4,
            UsageUi.Note(leftCaption).AutomationId("UsageSubtitle"),
            incomplete is null ? null : UsageUi.Note(incomplete).AutomationId("UsageIncompleteReason"),
            summary?.MissingCostEntries > 0
                ? UsageUi.Note(UsageUi.FN("Usage_MissingCostNoteFormat", summary.MissingCostEntries))
                    .AutomationId("UsageMissingCostChip")
                : null).AutomationId("UsageMastText");
        var actionModules = HStack(8,
            OpenWebButton(state, actions.OpenWebUsage).WithKey("web"),
            ExportMenu(state, actions.Export).WithKey("export"));
        // The action buttons are replaced by an empty element when access is unavailable. Reduced
        // motion is read from the system animation setting each time the header renders.
        var mast = PageHero.Header(
            automationId: "UsageMast", glyph: "\uE9D2", title: UsageUi.S("Usage_Title"), titleAutomationId: "UsagePageMarker",
            headline.AutomationId("UsageHeadline"), left, accessUnavailable ? (Element)Empty() : actionModules.AutomationId("UsageMastActions"),
            narrow: layout.Narrow, reducedMotion: !new global::Windows.UI.ViewManagement.UISettings().AnimationsEnabled,
            highContrast: highContrast, null, null, "usage", false);
        // The filter row is left out entirely for unsupported or forbidden access, since there is
        // nothing to filter.
        return VStack(16, mast,
            accessUnavailable ? null : RangeRow(state, actions.Controller, layout)).AutomationId("UsageHeader");
    }

    /// <summary>
    /// The three fixed presets get short phrases. Custom, and any other preset value, falls through
    /// to a compact start–end range built from the filter dates.
    /// </summary>
    public static string RangeWords(UsageFilters filters) => filters.Preset switch
    {
        UsagePreset.Today => UsageUi.S("Usage_Mast_Today"),
        UsagePreset.Last7Days => UsageUi.S("Usage_Mast_7d"),
        UsagePreset.Last30Days => UsageUi.S("Usage_Mast_30d"),
        _ => UsageFormat.CompactRange(filters.Start, filters.End, UsageUi.Culture, UsageUi.S("Usage_RangeFormat")),
    };

    /// <summary>
    /// For Last30Days, the headline shows the span the chart actually reports instead of the
    /// requested window. It takes the first and last entries of Chart.Days, or shows a
    /// no-reported-dates label when there are none.
    /// </summary>
    private static string HeadlineRange(UsagePageState state)
    {
        if (state.Filters.Preset != UsagePreset.Last30Days)
        {
            return RangeWords(state.Filters);
        }

        var reportedDays = state.Dashboard?.Chart.Days;
        return reportedDays is { Count: > 0 }
            ? UsageFormat.CompactRange(reportedDays[0].Date, reportedDays[^1].Date, UsageUi.Culture,
                UsageUi.S("Usage_RangeFormat"))
            : UsageUi.S("Usage_NoReportedDates");
    }

    /// <summary>
    /// Mirrors HeadlineRange for the tooltip and help text. The with-copy replaces only Start and
    /// End, so the time zone shown in the caption still comes from the active filters.
    /// </summary>
    private static string HeadlineCaption(UsagePageState state)
    {
        if (state.Filters.Preset != UsagePreset.Last30Days)
        {
            return RangeCaption(state.Filters);
        }
        var reportedDays = state.Dashboard?.Chart.Days;
        return reportedDays is { Count: > 0 }
            ? RangeCaption(state.Filters with { Start = reportedDays[0].Date, End = reportedDays[^1].Date })
            : RangeCaption(state.Filters);
    }

    /// <summary>The single authoritative incomplete reason for the partial chip tooltip and the mast caption.</summary>
    private static string? IncompleteReason(UsagePageState state)
    {
        // Prefer the report's own structured reason; otherwise any row's computing state is itself the
        // authoritative partial signal and needs a plain reason of its own.
        if (state.Report?.Partial is { } partial)
        {
            // A blank or whitespace message falls back to the generic partial message, so the chip
            // tooltip is never empty.
            return string.IsNullOrWhiteSpace(partial.Message) ? UsageUi.S("Usage_Partial_Message") : partial.Message;
        }

        // The checks run in priority order and the first match wins: the report's partial reason,
        // then the cache status partial reason, then an incomplete cache or a still-computing
        // session, then a lower-bound dashboard summary.
        if (state.Report?.CacheStatus?.Partial is { } cachePartial)
        {
            return string.IsNullOrWhiteSpace(cachePartial.Message) ? UsageUi.S("Usage_Partial_Message") : cachePartial.Message;
        }

        if (state.Report?.CacheStatus?.IsIncomplete == true || state.Report?.Sessions.Any(row => row.Computing) == true)
        {
            return UsageUi.S("Usage_PartialNote");
        }
        // Reaching here with no report and no lower-bound summary returns null, which hides both
        // the pill and the reason note.
        return state.Dashboard?.Summary.LowerBound == true ? UsageUi.S("Usage_Partial_Message") : null;
    }

    /// <summary>
    /// Builds the session sentence, then appends extra parts joined by a middle dot. It adds the
    /// reported day count only for Last30Days with a chart, and the last-loaded time only while
    /// disconnected.
    /// </summary>
    private static string SummaryText(UsagePageState state)
    {
        var summary = state.Dashboard?.Summary;
        if (summary is null)
        {
            return UsageUi.S("Usage_Loading");
        }

        // Unknown session counts show a dash. Known counts go through AtLeast, which receives the
        // SessionsAtLeast flag with the formatted count.
        var sessions = summary.SessionsKnown ? UsageUi.AtLeast(UsageUi.Count(summary.Sessions), summary.SessionsAtLeast)
            : UsageUi.Dash;
        // The singular format is used only for exactly one session that is not an at-least count.
        // For example, Sessions 1 with SessionsAtLeast true still uses the plural format.
        var text = UsageUi.F(summary.Sessions == 1 && !summary.SessionsAtLeast
            ? "Usage_Filter_SessionsInRangeFormatOne" : "Usage_Filter_SessionsInRangeFormat", sessions);
        if (state.Filters.Preset == UsagePreset.Last30Days && state.Dashboard?.Chart is { } chart)
        {
            text += " · " + UsageUi.F("Usage_ReportedDaysFormat", UsageUi.Count(chart.Days.Count));
        }
        if (state.Availability == UsageAvailability.Disconnected && state.LoadedAt is { } loadedAt)
        {
            // The load time is converted to local time and formatted with the short-time pattern
            // "t" in the UI culture.
            text += " · " + UsageUi.F("Usage_LastKnownFormat", loadedAt.ToLocalTime().ToString("t", UsageUi.Culture));
        }
        return text;
    }

    /// <summary>Mast caption: the reported leader contributor and top model before the session counts, so spend
    /// has a composition immediately instead of only metadata.</summary>
    private static string ContributorText(UsagePageState state)
    {
        var parts = new List<string>();
        if (state.Dashboard is { } dashboard)
        {
            // The category part needs both a category and a share. The share is shown as a
            // whole-number percent, and the model part is added independently of it.
            var (category, share, model) = UsageInsights.HeroContributors(dashboard);
            if (category is not null && share is { } sharePercent)
            {
                parts.Add(UsageUi.F("Usage_Hero_MostlyFormat", category) + " (" + UsageFormat.Percent(sharePercent, UsageUi.Culture, 0) + ")");
            }
            if (model is not null)
            {
                parts.Add(UsageUi.F("Usage_Hero_TopModelFormat", model));
            }
        }
        // The session summary always comes last, so the caption is never empty even when no
        // dashboard has loaded.
        parts.Add(SummaryText(state));
        return string.Join(" · ", parts);
    }

    /// <summary>Middle zone of the dock: preset selector bar, filter controls (agent, options, refresh), the
    /// query box and the custom date range.</summary>
    private static Element RangeRow(UsagePageState state, UsagePageController controller, UsagePageLayout layout)
    {
        var filters = state.Filters;
        // The agent menu and the query box appear only when server-side filters are available and
        // the overview is supported. Several layout values below depend on this flag.
        var agentFilter = state is { ServerFiltersUnavailable: false, SupportsOverview: true };
        // The selected index comes from Array.IndexOf on Presets, which yields -1 for a preset not
        // in the array. The callback checks the index range before calling SetPreset.
        var presets = Factories.SelectorBar(new[] { "Usage_Preset_Today", "Usage_Preset_7d", "Usage_Preset_30d", "Usage_Preset_Custom" }
            .Select(key => Factories.SelectorBarItem(UsageUi.S(key)))
            .ToArray(), Array.IndexOf(Presets, filters.Preset),
            index =>
            {
                if (index >= 0 && index < Presets.Length)
                {
                    controller.SetPreset(Presets[index]);
                }
            })
            .HAlign(HorizontalAlignment.Left)
            .AutomationName(UsageUi.S("Usage_Filter_Range")).AutomationId("UsagePresets");
        // While loading, a progress ring takes the refresh button's place under a different key.
        // The button itself is disabled while disconnected.
        var refresh = state.Phase == UsageLoadPhase.Loading
            ? Factories.ProgressRing().Size(20, 20).AutomationName(UsageUi.S("Usage_Refreshing")
                ).AutomationId("UsageRefreshing")
                .WithKey("refreshing")
            : UsageUi.IconButton("\uE72C", UsageUi.S("Usage_Refresh"), controller.Refresh, "UsageRefresh",
                enabled: state.Availability != UsageAvailability.Disconnected).WithKey("refresh");
        var filterStack = HStack(8,
                agentFilter ? AgentMenu(state, controller).WithKey("agent") : null,
                OptionsMenu(state, controller).WithKey("options"),
                refresh)
            .HAlign(layout.Narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right)
            .VAlign(VerticalAlignment.Center)
            .AutomationId("UsageFilterOptions");

        // Wide layouts with a custom range move the date pickers into the first row beside the
        // presets, so the query box drops to its own row beneath.
        var wide = layout.Tier == PageWidthTier.Wide;
        var customRange = filters.Preset == UsagePreset.Custom;
        var separateCustomRow = wide && customRange;
        var rowControls = wide && !customRange;
        // Query row: 0 when wide with a preset range, 1 when wide with a custom range, 2 when
        // narrow, and 1 otherwise. When narrow, rows 0 and 1 hold the presets and the controls.
        var queryRow = wide ? (separateCustomRow ? 1 : 0) : layout.Narrow ? 2 : 1;
        // For example, narrow with the agent filter and a custom range gives queryRow 2 and
        // datesRow 3. Medium width with no agent filter gives datesRow 1 under the single preset
        // row.
        var datesRow = separateCustomRow
            ? 0
            : (agentFilter ? queryRow : layout.Narrow ? 1 : 0) + 1;
        // Three columns only when wide and something sits beside the controls. For example, wide
        // with the agent filter and a preset range gives presets at (0,0), controls at (0,1) and
        // search at (0,2).
        var columnCount = wide && (agentFilter || customRange) ? 3 : layout.Narrow ? 1 : 2;
        // Row count covers the lowest row used by the query box or the dates. For example, wide
        // with a custom range and the agent filter gives max(2, 1) = 2 rows.
        var rowCount = Math.Max(agentFilter ? queryRow + 1 : layout.Narrow ? 2 : 1,
            customRange ? datesRow + 1 : 1);
        // Narrow places the controls in row 1, column 0. Wide with a custom range moves them to
        // column 2 so the dates can sit in column 1. Otherwise they sit in row 0, column 1.
        return Factories.Grid(
                columnCount == 3
                    ? [GridSize.Auto, GridSize.Star(1), GridSize.Auto]
                    : layout.Narrow
                        ? [GridSize.Star(1)]
                        : [GridSize.Star(1), GridSize.Auto],
                Enumerable.Repeat(GridSize.Auto, rowCount).ToArray(),
                presets.VAlign(VerticalAlignment.Center).Grid(0, 0).WithKey("presets"),
                filterStack.Margin(
                    !layout.Narrow ? 12 : 0, layout.Narrow ? 12 : 0, rowControls && agentFilter ? 12 : 0, 0)
                    .Grid(layout.Narrow ? 1 : 0, separateCustomRow ? 2 : !layout.Narrow ? 1 : 0).WithKey("controls"),
                agentFilter ? Component<UsageQueryBox, UsageQueryBoxProps>(new UsageQueryBoxProps(filters.Query, controller.SetQuery))
                    .VAlign(VerticalAlignment.Center)
                    .MinWidth(rowControls ? 240 : 0)
                    .MaxWidth(rowControls ? 360 : double.PositiveInfinity)
                    .Width(rowControls ? Math.Clamp(layout.ContentWidth / 3, 240, 360) : double.NaN)
                    .Margin(0, rowControls ? 0 : 12, 0, 0)
                    .Grid(queryRow, rowControls ? 2 : 0, 1, rowControls ? 1 : columnCount).WithKey("search") : null,
                customRange ? Factories.Grid([GridSize.Star(1), GridSize.Auto, GridSize.Star(1)], [GridSize.Auto],
                        DatePicker(filters.Start, date => controller.SetRange(date, filters.End),
                            UsageUi.S("Usage_Filter_StartDate"), "UsageStartDate").Grid(0, 0),
                        TextBlock(UsageUi.S("Usage_Filter_To")).VAlign(VerticalAlignment.Center)
                            .Margin(8, 0, 8, 0).Grid(0, 1),
                        DatePicker(filters.End, date => controller.SetRange(filters.Start, date), UsageUi.S("Usage_Filter_EndDate"),
                            "UsageEndDate").Grid(0, 2))
                        .Width(separateCustomRow ? double.NaN : Math.Min(layout.ContentWidth, 360)).MaxWidth(360).HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center)
                        .Margin(separateCustomRow ? 12 : 0, separateCustomRow ? 0 : 12, 0, 0)
                        .Grid(datesRow, separateCustomRow ? 1 : 0, 1, separateCustomRow ? 1 : columnCount)
                        .AutomationId("UsageCustomDates").WithKey("dates") : null)
            .AutomationId("UsageFilterRow");
    }

    /// <summary>
    /// Agent names come from the dashboard filter option "agent", or an empty list when that option
    /// is missing. An item shows as checked when the space-split query contains the exact term
    /// "agent:" plus the name. Toggling passes that same term to the controller.
    /// </summary>
    private static Element AgentMenu(UsagePageState state, UsagePageController controller)
    {
        if (state.Dashboard?.FilterOptions.TryGetValue("agent", out var agents) != true)
        {
            agents = Array.Empty<string>();
        }
        return MenuFlyout(
            DropDownButton(UsageUi.S("Usage_Facet_agent")).AutomationName(UsageUi.S("Usage_Facet_agent")).AutomationId("UsageFacet_agent"),
            agents.Select(agent => ToggleMenuItem(agent, state.Filters.Query.Split(' ')
                .Contains("agent:" + agent), _ => controller.ToggleQueryTerm("agent:" + agent))).ToArray());
    }

    /// <summary>
    /// Builds two radio groups, for time zone and for scope. Each group's name keeps its items
    /// exclusive, and the disabled items act as section labels. The button tooltip summarises the
    /// current time zone and scope.
    /// </summary>
    private static Element OptionsMenu(UsagePageState state, UsagePageController controller)
    {
        var timeZone = state.Filters.TimeZone;
        var scope = state.Filters.Scope;
        var localLabel = UsageUi.F("Usage_Options_LocalFormat", TimeZoneInfo.Local.StandardName);
        return MenuFlyout(
            UsageMenuButtonElement.DropDownButton(
                    HStack(6, TextBlock("\uE713").AccessibilityHidden().FontFamily(FluentIconCatalog.SymbolThemeFontFamily), TextBlock(UsageUi.S("Usage_Options")).TextWrapping(TextWrapping.NoWrap)))
                .AutomationName(UsageUi.S("Usage_Options")).AutomationId("UsageOptions")
                .ToolTip((timeZone == UsageTimeZoneMode.Utc ? UsageUi.S("Usage_TimeZone_Utc") : localLabel) + " · " +
                    UsageUi.S(scope == UsageScope.Family ? "Usage_Scope_Family" : "Usage_Scope_Instance")),
            MenuItem(UsageUi.S("Usage_Filter_TimeZone")) with { IsEnabled = false },
            RadioMenuItem(localLabel, "usage-zone", timeZone == UsageTimeZoneMode.Local,
                () => controller.SetTimeZone(UsageTimeZoneMode.Local)),
            RadioMenuItem(UsageUi.S("Usage_TimeZone_Utc"), "usage-zone", timeZone == UsageTimeZoneMode.Utc,
                () => controller.SetTimeZone(UsageTimeZoneMode.Utc)),
            MenuSeparator(),
            MenuItem(UsageUi.S("Usage_Filter_Scope")) with { IsEnabled = false },
            RadioMenuItem(UsageUi.S("Usage_Scope_Instance"), "usage-scope", scope == UsageScope.Instance,
                () => controller.SetScope(UsageScope.Instance)),
            RadioMenuItem(UsageUi.S("Usage_Scope_Family"), "usage-scope", scope == UsageScope.Family,
                () => controller.SetScope(UsageScope.Family)));
    }

    /// <summary>Icon button that opens the web usage view; disabled while disconnected.</summary>
    public static Element OpenWebButton(UsagePageState state, Action openWebUsage,
        string automationId = "UsageOpenWeb")
    {
        // The icon text is hidden from accessibility, so screen readers use the automation name
        // and help text instead. The automation id can be overridden, which lets the button be
        // reused outside the mast.
        return Factories.Button(
                TextBlock("\uE8A7").AccessibilityHidden().FontFamily(FluentIconCatalog.SymbolThemeFontFamily).FontSize(16),
                openWebUsage).SubtleButton().Size(32, 32).Padding(0).VAlign(VerticalAlignment.Center)
            .IsEnabled(state.Availability != UsageAvailability.Disconnected)
            .ToolTip(UsageUi.S("Usage_OpenWebHint"))
            .HelpText(UsageUi.S("Usage_OpenWebHint")).AutomationName(UsageUi.S("Usage_OpenWeb"))
            .AutomationId(automationId);
    }

    /// <summary>Concrete range for the command-dock caption, carrying the active time zone name.</summary>
    public static string RangeCaption(UsageFilters filters) =>
        UsageUi.F("Usage_RangeCaptionFormat",
            UsageUi.F("Usage_RangeFormat",
                UsageFormat.FullDate(filters.Start, UsageUi.Culture), UsageFormat.FullDate(filters.End, UsageUi.Culture)),
            filters.TimeZone == UsageTimeZoneMode.Utc ? UsageUi.S("Usage_TimeZone_Utc") : TimeZoneInfo.Local.StandardName);

    /// <summary>Presets in the order of the range selector bar.</summary>
    private static readonly UsagePreset[] Presets =
    [
        UsagePreset.Today, UsagePreset.Last7Days, UsagePreset.Last30Days, UsagePreset.Custom
    ];

    /// <summary>
    /// Export is enabled only when a report exists, no export is running or awaiting interaction,
    /// and the page is connected. The label switches to the exporting text while an export runs.
    /// </summary>
    private static Element ExportMenu(UsagePageState state, Func<UsageExportFormat, Task> export)
    {
        return MenuFlyout(
            UsageMenuButtonElement.DropDownButton(
                    HStack(6, TextBlock("\uE896").AccessibilityHidden().FontFamily(FluentIconCatalog.SymbolThemeFontFamily), TextBlock(UsageUi.S(state.Exporting ? "Usage_Exporting" : "Usage_Export")).TextWrapping(TextWrapping.NoWrap)))
                .AutomationName(UsageUi.S("Usage_Export")).AutomationId("UsageExport")
                .IsEnabled(state.Report is not null && !state.Exporting && !state.ExportInteraction
                    && state.Availability == UsageAvailability.Connected),
            MenuItem(UsageUi.S("Usage_Export_SessionsCsv"), () => export(UsageExportFormat.SessionsCsv)),
            MenuItem(UsageUi.S("Usage_Export_DailyCsv"), () => export(UsageExportFormat.DailyCsv)));
    }

    /// <summary>
    /// Converts the DateOnly to a DateTimeOffset at midnight for the picker and ignores cleared
    /// (null) selections. Callers pair the new date with the other bound captured when the row was
    /// rendered.
    /// </summary>
    private static Element DatePicker(DateOnly date, Action<DateOnly> changed, string name, string id) =>
        Factories.CalendarDatePicker(new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue)), value =>
            {
                if (value is { } selected)
                {
                    changed(DateOnly.FromDateTime(selected.Date));
                }
            }).AutomationName(name).AutomationId(id)
            .PlaceholderText(name)
            .HAlign(HorizontalAlignment.Stretch).MinWidth(0);
}
