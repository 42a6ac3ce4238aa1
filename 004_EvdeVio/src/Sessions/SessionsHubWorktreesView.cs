/*
 * Renders the worktrees tab of the sessions hub from the view context's state and sends button
 * clicks back to the controller. Render stacks an admin notice, a toolbar and a body in a
 * three-row grid. Body chooses a disconnected, unsupported, failed, loading or empty placeholder,
 * or else splits the records into active and removed groups. Each row is an expander whose details
 * hold the lifecycle action and a table of facts. Mutating buttons are recomputed on every render
 * from the manage permission, BusyId and IsCleaning, and the open expander comes from DetailsId.
 */
using System;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using SelvaVia.Shared.Sessions;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using static Microsoft.UI.Reactor.Factories;
using static EvdeVio.Sessions.SessionsHubView;
using static EvdeVio.Sessions.SessionsHubPresentation;

namespace EvdeVio.Sessions;

internal static class SessionsHubWorktreesView
{
    /// <summary>
    /// ShieldGlyph marks admin-only actions and the admin notice; BranchGlyph is the empty-state
    /// icon.
    /// </summary>
    private const string ShieldGlyph = "\uEA18", BranchGlyph = "\uE943";
    private static string T(string key) => SessionsHubPresentation.T(key);
    private static string F(string key, params object[] args) => SessionsHubPresentation.F(key, args);

    public static Element Render(SessionsHubViewContext context)
    {
        var state = context.State;
        var controller = context.Controller;
        var worktrees = state.Worktrees;
        bool isAdmin = state.Permissions.CanManageWorktrees;
        // Every mutating button requires idle, so no new operation can be started from this view
        // while a row operation or a cleanup is running.
        bool idle = worktrees.BusyId is null && !worktrees.IsCleaning;
        // Admins get a null tooltip here, so AdminButton builds its default one; the clean button
        // then falls back to its own explanatory tip.
        string? authority = isAdmin ? null : T("AdminRequiredTip");
        // Cleaning also requires a Loaded list, so it stays disabled while the list is loading,
        // has failed or is unsupported; the ring shows only during cleanup.
        var toolbar = HStack(8.0, AdminButton(T("NewWorktree"), "\uE710", () => controller.CreateWorktreeAsync(), state.IsConnected && isAdmin && idle, "SessionsHubNewWorktree", authority, accent: true), AdminButton(worktrees.IsCleaning ? T("Cleaning") : T("CleanNow"), "\uE74D", () => controller.CleanWorktreesAsync(), state.IsConnected && isAdmin && idle && worktrees.Load == SessionsHubLoad.Loaded, "SessionsHubCleanWorktrees", authority ?? T("CleanNowTip")), When(worktrees.IsCleaning, () => ProgressRing().IsActive().Size(16.0, 16.0).VAlign(VerticalAlignment.Center).AutomationName(T("Cleaning"))));
        // The notice appears only to a connected non-admin whose server supports worktrees. IsOpen
        // is forced true on each render and closing is disabled, so it cannot be dismissed.
        Element adminMessage = !state.IsConnected || isAdmin || worktrees.Load == SessionsHubLoad.Unsupported ? Empty() : (InfoBar(T("AdminRequiredTitle"), T("AdminRequiredBody")) with { IsOpen = true }).Severity(Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational).IsClosable(false).IconSource(FontIcon(ShieldGlyph)).Margin(0, 0, 0, 8).AutomationId("SessionsHubWorktreesAdminRequired");
        // The star third row gives the body all remaining height, and the keys let reconciliation
        // match the three children by name rather than position.
        return Grid([GridSize.Star(1.0)], [GridSize.Auto, GridSize.Auto, GridSize.Star(1.0)], adminMessage.WithKey("admin").Grid(0, 0), toolbar.WithKey("toolbar").Grid(1, 0).Margin(0.0, 0.0, 0.0, 10.0).AutomationId("SessionsHubWorktreeCommands"), Body(context).WithKey("body").Grid(2, 0));
    }
    /// <summary>
    /// The trailing shield glyph is always added, so every button built here is visibly
    /// admin-gated; without a tooltip it reads "label (AdminOnly)".
    /// </summary>
    private static Element AdminButton(string label, string glyph, Action onClick, bool enabled, string automationId, string? tooltip, bool accent = false)
    {
        var content = HStack(8.0, Glyph(glyph).VAlign(VerticalAlignment.Center), TextBlock(label).VAlign(VerticalAlignment.Center), Glyph(ShieldGlyph, 12.0, Theme.SecondaryText).VAlign(VerticalAlignment.Center));
        ButtonElement button = Button(content, onClick).AutomationName(label);
        if (accent) button = button.AccentButton();
        return button.IsEnabled(enabled).HelpText(T("AdminOnly")).ToolTip(tooltip ?? label + " (" + T("AdminOnly") + ")").AutomationId(automationId);
    }
    private static Element Body(SessionsHubViewContext context)
    {
        var state = context.State;
        var controller = context.Controller;
        var worktrees = state.Worktrees;
        // A lost connection outranks any load state.
        if (!state.IsConnected) return EmptyState("\uE8DA", T("DisconnectedTitle"), T("WorktreesDisconnected"), null, "SessionsHubWorktreesDisconnected");
        switch (worktrees.Load)
        {
            case SessionsHubLoad.Unsupported: return EmptyState("\uE7BA", T("WorktreesUnsupportedTitle"), T("WorktreesUnsupported"), null, "SessionsHubWorktreesUnsupported");
            // The failure placeholder appears only if no rows were ever loaded; with earlier rows
            // it falls through and keeps the stale list visible. A null Error is shown as an empty
            // message.
            case SessionsHubLoad.Failed when worktrees.Rows is not { Count: > 0 }: return EmptyState("\uEA39", T("WorktreesFailed"), worktrees.Error ?? "", Button(T("Retry"), () => controller.LoadWorktreesAsync()).AutomationName(T("Retry")).AutomationId("SessionsHubWorktreesRetry"), "SessionsHubWorktreesFailed");
            // The when guard covers both Idle and Loading, so the spinner appears only before the
            // first rows arrive; a reload keeps the current list on screen.
            case SessionsHubLoad.Idle or SessionsHubLoad.Loading when worktrees.Rows is null:
                return HStack(12, ProgressRing().IsActive().Size(20, 20), TextBlock(T("WorktreesLoading")).VAlign(VerticalAlignment.Center)).HAlign(HorizontalAlignment.Center).Margin(0, 48).AutomationId("SessionsHubWorktreesLoading");
        }
        // A null Rows that reaches this point is treated as empty, which produces the empty state.
        var rows = worktrees.Rows ?? [];
        if (rows.Count == 0) return EmptyState(BranchGlyph, T("WorktreesEmptyTitle"), T("WorktreesEmptyBody"), null, "SessionsHubWorktreesEmpty", "green");
        // Session titles are looked up by owner key; a missing key yields null and leaves
        // WorktreeOwner to decide what to show.
        var titles = SessionsHubPresentation.Titles(state.Rows);
        // Where keeps the input order within each group, and active records are always listed
        // before removed ones.
        var active = rows.Where(record => !record.IsRemoved).ToArray();
        var removed = rows.Where(record => record.IsRemoved).ToArray();
        var groups = new System.Collections.Generic.List<Element>();
        if (active.Length > 0) groups.Add(WorktreeGroup(context, T("WorktreesActiveGroup"), active, key => titles.TryGetValue(key, out var title) ? title : null));
        if (removed.Length > 0) groups.Add(WorktreeGroup(context, T("WorktreesRemovedGroup"), removed, key => titles.TryGetValue(key, out var title) ? title : null));
        return VStack(18.0, [.. groups]).WithMotion(context.ReducedMotion).Padding(0.0, 0.0, 12.0, 8.0).AutomationId("SessionsHubWorktreeList");
    }
    private static Element WorktreeGroup(SessionsHubViewContext context, string title, System.Collections.Generic.IReadOnlyList<WorktreeRecord> rows, System.Func<string, string?> sessionTitle)
    {
        // Keying each row by record.Id makes reconciliation follow the record, not its position,
        // when the list changes.
        return VStack(10.0, SectionTitle(title, rows.Count, countColor: "blue"), VStack(8.0, rows.Select(record => Row(context, record, sessionTitle).WithKey(record.Id)).ToArray()));
    }
    private static Element Row(SessionsHubViewContext context, WorktreeRecord record, System.Func<string, string?> sessionTitle)
    {
        var state = context.State;
        var controller = context.Controller;
        bool isAdmin = state.Permissions.CanManageWorktrees;
        // busy marks the row whose operation is running; its lifecycle button is replaced by a
        // progress ring in the details.
        bool busy = state.Worktrees.BusyId == record.Id;
        bool idle = state.Worktrees.BusyId is null && !state.Worktrees.IsCleaning;
        // A blank RepoRoot is shown as NotAvailable and is never passed to RepoName.
        string owner = SessionsHubPresentation.WorktreeOwner(record, sessionTitle), relative = SessionsHubPresentation.RelativeTime(record.LastActiveAt, context.NowUtc), repo = string.IsNullOrWhiteSpace(record.RepoRoot) ? T("NotAvailable") : SelvaVia.Shared.Sessions.WorktreesProjection.RepoName(record.RepoRoot), status = record.IsRemoved ? T("WorktreeRestorable") : T("WorktreeActive");
        var summaryActions = new System.Collections.Generic.List<Element> { TextBlock(relative).FontSize(12).Foreground(Theme.SecondaryText).VAlign(VerticalAlignment.Center).Margin(8, 0) };
        // The open-in-chat button is added only for session-owned worktrees that have an OwnerId.
        if (record.OwnerKind is "session" && record.OwnerId is { } ownerKey) summaryActions.Add(IconButton("\uE8BD", F("WorktreeOpenOwner", owner), () => controller.OpenInChat(ownerKey), enabled: true, "SessionsHubWorktreeOwner:" + record.Id));
        Element summary = Grid([GridSize.Auto, GridSize.Star(1.0), GridSize.Auto], [GridSize.Auto], IconTile("\uE943", record.IsRemoved ? "yellow" : "green", 36).Grid(0, 0), VStack(3.0, HStack(8.0, TextBlock(record.Name).FontWeight(FontWeights.SemiBold).TextTrimming(TextTrimming.CharacterEllipsis), TextBlock(record.Branch).FontFamily("Cascadia Mono, Consolas").FontSize(12).Foreground(Theme.SecondaryText).TextTrimming(TextTrimming.CharacterEllipsis)), TextBlock(owner + " · " + repo).FontSize(12).Foreground(Theme.SecondaryText).TextTrimming(TextTrimming.CharacterEllipsis)).VAlign(VerticalAlignment.Center).Margin(12.0, 0.0, 8.0, 0.0).Grid(0, 1), HStack(2.0, [.. summaryActions]).VAlign(VerticalAlignment.Center).Grid(0, 2));
        Element details = WorktreeDetails(context, record, owner, isAdmin, idle, busy);
        bool isOpen = state.Worktrees.DetailsId == record.Id;
        // Opening stores this id in DetailsId, so at most one row is expanded. Closing clears
        // DetailsId only if the live controller state still holds this id, so a collapse event
        // from a row that was replaced by another row does not clear the newer selection.
        return (Expander("", details, isOpen, value => { if (value) controller.SetWorktreeDetails(record.Id); else if (controller.State.Worktrees.DetailsId == record.Id) controller.SetWorktreeDetails(null); }) with { HeaderContent = summary })
            .Background(Theme.Ref("CardBackgroundFillColorSecondaryBrush"))
            .WithBorder(Theme.CardStroke, 1)
            .CornerRadius(8)
            .HAlign(HorizontalAlignment.Stretch)
            .HorizontalContentAlignment(HorizontalAlignment.Stretch)
            .AutomationName(F("WorktreeRowName", record.Name, record.Branch, owner, status))
            .AutomationId("SessionsHubWorktree:" + record.Id);
    }
    private static Element WorktreeDetails(SessionsHubViewContext context, WorktreeRecord record, string owner, bool admin, bool idle, bool busy)
    {
        var controller = context.Controller;
        // Path is preferred over RepoRoot. When both are blank the copy button is disabled, which
        // is what keeps the null-forgiving operator in its lambda from being reached.
        string? copyPath = NonBlank(record.Path) ?? NonBlank(record.RepoRoot);
        Element lifecycle = record.IsRemoved
            ? AdminButton(T("Restore"), "\uE777", () => controller.RestoreWorktreeAsync(record), admin && idle, "SessionsHubWorktreeRestore:" + record.Id, admin ? null : T("AdminRequiredTip"))
            : AdminButton(T("Remove"), "\uE74D", () => controller.RemoveWorktreeAsync(record), admin && idle, "SessionsHubWorktreeRemove:" + record.Id, admin ? null : T("AdminRequiredTip"));
        // The empty star column pushes the lifecycle button or busy ring to the right edge.
        Element actions = Grid([GridSize.Auto, GridSize.Star(1.0), GridSize.Auto], [GridSize.Auto], CommandButton("\uE8C8", LocalizationHelper.GetString("WorkspacePage_CopyPath"), () => CopyPath(copyPath!), copyPath is { }, "SessionsHubWorktreeCopy:" + record.Id).Grid(0, 0), Border(Empty()).Grid(0, 1), (busy ? (Element)ProgressRing().IsActive().Size(16, 16) : lifecycle).Grid(0, 2));
        // Each fact is a (label, value) pair. For the branch fact, a blank branch shows
        // NotAvailable; a branch "feature" with BaseRef "main" is formatted through
        // WorktreeBranchFrom; otherwise the branch appears alone.
        var facts = new[]
        {
            (T("FactPath"), NonBlank(record.Path) ?? NonBlank(record.RepoRoot) ?? T("NotAvailable")),
            (T("WorktreeColRepo"), NonBlank(record.RepoRoot) ?? T("NotAvailable")),
            (T("WorktreeBranch"), NonBlank(record.Branch) is not { } branch ? T("NotAvailable") : NonBlank(record.BaseRef) is { } @base ? F("WorktreeBranchFrom", branch, @base) : branch),
            (T("WorktreeColOwner"), owner),
            (T("FactCreated"), SessionsHubPresentation.RelativeTime(record.CreatedAt, context.NowUtc)),
            (T("WorktreeColActive"), SessionsHubPresentation.RelativeTime(record.LastActiveAt, context.NowUtc))
        };
        var factRows = new System.Collections.Generic.List<Element>();
        // Fact i goes into grid row i, with the label in column 0 and the value in column 1. The
        // row definitions are made as one Auto per fact, so adding a fact needs no other change.
        for (int i = 0; i < facts.Length; i++)
        {
            factRows.Add(TextBlock(facts[i].Item1).FontSize(12).Foreground(Theme.SecondaryText).Margin(0, 0, 12, 6).Grid(i, 0));
            factRows.Add(TextBlock(facts[i].Item2).FontSize(12).TextWrapping(TextWrapping.Wrap).IsTextSelectionEnabled(true).Margin(0, 0, 0, 6).Grid(i, 1));
        }
        // Non-admins also see the admin-required explanation between the divider and the facts.
        return VStack(10.0, actions, Border(Empty()).Height(1).Background(Theme.Ref("DividerStrokeColorDefaultBrush")), admin ? Empty() : TextBlock(T("AdminRequiredBody")).FontSize(12).Foreground(Theme.SecondaryText).TextWrapping(TextWrapping.Wrap), Grid([GridSize.Auto, GridSize.Star(1.0)], facts.Select(_ => GridSize.Auto).ToArray(), [.. factRows]))
            .Padding(4.0, 4.0, 4.0, 8.0);
    }
    /// <summary>
    /// Puts the path on the system clipboard as plain text through a WinRT DataPackage.
    /// </summary>
    private static void CopyPath(string path)
    {
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(path);
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
    }
    /// <summary>
    /// Turns null, empty and whitespace-only strings into null so that ?? chains fall through to
    /// the next candidate.
    /// </summary>
    private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
