/*
 * Builds the inventory list for the systems page, turning each SystemRow into a keyed, expandable
 * entry. Machine and Worker rows become a SystemsSettingsExpanderView component, and every other
 * kind becomes a plain Expander whose header is the InventoryItem summary. StatusLabel and
 * IssueLine supply the status and problem text that the header and the accessible names share. The
 * caller owns expansion state: expandedRows is read to decide what is open, toggleExpanded reports
 * changes, and trackRow receives each row's native control keyed by row id.
 */
using Microsoft.UI.Reactor;
using static Microsoft.UI.Reactor.Factories;
using Microsoft.UI;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Layout;
using Microsoft.UI.Xaml;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using EvdeVio.Presentation;
using EvdeVio.Services;

namespace EvdeVio.Systems;

internal sealed partial class SystemsPageView : Component<SystemsPageProps>
{
    /// <summary>
    /// Renders one group of rows as a vertical list; when showHeading is true the list is wrapped
    /// with a coloured dot and a level-2 heading for the kind, otherwise the bare list is returned
    /// with the same key.
    /// </summary>
    private static Microsoft.UI.Reactor.Core.Element InventoryGroup(
        string title, SystemKind kind, IReadOnlyList<SystemRow> rows, SystemsViewState state,
        SystemsPageActions actions, Action<SystemsDialog> open, DateTimeOffset now, SystemsLayout layout,
        IReadOnlySet<string> expandedRows, Action<string, bool> toggleExpanded,
        Action<string, Microsoft.UI.Xaml.Controls.Control> trackRow, string automationId, bool showHeading = false)
    {
        // The heading shows the title followed by the row count in parentheses, e.g. "Machines
        // (3)" when Count formats 3 as "3"; it also becomes the list's automation name.
        var heading = title + " (" + Count(rows.Count) + ")";
        // Every element is keyed by row.Id so the framework can match rows across renders even
        // when the order changes; the expand/collapse help text flips between CollapseSystem and
        // ExpandSystem from the same expandedRows lookup that drives the open state.
        var group = rows.Select(row => (Microsoft.UI.Reactor.Core.Element)(row.Kind switch
        {
            SystemKind.Machine or SystemKind.Worker => Factories.Component<SystemsSettingsExpanderView, SystemsSettingsExpanderProps>(
                new SystemsSettingsExpanderProps(row.Id, Join(SystemsText.DisplayName(row), StatusLabel(row, state),
                    string.Join(", ", RowIssues(row, state, actions, now).Select(issue => issue.Label))) ?? SystemsText.DisplayName(row),
                    SystemsText.S(expandedRows.Contains(row.Id) ? "CollapseSystem" : "ExpandSystem"),
                    InventoryItem(row, state, actions, layout),
                    RowCommands(row, state, actions, open, compact: true),
                    Details(row, state, actions, open, now, layout),
                    VStack(12d, MachineDetails(row, state, actions, now - state.GatewayClockOffset, true), DiagnosticDeclarations(row)),
                    expandedRows.Contains(row.Id),
                    expanded => toggleExpanded(row.Id, expanded),
                    control => trackRow(row.Id, control))),
            _ => (Microsoft.UI.Reactor.Core.Element)Expander(
                "",
                Details(row, state, actions, open, now, layout),
                expandedRows.Contains(row.Id),
                expanded => toggleExpanded(row.Id, expanded))
                .HeaderContent(InventoryItem(row, state, actions, layout)).HAlign(HorizontalAlignment.Stretch)
                .HorizontalContentAlignment(HorizontalAlignment.Stretch)
                .AutomationName(Join(SystemsText.DisplayName(row), StatusLabel(row, state),
                    string.Join(", ", RowIssues(row, state, actions, now).Select(issue => issue.Label))) ?? SystemsText.DisplayName(row))
                .HelpText(SystemsText.S(expandedRows.Contains(row.Id) ? "CollapseSystem" : "ExpandSystem"))
                .Set(control => trackRow(row.Id, control))
                .AutomationId("SystemsRow_" + row.Id),
        }).WithKey(row.Id)).ToArray();
        // The second argument is true when system animations are turned off, so WithMotion
        // receives the inverted UISettings flag; a new UISettings is read on each render.
        var list = PageHero.WithMotion(VStack(8d, group), !new global::Windows.UI.ViewManagement.UISettings().AnimationsEnabled, true)
            .AutomationName(heading)
            .AutomationId(automationId);
        // Without a heading the list keeps automationId as its key, so both return paths use the
        // same key for the group.
        if (!showHeading) return list.WithKey(automationId);
        // The 8x8 dot with a 4 corner radius is a circle tinted by the kind's hue; it is marked
        // Raw so screen readers skip it and only hear the heading text.
        return VStack(GroupHeadingTopMargin,
                HStack(8d,
                        Border().Size(8d, 8d).CornerRadius(4d)
                            .Background(Theme.Ref(SystemsHue.ForKind(kind).Brush)).VCenter()
                            .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw),
                        SectionHeading(heading))
                    .Margin(SectionHeadingInset, GroupHeadingTopMargin, SectionHeadingInset, 0d),
                list)
            .WithKey(automationId);
    }

    /// <summary>
    /// Marks the text as a level-2 heading for assistive technology and applies
    /// BodyStrongTextBlockStyle looked up from the application's resources on the native TextBlock.
    /// </summary>
    private static Microsoft.UI.Reactor.Core.Element SectionHeading(string text) =>
        Factories.TextBlock(text).HeadingLevel(Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2)
            .Set(native => native.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"]);

    /// <summary>
    /// Builds the collapsed header for a row: name, status, an issue summary and wrapping badges,
    /// laid out as a stack for Machine and Worker rows and as an avatar grid for all other kinds.
    /// </summary>
    private static Microsoft.UI.Reactor.Core.Element InventoryItem(
        SystemRow row, SystemsViewState state, SystemsPageActions actions, SystemsLayout layout)
    {
        var name = SystemsText.DisplayName(row);
        var status = SystemsText.EffectiveStatus(row, state.Connected);
        var subtitle = Join(SystemsText.Kind(row), row.Platform);
        var badges = new List<Microsoft.UI.Reactor.Core.Element>();
        // RowIssues gets the raw UTC time here, while IssueLine below gets the time corrected by
        // the gateway clock offset.
        var issues = RowIssues(row, state, actions, DateTimeOffset.UtcNow);
        // Badge keys combine the row id with the issue key, so a badge keeps its identity if issue
        // order changes; the automation id uses the list position instead.
        badges.AddRange(issues.Select((issue, index) => IssueBadge(
            "SystemsBadge_" + row.Id + "_" + index, issue.Label, issue.Message, issue.Hue).WithKey(row.Id + ":" + issue.Key)));
        // The "this device" tag is left out in the compact header layout.
        if (row.IsThisDevice && !layout.CompactHeader) badges.Add(Tag(SystemsText.S("ThisDevice")));
        var badgeRow = Factories.FlexRow(badges.ToArray()) with
        {
            Wrap = FlexWrap.Wrap,
            ColumnGap = 6d,
            RowGap = 4d,
            AlignItems = FlexAlign.Center,
        };
        // The 4px top gap is added only when at least one badge exists, so an empty badge row
        // takes no vertical space.
        var badgesPanel = badgeRow.Margin(0d, badges.Count > 0 ? 4d : 0d, 0d, 0d).WithKey("SystemsRowBadges-" + row.Id);
        var statusLabel = StatusLabel(row, state);
        var platformLabel = row.Platform;
        // Appends the platform only when it is non-empty, e.g. status "Online" and platform
        // "Windows" give "Online, Windows"; a null or empty platform leaves just the status.
        var accessibleStatus = platformLabel is { Length: > 0 } ? statusLabel + ", " + platformLabel : statusLabel;
        var issueLine = IssueLine(row, state, DateTimeOffset.UtcNow - state.GatewayClockOffset);
        // An issue keyed "update" takes precedence over IssueLine for the visible summary; the
        // tooltip still prefers the full IssueLine text when there is one.
        var issueSummary = issues.FirstOrDefault(value => value.Key == "update")?.Label
            ?? issueLine;
        // meta is placed only by the grid layout in the default branch; the Machine/Worker branch
        // builds its own status line and summary.
        var meta = VStack(4d, StatusBadge(status, statusLabel),
            issueSummary is null
                ? Factories.Empty()
                : Factories.TextBlock(issueSummary).FontSize(12d).TextWrapping(TextWrapping.Wrap)
                    .Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                    .ToolTip(issueLine ?? issueSummary)
                    .AutomationId("SystemsIssueSummary_" + row.Id))
            .MaxWidth(300d).HAlign(layout.CompactHeader ? HorizontalAlignment.Left : HorizontalAlignment.Stretch).AutomationId("SystemsMeta_" + row.Id);
        switch (row.Kind)
        {
            case SystemKind.Machine:
            case SystemKind.Worker:
                // The name uses a fixed automation id when the row is selected, so the selected
                // name can be found without knowing its row id.
                return VStack(0d,
                        Factories.TextBlock(name).FontSize(14d).TextWrapping(TextWrapping.NoWrap).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(name)
                            .AutomationId(row.Id == state.SelectedId ? "SystemsSelectedName" : "SystemsName_" + row.Id),
                        HStack(4d, Border().Size(10d, 10d).CornerRadius(5d).VCenter()
                                .Background(Theme.Ref(StatusBrush(status)))
                                .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw),
                            Factories.TextBlock(statusLabel).FontSize(12d).Foreground(Theme.Ref("TextFillColorSecondaryBrush")))
                            .AutomationName(SystemsText.F("Status_Name", statusLabel))
                            .AutomationId("SystemsMeta_" + row.Id),
                        issueSummary is null
                            ? Factories.Empty()
                            : Factories.TextBlock(issueSummary).FontSize(12d).TextWrapping(TextWrapping.Wrap)
                                .Foreground(Theme.Ref("TextFillColorSecondaryBrush")).ToolTip(issueLine ?? issueSummary)
                                .AutomationId("SystemsIssueSummary_" + row.Id),
                        badgesPanel)
                    .VCenter().AutomationName(name)
                    .HelpText(Join(accessibleStatus, subtitle) ?? accessibleStatus)
                    .ToolTip(name)
                    .AutomationId("SystemsItem_" + row.Id);
            default:
                // Columns are avatar, stretching text and metadata; in compact mode the metadata
                // column becomes Auto and a second row is added so meta moves under the text in
                // column 1, otherwise it sits in column 2 at the fixed header width.
                return Factories.Grid([GridSize.Auto, GridSize.Star(1d), layout.CompactHeader ? GridSize.Auto : GridSize.Px(SystemsLayout.HeaderMetadataWidth)],
                        layout.CompactHeader ? new[] { GridSize.Auto, GridSize.Auto } : new[] { GridSize.Auto },
                        MachineAvatar(row, status, 36d, 18d).VCenter().Margin(0d, 0d, 12d, 0d).Grid(0, 0, 1, 1),
                        VStack(2d,
                                Factories.TextBlock(name).FontWeight(Microsoft.UI.Text.FontWeights.SemiBold).TextWrapping(TextWrapping.NoWrap)
                                    .TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(name)
                                    .Opacity(status == SystemStatus.Offline ? 0.75d : 1d)
                                    .AutomationId(row.Id == state.SelectedId ? "SystemsSelectedName" : "SystemsName_" + row.Id),
                                Factories.TextBlock(subtitle ?? "").FontSize(12d).TextWrapping(TextWrapping.NoWrap).TextTrimming(TextTrimming.CharacterEllipsis)
                                    .Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                                    .ToolTip(subtitle ?? "")
                                    .AutomationId("SystemsSubtitle_" + row.Id),
                                badgesPanel)
                            .VCenter().Grid(0, 1, 1, 1),
                        meta.VCenter().Margin(layout.CompactHeader ? 0 : 12, layout.CompactHeader ? 8 : 0, 0, 0).Grid(layout.CompactHeader ? 1 : 0, layout.CompactHeader ? 1 : 2, 1, 1))
                    .Padding(0d, 8d, 0d, 8d).AutomationName(name)
                    .HelpText(accessibleStatus)
                    .ToolTip(name)
                    .AutomationId("SystemsItem_" + row.Id);
        }
    }

    /// <summary>
    /// When disconnected, Online and Offline are reworded as last-known states because the data may
    /// be stale; other statuses fall back to the effective status computed for a disconnected view.
    /// </summary>
    private static string StatusLabel(SystemRow row, SystemsViewState state)
    {
        if (!state.Connected)
        {
            return row.Status switch
            {
                SystemStatus.Online => SystemsText.S("LastKnownOnline"),
                SystemStatus.Offline => SystemsText.S("LastKnownOffline"),
                _ => SystemsText.Status(SystemsText.EffectiveStatus(row, false)),
            };
        }
        return SystemsText.Status(SystemsText.EffectiveStatus(row, true));
    }

    /// <summary>
    /// Returns the first matching explanation in priority order: update required, own node pending
    /// pairing, pending or rejected approval, then time-based or worker or permission details; null
    /// means there is nothing to show.
    /// </summary>
    private static string? IssueLine(SystemRow row, SystemsViewState state, DateTimeOffset now)
    {
        if (row.Environment?.Issues.Any(issue => issue.Code == "update-required") is true)
            return SystemsText.S("Issue_UpdateRequired");
        if (row.IsThisDevice && state.OwnNodePending)
            return SystemsText.S("Pairing_OwnNodeMessage");
        if (row.Node?.ApprovalState is GatewayNodeApprovalState.Pending or GatewayNodeApprovalState.Rejected)
            return SystemsText.S("AwaitingApproval");
        // While disconnected, only the last-seen age is reported, and null if it is unknown, so
        // the worker and permission checks below are never reached.
        if (!state.Connected)
        {
            return row.Environment?.LastSeenAt is { } lastSeen
                ? SystemsText.F("NotSeen", SystemsText.Ago(lastSeen, now))
                : null;
        }
        if (row.Status == SystemStatus.Offline && row.Environment?.LastSeenAt is { } seen)
            return SystemsText.F("NotSeen", SystemsText.Ago(seen, now));
        // The worker's error, state and tunnel status are combined by Join, which may yield null.
        if (row.Environment?.Worker is { } worker)
            return Join(worker.Error, worker.State, worker.TunnelStatus);
        // Picks the first permission whose value is false; when none exists, FirstOrDefault yields
        // a default pair whose null key fails the length pattern, so the line falls through.
        if (row.Node?.Permissions.FirstOrDefault(pair => !pair.Value).Key is { Length: > 0 } capability)
            return SystemsText.F("Capability_Disabled", CapabilityLabel(capability));
        // An offline row with no last-seen time still gets the generic offline title.
        return row.Status == SystemStatus.Offline ? SystemsText.S("Offline_Title") : null;
    }
}
