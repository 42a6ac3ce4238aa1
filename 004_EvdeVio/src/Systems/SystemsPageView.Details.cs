/*
 * Builds the expanded detail panel for one row on the systems page. Details chooses a layout by
 * row kind and assembles a command bar, a management note, issue links, a capabilities column and
 * a stats column (statistics, an optional desktop card and sessions). It adds a diagnostics
 * expander for rows that are neither gateway nor host. Sessions, machine details and diagnostics
 * get a gateway-shifted time, while statistics and issues use the local clock unchanged.
 * RowCommands builds the command bar, and NameCommands then tags its buttons for UI automation by
 * matching their labels.
 */
global using System.Globalization;
global using System.Net;
global using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Reactor.Wrappers;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using SelvaVia.Shared.Telemetry;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Streams;
using ZXing;
using ZXing.Common;
using EvdeVio.Helpers;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Systems;

internal sealed partial class SystemsPageView : Component<SystemsPageProps>
{
    private static Element Details(SystemRow row, SystemsViewState state, SystemsPageActions actions, Action<SystemsDialog> open, DateTimeOffset now, SystemsLayout layout)
    {
        // Shifts the local clock by the gateway offset. For example, now 12:00:05 with an offset
        // of 5 s gives 12:00:00. Only presence details, sessions and diagnostics receive this
        // shifted value.
        var offset = now - state.GatewayClockOffset;
        // Browser presence rows skip commands, issues, statistics and capabilities and show only
        // machine details.
        if (row.Kind == SystemKind.BrowserPresence)
        {
            return MachineDetails(row, state, actions, offset).AutomationId("SystemsPresenceDetails");
        }
        var host = row.Kind is SystemKind.Gateway or SystemKind.Host;
        var children = new List<Element>();
        // Non-host rows get the command bar plus the management note. Gateway and host rows get no
        // command bar, so a manageable one shows only the note, and only when the connection or
        // the management right is missing.
        if (!host) children.Add(VStack(8, RowCommands(row, state, actions, open), ManagementNote(row, state)).WithKey("header"));
        else if (row.CanManageNode && (!state.Connected || !state.CanManageNodes)) children.Add(ManagementNote(row, state).WithKey("manage-note"));
        var issues = RowIssues(row, state, actions, now);
        // Each issue becomes a two-column row in which the message stretches and the action link
        // sizes to its content. The index in the automation id keeps links distinct when several
        // issues share an action text.
        if (issues.Count > 0) children.Add(VStack(8, issues.Select((issue, index) => Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto], [
            Note(issue.Message).Grid(0, 0),
            HyperlinkButton(issue.Action, null, issue.Invoke).AutomationName(issue.Action).AutomationId($"SystemsIssueAction_{row.Id}_{index}").Margin(12, 0, 0, 0).Grid(0, 1)
        ]).WithKey(issue.Key)).ToArray()).WithKey("issues"));
        // Statistics always comes first in the right-hand column. The desktop card is added only
        // when DesktopPresentation resolves one for this row and connection state.
        var stats = new List<Element> { Statistics(row, state, now, layout).WithKey("stats") };
        if (DesktopPresentation.Resolve(row, state.Connected) is { } desktop) stats.Add(Desktop(row, desktop).WithKey("desktop"));
        stats.Add(Sessions(row, actions, offset).WithKey("sessions"));
        var capabilities = Capabilities(row, actions);
        // The stacked layout uses one column: capabilities in row 0, a 16 px spacer row, then
        // stats in row 2. Otherwise capabilities take a fixed-width column, a gap column follows,
        // and stats fill the star column at index 2.
        var detailRow = Grid(layout.Stacked
            ? [GridSize.Star(1)]
            : [GridSize.Px(SystemsLayout.CapabilitiesWidth), GridSize.Px(SystemsLayout.DetailsColumnGap), GridSize.Star(1)],
            layout.Stacked ? [GridSize.Auto, GridSize.Px(16), GridSize.Auto] : [GridSize.Auto],
            [capabilities.VAlign(VerticalAlignment.Top).Grid(0, 0),
            VStack(16, stats.ToArray()).Grid(layout.Stacked ? 2 : 0, layout.Stacked ? 0 : 2)]).AutomationId("SystemsDetailsGrid");
        children.Add(detailRow.WithKey("details-grid"));
        // Diagnostics are offered only for non-host rows and sit collapsed inside an expander.
        if (!host) children.Add(Expander(SystemsText.S("Diagnostics"), Diagnostics(row, state, actions, offset)).HAlign(HorizontalAlignment.Stretch).AutomationId("SystemsDiagnostics").WithKey("diagnostics"));
        // The key includes the row id, so each expanded row's subtree is identified separately.
        return VStack(16, children.ToArray()).WithKey($"expanded:{row.Id}").AutomationId("SystemsDetails");
    }

    /// <summary>
    /// The now parameter receives the gateway-shifted time from Details. The copy button passes
    /// SystemsText.DebugSummary for this row to actions.CopyText.
    /// </summary>
    private static Element Diagnostics(SystemRow row, SystemsViewState state, SystemsPageActions actions, DateTimeOffset now) => VStack(GroupHeadingTopMargin,
        MachineDetails(row, state, actions, now),
        DiagnosticDeclarations(row),
        Button(SystemsText.S("CopyDebug"), () => actions.CopyText(SystemsText.DebugSummary(row))).AutomationName(SystemsText.S("CopyDebug")).AutomationId("SystemsCopyDebug").HAlign(HorizontalAlignment.Left));

    /// <summary>
    /// Builds a centered empty-state block: a glyph chip, a semibold 20 pt title, and a secondary
    /// hint capped at 420 px wide. Title and hint both wrap on whole words.
    /// </summary>
    private static Element Placeholder(string glyph, SystemsHue hue, string title, string hint, string automationId) => VStack(GroupHeadingTopMargin,
            GlyphChip(glyph, hue, 72, 32).HAlign(HorizontalAlignment.Center),
            TextBlock(title).FontSize(20).FontWeight(FontWeights.SemiBold).TextAlignment(TextAlignment.Center).TextWrapping(TextWrapping.WrapWholeWords),
            TextBlock(hint).TextAlignment(TextAlignment.Center).TextWrapping(TextWrapping.WrapWholeWords).MaxWidth(420).Foreground(Theme.Ref("TextFillColorSecondaryBrush")))
        .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center).AutomationId(automationId);

    private static Element RowCommands(SystemRow row, SystemsViewState state, SystemsPageActions actions, Action<SystemsDialog> open, bool compact = false)
    {
        List<AppBarButtonData> primary = [];
        // Copy identifier is always present. It copies the node id when a node is attached, and
        // the row id otherwise.
        List<AppBarButtonData> secondary = [AppBarButton(SystemsText.S("CopyIdentifier"), () => actions.CopyText(row.Node?.NodeId ?? row.Id), "\uE8C8")];
        // Only the row for this device links to the connection page.
        if (row.IsThisDevice) primary.Add(AppBarButton(SystemsText.S("OpenConnection"), () => actions.Navigate("connection"), "\uE713"));
        if (row.CanManageNode && row.Node is { } node)
        {
            // Rename and forget stay visible but disabled while disconnected or without management
            // rights, which is the same condition ManagementNote checks.
            var enabled = state.Connected && state.CanManageNodes;
            // The rename dialog starts with an empty name unless the node has an explicit display
            // name.
            primary.Add(AppBarButton(LocalizationHelper.GetString("NodesPage_Action_Rename"), () => open(new RenameNodeDialog(node, new(node.HasExplicitDisplayName ? node.DisplayName : ""))), null) with { Icon = "\uE8AC", IsEnabled = enabled });
            // The forget dialog names the host using the row whose id is gateway, or the generic
            // host label when no such row exists.
            secondary.Add(AppBarButton(LocalizationHelper.GetString("NodesPage_Action_Forget"), () => open(new ForgetNodeDialog(node, state.Rows.FirstOrDefault(value => value.Id == "gateway") is { } host ? SystemsText.DisplayName(host) : SystemsText.S("Kind_Host"))), "\uE74D") with { IsEnabled = enabled });
        }
        // Portrait wraps long labels instead of shrinking them into an unreadable text box.
        if (compact) { secondary.InsertRange(0, primary); primary.Clear(); }
        // Primary commands get DynamicOverflowOrder in reverse, so the last one gets 1 and the
        // first gets the highest value. NameCommands runs inside this setter because it reads the
        // buttons from the live bar.
        return CommandBar([.. primary], [.. secondary])
            .Set((CommandBar bar) => { bar.DefaultLabelPosition = CommandBarDefaultLabelPosition.Right; bar.IsDynamicOverflowEnabled = true; if (compact) { bar.ClosedDisplayMode = AppBarClosedDisplayMode.Compact; bar.OverflowButtonVisibility = CommandBarOverflowButtonVisibility.Visible; } var order = 1; foreach (var button in bar.PrimaryCommands.OfType<AppBarButton>().Reverse()) { button.DynamicOverflowOrder = order++; } NameCommands(bar); })
            .AutomationId("SystemsCommandBar");
    }

    /// <summary>
    /// Connected without rights asks for pairing, and disconnected asks for a connection. A row
    /// that cannot be managed, or is already manageable, gets an empty element.
    /// </summary>
    private static Element ManagementNote(SystemRow row, SystemsViewState state) => row.CanManageNode && (!state.Connected || !state.CanManageNodes)
        ? TextBlock(SystemsText.S(state.Connected ? "Manage_PairingRequired" : "ConnectionRequired")).Foreground(Theme.Ref("TextFillColorSecondaryBrush")).TextWrapping(TextWrapping.WrapWholeWords).FontSize(GroupHeadingTopMargin).Margin(0, 8, 0, 0).AutomationId("SystemsManageRequiresPairing")
        : Empty();

    /// <summary>
    /// Automation ids are recovered by comparing each label with the same localized strings used to
    /// build the buttons. A label matching none of the three becomes SystemsConnection, which here
    /// can only be the open-connection button. The label is also set as the accessible name.
    /// </summary>
    private static void NameCommands(CommandBar bar)
    {
        foreach (var button in bar.PrimaryCommands.Concat(bar.SecondaryCommands).OfType<AppBarButton>())
        {
            var name = button.Label == LocalizationHelper.GetString("NodesPage_Action_Rename") ? "SystemsRenameNode" : button.Label == LocalizationHelper.GetString("NodesPage_Action_Forget") ? "SystemsForgetNode" : button.Label == SystemsText.S("CopyIdentifier") ? "SystemsCopyIdentifier" : "SystemsConnection";
            AutomationProperties.SetAutomationId(button, name);
            AutomationProperties.SetName(button, button.Label);
        }
    }

    private static Element Statistics(SystemRow row, SystemsViewState state, DateTimeOffset now, SystemsLayout layout)
    {
        // A row without measurements shows a single not-reported message instead of tiles.
        var host = row.Measurements;
        if (host is null) return Section(SystemsText.S("Stats_Title"), TextBlock(SystemsText.S("Stats_None")).Foreground(Theme.Ref("TextFillColorSecondaryBrush")).TextWrapping(TextWrapping.WrapWholeWords).AutomationId("SystemsNoStatistics"), null, "SystemsStatistics");
        // Whether values count as last-known depends on the partial error for this row's source.
        // The gateway row checks the system-info error, and every other row checks the nodes
        // error.
        var lastKnown = SelvaVia.Shared.Systems.SystemsFreshness.IsLastKnown(row, state.Connected, row.Id == "gateway" ? state.PartialErrors.SystemInfo is not null : state.PartialErrors.Nodes is not null, now);
        // The CPU tile is always shown, with a not-reported value when the core count is zero or
        // less.
        var tiles = new List<Element>
        {
            StatTile("cpu", SystemsText.S("Stats_Cpu"), SystemsHue.Accent, host.CpuCount > 0 ? host.CpuCount.ToString(CultureInfo.CurrentCulture) : SystemsText.S("Capability_NotReported"), SystemsText.S("Stats_CpuCores"), null, null, lastKnown)
        };
        // The load tile appears only when Load1 is reported. Its meter and meter label exist only
        // when LoadPercent returns a value. Math.Round uses banker's rounding, so 62.5 shows as
        // 62.
        if (host.Load1 is { } load)
        {
            var fraction = SystemsMeters.LoadPercent(host);
            tiles.Add(StatTile("load", SystemsText.S("Stats_Load"), SystemsHue.Accent, SystemsText.Load(load), SystemsText.F("Stats_Cores", host.CpuCount), fraction, fraction is { } percent ? SystemsText.F("Stats_LoadMeter", Math.Round(percent)) : null, lastKnown));
        }
        var memory = SystemsMeters.MemoryUsedPercent(host);
        // The memory tile is always added. Its value is used bytes, and its meter shows the used
        // percentage.
        tiles.Add(StatTile("memory", SystemsText.S("Stats_Memory"), SystemsHue.Violet, SystemsText.Bytes(host.MemoryUsedBytes), SystemsText.F("Stats_OfTotal", SystemsText.Bytes(host.MemoryTotalBytes)), memory, memory is { } memoryValue ? SystemsText.F("Stats_UsedMeter", Math.Round(memoryValue)) : null, lastKnown));
        if (host.Disks is { Count: > 0 } disks)
        {
            // Per-disk tiles are deduplicated by exact path, and the first entry wins; the path
            // also keeps each tile key unique. The value shown is free space, while the meter
            // shows the used percentage.
            foreach (var disk in disks.DistinctBy(disk => disk.Path, StringComparer.Ordinal))
            {
                var fraction = SystemsMeters.DiskUsedPercent(disk.AvailableBytes, disk.TotalBytes);
                tiles.Add(StatTile($"disk:{disk.Path}", SystemsText.F("Stats_DiskPath", disk.Path), SystemsHue.Teal, SystemsText.Bytes(disk.AvailableBytes), SystemsText.F("Stats_OfTotal", SystemsText.Bytes(disk.TotalBytes)), fraction, fraction is { } percent ? SystemsText.F("Stats_UsedMeter", Math.Round(percent)) : null, lastKnown));
            }
        }
        else if (host.DiskAvailableBytes is { } available)
        {
            // Aggregate disk figures are used only when no per-disk list exists. A missing total
            // leaves the subtitle empty.
            var fraction = SystemsMeters.DiskUsedPercent(available, host.DiskTotalBytes);
            tiles.Add(StatTile("disk", SystemsText.S("Stats_Disk"), SystemsHue.Teal, SystemsText.Bytes(available), host.DiskTotalBytes is { } total ? SystemsText.F("Stats_OfTotal", SystemsText.Bytes(total)) : "", fraction, fraction is { } percent ? SystemsText.F("Stats_UsedMeter", Math.Round(percent)) : null, lastKnown));
        }
        // The sampled-age text appears only when the measurement time is known, and it uses the
        // unshifted now.
        var freshness = row.MeasuredAt is { } measured
            ? TextBlock(SystemsText.F("Stats_Sampled", SystemsText.CompactAge(measured, now))).TextWrapping(TextWrapping.WrapWholeWords).FontSize(12).Foreground(Theme.Ref("TextFillColorTertiaryBrush")).AutomationId("SystemsStatsSampled")
            : Empty();
        // Last-known data gets a neutral badge and live data a success-colored one, each with a
        // matching glyph and text.
        var liveness = lastKnown ? "TextFillColorSecondaryBrush" : "SystemFillColorSuccessBrush";
        var caption = HStack(4, Glyph(lastKnown ? "\uE823" : "\uE91F", 10).Foreground(Theme.Ref(liveness)), TextBlock(SystemsText.S(lastKnown ? "Stats_LastKnownBadge" : "Stats_LiveBadge")).FontSize(12).Foreground(Theme.Ref(liveness)));
        // Tiles render through the SystemsStatRows component, and the freshness line and badge
        // caption are passed to Section alongside them.
        return Section(SystemsText.S("Stats_Title"), Component<SystemsStatRows, SystemsStatRowsProps>(new SystemsStatRowsProps(tiles)), freshness, "SystemsStatistics", caption);
    }
}
