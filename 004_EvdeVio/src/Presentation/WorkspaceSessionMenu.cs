using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;

namespace EvdeVio.Presentation;

/// <summary>What the shared session menu needs to know about one session.</summary>
internal sealed record WorkspaceSessionMenuState(
    bool IsPinned,
    bool IsUnread,
    bool IsArchived,
    bool HasSessionId,
    SessionMainState MainState,
    bool IsConnected);

internal sealed record WorkspaceSessionMenuEntry(
    WorkspaceSessionMenuEntryKind Kind,
    WorkspaceSessionMenuAction Action = default,
    string LabelKey = "",
    WorkspaceSessionMenuIcon Icon = WorkspaceSessionMenuIcon.None,
    bool IsEnabled = true,
    IReadOnlyList<WorkspaceSessionMenuEntry>? Children = null);

/// <summary>
/// The per-session menu every session surface shows, and the patches its toggles send. Label keys
/// are resource keys read through <c>WorkspaceWindow.Text</c>.
/// </summary>
internal static class WorkspaceSessionMenu
{
    private static readonly WorkspaceSessionMenuEntry Separator = new(WorkspaceSessionMenuEntryKind.Separator);

    public static IReadOnlyList<WorkspaceSessionMenuEntry> Build(WorkspaceSessionMenuState state)
    {
        var live = state.IsConnected;
        var notMain = CanArchiveOrDelete(state.MainState);
        return
        [
            Item(WorkspaceSessionMenuAction.TogglePin, state.IsPinned ? "SessionMenu_Unpin" : "SessionMenu_Pin",
                state.IsPinned ? WorkspaceSessionMenuIcon.Unpin : WorkspaceSessionMenuIcon.Pin, live),
            Item(WorkspaceSessionMenuAction.Rename, "SessionMenu_Rename", WorkspaceSessionMenuIcon.Rename, live),
            Item(WorkspaceSessionMenuAction.ToggleUnread, state.IsUnread ? "SessionMenu_MarkRead" : "SessionMenu_MarkUnread",
                state.IsUnread ? WorkspaceSessionMenuIcon.MarkRead : WorkspaceSessionMenuIcon.MarkUnread, live),
            Separator,
            Item(WorkspaceSessionMenuAction.ToggleArchive, state.IsArchived ? "SessionMenu_Unarchive" : "SessionMenu_Archive",
                state.IsArchived ? WorkspaceSessionMenuIcon.Unarchive : WorkspaceSessionMenuIcon.Archive, live && notMain),
            Item(WorkspaceSessionMenuAction.Fork, "SessionMenu_Fork", WorkspaceSessionMenuIcon.Fork, live),
            new(WorkspaceSessionMenuEntryKind.SubMenu, LabelKey: "SessionMenu_Copy", Icon: WorkspaceSessionMenuIcon.Copy,
                Children:
                [
                    Item(WorkspaceSessionMenuAction.CopyKey, "SessionMenu_CopyKey", WorkspaceSessionMenuIcon.None, true),
                    Item(WorkspaceSessionMenuAction.CopySessionId, "SessionMenu_CopySessionId", WorkspaceSessionMenuIcon.None, state.HasSessionId),
                    Item(WorkspaceSessionMenuAction.CopyMarkdown, "SessionMenu_CopyMarkdown", WorkspaceSessionMenuIcon.None, true),
                ]),
            Separator,
            Item(WorkspaceSessionMenuAction.Reset, "SessionMenu_Reset", WorkspaceSessionMenuIcon.Reset, live),
            Item(WorkspaceSessionMenuAction.Compact, "SessionMenu_Compact", WorkspaceSessionMenuIcon.Compact, live),
            Item(WorkspaceSessionMenuAction.ExportTranscript, "SessionMenu_ExportTranscript", WorkspaceSessionMenuIcon.Export, live),
            Separator,
            Item(WorkspaceSessionMenuAction.Delete, "SessionMenu_Delete", WorkspaceSessionMenuIcon.Delete, live && notMain),
        ];
    }

    /// <summary>The main session is never archived or deleted.</summary>
    public static bool CanArchiveOrDelete(SessionMainState mainState) => mainState == SessionMainState.No;

    /// <summary>A blank name clears the label.</summary>
    public static SessionPatch RenamePatch(string name)
        => new() { Label = string.IsNullOrWhiteSpace(name) ? SessionPatch.Clear : name.Trim() };

    public static SessionPatch ArchivePatch(bool archived, string? expectedSessionId)
        => new() { Archived = archived, ExpectedSessionId = expectedSessionId };

    private static WorkspaceSessionMenuEntry Item(WorkspaceSessionMenuAction action, string labelKey,
        WorkspaceSessionMenuIcon icon, bool enabled)
        => new(WorkspaceSessionMenuEntryKind.Item, action, labelKey, icon, enabled);
}
