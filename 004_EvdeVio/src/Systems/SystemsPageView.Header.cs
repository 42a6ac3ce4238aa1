/*
 * Builds the top of the systems page from a SystemsViewState snapshot: a hero header, a summary
 * row with online and issue tiles, and a stack of status banners. Header counts node and pod rows
 * for the online tile. It adds rows that have issues to the pairing approvals from PairingRows to
 * get the issue count, and picks a subtitle phrase from the connection and refresh state. Banners
 * chooses InfoBars for connection, read access, inventory failure and partial errors. PairingRows
 * merges pending approvals with an entry for the local device when its own pairing is pending.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using EvdeVio.Presentation;
using UISettings = Windows.UI.ViewManagement.UISettings;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Systems
{
    internal sealed partial class SystemsPageView : Component<SystemsPageProps>
    {
        /// <summary>
        /// Builds the header element; jumpToIssue is the issue tile's click handler, and open
        /// receives a new AddSystemDialog from the add button.
        /// </summary>
        private static Element Header(
            SystemsViewState state,
            SystemsPageActions actions,
            SystemsLayout layout,
            Action<SystemsDialog?> open,
            bool highContrast,
            bool reducedMotion,
            Action jumpToIssue)
        {
            // Only nodes and pods feed the online tile, so a page with 3 nodes and 1 pod, 3 of
            // them online, passes counts 3 and 4 to Hero_OnlineCount.
            var rows = state.Rows.Where(row => row.Kind is SystemKind.Node or SystemKind.Pod).ToArray();
            // One timestamp is taken so every RowIssues call below judges rows against the same
            // instant.
            var now = DateTimeOffset.UtcNow;
            var online = rows.Count(row => row.Status == SystemStatus.Online);
            // Issues are counted over all rows, not only nodes and pods, and each row counts once
            // however many issues it has; pending pairing approvals are added on top.
            var issueCount = PairingRows(state).Count + state.Rows.Count(row => RowIssues(row, state, actions, now).Count > 0);
            // The gateway name falls back to the display name of the row with id "gateway", then
            // to the generic host label.
            var gatewayName = state.GatewayName ?? (state.Rows.FirstOrDefault(row => row.Id == "gateway") is { } gateway ? SystemsText.DisplayName(gateway) : SystemsText.S("Kind_Host"));
            // The current device only counts as reported when it is online and its approval state
            // is known and not pending pairing.
            var currentDeviceReportedOnline = rows.Any(row => row.IsThisDevice && row.Node is
            {
                IsOnline: true,
                ApprovalState: not GatewayNodeApprovalState.PairingPending and not GatewayNodeApprovalState.Unknown
            });
            // The phrase is chosen from connection first; for example, connected, not pending and
            // not reported gives Hero_NodeNotReported. The second format argument is null until a
            // refresh time exists.
            var line = SystemsText.F(
                state.Connected
                    ? state.OwnNodePending ? "Hero_NodePending" : currentDeviceReportedOnline ? "Hero_NodeConnected" : "Hero_NodeNotReported"
                    : state.LastRefreshedAt is null ? "Hero_DisconnectedNoReport" : "Hero_Disconnected",
                [gatewayName, state.LastRefreshedAt is { } at ? SystemsText.FormatDateTime(at) : null]);
            var subtitle = TextBlock(line)
                .FontSize(14)
                .TextWrapping(TextWrapping.WrapWholeWords)
                .Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                .AutomationId("SystemsMastSubtitle")
                .Set((Microsoft.UI.Xaml.Controls.TextBlock native) =>
                {
                    // The formatted line is searched ordinally for the first occurrence of the
                    // gateway name so that part alone can be emphasised.
                    var start = line.IndexOf(gatewayName, StringComparison.Ordinal);
                    // Clearing first means each run of this setter rebuilds the text instead of
                    // appending to what an earlier run left.
                    native.Inlines.Clear();
                    if (start < 0)
                    {
                        // When the localized phrase does not contain the gateway name, the whole
                        // line is shown unstyled.
                        native.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = line });
                        return;
                    }

                    // The line is split into three runs around the name: with line "Linked to Hub"
                    // and name "Hub", start is 10, giving "Linked to ", a semibold "Hub", and an
                    // empty tail.
                    native.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = line[..start] });
                    native.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                    {
                        Text = gatewayName,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(EvdeVio.FunctionalUI.Core.Theme.ResolveColor("TextFillColorPrimary", native.ActualTheme))
                    });
                    native.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = line[(start + gatewayName.Length)..] });
                });
            // A wrapping row keeps the web and add buttons usable when the header is narrow.
            var actionStrip = WrapRow(8, [
                OpenWebButton(state, actions, "SystemsMastOpenWeb"),
                Button(
                    HStack(8,
                        Glyph("\uE710", 14).VAlign(VerticalAlignment.Center),
                        TextBlock(SystemsText.S("AddSystem")).TextWrapping(TextWrapping.NoWrap).VAlign(VerticalAlignment.Center)),
                    () => open(new AddSystemDialog()))
                    .AccentButton()
                    .VAlign(VerticalAlignment.Center)
                    .AutomationName(SystemsText.S("AddSystem"))
                    .AutomationId("SystemsAddSystem")]).AutomationId("SystemsMastActions");
            // The dot is neutral while disconnected, before the first load, or with no node or pod
            // rows; it is green only when every row is online, so 2 of 3 online shows caution.
            var onlineTone = !state.Connected || !state.HasLoaded || rows.Length == 0
                ? "TextFillColorSecondaryBrush"
                : online == rows.Length ? "SystemFillColorSuccessBrush" : "SystemFillColorCautionBrush";
            // While disconnected the label switches to last-reported wording, because the counts
            // come from the last loaded state.
            var onlineStatus = SystemsText.S(state.Connected ? "Status_Online" : "Hero_LastReportedOnline");
            // Counts are shown only after a load with read access; otherwise the value reads as
            // unknown.
            var onlineValue = state.HasLoaded && state.CanRead
                ? SystemsText.F("Hero_OnlineCount", Count(online), Count(rows.Length)) : SystemsText.S("Status_Unknown");
            // The dot's well is hidden from automation (Raw view), and the tile exposes label and
            // value as one combined name.
            var onlineTile = HStack(8,
                    Border(Border(null)
                            .Size(10, 10).CornerRadius(5).Background(Theme.Ref(onlineTone))
                            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                        .Size(20, 20).AccessibilityView(AccessibilityView.Raw)
                        .AutomationId("SystemsOnlineTile:IconWell"),
                    TextBlock(onlineStatus).FontSize(14).FontWeight(FontWeights.SemiBold).VAlign(VerticalAlignment.Center),
                    TextBlock(onlineValue).FontSize(GroupHeadingTopMargin)
                        .Foreground(Theme.Ref("TextFillColorSecondaryBrush")).VAlign(VerticalAlignment.Center))
                .VAlign(VerticalAlignment.Center)
                .AutomationName(onlineStatus + " " + onlineValue)
                .AutomationId("SystemsOnlineTile");
            // The tile is a button that calls jumpToIssue, enabled only with read access and at
            // least one issue. The count shows before the first load when pairing approvals
            // already produce issues.
            var issueTile = Button(
                    HStack(8,
                        Border(Glyph("\uE7BA", 16)
                                .Foreground(Theme.Ref(state.CanRead && issueCount > 0 ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush"))
                                .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                            .Size(20, 20).AccessibilityView(AccessibilityView.Raw)
                            .AutomationId("SystemsIssuesTile:IconWell"),
                        TextBlock(SystemsText.S("Issues")).FontSize(14).FontWeight(FontWeights.SemiBold).VAlign(VerticalAlignment.Center),
                        TextBlock(state.CanRead && (state.HasLoaded || issueCount > 0) ? Count(issueCount) : SystemsText.S("Status_Unknown"))
                            .FontSize(GroupHeadingTopMargin).Foreground(Theme.Ref("TextFillColorSecondaryBrush")).VAlign(VerticalAlignment.Center)),
                    jumpToIssue)
                .SubtleButton()
                .HorizontalContentAlignment(HorizontalAlignment.Left)
                .HAlign(HorizontalAlignment.Stretch)
                .VAlign(VerticalAlignment.Center)
                .AutomationName(SystemsText.F("Hero_ShowIssues", Count(issueCount)))
                .IsEnabled(state.CanRead && issueCount > 0)
                .AutomationId("SystemsIssuesTile");
            // Two equal star columns split the row; the 6-pixel inner margins on each tile add up
            // to a 12-pixel gap.
            var summary = PageHero.WithMotion(
                    Grid(
                        [GridSize.Star(1), GridSize.Star(1)],
                        [GridSize.Auto],
                        [onlineTile.Margin(0, 0, 6, 0).Grid(0, 0, 1, 1), issueTile.Margin(6, 0, 0, 0).Grid(0, 1, 1, 1)]),
                    reducedMotion,
                    true)
                .AutomationId("SystemsSummary")
                .AutomationName(SystemsText.S("Hero_Summary"));
            return VStack(GroupHeadingTopMargin,
                PageHero.Header(
                    "SystemsHero",
                    "\uE977",
                    SystemsText.S("Title"),
                    "SystemsPageMarker",
                    subtitle,
                    null,
                    actionStrip,
                    layout.CompactHeader,
                    reducedMotion,
                    highContrast,
                    null,
                    null,
                    "instances",
                    false),
                summary).AutomationId("SystemsMastGrid");
        }

        /// <summary>
        /// Counts use the current culture so digits and grouping match the user's locale.
        /// </summary>
        private static string Count(int value)
            => value.ToString(global::System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Returns the page's status banners in a fixed order, or an empty element when none apply.
        /// </summary>
        private static Element Banners(
            SystemsViewState state,
            SystemsController controller,
            SystemsPageActions actions,
            SystemsLayout layout)
        {
            var banners = new List<Element>();
            // The read-access warning is only considered while connected, so at most one of these
            // two banners appears.
            if (!state.Connected)
                banners.Add(InfoBar(
                        SystemsText.S("Disconnected_Title"),
                        SystemsText.S("Disconnected_Message"))
                    .Error()
                    .IsClosable(false)
                    .Content(Button(
                            SystemsText.S("OpenConnection"),
                            () => actions.Navigate("connection"))
                        .AutomationName(SystemsText.S("OpenConnection"))
                        .AutomationId("SystemsDisconnectedConnection")
                        .Margin(0, 0, 0, 8))
                    .AutomationId("SystemsDisconnectedBanner")
                    .WithKey("disconnected"));
            else if (!state.CanRead)
                banners.Add(InfoBar(
                        SystemsText.S("ReadAccess_Title"),
                        SystemsText.S("ReadAccess_Message"))
                    .Warning()
                    .IsClosable(false)
                    .AutomationId("SystemsReadAccessBanner")
                    .WithKey("read-access"));
            if (state.InventoryError is { } error)
            {
                // A timed-out request replaces the raw error text with a message built from
                // SystemsController.InventoryTimeout in whole seconds.
                var bar = InfoBar(
                    SystemsText.S("LoadFailed"),
                    state.InventoryTimedOut
                        ? SystemsText.F("RequestTimeout", Count((int)SystemsController.InventoryTimeout.TotalSeconds))
                        : error);
                // On the narrow tier the retry and connection buttons stack vertically; otherwise
                // they sit side by side with the same ids and behaviour.
                var detailAction = layout.Tier == PageWidthTier.Narrow
                    ? VStack(8,
                        Button(SystemsText.S("Retry"), () => _ = controller.RefreshAsync())
                            .AutomationName(SystemsText.S("Retry")).AutomationId("SystemsRetry")
                            .IsEnabled(state.Connected && !state.Loading),
                        Button(SystemsText.S("Connection"), () => actions.Navigate("connection"))
                            .AutomationName(SystemsText.S("Connection"))
                            .AutomationId("SystemsInventoryConnection"))
                    : HStack(8,
                        Button(SystemsText.S("Retry"), () => _ = controller.RefreshAsync())
                            .AutomationName(SystemsText.S("Retry")).AutomationId("SystemsRetry")
                            .IsEnabled(state.Connected && !state.Loading),
                        Button(SystemsText.S("Connection"), () => actions.Navigate("connection"))
                            .AutomationName(SystemsText.S("Connection"))
                            .AutomationId("SystemsInventoryConnection"));
                // The error is only a warning when earlier data is still on screen; with nothing
                // loaded it is shown as an error.
                banners.Add((state.HasLoaded ? bar.Warning() : bar.Error())
                    .IsClosable(false)
                    .Content(detailAction)
                    .AutomationId("SystemsInventoryErrorBanner")
                    .WithKey("inventory-error"));
            }
            // Each partial error message goes on its own line of a single informational banner.
            if (state.PartialErrors.Any)
                banners.Add(InfoBar(
                        SystemsText.S("PartialErrors_Title"),
                        string.Join('\n', state.PartialErrors.Messages))
                    .Informational()
                    .IsClosable(false)
                    .AutomationId("SystemsPartialErrorsBanner")
                    .WithKey("partial-errors"));
            // The bottom margin is applied only when at least one banner exists, so an empty stack
            // takes no space.
            return banners.Count == 0 ? Empty() : VStack(8, [.. banners]).Margin(0, 0, 0, GroupHeadingTopMargin);
        }

        /// <summary>
        /// Lists pending pairing approvals for the issue count and pairing display.
        /// </summary>
        private static IReadOnlyList<PendingApproval> PairingRows(SystemsViewState state)
        {
            // DistinctBy keeps the first approval for each key, so duplicate entries from the
            // state collapse to one.
            var approvals = state.PendingApprovals.DistinctBy(approval => approval.Key).ToList();
            // The device id match ignores case. The local device is added only when no node
            // approval for it is already listed, which prevents a double entry.
            if (state.OwnNodePending &&
                !approvals.Any(approval => approval.Kind == PairingApprovalKind.Node &&
                    string.Equals(approval.DeviceId, state.LocalNodeId, StringComparison.OrdinalIgnoreCase)))
            {
                // The synthesized entry goes to index 0 so this device's own pending approval
                // leads the list.
                approvals.Insert(0, new PendingApproval
                {
                    Kind = PairingApprovalKind.Node,
                    DeviceId = state.LocalNodeId ?? "",
                    DisplayName = SystemsText.S("ThisDevice"),
                    Role = "node"
                });
            }
            return approvals;
        }

        /// <summary>
        /// Maps a hue to an icon and tone: Accent and Critical have their own; every other hue
        /// falls back to the caution icon and tone. Reduced motion is read from the system
        /// UISettings at each call rather than passed in.
        /// </summary>
        private static Element IssueBadge(string automationId, string label, string message, SystemsHue hue)
            => PageHero.AttentionBadge(
                automationId,
                label,
                message,
                hue == SystemsHue.Accent ? "\uE916"
                    : hue == SystemsHue.Critical ? "\uE783"
                    : "\uE7BA",
                hue == SystemsHue.Accent ? PageHeroTone.Accent
                    : hue == SystemsHue.Critical ? PageHeroTone.Critical
                    : PageHeroTone.Caution,
                !new UISettings().AnimationsEnabled,
                null);
    }
}
