/*
 * Renders a scrollable pane for the file state of one chat session. It shows a toolbar with the
 * workspace path and a refresh button, an optional status message, and one button row for each
 * file entry. The component subscribes to the state's Changed event and bumps a local revision, so
 * each change re-reads Files, Rows and Status on the next render. Each row shows a badge and a
 * secondary line built from the entry's directory and size, and it opens the entry through the
 * optional OpenFile callback.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using EvdeVio.Helpers;
using EvdeVio.Pages;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Chat;

/// <summary>
/// If OpenFile is left null, every row button is rendered disabled.
/// </summary>
internal sealed record ReactorChatFilesProps(
    ChatSessionFilesState Files,
    long FilesVersion,
    Action<string>? OpenFile = null);

internal sealed class ReactorChatFiles : Component<ReactorChatFilesProps>
{
    public override Microsoft.UI.Reactor.Core.Element Render()
    {
        var files = Props.Files;
        // The revision value is never read; setting it only forces a re-render, and the counter
        // increases on each change so every event gives a new value.
        var (_, setRevision) = UseState(0L);
        // Because the effect depends on files, it resubscribes when a different state object is
        // passed in, and its cleanup removes the old handler.
        UseEffect(() =>
        {
            long revision = 0;
            void OnChanged() => setRevision(++revision);
            files.Changed += OnChanged;
            return () => files.Changed -= OnChanged;
        }, files);

        var model = files.Files;
        var rows = files.Rows;
        // While loading, no message is shown if rows already exist, so the rows stay visible
        // during a refresh. When loaded with zero rows, the empty message is shown instead. Any
        // other case shows no status line.
        string? status = files.Status switch
        {
            ChatSessionFilesStatus.Loading when rows.Count == 0 => L("Chat_Files_Loading", "Loading files..."),
            ChatSessionFilesStatus.Unsupported => L("Chat_Files_Unsupported", "This Gateway does not provide session files."),
            ChatSessionFilesStatus.Failed => L("Chat_Files_Failed", "Files could not be loaded. Refresh to try again."),
            ChatSessionFilesStatus.Loaded when rows.Count == 0 => L("Chat_Files_Empty", "No files in this session yet."),
            _ => null,
        };
        string refresh = L("Chat_Files_Refresh", "Refresh files");
        // The star column lets the path take the remaining width and trim with an ellipsis, while
        // the refresh button keeps its natural size.
        var toolbar = Factories.Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto], [
            Factories.TextBlock(model.WorkspacePath)
                .FontSize(12)
                .Set(ChatVisuals.StyleSecondaryText)
                .TextTrimming(TextTrimming.CharacterEllipsis)
                .ToolTip(model.WorkspacePath)
                .VAlign(VerticalAlignment.Center)
                .AutomationId("ChatFilesRoot")
                .Grid(0, 0, rowSpan: 1, columnSpan: 1),
            Factories.Button(
                Factories.TextBlock("\uE72C")
                    .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
                    .FontSize(14)
                    .AccessibilityView(AccessibilityView.Raw),
                files.Refresh)
                .IsEnabled(files.Status != ChatSessionFilesStatus.Loading)
                .Resources(ChatVisuals.ToolbarButtonResources)
                .ToolTip(refresh)
                .AutomationName(refresh)
                .AutomationId("ChatFilesRefresh")
                .Grid(0, 1, rowSpan: 1, columnSpan: 1),
        ]);

        var elements = new List<Microsoft.UI.Reactor.Core.Element> { toolbar };
        if (status is not null)
        {
            // A polite live region lets screen readers announce the status text when it changes.
            elements.Add(Factories.TextBlock(status)
                .TextWrapping(TextWrapping.Wrap)
                .Set(ChatVisuals.StyleSecondaryText)
                .LiveRegion(Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite)
                .AutomationId("ChatFilesStatus"));
        }

        elements.Add(VStack(0, rows.Select(entry => Row(entry, Props.OpenFile)).ToArray())
            .AutomationId("ChatFilesRows"));

        string title = L("Chat_Files_Title", "Files");
        // Disabling horizontal scrolling keeps content at the pane's width, so long names and
        // paths get ellipsis trimming instead of a scrollbar.
        return Factories.Border(
            Factories.ScrollViewer(VStack(8, elements.ToArray()).Margin(8))
                .Set(scroll => scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled)
                .AutomationId("ChatFilesList"))
            .AutomationId("ChatFilesPane")
            .AutomationName(title);
    }

    private static Microsoft.UI.Reactor.Core.Element Row(WorkspaceFilesModel.WorkspaceFileEntry entry, Action<string>? openFile)
    {
        // Missing takes precedence over Edited, which takes precedence over Read, so a touched
        // entry that no longer exists shows Missing.
        string? badge = !entry.Exists ? L("WorkspacePage_Badge_Missing", "Missing")
            : entry.Touched ? L("WorkspacePage_Badge_Edited", "Edited")
            : entry.Read ? L("WorkspacePage_Badge_Read", "Read") : null;
        string directory = WorkspaceFilesModel.DirectoryOf(entry.RelativePath);
        string size = WorkspaceFilesModel.FormatSize(entry.Size);
        // Empty parts are dropped, so an entry with an empty directory shows only its size text,
        // with no leading separator.
        string secondary = string.Join(" · ", new[] { directory, size }.Where(part => part.Length > 0));
        // Combines the name, badge and secondary text into a comma-separated name for screen
        // readers, skipping any empty parts.
        string accessibleName = string.Join(", ", new[] { entry.Name, badge ?? "", secondary }.Where(part => part.Length > 0));
        return Factories.Button(
            Factories.Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto], [
                VStack(2, [
                    Factories.TextBlock(entry.Name).FontSize(14).Foreground(Theme.Ref("ChatTextBrush"))
                        .TextTrimming(TextTrimming.CharacterEllipsis)
                        .ToolTip(entry.RelativePath),
                    secondary.Length == 0 ? Empty() : Factories.TextBlock(secondary).FontSize(12)
                        .Set(ChatVisuals.StyleSecondaryText)
                        .TextTrimming(TextTrimming.CharacterEllipsis),
                ]).VAlign(VerticalAlignment.Center).Grid(0, 0, rowSpan: 1, columnSpan: 1),
                badge is null ? Empty() :
                    Factories.Border(Factories.TextBlock(badge).FontSize(11)
                        .Foreground(Theme.Ref(entry.Exists ? "ChatTextBrush" : "SystemFillColorCriticalBrush")))
                        .Padding(7, 0)
                        .CornerRadius(9)
                        .Background(Theme.Ref("SubtleFillColorSecondaryBrush"))
                        .VAlign(VerticalAlignment.Center)
                        .Margin(4, 0, 0, 0)
                        .Grid(0, 1, rowSpan: 1, columnSpan: 1),
            ]).Padding(8, 4),
            () => openFile?.Invoke(entry.RequestPath))
                .HAlign(HorizontalAlignment.Stretch)
                .HorizontalContentAlignment(HorizontalAlignment.Stretch)
                .BorderThickness(0)
                .Padding(0)
                .IsEnabled(entry.CanPreview && !entry.IsDirectory && openFile is not null)
                .Resources(ChatVisuals.ToolbarButtonResources)
                .ToolTip(entry.RelativePath)
                .AutomationName(accessibleName)
                .AutomationId("ChatFilesOpenFile")
            .WithKey(entry.RelativePath);
    }

    private static string L(string key, string fallback) => ReactorQuestionPanel.L(key, fallback);
}

internal sealed record ReactorChatFilesPillProps(
    ChatConversationPanelState Panels,
    ChatSessionFilesState Files,
    long Revision,
    bool Ready,
    long FilesVersion);
