/*
 * Builds the read-only element tree for one session's details pane in the sessions hub, using only
 * the context's state and controller and the given row. Render puts a command bar first, then an
 * optional status banner, then a body. The body has an identity column (About, plus placement for
 * cloud workers) and a management column (the overrides and organization expander, and a collapsed
 * technical-facts expander). When the context is wide the two columns sit side by side; otherwise
 * they are stacked. Edits go back through the controller: label text through SetLabelDraft and
 * SaveLabelAsync, combo choices through PatchAsync, and commands through RunSharedActionAsync or
 * the archive calls.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using R = Microsoft.UI.Reactor.Factories;
using XamlLandmarkType = Microsoft.UI.Xaml.Automation.Peers.AutomationLandmarkType;
using XamlTextWrapping = Microsoft.UI.Xaml.TextWrapping;
using XamlWindows = Windows;

namespace EvdeVio.Sessions;

internal static class SessionsHubDetailsView
{
    private const HorizontalAlignment Stretch = HorizontalAlignment.Stretch;
    /// <summary>
    /// Fixed width of the Move drop-down, which keeps it the same size whatever the group name.
    /// </summary>
    private const double OrganizationActionWidth = 150;

    /// <summary>
    /// Localized text from the hub's own resources; F formats the string with arguments.
    /// </summary>
    private static string T(string key) => SessionsHubPresentation.T(key);

    private static string F(string key, params object[] args) => SessionsHubPresentation.F(key, args);

    /// <summary>
    /// Labels shared with the workspace session menu, so the bar's command names match that menu's
    /// items.
    /// </summary>
    private static string W(string key) => WorkspaceWindow.Text(key);

    /// <summary>
    /// Derives the title and write flag once and passes them to every section, so all controls
    /// agree on whether editing is possible.
    /// </summary>
    public static Element Render(SessionsHubViewContext context, SessionInfo row, IReadOnlyDictionary<string, string> titles)
    {
        var state = context.State;
        var controller = context.Controller;
        // A row missing from the titles map is shown by its raw key.
        var title = titles.TryGetValue(row.Key, out var resolved) ? resolved : row.Key;
        // Writing needs both the permission and a current roster; either one false disables every
        // mutating control below.
        var canWrite = state.Permissions.CanWrite && state.CanMutateRows;

        // The expand callbacks are no-ops, so expanding or collapsing is not reported to the
        // controller.
        var overrides = R.Expander(T("Overrides"), R.VStack(16, Overrides(context, row, title, canWrite), Organization(context, row, title, canWrite)).HAlign(Stretch), true, _ => { })
            .HAlign(Stretch).HorizontalContentAlignment(Stretch)
            .AutomationId("SessionsHubSettings");
        // The header string is empty because HeaderContent replaces it with a glyph and a
        // localized caption.
        var technical = R.Expander("", TechnicalFacts(context, row), false, _ => { })
            .HeaderContent(R.HStack(8, SessionsHubView.Glyph("\uE9D9", 14), R.TextBlock(LocalizationHelper.GetString("ConnectionPage_NodeTechnicalDetails.Text"))))
            .HAlign(Stretch).HorizontalContentAlignment(Stretch)
            .AutomationId("SessionsHubTechnicalDetails");
        var summary = new List<Element> { About(context, row) };
        // Only cloud-worker rows get the placement section under About.
        if (SessionsHubProjection.IsCloudWorker(row))
            summary.Add(CloudWorker(row));
        var identity = R.VStack(16, summary.ToArray());
        var management = R.VStack(10, overrides, technical).HAlign(Stretch);
        // Wide layout splits the space into two equal star columns with a 20 + 20 margin gap;
        // narrow layout stacks identity above management with 20 spacing.
        Element body = context.IsWide
            ? R.Grid([GridSize.Star(1), GridSize.Star(1)], [GridSize.Auto],
                identity.Margin(0, 0, 20, 0).Grid(0, 0),
                management.Margin(20, 0, 0, 0).Grid(0, 1))
            : R.VStack(20, identity, management);

        // The final order is command bar, optional banner at index 1, then body. The last-run
        // error takes precedence, so a Main session that failed shows only the error banner.
        var blocks = new List<Element> { CommandBar(context, row, title), body };
        // Reason for stopping belongs above routine editing, never beside session settings.
        if (!string.IsNullOrWhiteSpace(row.LastRunError))
            blocks.Insert(1, (R.InfoBar(T("LastRunError"), row.LastRunError) with { IsOpen = true })
                .Severity(InfoBarSeverity.Error).IsClosable(false));
        else if (controller.IsMain(row))
            blocks.Insert(1, (R.InfoBar(T("MainSessionTitle"), T("MainSessionBody")) with { IsOpen = true })
                .Severity(InfoBarSeverity.Informational).IsClosable(false));

        // The custom landmark with a "DetailsFor" name lets assistive technology jump straight to
        // this pane.
        return R.Border(R.VStack(16, blocks.ToArray()))
            .Padding(4, 4, 4, 8)
            .Landmark(XamlLandmarkType.Custom)
            .AutomationId("SessionsHubDetails")
            .AutomationName(F("DetailsFor", title));
    }

    /// <summary>
    /// Recomputes the same write flag as Render because this method only receives the context.
    /// </summary>
    private static Element CommandBar(SessionsHubViewContext context, SessionInfo row, string title)
    {
        var state = context.State;
        var controller = context.Controller;
        var canWrite = state.Permissions.CanWrite && state.CanMutateRows;
        // Shared menus handle already-archived rows explicitly. The bar must still avoid
        // inventing an archive affordance for Main or for nonwritable contexts.
        var canArchive = canWrite && !controller.IsMain(row);
        // Local factory for the compact bar buttons. When no tooltip is given, the visible label
        // is also passed to WithMutationHelp as the help text.
        Element Command(string glyph, string label, Action action, bool enabled, string automationId, string? tooltip = null)
        {
            return SessionsHubView.WithMutationHelp(R.Button(R.HStack(6, SessionsHubView.Glyph(glyph, 13), R.TextBlock(label).FontSize(12)), action)
                .SubtleButton().Padding(8, 5).IsEnabled(enabled).AutomationName(label).AutomationId(automationId),
                state, tooltip ?? label);
        }

        // The More flyout reuses the shared session menu, so the bar shows only a subset of the
        // same actions.
        var menu = R.MenuItems(SessionsHubMenus.SessionMenu(context, row, title));
        // Each toggle picks its glyph and label from the row's current state, so the button names
        // the action it will perform. For example, a pinned row shows Unpin. Rename only seeds the
        // draft with the current label; saving happens in Overrides. Archive is enabled for
        // writable non-Main rows, or to unarchive an archived row; Main gets the MainCannotArchive
        // tooltip instead. The Flex(1,1,0) spacer pushes More to the far end, and wrapping lets
        // commands flow onto extra rows with 4-pixel gaps.
        Element visibleCommands = R.FlexRow(
            Command("\uE8AC", W("SessionMenu_Rename"), () => controller.SetLabelDraft(row.Key, row.Label ?? ""), canWrite, "SessionsHubCommandRename"),
            Command(row.Pinned ? "\uE77A" : "\uE718", W(row.Pinned ? "SessionMenu_Unpin" : "SessionMenu_Pin"), () => controller.RunSharedActionAsync(WorkspaceSessionMenuAction.TogglePin, row, title), canWrite, "SessionsHubCommandPin"),
            Command(row.Unread ? "\uE8C3" : "\uE715", W(row.Unread ? "SessionMenu_MarkRead" : "SessionMenu_MarkUnread"), () => controller.RunSharedActionAsync(WorkspaceSessionMenuAction.ToggleUnread, row, title), canWrite, "SessionsHubCommandUnread"),
            Command(row.Archived ? "\uE777" : "\uE7B8", W(row.Archived ? "SessionMenu_Unarchive" : "SessionMenu_Archive"), () => { if (!row.Archived) controller.ArchiveAsync(row, title); else controller.UnarchiveAsync(row, title); }, canArchive || (row.Archived && canWrite), "SessionsHubCommandArchive", controller.IsMain(row) ? T("MainCannotArchive") : W(row.Archived ? "SessionMenu_Unarchive" : "SessionMenu_Archive")),
            R.Border(R.Empty()).Flex(1, 1, 0),
            SessionsHubView.IconButton("\uE712", F("MoreNamed", title), () => { }, true, "SessionsHubCommandMore").WithFlyout(menu)) with
        { Wrap = Microsoft.UI.Reactor.Layout.FlexWrap.Wrap, ColumnGap = 4, RowGap = 4, AlignItems = Microsoft.UI.Reactor.Layout.FlexAlign.Center };
        // A one-pixel themed divider separates the commands from the content below.
        return R.VStack(6, visibleCommands, R.Border(R.Empty()).Height(1).Background(Theme.Ref("DividerStrokeColorDefaultBrush")));
    }

    /// <summary>
    /// Section headers are marked as level-3 headings so screen readers can move between sections.
    /// </summary>
    private static Element Section(string title, params Element[] children)
    {
        const double spacing = 8;
        var header = R.TextBlock(title).FontSize(12).FontWeight(Microsoft.UI.Text.FontWeights.SemiBold)
            .Foreground(Theme.SecondaryText)
            .HeadingLevel(Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level3);
        return R.VStack(spacing, [header, .. children]).HAlign(Stretch);
    }

    private static Element Overrides(SessionsHubViewContext context, SessionInfo row, string title, bool canWrite)
    {
        var controller = context.Controller;
        var state = context.State;
        // When the roster is stale, tooltips explain why the control is disabled instead of
        // repeating its name.
        var labelDisabled = state.CanMutateRows ? T("Label") : T("RosterNotCurrent");
        var saveDisabled = state.CanMutateRows ? T("Save") : T("RosterNotCurrent");
        // An in-progress draft is shown only if it belongs to this row. A draft keyed to another
        // session is ignored in favour of this row's saved label.
        var draft = state.LabelDraft.Key == row.Key ? state.LabelDraft.Text : row.Label ?? "";
        // Comparison ignores surrounding whitespace. For example, " Build " against a saved
        // "Build" is not dirty, so Save stays disabled and Enter does nothing.
        var dirty = draft.Trim() != (row.Label ?? "").Trim();
        string[] thinkingValues = ThinkingValues(row);
        // Below the label row is a 2x2 grid of override choices. Choosing Inherit (null) sends
        // SessionPatch.Clear. Fast maps "on" and "off" to their enum values, and any other value,
        // including "auto" or an unrecognized current value, to Auto.
        return R.VStack(8,
            R.Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
                R.TextBox(draft, text => controller.SetLabelDraft(row.Key, text), T("LabelPlaceholder"), T("Label"))
                    .MaxLength(120).AutomationName(T("Label")).IsEnabled(canWrite).ToolTip(labelDisabled).HelpText(labelDisabled)
                    .OnKeyDown((_, args) =>
                    {
                        // Handling Enter only when dirty lets unchanged text keep default key
                        // behaviour. The draft saved is the one captured when this element was
                        // built.
                        if (args.Key == XamlWindows.System.VirtualKey.Enter && dirty)
                        {
                            args.Handled = true;
                            _ = controller.SaveLabelAsync(row, draft);
                        }
                    })
                    .AutomationId("SessionsHubLabel").Grid(0, 0),
                R.Button(T("Save"), () => controller.SaveLabelAsync(row, draft))
                    .AutomationName(T("Save")).IsEnabled(canWrite && dirty).ToolTip(saveDisabled).HelpText(saveDisabled)
                    .VAlign(VerticalAlignment.Bottom).Margin(8, 0, 0, 0).AutomationId("SessionsHubLabelSave").Grid(0, 1)),
            R.Grid([GridSize.Star(1), GridSize.Star(1)], [GridSize.Auto, GridSize.Auto],
                Choice(T("Thinking"), thinkingValues, row.ThinkingLevel,
                    value => controller.PatchAsync(row, new SessionPatch { ThinkingLevel = value is null ? SessionPatch.Clear : value }), canWrite, "SessionsHubThinking", ThinkingLabel, state.CanMutateRows ? T("Thinking") : T("RosterNotCurrent")).Margin(0, 0, 6, 8).Grid(0, 0),
                Choice(T("Fast"), FastValues, row.FastMode,
                    value => controller.PatchAsync(row, new SessionPatch { FastMode = value switch { "on" => SessionFastMode.On, "off" => SessionFastMode.Off, null => SessionPatch.Clear, _ => SessionFastMode.Auto } }), canWrite, "SessionsHubFast", LevelLabel, state.CanMutateRows ? T("Fast") : T("RosterNotCurrent")).Margin(6, 0, 0, 8).Grid(0, 1),
                Choice(T("Verbose"), VerboseValues, row.VerboseLevel,
                    value => controller.PatchAsync(row, new SessionPatch { VerboseLevel = value is null ? SessionPatch.Clear : value }), canWrite, "SessionsHubVerbose", LevelLabel, state.CanMutateRows ? T("Verbose") : T("RosterNotCurrent")).Margin(0, 0, 6, 0).Grid(1, 0),
                Choice(T("Reasoning"), ReasoningValues, row.ReasoningLevel,
                    value => controller.PatchAsync(row, new SessionPatch { ReasoningLevel = value is null ? SessionPatch.Clear : value }), canWrite, "SessionsHubReasoning", LevelLabel, state.CanMutateRows ? T("Reasoning") : T("RosterNotCurrent")).Margin(6, 0, 0, 0).Grid(1, 1)));
    }

    /// <summary>
    /// A leading empty string in each list is the Inherit option; Choice turns it into null.
    /// </summary>
    private static readonly string[] FastValues = ["", "auto", "on", "off"];
    private static readonly string[] VerboseValues = ["", "off", "on", "full"];
    private static readonly string[] ReasoningValues = ["", "off", "on", "stream"];
    /// <summary>
    /// Fallback thinking ladder. ThinkingLabel also knows "xhigh", which can only appear through
    /// profile levels or a current value.
    /// </summary>
    private static readonly string[] DefaultThinkingValues = ["off", "minimal", "low", "medium", "high"];

    /// <summary>
    /// Builds the thinking options from the row's model profile, then its defaults profile, then
    /// the fixed ladder, always with Inherit first.
    /// </summary>
    private static string[] ThinkingValues(SessionInfo row)
    {
        // Prefer the levels supplied with the session row (model context). Fall back to
        // top-level defaults when the row lacks a resolved model profile. If neither is
        // present, keep a stable shared ladder only as an unavailable-defaults fallback.
        var levels = row.ThinkingContext?.Profile?.Levels
            ?? row.ThinkingDefaults?.Profile?.Levels;
        // A default (uninitialized) array counts as missing and falls back. An initialized but
        // empty array yields only the Inherit option.
        var ids = levels is { IsDefault: false }
            ? levels.Value.Select(level => level.Id).ToArray()
            : DefaultThinkingValues;
        // Inherit / empty must stay first so the patch can clear the override (null).
        return new[] { "" }.Concat(ids).ToArray();
    }

    /// <summary>
    /// Unknown level ids fall through to their raw id, so a profile level "ultra" is displayed as
    /// "ultra".
    /// </summary>
    private static string ThinkingLabel(string value) => value switch
    {
        "" => T("Inherit"),
        "off" => T("LevelOff"),
        "minimal" => T("ThinkingMinimal"),
        "low" => T("ThinkingLow"),
        "medium" => T("ThinkingMedium"),
        "high" => T("ThinkingHigh"),
        "xhigh" => T("ThinkingXHigh"),
        _ => value,
    };

    /// <summary>
    /// Shared by the Fast, Verbose and Reasoning choices, so one mapping covers every value in
    /// their lists.
    /// </summary>
    private static string LevelLabel(string value) => value switch
    {
        "" => T("Inherit"),
        "off" => T("LevelOff"),
        "on" => T("LevelOn"),
        "auto" => T("LevelAuto"),
        "full" => T("LevelFull"),
        "stream" => T("LevelStream"),
        "ultrafast" => T("LevelUltrafast"),
        _ => value,
    };

    /// <summary>
    /// Wraps a ComboBox whose options are raw values displayed through the label function.
    /// </summary>
    private static Element Choice(string header, string[] values, string? current, Action<string?> apply, bool enabled, string automationId, Func<string, string> label, string helpText)
    {
        var options = values.ToList();
        var normalized = current ?? "";
        // A current value outside the list is appended so the box can still show it. For example,
        // "xhigh" with the fallback ladder becomes option 6 of 7.
        if (!options.Contains(normalized))
            options.Add(normalized);
        int index = options.IndexOf(normalized);
        return R.ComboBox(options.Select(label).ToArray(), index, selected =>
        {
            // Ignores out-of-range indexes and reselecting the current item, so no patch is sent
            // when nothing changed.
            if (selected < 0 || selected >= options.Count || selected == index)
                return;
            apply(options[selected].Length == 0 ? null : options[selected]);
        }).Header(header).IsEnabled(enabled).ToolTip(helpText).HelpText(helpText).HAlign(Stretch).AutomationId(automationId);
    }

    /// <summary>
    /// Shows owner and group in a three-column grid of caption, value and action. The Move
    /// drop-down sits only on the group row.
    /// </summary>
    private static Element Organization(SessionsHubViewContext context, SessionInfo row, string title, bool canWrite)
    {
        var state = context.State;
        // The owner label is resolved against the known agents; a row with no owner shows
        // Unassigned.
        var owner = row.Owner is { } o ? SessionsHubPresentation.OwnerLabel(o, state.Agents) : T("Unassigned");
        var group = row.Category ?? T("Ungrouped");
        Element move = SessionsHubView.WithMutationHelp(R.DropDownButton(T("Move"), R.MenuItems(SessionsHubMenus.GroupItems(context, row)))
            .Width(OrganizationActionWidth).HAlign(HorizontalAlignment.Right).IsEnabled(canWrite)
            .AutomationName(F("MoveToGroupNamed", title)).AutomationId("SessionsHubMoveGroup"),
            state, T("Move"));
        return Section(T("Organization"),
            R.Grid([GridSize.Auto, GridSize.Star(1), GridSize.Auto], [GridSize.Auto, GridSize.Auto],
                R.TextBlock(T("Owner")).Foreground(Theme.SecondaryText).VAlign(VerticalAlignment.Center).Grid(0, 0),
                R.TextBlock(owner).TextTrimming(TextTrimming.CharacterEllipsis).VAlign(VerticalAlignment.Center)
                    .Margin(12, 0).AutomationId("SessionsHubOwner").Grid(0, 1),
                R.TextBlock(T("Group")).Foreground(Theme.SecondaryText).VAlign(VerticalAlignment.Center).Grid(1, 0),
                (row.Category is { } groupStyleName
                    ? SessionsHubView.Pill(groupStyleName, SessionAppearance.PaletteColor(groupStyleName), "\uE8DA", null).HAlign(HorizontalAlignment.Left)
                    : R.TextBlock(group).TextTrimming(TextTrimming.CharacterEllipsis)
                        .VAlign(VerticalAlignment.Center))
                    .Margin(12, 0).AutomationName(group).AutomationId("SessionsHubGroupValue").Grid(1, 1),
                move.Grid(1, 2)));
    }

    private static Element About(SessionsHubViewContext context, SessionInfo row)
    {
        var state = context.State;
        var display = SessionDisplayResolver.Resolve(row);
        // The agent's display name comes from matching the resolved agent id among state.Agents.
        // If there is no match, the raw id is shown, and NotAvailable is shown when there is no
        // id.
        var agent = display.AgentId is null ? null : state.Agents.FirstOrDefault(entry => entry.Id == display.AgentId);
        var owner = row.Owner is { } o ? SessionsHubPresentation.OwnerLabel(o, state.Agents) : T("Unassigned");
        var facts = new List<(string Label, string Value)>
        {
            (T("FactAgent"), agent?.Name ?? display.AgentId ?? T("NotAvailable")),
            (T("Owner"), owner),
            (T("FactModel"), row.Model ?? T("NotAvailable")),
            (T("FactTokens"), SessionsHubPresentation.Tokens(row)),
            (T("FactChannel"), display.Channel is { } savedChannel ? SessionsHubPresentation.ChannelLabel(savedChannel) : T("NotAvailable")),
            (T("FactUpdated"), SessionsHubPresentation.AbsoluteTime(row.UpdatedAt)),
        };
        // The grid reads the list when it is built, so it has to be rebuilt after the worktree
        // fact is appended.
        var sections = new List<Element> { FactGrid(facts, "SessionsHubAbout") };
        if (row.Worktree is { } worktree)
        {
            // A null repo root is passed to RepoName as an empty string.
            facts.Add((T("FactWorktree"), $"{worktree.Branch} · {WorktreesProjection.RepoName(worktree.RepoRoot ?? "")}"));
            sections[0] = FactGrid(facts, "SessionsHubAbout");
            // The Show-in-worktrees button appears only when the worktree has a non-blank id to
            // open.
            if (!string.IsNullOrWhiteSpace(worktree.Id))
            {
                // Copies the id into a local so the click handler captures only this string.
                var worktreeId = worktree.Id;
                sections.Add(R.Button(T("ShowInWorktrees"), () => context.Controller.OpenWorktree(worktreeId))
                    .SubtleButton().AutomationName(T("ShowInWorktrees"))
                    .AutomationId("SessionsHubShowWorktree"));
            }
        }
        return Section(LocalizationHelper.GetString("SettingsPage_About.Text"), sections.ToArray());
    }

    /// <summary>
    /// The key is always listed; every other fact is dropped when blank. Pinned is listed only when
    /// true, and the archive reason only for archived rows.
    /// </summary>
    private static Element TechnicalFacts(SessionsHubViewContext context, SessionInfo row)
    {
        var facts = new List<(string Label, string Value)>();
        void Add(string label, string? value) { if (!string.IsNullOrWhiteSpace(value)) facts.Add((label, value)); }
        facts.Add((T("FactKey"), row.Key));
        Add(T("FactProvider"), row.Provider);
        Add(T("FactSessionId"), row.SessionId);
        // Timestamps are milliseconds since the Unix epoch and are converted to UTC before
        // formatting.
        Add(T("FactCreated"), row.CreatedAt is { } created ? SessionsHubPresentation.AbsoluteTime(DateTimeOffset.FromUnixTimeMilliseconds(created).UtcDateTime) : null);
        Add(T("FactWorktree"), row.Worktree is { } w ? w.Id + " · " + w.RepoRoot : null);
        Add(T("FactArchiveReason"), row.Archived ? SessionsHubPresentation.ArchiveReason(row.ArchiveReason) : null);
        Add(T("FactArchivedAt"), row.ArchivedAt is { } archived ? SessionsHubPresentation.AbsoluteTime(DateTimeOffset.FromUnixTimeMilliseconds(archived).UtcDateTime) : null);
        Add(T("FactPinned"), row.Pinned ? T("Yes") : null);
        return FactGrid(facts, "SessionsHubFacts");
    }

    /// <summary>
    /// Each fact gets its own Auto row, with the label in the first column and the selectable value
    /// in the star column. An empty list gives a grid with no rows.
    /// </summary>
    private static Element FactGrid(IReadOnlyList<(string Label, string Value)> facts, string automationId)
    {
        var rows = new List<Element>();
        for (int index = 0; index < facts.Count; index++)
        {
            rows.Add(R.TextBlock(facts[index].Label).FontSize(12).Foreground(Theme.SecondaryText).Margin(0, 0, 12, 6).Grid(index, 0));
            // Combining label and value in one automation name lets screen readers announce each
            // fact as a single item.
            rows.Add(R.TextBlock(facts[index].Value).FontSize(12).TextWrapping(XamlTextWrapping.Wrap)
                .IsTextSelectionEnabled(true).AutomationName(facts[index].Label + ": " + facts[index].Value)
                .Margin(0, 0, 0, 6).Grid(index, 1));
        }
        return R.Grid([GridSize.Auto, GridSize.Star(1)], [.. facts.Select(_ => GridSize.Auto)], [.. rows])
            .HAlign(Stretch).AutomationId(automationId);
    }

    /// <summary>
    /// Shows the placement state as text through SessionsHubPresentation.Placement.
    /// </summary>
    private static Element CloudWorker(SessionInfo row) => Section(T("CloudWorker"),
        // Render only the sanitized placement class here.
        R.TextBlock(SessionsHubPresentation.Placement(row.PlacementState)).AutomationId("SessionsHubPlacement"));
}
