/*
 * Builds three parts of a system's detail view from a SystemRow: related sessions, capabilities
 * with their permission state, and diagnostic declarations (commands and the node's PATH value).
 * Each builder is static and reads only the row, plus the actions object where one is passed;
 * clicks call actions.OpenSession or actions.Navigate. Capability rows get their text from
 * CapabilityLabel, which falls back to HumanizeCapability, and their icons from CapabilityGlyph.
 * The two helpers normalise input differently, so one capability can get a specific glyph but a
 * humanized label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using SelvaVia.Shared;
using SelvaVia.Shared.Systems;
using EvdeVio.Helpers;

namespace EvdeVio.Systems;

internal sealed partial class SystemsPageView : Component<SystemsPageProps>
{
    /// <summary>
    /// Emits one grid row per session relation, or a placeholder when there are none, and always
    /// appends a link that navigates to "sessions".
    /// </summary>
    private static Element Sessions(SystemRow row, SystemsPageActions actions, DateTimeOffset now)
    {
        var rows = new List<Element>();
        if (row.Sessions.Count == 0)
        {
            // The "none" key cannot collide with a session row, because every session key built
            // below contains two colons.
            rows.Add(Factories.TextBlock(SystemsText.S("Sessions_None")).Foreground(Theme.Ref("TextFillColorSecondaryBrush")).AutomationId("SystemsNoSessions").WithKey("none"));
        }
        else
        {
            // The key joins kind, session key and index, so the same session listed under two
            // relation kinds, or twice, still gets distinct keys. The subtitle adds a relative
            // time only when UpdatedAt has a value, and a null Join result becomes an empty
            // string.
            rows.AddRange(row.Sessions.Select((relation, index) => Factories.Grid(
                new[] {GridSize.Auto, GridSize.Star(1), GridSize.Auto}, new[] {GridSize.Auto},
                Glyph("\uE8A5", 14).VAlign(VerticalAlignment.Center).Margin(0, 0, 8, 0).Grid(column: 0),
                Factories.VStack(4,
                        Factories.TextBlock(relation.Session.Title).TextWrapping(TextWrapping.WrapWholeWords),
                        Factories.TextBlock(Join([SystemsText.Relation(relation.Kind), relation.Session.AgentId, relation.Session.UpdatedAt is { } time ? SystemsText.Ago(time, now) : null]) ?? "")
                            .FontSize(GroupHeadingTopMargin)
                            .TextWrapping(TextWrapping.WrapWholeWords)
                            .Foreground(Theme.Ref("TextFillColorSecondaryBrush")))
                    .VAlign(VerticalAlignment.Center).Grid(column: 1),
                Factories.Button(Glyph("\uE8BD", 16), () => actions.OpenSession(relation.Session.Key))
                    .SubtleButton()
                    .ToolTip(SystemsText.S("OpenChat"))
                    .AutomationName(SystemsText.F("OpenChat_Name", relation.Session.Title))
                    .VAlign(VerticalAlignment.Center)
                    .AutomationId("SystemsSession_" + relation.Session.Key)
                    .Grid(column: 2)).WithKey(relation.Kind + ":" + relation.Session.Key + ":" + index)));
        }
        // The view-all link is built whether or not any sessions exist.
        var viewAll = Factories.HyperlinkButton(SystemsText.S("Sessions_ViewAll"), onClick: () => actions.Navigate("sessions"))
            .AutomationName(SystemsText.S("Sessions_ViewAll"))
            .AutomationId("SystemsViewAllSessions");
        return Section(SystemsText.S("Sessions_Title"), Factories.VStack(6, [.. rows]), viewAll, "SystemsSessions");
    }

    private static Element Capabilities(SystemRow row, SystemsPageActions actions)
    {
        // Names are taken in this order: environment capabilities, node capabilities, then
        // permission keys. Ordinal Distinct keeps the first occurrence and treats "Camera" and
        // "camera" as different. Example: env ["screen"], node ["screen","camera"], permissions
        // {camera:false, clipboard:true} gives screen, camera, clipboard.
        var advertised = (row.Environment?.Capabilities ?? [])
            .Concat(row.Node?.Capabilities ?? [])
            .Concat(row.Node?.Permissions.Keys ?? Enumerable.Empty<string>())
            .Distinct(StringComparer.Ordinal).ToArray();
        // Copying into an ordinal dictionary makes lookups case-sensitive whatever comparer the
        // source used. A null node yields an empty map, so every capability reads as not reported.
        var permissions = row.Node?.Permissions.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.Ordinal) ?? new Dictionary<string, bool>(StringComparer.Ordinal);
        var rows = new List<Element>();
        foreach (var capability in advertised)
        {
            // There are three states: a missing key means not reported, false means turned off,
            // and true means allowed. In the example, screen is not reported, camera is turned
            // off, and clipboard is allowed. Only the allowed state gets the success brush.
            var reported = permissions.TryGetValue(capability, out var allowed);
            var state = reported ? allowed ? SystemsText.S("Capability_Allowed") : SystemsText.S("Capability_TurnedOff") : SystemsText.S("Capability_NotReported");
            rows.Add(Factories.Grid(
                new[] { GridSize.Auto, GridSize.Star(1), GridSize.Auto },
                new GridSize[] { GridSize.Auto },
                Glyph(CapabilityGlyph(capability), 16).VAlign(VerticalAlignment.Center).Margin(0, 0, GroupHeadingTopMargin, 0).Grid(column: 0),
                Factories.TextBlock(CapabilityLabel(capability))
                    .TextWrapping(TextWrapping.WrapWholeWords)
                    .ToolTip(capability)
                    .VAlign(VerticalAlignment.Center)
                    .Grid(column: 1),
                Factories.TextBlock(state)
                    .FontSize(GroupHeadingTopMargin)
                    .TextWrapping(TextWrapping.WrapWholeWords)
                    .MaxWidth(120)
                    .Foreground(Theme.Ref(reported && allowed ? "SystemFillColorSuccessBrush" : "TextFillColorSecondaryBrush"))
                    .VAlign(VerticalAlignment.Center)
                    .Margin(GroupHeadingTopMargin, 0, 0, 0)
                    .Grid(column: 2))
                .Padding(0, 10)
                .AutomationName(CapabilityLabel(capability) + ": " + state)
                .WithKey(capability));
        }
        // The caution note appears only when the node awaits approval and declared something
        // pending. Pending capabilities are listed by label; if only commands are pending, the
        // generic awaiting-approval text is used instead.
        if (row.Node is
            {
                ApprovalState: GatewayNodeApprovalState.Pending or GatewayNodeApprovalState.PendingAcrossPairedDevices
            } node)
            if (node.PendingDeclaredCapabilities.Count > 0 || node.PendingDeclaredCommands.Count > 0)
                rows.Add(Factories.TextBlock(node.PendingDeclaredCapabilities.Count > 0
                    ? SystemsText.F(
                        "Capability_PendingDeclared",
                        string.Join(", ", node.PendingDeclaredCapabilities.Select(CapabilityLabel)))
                    : SystemsText.S("AwaitingApproval"))
                    .FontSize(GroupHeadingTopMargin)
                    .TextWrapping(TextWrapping.WrapWholeWords)
                    .Foreground(Theme.Ref("SystemFillColorCautionBrush"))
                    .AutomationId("SystemsPendingDeclarations")
                    .WithKey("pending"));
        // Falls back to a single note when nothing was advertised and no pending note was added.
        if (rows.Count == 0)
            rows.Add(Note(SystemsText.S("Capability_NotReported")));
        // The manage-permissions link appears only for this device; other rows pass a null action
        // to Section.
        var action = row.IsThisDevice
            ? Factories.HyperlinkButton(
                SystemsText.S("ManagePermissions"),
                onClick: () => actions.Navigate("permissions"))
            .AutomationName(SystemsText.S("ManagePermissions"))
            .AutomationId("SystemsManagePermissions")
            : null;
        return Section(SystemsText.S("Capabilities_Title"), Factories.VStack(0, [.. rows]), action, "SystemsCapabilities");
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and aliases share one label. Anything else, including
    /// differently cased names, goes through HumanizeCapability.
    /// </summary>
    private static string CapabilityLabel(string capability) => capability switch
    {
        "system" => SystemsText.S("Capability_System"),
        "exec" or "shell" => SystemsText.S("Capability_Shell"),
        "screen" => SystemsText.S("Capability_Screen"),
        "camera" => SystemsText.S("Capability_Camera"),
        "browser" => SystemsText.S("Capability_Browser"),
        "files" => SystemsText.S("Capability_Files"),
        "canvas" => SystemsText.S("Capability_Canvas"),
        "clipboard" => SystemsText.S("Capability_Clipboard"),
        "notifications" => SystemsText.S("Capability_Notifications"),
        "audio" or "microphone" => SystemsText.S("Capability_Audio"),
        _ => HumanizeCapability(capability)
    };

    /// <summary>
    /// Hyphens and underscores become spaces, and splitting on whitespace with empty entries
    /// removed collapses runs. Only the first character is uppercased. Example: "screen_record--v2"
    /// becomes "Screen record v2". Input made only of separators returns "".
    /// </summary>
    private static string HumanizeCapability(string capability)
    {
        var text = string.Join(
            " ",
            capability.Replace('-', ' ').Replace('_', ' ').Split(
                (char[]?)null,
                StringSplitOptions.RemoveEmptyEntries));
        return text.Length == 0 ? text : char.ToUpper(text[0]) + text[1..];
    }

    private static Element DiagnosticDeclarations(SystemRow row)
    {
        var rows = new List<Element>();
        // The node's Commands takes precedence. The environment's InvocableCommands is used only
        // when that is null, for example when there is no node.
        var declared = (row.Node?.Commands ?? row.Environment?.InvocableCommands.ToList() ?? [])
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var pending = new HashSet<string>(StringComparer.Ordinal);
        if (row.Node?.ApprovalState is
            GatewayNodeApprovalState.Pending or GatewayNodeApprovalState.PendingAcrossPairedDevices)
        {
            // Only pending commands not already declared are added, at the end, and only those are
            // marked as awaiting approval. Example: declared [a,b] and pending [b,c] gives a, b,
            // c, with c marked.
            pending.UnionWith(row.Node.PendingDeclaredCommands.Except(declared, StringComparer.Ordinal));
            declared.AddRange(pending);
        }
        if (declared.Count > 0)
        {
            // Unlike the ordinal declared and pending sets, disabled matching ignores case, so a
            // disabled "Run" also marks "run". For a pending command the awaiting text wins over
            // the disabled suffix, but the tertiary brush still applies if it is disabled.
            var disabled = new HashSet<string>(row.Node?.DisabledCommands ?? [], StringComparer.OrdinalIgnoreCase);
            // The count in the header includes pending commands appended above.
            rows.Add(Factories.Expander(
                    string.Format(LocalizationHelper.GetString("NodesPage_Commands_Header"), declared.Count),
                    Factories.VStack(2, [.. declared.Select(command => Factories.TextBlock(
                            pending.Contains(command) ? $"{command} · {SystemsText.S("AwaitingApproval")}" :
                            disabled.Contains(command) ? command + LocalizationHelper.GetString("NodesPage_Command_DisabledSuffix") : command)
                        .FontFamily("Consolas")
                        .FontSize(GroupHeadingTopMargin)
                        .IsTextSelectionEnabled(true)
                        .Foreground(Theme.Ref(disabled.Contains(command) ? "TextFillColorTertiaryBrush" : "TextFillColorSecondaryBrush"))
                        .WithKey(command))]),
                    false)
                .HAlign(HorizontalAlignment.Stretch)
                .AutomationId("SystemsCommands")
                .WithKey("commands"));
        }

        // The PATH expander is added only for non-blank text. Its label is stripped of trailing
        // colons and spaces.
        if (!string.IsNullOrWhiteSpace(row.Node?.PathEnv))
        {
            rows.Add(Factories.Expander(
                    LocalizationHelper.GetString("NodesPage_Label_PathEnv").TrimEnd(':', ' '),
                    Factories.TextBlock(row.Node.PathEnv)
                        .FontFamily("Consolas")
                        .FontSize(GroupHeadingTopMargin)
                        .TextWrapping(TextWrapping.Wrap)
                        .IsTextSelectionEnabled(true),
                    false)
                .HAlign(HorizontalAlignment.Stretch)
                .AutomationId("SystemsPathEnv")
                .WithKey("path"));
        }
        // With no commands and no PATH this returns an empty stack.
        return Factories.VStack(10, [.. rows]);
    }

    /// <summary>
    /// Unlike CapabilityLabel, this trims and lowercases first and accepts more aliases, so "Camera
    /// " still gets the camera glyph. Unknown names get the final default glyph.
    /// </summary>
    private static string CapabilityGlyph(string capability) => capability.Trim().ToLowerInvariant() switch
    {
        "system" or "exec" or "shell" => "\uE756",
        "browser" or "web" => "\uE774",
        "canvas" or "a2ui" => "\uE790",
        "screen" or "desktop" => "\uE7F4",
        "camera" => "\uE722",
        "file" or "files" or "fs" => "\uE8B7",
        "location" => "\uE81D",
        "notify" or "notifications" => "\uEA8F",
        "talk" or "voice" or "audio" or "microphone" => "\uE720",
        "clipboard" => "\uE77F",
        _ => "\uE945"
    };

}
