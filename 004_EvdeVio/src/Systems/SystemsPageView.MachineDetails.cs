/*
 * Builds the detail widgets for one system row on the Systems page: metric stat tiles, a labelled
 * machine-details grid, role pills, an identifier with a copy button, and a desktop status
 * section. MachineDetails does most of the work. It reads the row's instance, system info, node
 * and environment data, adds one label/value pair per known fact to an ordered list, and then lays
 * the pairs out as a two-column grid inside a section. RolePills, Identifier and the shared
 * helpers from the other partial files supply the value elements. The current time is passed in
 * rather than read, so every relative time on one render uses the same instant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using EvdeVio.Helpers;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Systems;

internal sealed partial class SystemsPageView : Component<SystemsPageProps>
{
    /// <summary>
    /// Builds one metric card: a large value, a secondary label, a tertiary sub line, an optional
    /// last-known badge and an optional meter. For example, label "CPU", value "42%", sub "8 cores"
    /// and meterLabel "42 percent" give the tile the accessible name and tooltip "CPU, 42% 8 cores,
    /// 42 percent".
    /// </summary>
    private static Element StatTile(string metric, string label, SystemsHue hue, string value, string sub, double? meter, string? meterLabel, bool lastKnown)
    {
        var labelText = $"{label}, {value} {sub}";
        if (meterLabel != null)
        {
            labelText += ", " + meterLabel;
        }
        var children = new List<Element>
        {
            Factories.TextBlock(value)
                .FontSize(20)
                .FontWeight(Microsoft.UI.Text.FontWeights.SemiBold)
                .TextWrapping(Microsoft.UI.Xaml.TextWrapping.NoWrap)
                .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis)
                .ToolTip(value)
                .WithKey("value"),
            Factories.TextBlock(label)
                .FontSize(12)
                .TextWrapping(Microsoft.UI.Xaml.TextWrapping.WrapWholeWords)
                .MaxLines(2)
                .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis)
                .ToolTip(label)
                .Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                .WithKey("head"),
            Factories.TextBlock(sub)
                .FontSize(12)
                .TextWrapping(Microsoft.UI.Xaml.TextWrapping.NoWrap)
                .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis)
                .ToolTip(sub)
                .Foreground(Theme.Ref("TextFillColorTertiaryBrush"))
                .WithKey("sub"),
        };
        // Stale data is flagged three ways: this badge, a neutral meter colour instead of the hue
        // brush, and the whole tile dimmed to 0.8 opacity.
        if (lastKnown)
        {
            children.Add(Factories.TextBlock(SystemsText.S("Stats_LastKnownBadge"))
                .FontSize(12)
                .Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                .WithKey("freshness")
                .AutomationId("SystemsStatLastKnown"));
        }
        // The meter is added only when a fraction is supplied, so tiles without one are just text.
        // Its accessible name falls back to the label when no meter label is given.
        if (meter is { } m)
        {
            children.Add(
                Progress(m)
                    .Foreground(Theme.Ref(lastKnown ? "TextFillColorTertiaryBrush" : hue.Brush))
                    .Background(Theme.Ref("SystemsMeterTrackBrush"))
                    .MinHeight(4)
                    .CornerRadius(2)
                    .AutomationName(meterLabel ?? label)
                    .WithKey("meter"));
        }
        // The metric string is both the element key and part of the automation id, so it must be
        // unique among sibling tiles.
        return Factories.Border(VStack(4, children.ToArray()))
            .Padding(12)
            .CornerRadius(8)
            .BorderThickness(1)
            .Background(Theme.Ref("SubtleFillColorSecondaryBrush"))
            .BorderBrush(Theme.Ref("CardStrokeColorDefaultBrush"))
            .Opacity(lastKnown ? 0.8 : 1.0)
            .AutomationName(labelText)
            .ToolTip(labelText)
            .AutomationId("SystemsStat_" + metric)
            .WithKey(metric);
    }

    /// <summary>
    /// Label/value pairs are collected in display order and become one grid row each. Sections
    /// whose source data is absent add nothing. compactCopy swaps the identifier's inline copy
    /// button for plain selectable text and instead puts a debug-summary copy button in the section
    /// header.
    /// </summary>
    private static Element MachineDetails(SystemRow row, SystemsViewState state, SystemsPageActions actions, DateTimeOffset now, bool compactCopy = false)
    {
        var rows = new List<(string Label, Element Value)>();
        // Local instances show their identity caption. Other rows show the node id. Both fall back
        // to the row id.
        rows.Add((SystemsText.S("Field_Identifier"), row.Kind == SystemKind.LocalInstance
            ? Value(row.Instance?.IdentityCaption ?? row.Id)
            : compactCopy
                ? Factories.TextBlock(row.Node?.NodeId ?? row.Id)
                    .FontFamily("Consolas")
                    .IsTextSelectionEnabled(true)
                    .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis)
                    .ToolTip(row.Node?.NodeId ?? row.Id)
                : Identifier(row.Node?.NodeId ?? row.Id, actions)));
        // The status badge uses the effective status for the current connection state, not the raw
        // row status.
        rows.Add((SystemsText.S("Field_Status"), StatusBadge(SystemsText.EffectiveStatus(row, state.Connected), StatusLabel(row, state))));
        rows.Add((SystemsText.S("Field_Platform"), Value(row.Platform ?? SystemsText.S("Status_Unknown"))));

        // The activity block appears only for an instance whose presence is known. The roles row
        // appears only when RolePills finds at least one role.
        if (row.Instance is { } instance && instance.Status != PresenceStatus.Unknown)
        {
            var presence = new List<string>();
            presence.Add(SystemsText.Presence(instance.Status));
            if (instance.Timestamp is { } timestamp)
            {
                // SpecifyKind relabels the stored timestamp as UTC without shifting it, so the
                // value is taken to already be UTC.
                presence.Add(SystemsText.Ago(new DateTimeOffset(DateTime.SpecifyKind(timestamp, DateTimeKind.Utc)), now));
            }
            var reason = SystemsText.Reason(instance.Reason);
            if (!string.IsNullOrEmpty(reason))
            {
                presence.Add(reason);
            }
            // The tooltip shows the raw trimmed reason, while the visible line shows the reason as
            // formatted by SystemsText.Reason.
            var timestampReason = string.IsNullOrWhiteSpace(instance.Reason)
                ? LocalizationHelper.GetString("InstancesPage_UpdateReason_Tooltip_NoReason")
                : string.Format(LocalizationHelper.GetString("InstancesPage_UpdateReason_Tooltip_Format"), instance.Reason!.Trim());
            rows.Add((SystemsText.S("Field_Activity"), Value(string.Join(" · ", presence)).ToolTip(timestampReason)));
            if (instance.LastInputSeconds is { } lastInput)
            {
                rows.Add((SystemsText.S("Field_LastInput"), Value(SystemsText.AgoSeconds(lastInput))));
            }
            if (RolePills(instance) is { } roleElement)
            {
                rows.Add((SystemsText.S("Field_Roles"), roleElement));
            }
        }

        if (row.SystemInfo is { } system)
        {
            AddIf(rows, SystemsText.S("Field_Hostname"), system.Hostname);
            AddIf(rows, SystemsText.S("Field_OperatingSystem"), Join(system.OsLabel, system.Release, system.Arch));
            AddIf(rows, SystemsText.S("Field_Processor"), system.CpuModel);
            AddIf(rows, SystemsText.S("Field_Address"), system.LanAddress is { } lan ? system.Port is { } port ? $"{lan}:{port}" : lan : null);
            AddIf(rows, SystemsText.S("Field_Runtime"), string.IsNullOrWhiteSpace(system.NodeVersion) ? null : "Node.js " + system.NodeVersion);
            // A zero or negative uptime adds no row rather than showing a zero duration.
            if (system.UptimeMs > 0)
            {
                rows.Add((SystemsText.S("Field_Uptime"), Value(SystemsText.Duration(system.UptimeMs))));
            }
        }

        // Node data wins over instance data for the main version. Core and UI versions get "core "
        // and "ui " prefixes, so Version "2.1" with CoreVersion "1.4" passes "2.1" and "core 1.4"
        // to Join.
        var version = Join(
            row.Node?.Version ?? row.Instance?.Version,
            row.Node?.CoreVersion is { } core ? "core " + core : null,
            row.Node?.UiVersion is { } ui ? "ui " + ui : null);
        // These labels reuse the nodes page strings with their trailing colons and spaces
        // stripped, so "Version: " becomes "Version".
        AddIf(rows, LocalizationHelper.GetString("NodesPage_Label_Version").TrimEnd(':', ' '), version);
        AddIf(rows, LocalizationHelper.GetString("NodesPage_Label_Network").TrimEnd(':', ' '), Join(row.Node?.RemoteIp ?? row.Instance?.Ip, row.Node?.ClientId, row.Node?.ClientMode));
        AddIf(rows, SystemsText.S("Field_Hardware"), Join(row.Node?.ModelIdentifier ?? row.Instance?.ModelIdentifier, row.Node?.DeviceFamily ?? row.Instance?.DeviceFamily));

        if (row.Environment is { } environment)
        {
            AddTime(rows, SystemsText.S("Field_LastConnected"), environment.LastConnectedAt, now);
            AddTime(rows, SystemsText.S("Field_LastDisconnected"), environment.LastDisconnectedAt, now);
            // The visible text is relative, with the formatted reason after " · ", and the tooltip
            // carries the formatted absolute time.
            if (environment.LastSeenAt is { } lastSeen)
            {
                var lastSeenText = SystemsText.Ago(lastSeen, now);
                var lastSeenReason = SystemsText.Reason(environment.LastSeenReason);
                if (!string.IsNullOrEmpty(lastSeenReason))
                {
                    lastSeenText += " · " + lastSeenReason;
                }
                rows.Add((SystemsText.S("Field_LastSeen"), Value(lastSeenText).ToolTip(SystemsText.FormatDateTime(lastSeen))));
            }
            if (environment.Worker is { } worker)
            {
                // If Join yields null, the raw worker state is shown instead.
                rows.Add((SystemsText.S("Field_WorkerState"), Value(Join(worker.State, worker.TunnelStatus) ?? worker.State)));
                AddIf(rows, SystemsText.S("Field_WorkerError"), worker.Error);
            }
            // Each issue adds its own row under the same label, in caution colour. The
            // "update-required" code gets a localized message, and other codes show their message
            // or, failing that, the code itself.
            foreach (var issue in environment.Issues)
            {
                var issueMessage = issue.Code == "update-required"
                    ? SystemsText.S("Issue_UpdateRequired")
                    : issue.Message ?? issue.Code;
                rows.Add((SystemsText.S("Field_Issue"), Value(issueMessage).Foreground(Theme.Ref("SystemFillColorCautionBrush"))));
            }
        }

        if (row.Node?.ApprovedAt is { } approvedAt)
        {
            // The approval time is relabelled as UTC in the same way as the instance timestamp.
            AddTime(rows, SystemsText.S("Field_Approved"), new DateTimeOffset(DateTime.SpecifyKind(approvedAt, DateTimeKind.Utc)), now);
        }

        // The label column is fixed at 150 px and values take the remaining width. One auto-height
        // row definition is made per pair, and each pair's label and value are placed at that
        // pair's index.
        var grid = Grid(
            new[] { GridSize.Px(150), GridSize.Star(1) },
            rows.Select(_ => GridSize.Auto).ToArray(),
            rows.SelectMany((entry, index) => new Element[]
                {
                    Factories.TextBlock(entry.Label)
                        .Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                        .TextWrapping(Microsoft.UI.Xaml.TextWrapping.WrapWholeWords)
                        .Margin(0, 4, 12, 4)
                        .Grid(index, 0, 1, 1),
                    entry.Value
                        .Margin(0, 4, 0, 4)
                        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                        .Grid(index, 1, 1, 1),
                })
                .ToArray());

        // The debug copy button exists only in compact mode. Otherwise null is passed, so the
        // section header gets no extra control.
        var copyDebug = compactCopy
            ? Factories.Button(Glyph("\uE8C8", 14), () => actions.CopyText(SystemsText.DebugSummary(row)))
                .SubtleButton()
                .Size(32, 32)
                .Padding(0)
                .AutomationName(SystemsText.S("CopyDebug"))
                .ToolTip(SystemsText.S("CopyDebug"))
                .AutomationId("SystemsCopyDebug")
            : null;

        return Section(SystemsText.S("Details_Title"), grid, null, "SystemsMachineDetails", copyDebug);
    }

    /// <summary>
    /// Returns a row of tags for the instance's roles, or null when none remain so the caller skips
    /// the row. Roles are trimmed, empties dropped, and duplicates removed case-insensitively,
    /// keeping the first spelling. The mode is appended unless it is "gateway" or already listed.
    /// For example, roles ["Browser", " browser ", ""] with mode "Gateway" give ["Browser"], and
    /// with mode "worker" give ["Browser", "worker"].
    /// </summary>
    private static Element? RolePills(MergedInstance instance)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var roles = instance.Roles.Select(static role => role?.Trim() ?? "").Where(role => role.Length > 0 && seen.Add(role)).ToList();
        var mode = instance.Mode?.Trim();
        if (mode is { Length: > 0 } resolved && !resolved.Equals("gateway", StringComparison.OrdinalIgnoreCase) && seen.Add(resolved))
        {
            roles.Add(resolved);
        }
        if (roles.Count == 0)
        {
            return null;
        }
        // Each tag is keyed by its role text, and the deduplication above keeps those keys
        // distinct.
        return HStack(4, roles.Select(role => Tag(role).AutomationName(string.Format(LocalizationHelper.GetString("InstancesPage_Role_AccessibilityFormat"), role)).WithKey(role)).ToArray());
    }

    // The identifier, then a copy button beside the text it describes.
    private static Element Identifier(string id, SystemsPageActions actions)
        => Grid(new[] { GridSize.Star(1), GridSize.Auto }, new[] { GridSize.Auto }, new Element[]
        {
            Factories.TextBlock(id)
                .FontFamily("Consolas")
                .IsTextSelectionEnabled(true)
                .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis)
                .ToolTip(id)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                .Grid(0, 0, 1, 1),
            Factories.Button(Glyph("\uE8C8", 14), () => actions.CopyText(id))
                .SubtleButton()
                .AutomationName(SystemsText.S("CopyIdentifier"))
                .ToolTip(SystemsText.S("CopyIdentifier"))
                .Margin(8, 0, 0, 0)
                .AutomationId("SystemsCopyIdentifier")
                .Grid(0, 1, 1, 1),
        });

    /// <summary>
    /// Picks the icon and title for the desktop section from its kind. NotReady has its own icon,
    /// and every other kind shares one.
    /// </summary>
    private static Element Desktop(SystemRow row, DesktopSectionKind kind)
    {
        var (glyph, title) = kind switch
        {
            DesktopSectionKind.Available => ("\uE7F4", SystemsText.S("Desktop_Available")),
            DesktopSectionKind.Offline => ("\uE7F4", SystemsText.S("Desktop_Title_Offline")),
            DesktopSectionKind.NotReady => ("\uE7BA", SystemsText.S("Desktop_Title_NotReady")),
            _ => ("\uE7F4", SystemsText.S("Desktop_Title_NoDesktop")),
        };
        // Only an available desktop with known lock data gets a suffix. A lock state other than
        // Locked or Unlocked reads as unknown.
        if (kind == DesktopSectionKind.Available && row.Environment?.DesktopAvailability is { } availability)
        {
            title += " · " + availability switch
            {
                DesktopLockState.Locked => SystemsText.S("Desktop_Locked"),
                DesktopLockState.Unlocked => SystemsText.S("Desktop_Unlocked"),
                _ => SystemsText.S("Status_Unknown"),
            };
        }
        var header = WrapRow(8,
        [
            Glyph(glyph, 16),
            Factories.TextBlock(title).TextWrapping(Microsoft.UI.Xaml.TextWrapping.WrapWholeWords).AutomationId("SystemsDesktopTitle"),
        ]);
        return Section(SystemsText.S("Desktop"), header, null, "SystemsDesktop");
    }
}
