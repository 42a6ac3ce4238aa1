/*
 * Builds the context menu for one session row as an array of menu item data. The array starts with
 * a fixed head (Open in chat, Open dashboard, separator). Next come the entries
 * WorkspaceSessionMenu.Build derives from the row's state, with a "Move to group" submenu inserted
 * at the first separator Build yields and a Checkpoints item placed directly after Compact. Render
 * turns each entry into an item, recursing into submenus, and enables it from the entry's own
 * flag, per-action permissions, the busy flag and whether rows may be mutated. GroupItems lists
 * the known groups as radio items. WithRosterHelp adds the "roster not current" description to
 * items disabled for that reason.
 */
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Windows;
using static EvdeVio.Sessions.SessionsHubView;

namespace EvdeVio.Sessions;

/// Shared per-session menu. `internal` (not private): the expanded Sessions card's
/// ⋯ menu in SessionsHubView reuses it verbatim rather than carrying a copy.
internal static class SessionsHubMenus
{
    public static MenuFlyoutItemBase[] SessionMenu(
        SessionsHubViewContext context,
        SessionInfo row,
        string title)
    {
        SessionsHubController controller = context.Controller;
        SessionsHubState state = context.State;
        SessionsHubPermissions permissions = state.Permissions;
        // The fourth value is true only when the row has a non-blank SessionId, and the last
        // reflects the live connection; Build decides from these which entries appear and which
        // are enabled.
        WorkspaceSessionMenuState menuState = new(
            row.Pinned,
            row.Unread,
            row.Archived,
            !string.IsNullOrWhiteSpace(row.SessionId),
            controller.MainState(row),
            state.IsConnected);
        // Open in chat is disabled for rows whose Kind is "global".
        var items = new List<MenuFlyoutItemBase>
        {
            Item(T("OpenInChat"), "\uE8BD", () => controller.OpenInChat(row.Key), row.Kind != "global"),
            // Opens the Usage dashboard focused on this session: admins of
            // a gateway with operator.read open per-session detail, everyone else the
            // session summary. Not gated on the Sessions write permission — read-only.
            Item(LocalizationHelper.GetString("SessionsPage_OpenDashboard.Text"), "\uF246",
                () => controller.OpenSessionDashboard(row.Key), true),
            Factories.MenuSeparator(),
        };
        // Makes the organization block appear exactly once, wrapped in separators at the first
        // separator from Build. For example, entries A, sep, B, sep, C become A, sep, Move to
        // group, sep, B, sep, C.
        bool organizationAdded = false;
        foreach (WorkspaceSessionMenuEntry entry in WorkspaceSessionMenu.Build(menuState))
        {
            if (entry.Kind == WorkspaceSessionMenuEntryKind.Separator)
            {
                items.Add(Factories.MenuSeparator());
                if (!organizationAdded)
                {
                    items.AddRange(Organization(context, row, title));
                    items.Add(Factories.MenuSeparator());
                    organizationAdded = true;
                }
                continue;
            }
            items.Add(Render(context, entry, row, title));
            // Checkpoints depends only on the connection, not on any permission or the busy flag.
            if (entry.Action == WorkspaceSessionMenuAction.Compact)
            {
                items.Add(Item(T("Checkpoints"), "\uE81C",
                    () => controller.ShowCheckpointsAsync(row, title),
                    state.IsConnected));
            }
        }

        return items.ToArray();
    }

    private static MenuFlyoutItemBase Render(
        SessionsHubViewContext context,
        WorkspaceSessionMenuEntry entry,
        SessionInfo row,
        string title)
    {
        SessionsHubController controller = context.Controller;
        SessionsHubPermissions permissions = context.State.Permissions;
        string text = WorkspaceWindow.Text(entry.LabelKey);
        if (entry.Kind == WorkspaceSessionMenuEntryKind.SubMenu)
        {
            // Children are rendered with the same context and row, so nested entries get the same
            // permission and busy checks. A null Children list yields an empty submenu.
            return Factories.MenuSubItem(
                text,
                (entry.Children ?? Array.Empty<WorkspaceSessionMenuEntry>())
                    .Select(child => Render(context, child, row, title))
                    .ToArray()) with { IconElement = Factories.FontIcon("\uE8C8") };
        }

        // Items flagged here are also disabled whenever the roster cannot be mutated;
        // ToggleArchive, Fork, Delete and ExportTranscript skip that check.
        bool mutation = entry.Action is not (
            WorkspaceSessionMenuAction.ToggleArchive
            or WorkspaceSessionMenuAction.Fork
            or WorkspaceSessionMenuAction.Delete
            or WorkspaceSessionMenuAction.ExportTranscript);
        // A false entry.IsEnabled short-circuits every permission check. The copy actions and
        // export need no permission, Reset and Compact need admin, Delete is decided per row, and
        // everything else needs write access.
        bool rightAvailable = entry.IsEnabled && entry.Action switch
        {
            WorkspaceSessionMenuAction.CopyKey or WorkspaceSessionMenuAction.CopySessionId or
                WorkspaceSessionMenuAction.CopyMarkdown or WorkspaceSessionMenuAction.ExportTranscript => true,
            WorkspaceSessionMenuAction.Reset or WorkspaceSessionMenuAction.Compact => permissions.IsAdmin,
            WorkspaceSessionMenuAction.Delete => permissions.CanDelete(row),
            _ => permissions.CanWrite,
        };
        // Example: Pin for a writer while the roster is not current gives rightAvailable true and
        // mutation true, but CanMutateRows is false, so the item is disabled and WithRosterHelp
        // attaches the explanation.
        bool enabled = rightAvailable && !context.State.IsBusy && (!mutation || context.State.CanMutateRows);
        // Archive versus unarchive is chosen from row.Archived when the menu is built, not when
        // the item is clicked.
        Action action = entry.Action switch
        {
            WorkspaceSessionMenuAction.ToggleArchive => row.Archived
                ? () => controller.UnarchiveAsync(row, title)
                : () => controller.ArchiveAsync(row, title),
            WorkspaceSessionMenuAction.Delete => () => controller.DeleteAsync(row, title),
            _ => () => controller.RunSharedActionAsync(entry.Action, row, title),
        };
        return WithRosterHelp(Item(text, Glyph(entry.Icon), action, enabled), context.State, mutation);
    }

    /// <summary>
    /// Icons without a mapping produce a null glyph, so the item is drawn without an icon.
    /// </summary>
    private static string? Glyph(WorkspaceSessionMenuIcon icon) => icon switch
    {
        WorkspaceSessionMenuIcon.Pin => "\uE718",
        WorkspaceSessionMenuIcon.Unpin => "\uE77A",
        WorkspaceSessionMenuIcon.Rename => "\uE8AC",
        WorkspaceSessionMenuIcon.MarkUnread => "\uE715",
        WorkspaceSessionMenuIcon.MarkRead => "\uE8C3",
        WorkspaceSessionMenuIcon.Archive => "\uE7B8",
        WorkspaceSessionMenuIcon.Unarchive => "\uE777",
        WorkspaceSessionMenuIcon.Fork => "\uE8AB",
        WorkspaceSessionMenuIcon.Copy => "\uE8C8",
        WorkspaceSessionMenuIcon.Reset => "\uE72C",
        WorkspaceSessionMenuIcon.Compact => "\uE74C",
        WorkspaceSessionMenuIcon.Export => "\uEDE1",
        WorkspaceSessionMenuIcon.Delete => "\uE74D",
        _ => null,
    };

    /// <summary>
    /// Yields a single submenu; its items come from GroupItems, which SessionsHubView can also call
    /// directly.
    /// </summary>
    private static IEnumerable<MenuFlyoutItemBase> Organization(
        SessionsHubViewContext context,
        SessionInfo row,
        string title)
    {
        // ⋯ Move to group: radio of the roster's known groups plus
        // "Remove from group", same control the session-tile context menu uses.
        yield return Factories.MenuSubItem(T("MoveToGroup"), GroupItems(context, row)) with
        {
            IconElement = Factories.FontIcon("\uE8DA"),
        };
    }

    // Stable group menu: known roster groups + "Remove from group".
    private static MenuFlyoutItemBase Radio(
        string text,
        string group,
        bool isChecked,
        Action onClick,
        bool enabled,
        string? disabledReason = null)
    {
        // A disabled group appears as a plain disabled item with a no-op action and shows a check
        // glyph when it is the row's current group, so the current choice stays visible.
        if (!enabled)
        {
            return WithRosterHelp(Item(text, isChecked ? "\uE73E" : null, () => { }, false), disabledReason);
        }

        return new RadioMenuFlyoutItemData(text, group, isChecked, onClick);
    }

    public static MenuFlyoutItemBase[] GroupItems(SessionsHubViewContext context, SessionInfo row)
    {
        SessionsHubController controller = context.Controller;
        SessionsHubState state = context.State;
        // The reason is set only when the roster is not current, so a user lacking write
        // permission sees disabled items with no description.
        bool enabled = state.Permissions.CanWrite && state.CanMutateRows;
        string? reason = state.CanMutateRows ? null : T("RosterNotCurrent");
        var items = new List<MenuFlyoutItemBase>();
        // Each group becomes a radio item in the "session-group" set, checked when it equals the
        // row's Category.
        foreach (string group in controller.KnownGroups())
        {
            string capture = group;
            items.Add(Radio(capture, "session-group", row.Category == capture,
                () => _ = controller.MoveToGroupAsync(row, capture), enabled, reason));
        }

        // The separator is added only when at least one group was listed.
        if (items.Count > 0)
        {
            items.Add(Factories.MenuSeparator());
        }

        // Remove is offered only for rows already in a group. With no known groups and no
        // Category, the submenu is empty.
        if (row.Category != null)
        {
            items.Add(WithRosterHelp(Item(T("RemoveFromGroup"), null,
                () => _ = controller.MoveToGroupAsync(row, null), enabled), reason));
        }

        return items.ToArray();
    }

    /// <summary>
    /// Adds the description only to mutation items disabled because the roster is not current;
    /// other items pass through unchanged.
    /// </summary>
    private static MenuFlyoutItemBase WithRosterHelp(
        MenuFlyoutItemBase item,
        SessionsHubState state,
        bool mutation)
        => mutation && !state.CanMutateRows ? WithRosterHelp(item, T("RosterNotCurrent")) : item;

    /// <summary>
    /// Only MenuFlyoutItemData gains a Description; other item kinds and a null reason return the
    /// item unchanged.
    /// </summary>
    private static MenuFlyoutItemBase WithRosterHelp(MenuFlyoutItemBase item, string? reason)
        => reason is not null && item is MenuFlyoutItemData data ? data with { Description = reason } : item;

        internal static string T(string key) => SessionsHubPresentation.T(key);
}
