/*
 * Builds the sessions hub's modal dialog from the current dialog state and returns an empty
 * element when no dialog is set. Render picks a body by dialog kind: a prompt text box, the
 * new-worktree form, or plain text. It stacks a header, an optional facts grid and an optional
 * note bar around that body, then wraps everything in an open ContentDialog. Edits flow back
 * through the controller's UpdateDialog as record copies, and closing calls CloseDialog with
 * whether the primary button was chosen. For destructive dialogs, focus moves to the cancel button
 * by searching the visual tree after the dialog opens.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvdeVio.Helpers;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.GridExtensions;
using Collections = System.Collections.Generic;
using Math = System.Math;

namespace EvdeVio.Sessions;

internal static class SessionsHubDialogView
{
    /// <summary>
    /// Forwards to the presentation's lookup, so this view uses the same localized strings.
    /// </summary>
    private static string T(string key) => SessionsHubPresentation.T(key);

    public static Element Render(SessionsHubViewContext context)
    {
        var dialog = context.State.Dialog;
        if (dialog is null) return Empty();
        var controller = context.Controller;
        // In the prompt body, the input label appears only when it is non-blank, and typed text is
        // capped at 120 characters.
        Element body = dialog.Kind switch
        {
            SessionsHubDialogKind.Prompt => VStack(8,
                TextBlock(dialog.Body).TextWrapping(TextWrapping.Wrap),
                string.IsNullOrWhiteSpace(dialog.InputLabel) ? Empty() :
                    TextBlock(dialog.InputLabel).FontSize(12).FontWeight(FontWeights.SemiBold),
                TextBox(dialog.Text, text => controller.UpdateDialog(d => d with { Text = text }),
                    dialog.Placeholder, null).MaxLength(120)
                    .AutomationName(dialog.Title).AutomationId("SessionsHubPromptInput")),
            SessionsHubDialogKind.NewWorktree => NewWorktree(context, dialog),
            _ => TextBlock(dialog.Body).TextWrapping(TextWrapping.Wrap).AutomationId("SessionsHubDialogBody"),
        };
        var destructive = dialog.Destructive;
        // Destructive dialogs get a red icon tile, an error-severity note and no default button;
        // all others use blue, a warning note and Primary as the default.
        var accentKey = destructive ? "red" : "blue";
        var content = VStack(14,
            HStack(12,
                SessionsHubView.IconTile(dialog.Icon, accentKey, 36),
                TextBlock(dialog.Title).FontSize(20).FontWeight(FontWeights.SemiBold)
                    .TextWrapping(TextWrapping.Wrap).VAlign(VerticalAlignment.Center))
                    .AutomationId("SessionsHubDialogHeader"),
            body,
            Facts(dialog),
            string.IsNullOrWhiteSpace(dialog.NoteTitle) && string.IsNullOrWhiteSpace(dialog.NoteMessage)
                ? Empty()
                : (InfoBar(dialog.NoteTitle, dialog.NoteMessage) with { IsOpen = true })
                    .Severity(destructive ? InfoBarSeverity.Error : InfoBarSeverity.Warning)
                    .IsClosable(false)
                    .AutomationId("SessionsHubDialogNote")
        ).MinWidth(380).MaxWidth(520);
        // The title argument is empty because the header row inside the content shows the title.
        // The primary button is enabled only when the dialog is valid and the state is connected.
        var element = (ContentDialog("", content, dialog.ConfirmLabel) with
        {
            IsOpen = true,
            CloseButtonText = LocalizationHelper.GetString("SessionActionPrompt_CancelLabel"),
            DefaultButton = destructive ? ContentDialogButton.None : ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = dialog.IsValid && context.State.IsConnected,
            OnClosed = result => controller.CloseDialog(result == ContentDialogResult.Primary)
        }).Set(native =>
        {
            // The Set callback changes the native control only for destructive dialogs.
            if (!destructive) return;
            native.PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"];
            // This runs on Opened because the template's buttons exist in the visual tree only by
            // then.
            native.Opened += (_, _) => FocusCloseButton(native);
        });
        // RuntimeHelpers.GetHashCode is identity-based, so the key stays stable while edits copy
        // the record around the same Completion object. A dialog with a different Completion gets
        // a new key.
        return element.AutomationId("SessionsHubDialog").WithKey($"dialog:{RuntimeHelpers.GetHashCode(dialog.Completion)}");
    }

    /// <summary>
    /// Breadth-first walk from the dialog, looking for the button whose content equals the close
    /// text.
    /// </summary>
    private static void FocusCloseButton(ContentDialog dialog)
    {
        var closeText = dialog.CloseButtonText;
        // With no close text there is nothing to match, so focus is left unchanged.
        if (string.IsNullOrWhiteSpace(closeText)) return;
        var queue = new System.Collections.Generic.Queue<DependencyObject>();
        queue.Enqueue(dialog);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // The first match in breadth-first order gets focus. If nothing matches, the loop ends
            // without moving focus.
            if (current is Button button && Equals(button.Content, closeText))
            {
                button.Focus(FocusState.Programmatic);
                return;
            }
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
                queue.Enqueue(VisualTreeHelper.GetChild(current, index));
        }
    }

    /// <summary>
    /// Lays the facts out as a two-column grid: a 120 px label column, a star-sized value column,
    /// and one auto-height row per fact.
    /// </summary>
    private static Element Facts(SessionsHubDialog dialog)
    {
        if (dialog.Facts.Count == 0) return Empty();
        var rows = new Collections.List<Element>();
        for (var index = 0; index < dialog.Facts.Count; index++)
        {
            var fact = dialog.Facts[index];
            rows.Add(TextBlock(fact.Label).FontSize(12).Foreground(Theme.SecondaryText).Margin(0, 0, 12, 6).Grid(row: index, column: 0));
            // Values wrap and can be selected, so long values such as paths can be copied.
            rows.Add(TextBlock(fact.Value).FontSize(12).TextWrapping(TextWrapping.Wrap).IsTextSelectionEnabled(true).Margin(0, 0, 0, 6).Grid(row: index, column: 1));
        }
        return Border(Grid([GridSize.Px(120), GridSize.Star(1)], dialog.Facts.Select(_ => GridSize.Auto).ToArray(), rows.ToArray())).Background(Theme.Ref("SubtleFillColorSecondaryBrush")).CornerRadius(8).Padding(12).AutomationId("SessionsHubDialogFacts");
    }
    /// <summary>
    /// Builds the new-worktree form: repository, quick-pick buttons for known repos, name, base
    /// ref, status line and a fixed hint.
    /// </summary>
    private static Element NewWorktree(SessionsHubViewContext context, SessionsHubDialog dialog)
    {
        var controller = context.Controller;
        // An invalid trimmed name replaces whatever status the dialog holds with the invalid-name
        // message.
        var status = !SelvaVia.Shared.Sessions.WorktreesProjection.IsValidName(dialog.Name.Trim())
            ? T("NewWorktreeNameInvalid") : dialog.Status;
        // Null rows count as empty. Blank roots are skipped, duplicates are removed ignoring case,
        // and at most three repos are offered.
        var knownRepos = (context.State.Worktrees.Rows ?? System.Array.Empty<SelvaVia.Shared.Sessions.WorktreeRecord>())
            .Select(record => record.RepoRoot).Where(repo => !string.IsNullOrWhiteSpace(repo))
            .Distinct(System.StringComparer.OrdinalIgnoreCase).Take(3).ToArray();
        // With no loaded branches the base ref is free text. Otherwise a combo box is shown, and
        // Max maps a missing BaseRef to the first item. For example, BaseRef "" with branches
        // [main, dev] shows main. The callback keeps the old BaseRef for out-of-range indexes.
        Element baseControl = dialog.Branches.Count == 0
            ? TextBox(dialog.BaseRef, text => controller.UpdateDialog(d => d with { BaseRef = text }),
                T("NewWorktreeBasePlaceholder"), T("NewWorktreeBase")).AutomationName(T("NewWorktreeBase"))
                .AutomationId("SessionsHubNewWorktreeBase")
            : ComboBox(dialog.Branches.ToArray(),
                Math.Max(0, dialog.Branches.ToList().IndexOf(dialog.BaseRef)),
                index => controller.UpdateDialog(d => d with { BaseRef = index >= 0 && index < d.Branches.Count ? d.Branches[index] : d.BaseRef }))
                .Header(T("NewWorktreeBase")).HAlign(HorizontalAlignment.Stretch)
                .AutomationId("SessionsHubNewWorktreeBase");
        // Editing the repo clears Branches and BaseRef so branches from the previous repo are not
        // kept. Branches reload when the box loses focus.
        return VStack(12,
            TextBox(dialog.Repo, text => controller.UpdateDialog(d => d with { Repo = text, Branches = [], BaseRef = "" }),
                T("NewWorktreeRepoPlaceholder"), T("NewWorktreeRepo")).AutomationName(T("NewWorktreeRepo"))
                .OnLostFocus((_, _) => controller.LoadDialogBranchesAsync()).AutomationId("SessionsHubNewWorktreeRepo"),
            knownRepos.Length == 0 ? Empty() : HStack(6,
                knownRepos.Select(repo => Button(SelvaVia.Shared.Sessions.WorktreesProjection.RepoName(repo), () =>
                    {
                        // Resets the form the same way as typing, then starts loading branches
                        // without awaiting.
                        controller.UpdateDialog(d => d with { Repo = repo, Branches = [], BaseRef = "" });
                        controller.LoadDialogBranchesAsync();
                    })
                    .SubtleButton().ToolTip(repo).AutomationName(repo).WithKey(repo)).ToArray<Element>()),
            TextBox(dialog.Name, text => controller.UpdateDialog(d => d with { Name = text }),
                T("NewWorktreeNamePlaceholder"), T("NewWorktreeName")).MaxLength(64)
                .AutomationName(T("NewWorktreeName")).AutomationId("SessionsHubNewWorktreeName"),
            baseControl,
            TextBlock(status ?? "").FontSize(12).Foreground(Theme.SecondaryText)
                .TextWrapping(TextWrapping.Wrap).LiveRegion(AutomationLiveSetting.Polite)
                .AutomationId("SessionsHubNewWorktreeStatus"),
            TextBlock(T("NewWorktreeDoesNotStartSession")).FontSize(12)
                .Foreground(Theme.SecondaryText).TextWrapping(TextWrapping.Wrap));
    }
}
