/*
 * Builds the body of the systems page from a SystemsViewState. If reading is not allowed it shows
 * only an access card; otherwise it shows an optional missing-selection placeholder above the
 * inventory. Inventory sorts the rows once and then picks one of four contents: a loading
 * skeleton, nothing, an empty message, or grouped lists. The groups are pending pairing requests
 * first, then devices, workers and connected apps, all under a heading with the machine count and
 * a refresh button. RowIssues turns one row into issue entries, each holding a badge, a detail, an
 * action label, a callback and a hue. PairingRow writes each pending request's button control into
 * the caller's rowControls dictionary.
 */
using System.Runtime.Versioning;
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using EvdeVio.Presentation;
using Windows.UI.ViewManagement;
using ModelNodeApprovalState = SelvaVia.Shared.GatewayNodeApprovalState;
using ReactorVerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace EvdeVio.Systems;

internal sealed partial class SystemsPageView : Component<SystemsPageProps>
{
    /// <summary>
    /// Checks run in a fixed order (approval, offline, update, permissions, error), so the list
    /// keeps that order and one row can collect several issues. Connected apps never get issues.
    /// </summary>
    private static IReadOnlyList<SystemsRowIssue> RowIssues(SystemRow row, SystemsViewState state, SystemsPageActions actions, DateTimeOffset now)
    {
        var issues = new List<SystemsRowIssue>();
        if (row.Kind == SystemKind.ConnectedApp)
        {
            return issues;
        }

        // Because && binds tighter than ||, this reads as (IsThisDevice && OwnNodePending) || node
        // in Pairing/Repairing. This device is therefore flagged while its own node is pending,
        // even when row.Node is null.
        if (row.IsThisDevice && state.OwnNodePending ||
            row.Node?.ApprovalState is ModelNodeApprovalState.Pairing or ModelNodeApprovalState.Repairing)
        {
            // This is null when the row has no node, which falls through to the plain approval
            // badge. Only Repairing selects the reapproval badge.
            var approvalState = row.Node?.ApprovalState;
            issues.Add(new(
                "approval",
                SystemsText.S(approvalState == ModelNodeApprovalState.Repairing ? "Badge_Reapproval" : "Badge_Approval"),
                SystemsText.S("AwaitingApproval"),
                SystemsText.S("Pairing_Review"),
                () => actions.Navigate("connection"),
                SystemsHue.Accent));
        }
        if (row.Status == SystemStatus.Offline)
        {
            // Converts local time to the gateway's clock so ages are measured against gateway
            // timestamps. For example, local 12:00:10 with an offset of 10 s gives 12:00:00.
            var gatewayNow = now - state.GatewayClockOffset;
            var lastConnected = row.Environment?.LastDisconnectedAt;
            // The badge text has three outcomes. When disconnected, the state is only last known.
            // When connected with a disconnect time not after gateway time, it shows a compact
            // age. When connected otherwise, including a timestamp ahead of gateway time from
            // clock skew, it shows plain offline.
            issues.Add(new(
                "offline",
                state.Connected ? lastConnected is { } last && last <= gatewayNow ? SystemsText.F("Badge_OfflineAge", SystemsText.CompactAge(last, gatewayNow)) : SystemsText.S("Status_Offline") : SystemsText.S("LastKnownOffline"),
                IssueLine(row, state, gatewayNow) ?? SystemsText.S("Offline_Title"),
                SystemsText.S("HowToReconnect"),
                () => actions.Navigate("connection"),
                SystemsHue.Critical));
        }

        // The null-conditional call yields bool?, so == true is needed. A row without an
        // environment gets no update issue.
        if (row.Environment?.Issues.Any(value => value.Code == "update-required") == true)
        {
            issues.Add(new(
                "update",
                SystemsText.S("Badge_Update"),
                SystemsText.S("Issue_UpdateRequired"),
                SystemsText.S("CopyUpdate"),
                () => actions.CopyText("selvavia update"),
                SystemsHue.Caution));
        }

        // A permission whose Value is false counts as turned off. The detail formats each one with
        // Capability_Disabled and joins them with ", ", so two disabled permissions give two
        // phrases in one line.
        if (row.Node?.Permissions is { } permissions &&
            permissions.Any(permission => !permission.Value))
        {
            var disabled = permissions.Where(permission => !permission.Value).ToArray();
            issues.Add(new(
                "permissions",
                SystemsText.S(row.Platform is "win32" or "windows" ? "Badge_Permission" : "Capability_TurnedOff"),
                string.Join(", ", disabled.Select(permission => SystemsText.F("Capability_Disabled", CapabilityLabel(permission.Key)))),
                row.IsThisDevice ? SystemsText.S("ManagePermissions") : SystemsText.S("OpenWeb"),
                row.IsThisDevice ? () => actions.Navigate("permissions") : () => actions.OpenWeb(WebDestination(state)),
                SystemsHue.Caution));
        }

        // This is raised either by a non-empty worker error or by an Error status. The detail
        // prefers the worker's own error text, then the derived issue line, then a generic error
        // string.
        if (row.Environment?.Worker is { Error.Length: > 0 } || row.Status == SystemStatus.Error)
        {
            issues.Add(new(
                "error",
                SystemsText.S("Badge_WorkerError"),
                row.Environment?.Worker?.Error ?? IssueLine(row, state, now - state.GatewayClockOffset) ?? SystemsText.S("Status_Error"),
                SystemsText.S("OpenWeb"),
                () => actions.OpenWeb(WebDestination(state)),
                SystemsHue.Critical));
        }

        return issues;
    }

    /// <summary>
    /// Renders one pending approval as a full-width button that always navigates to the connection
    /// page. It also stores the realized control in rowControls under request.Key, so a repeated
    /// key overwrites the earlier entry.
    /// </summary>
    private static Element PairingRow(
        PendingApproval request,
        SystemsViewState state,
        SystemsPageActions actions,
        SystemsLayout layout,
        Dictionary<string, Microsoft.UI.Xaml.Controls.Control> rowControls)
    {
        // A blank or whitespace display name falls back to a generic pairing title. The same value
        // feeds the tooltip and the automation name.
        var name = string.IsNullOrWhiteSpace(request.DisplayName) ? SystemsText.S("Pairing_TitleOne") : request.DisplayName;
        // The first failing condition wins: no connection, then no node-management right, then a
        // request that is not actionable. An empty string means the request can be handled.
        var unavailableReason = !state.Connected ? SystemsText.S("ConnectionRequired") :
            !state.CanManageNodes ? SystemsText.S("Manage_PairingRequired") :
            !request.IsActionable ? SystemsText.S("Pairing_Unavailable") : "";
        // The generic pairing message is used if Join gives null.
        var hint = Join(
            request.Platform,
            SystemsText.S("Pairing_Message"),
            unavailableReason) ?? SystemsText.S("Pairing_Message");
        // The name sits in the star column so it trims with an ellipsis instead of pushing the
        // join badge, which takes only its own width, off the row.
        var identity = Factories.Grid(
            columns: [GridSize.Star(1), GridSize.Auto],
            rows: [GridSize.Auto],
            children: [
                Factories.TextBlock(name)
                    .FontWeight(Microsoft.UI.Text.FontWeights.SemiBold)
                    .TextWrapping(Microsoft.UI.Xaml.TextWrapping.NoWrap)
                    .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis)
                    .ToolTip(name)
                    .Grid(row: 0, column: 0),
                IssueBadge($"SystemsPairingBadge_{request.Key}", SystemsText.S("Badge_Join"), SystemsText.S("Pairing_Message"), SystemsHue.Accent)
                    .Margin(left: 8)
                    .Grid(row: 0, column: 1)
            ]);
        var content = Factories.VStack(4, identity, Note(hint));
        var action = Factories.TextBlock(SystemsText.S("Pairing_Review"))
            .VAlign(ReactorVerticalAlignment.Center);
        // A compact header stacks the action text under the content and left-aligns it. The wide
        // layout places it in an auto column to the right with a 16-pixel gap.
        Element presentation = layout.CompactHeader
            ? Factories.VStack(8, content, action.HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Left))
            : Factories.Grid(
                columns: [GridSize.Star(1), GridSize.Auto],
                rows: [GridSize.Auto],
                children: [
                    content.Grid(row: 0, column: 0),
                    action.Margin(left: 16).Grid(row: 0, column: 1)
                ]);

        // Combines name, badge and action into one string so assistive technology announces the
        // whole row as a single button.
        var pairingAutomationName = $"{name}, {SystemsText.S("Badge_Join")}, {SystemsText.S("Pairing_Review")}";

        // The button stays clickable even when unavailableReason is set. That reason is only
        // exposed as help text.
        return Factories.Button(
                presentation,
                () => actions.Navigate("connection"))
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Stretch)
            .HorizontalContentAlignment(Microsoft.UI.Xaml.HorizontalAlignment.Stretch)
            .AutomationName(pairingAutomationName)
            .HelpText(unavailableReason)
            .AutomationId($"SystemsPairing_{request.Key}")
            .Set(control => rowControls[request.Key] = control)
            .WithKey($"pairing:{request.Key}");
    }

    /// <summary>
    /// Entry point for the page body. It forwards every argument unchanged to Inventory once read
    /// access is confirmed.
    /// </summary>
    private static Element Body(
        SystemsViewState state,
        SystemsController controller,
        SystemsPageActions actions,
        Action<SystemsDialog> open,
        DateTimeOffset now,
        SystemsLayout layout,
        IReadOnlySet<string> expandedRows,
        Action<string, bool> toggleExpanded,
        Dictionary<string, Microsoft.UI.Xaml.Controls.Control> rowControls,
        Action<string, Microsoft.UI.Xaml.Controls.Control> trackRow)
    {
        // Without read access nothing else is built, so neither the inventory nor its refresh
        // button appears.
        if (!state.CanRead)
        {
            return Card(Factories.VStack(8,
                Factories.TextBlock(SystemsText.S("ReadAccess_Title")).FontSize(20),
                Note(SystemsText.S("ReadAccess_Message")))).Padding(24).AutomationId("SystemsReadAccessPanel");
        }

        // Factories.Empty keeps the first stack slot when no selection is missing, so the
        // inventory is always the second child.
        return Factories.VStack(16,
            state.SelectionMissing
                ? Placeholder("\uE7BA", SystemsHue.Caution,
                    SystemsText.S("Missing_Title"), SystemsText.S("Missing_Hint"),
                    "SystemsSelectionMissing")
                : Factories.Empty(),
            Inventory(state, controller, actions, open, now, layout, expandedRows, toggleExpanded, rowControls, trackRow));
    }

    private static Element Inventory(
        SystemsViewState state,
        SystemsController controller,
        SystemsPageActions actions,
        Action<SystemsDialog> open,
        DateTimeOffset now,
        SystemsLayout layout,
        IReadOnlySet<string> expandedRows,
        Action<string, bool> toggleExpanded,
        Dictionary<string, Microsoft.UI.Xaml.Controls.Control> rowControls,
        Action<string, Microsoft.UI.Xaml.Controls.Control> trackRow)
    {
        // Sorted once and reused for every group filter and for the heading count, so all of them
        // share the same order and source.
        var sortedRows = SystemsProjection.OrderForInventory(state.Rows, SystemsText.DisplayName, state.Connected);
        var pending = PairingRows(state);
        Element content;
        // The skeleton appears only before the first successful load. Later refreshes keep showing
        // the existing rows.
        if (!state.HasLoaded && state.Loading)
        {
            content = Factories.VStack(GroupHeadingTopMargin,
                    Factories.TextBlock(SystemsText.S("Loading")),
                    Card(Factories.Border().Height(64).Background(Microsoft.UI.Reactor.Core.Theme.Ref("SubtleFillColorSecondaryBrush"))),
                    Card(Factories.Border().Height(64).Background(Microsoft.UI.Reactor.Core.Theme.Ref("SubtleFillColorSecondaryBrush"))),
                    Card(Factories.Border().Height(64).Background(Microsoft.UI.Reactor.Core.Theme.Ref("SubtleFillColorSecondaryBrush"))))
                .AutomationId("SystemsLoading")
                .AutomationName(SystemsText.S("Loading"));
        }
        else if (!state.HasLoaded && state.InventoryError is not null)
        {
            // A failed first load leaves this area blank, while the heading and refresh button are
            // still rendered below.
            content = Factories.Empty();
        }
        else if (sortedRows.Count == 0 && pending.Count == 0)
        {
            // The empty message needs both no rows and no pending requests. Pending requests alone
            // still produce the grouped view.
            content = Factories.VStack(8,
                    Glyph("\uE977", 32).HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                        .Foreground(Microsoft.UI.Reactor.Core.Theme.Ref("TextFillColorTertiaryBrush")),
                    Factories.TextBlock(SystemsText.S("Empty"))
                        .TextWrapping(Microsoft.UI.Xaml.TextWrapping.WrapWholeWords)
                        .TextAlignment(Microsoft.UI.Xaml.TextAlignment.Center)
                        .Foreground(Microsoft.UI.Reactor.Core.Theme.Ref("TextFillColorSecondaryBrush")))
                .Margin(16, 32, 16, 0)
                .AutomationId("SystemsEmpty");
        }
        else
        {
            var stack = new List<Element>();
            if (pending.Count > 0)
            {
                // The pending group animates unless the system animation setting is off, which is
                // read from UISettings on each render. Each row keeps the same key PairingRow
                // already gave it.
                stack.Add(PageHero.WithMotion(
                        Factories.VStack(8,
                                pending.Select(request => PairingRow(request, state, actions, layout, rowControls).WithKey($"pairing:{request.Key}")).ToArray())
                            .AutomationId("SystemsPairingRows"),
                        !new UISettings().AnimationsEnabled,
                        true)
                    .WithKey("pairing-group"));
            }

            // ThisDevice and Machine rows share one group, which is passed SystemKind.Machine as
            // its kind.
            var machines = sortedRows.Where(static row => row.Kind is SystemKind.ThisDevice or SystemKind.Machine).ToArray();
            if (machines.Length != 0)
            {
                stack.Add(InventoryGroup(SystemsText.S("DevicesAndGateway"), SystemKind.Machine, machines, state, actions, open, now, layout, expandedRows, toggleExpanded, trackRow, "SystemsDevicesGroup", false));
            }

            // Groups with no rows are skipped entirely, so no empty heading is rendered.
            var workers = sortedRows.Where(static row => row.Kind == SystemKind.Worker).ToArray();
            if (workers.Length != 0)
            {
                stack.Add(InventoryGroup(SystemsText.S("Group_Workers"), SystemKind.Worker, workers, state, actions, open, now, layout, expandedRows, toggleExpanded, trackRow, "SystemsWorkersGroup", true));
            }

            var apps = sortedRows.Where(static row => row.Kind == SystemKind.ConnectedApp).ToArray();
            if (apps.Length != 0)
            {
                stack.Add(InventoryGroup(SystemsText.S("ConnectedApps"), SystemKind.ConnectedApp, apps, state, actions, open, now, layout, expandedRows, toggleExpanded, trackRow, "SystemsConnectedAppsGroup", true));
            }

            content = Factories.VStack(GroupHeadingTopMargin, stack.ToArray());
        }

        // Counted from sortedRows independent of the chosen content, so the heading shows 0 during
        // the first load and a real count beside an error.
        var machineCount = sortedRows.Count(row => row.Kind is SystemKind.ThisDevice or SystemKind.Machine);
        return Factories.VStack(GroupHeadingTopMargin,
                Factories.Grid(
                    columns: [GridSize.Star(1), GridSize.Auto],
                    rows: [GridSize.Auto],
                    children: [
                        InventoryHeading(machineCount).Grid(row: 0, column: 0),
                        RefreshButton(state, controller).Grid(row: 0, column: 1)
                    ]),
                content)
            .AutomationId("SystemsInventory")
            .AutomationName(SystemsText.S("Inventory"));
    }

    /// <summary>
    /// Builds the level-2 heading. Its automation name embeds the count, because the visible count
    /// badge is hidden from the accessibility tree.
    /// </summary>
    private static Element InventoryHeading(int machineCount)
    {
        var machinesText = Count(machineCount);
        return Factories.HStack(8,
            Factories.TextBlock(SystemsText.S("DevicesAndGateway"))
                .FontSize(18)
                .FontWeight(Microsoft.UI.Text.FontWeights.SemiBold)
                .VAlign(ReactorVerticalAlignment.Center)
                .HeadingLevel(Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2)
                .AutomationName(SystemsText.F("DevicesAndGatewayCount", machinesText))
                .AutomationId("SystemsDevicesAndGatewayHeading"),
            CountBadge(machinesText, "SystemsDevicesAndGatewayCount"))
            .VAlign(ReactorVerticalAlignment.Center);
    }

    /// <summary>
    /// Reuses GroupHeadingTopMargin as both font size and corner radius. The 24-pixel minimum width
    /// and height keep a single digit round, and a Raw accessibility view keeps the count from
    /// being read twice.
    /// </summary>
    private static Element CountBadge(string text, string automationId)
    {
        return Factories.Border(Factories.TextBlock(text)
                .FontSize(GroupHeadingTopMargin)
                .TextWrapping(Microsoft.UI.Xaml.TextWrapping.NoWrap)
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                .VAlign(ReactorVerticalAlignment.Center)
                .Foreground(Microsoft.UI.Reactor.Core.Theme.Ref("TextFillColorPrimaryBrush")))
            .Padding(horizontal: 8, vertical: 2)
            .MinWidth(24)
            .MinHeight(24)
            .CornerRadius(GroupHeadingTopMargin)
            .Background(Microsoft.UI.Reactor.Core.Theme.Ref("UsageCountPillBrush"))
            .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw)
            .VAlign(ReactorVerticalAlignment.Center)
            .AutomationId(automationId);
    }
}
