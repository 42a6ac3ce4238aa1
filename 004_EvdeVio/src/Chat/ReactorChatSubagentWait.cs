/*
 * Shows a run's progress and, when that progress carries subagent wait sessions, an indented list
 * of them below it, one row per session with a title and a status pill. Render always emits the
 * run-progress component and adds the bordered list only for a non-empty session list. WaitRows
 * lays out the rows and Row builds each one. A title becomes a link button only when the open
 * callback exists and the host's predicate accepts that session id, and a click asks the predicate
 * again before opening. The list sits in a ContentControl wrapper that takes no focus and stays
 * out of the automation tree's control view.
 */
using System.Linq;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// Progress supplies both the run-progress data and the optional SubagentWait sessions.
/// CanOpenHandoffSession decides per session id whether a title is clickable, and OnOpenSession
/// receives that id on click. SessionId is only forwarded to ReactorRunProgress.
/// </summary>
internal sealed record ReactorChatSubagentWaitProps(
    ChatRunProgressPresentation Progress,
    System.Func<string, bool> CanOpenHandoffSession,
    System.Action<string> OnOpenSession,
    string? SessionId = null);

internal sealed class ReactorChatSubagentWait : Microsoft.UI.Reactor.Core.Component<ReactorChatSubagentWaitProps>
{
    public override Element Render()
    {
        // Because of the null-conditional checks below, a null SubagentWait, a null Sessions list
        // and an empty one all render the same as having no wait.
        ChatSubagentWaitPresentation? waits = Props.Progress.SubagentWait;
        // The list gets only a left border (1,0,0,0), 8 of left padding and a margin of 24 left
        // and 4 bottom, so it reads as an indented branch under the progress line. With no
        // sessions the second child is an empty element, so the array still has two entries.
        Element[] children =
        [
            Microsoft.UI.Reactor.Factories.Component<ReactorRunProgress, ReactorRunProgressProps>(new(Props.Progress, Props.SessionId)),
            waits?.Sessions is { Count: > 0 }
                ? Microsoft.UI.Reactor.ElementExtensions.Margin(
                    Microsoft.UI.Reactor.ElementExtensions.Padding(
                        Microsoft.UI.Reactor.ElementExtensions.BorderThickness(
                            Microsoft.UI.Reactor.ElementExtensions.BorderBrush(
                                Microsoft.UI.Reactor.Factories.Border(ChatSubagentWaitTabScopeElement.ChatSubagentWaitTabScope(WaitRows(waits.Sessions))),
                                Theme.Ref("ChatStrokeBrush")),
                            1, 0, 0, 0),
                        8, 0, 0, 0),
                    24, 0, 0, 4)
                : Microsoft.UI.Reactor.Factories.Empty(),
        ];
        // The automation id uses the same session test, so UI tests can tell whether the wait list
        // is shown: "ChatSubagentWait" with sessions, "ChatRunProgressGroup" without.
        return Microsoft.UI.Reactor.ElementExtensions.AutomationId(
            Microsoft.UI.Reactor.Factories.VStack(4, children),
            waits?.Sessions is { Count: > 0 } ? "ChatSubagentWait" : "ChatRunProgressGroup");
    }

    /// <summary>
    /// Builds a one-column grid with one auto-height row per session and 4 of spacing between rows.
    /// </summary>
    private Element WaitRows(System.Collections.Generic.IReadOnlyList<ChatThread> sessions)
    {
        // Each session keeps its list position as DisplayIndex, which sets its grid row, tab index
        // and position in set. The child array itself is sorted by id with ordinal comparison, and
        // each element is keyed by that id. For sessions [b, a] the children come out as a (row 1)
        // then b (row 0), so b still shows on top. Reordering the input only changes each row's
        // Grid.Row, not the keyed child sequence.
        Element[] children = sessions
            .Select((child, displayIndex) => (Child: child, DisplayIndex: displayIndex))
            .OrderBy(row => row.Child.Id, System.StringComparer.Ordinal)
            .Select(row => Microsoft.UI.Reactor.ElementExtensions.WithKey(
                Microsoft.UI.Reactor.GridExtensions.Grid(
                    Row(row.Child, row.DisplayIndex, sessions.Count),
                    row.DisplayIndex),
                row.Child.Id))
            .ToArray();
        return Microsoft.UI.Reactor.ElementExtensions.Set(
            Microsoft.UI.Reactor.Factories.Grid(
                [Microsoft.UI.Reactor.Core.GridSize.Star(1)],
                Enumerable.Repeat(Microsoft.UI.Reactor.Core.GridSize.Auto, sessions.Count).ToArray(),
                children),
            grid => grid.RowSpacing = 4);
    }

    /// <summary>
    /// Builds one row: the title, as a button or plain text, in a star column and a bordered status
    /// pill in an auto column. displayIndex is zero-based and rowCount is the full session count.
    /// </summary>
    private Element Row(ChatThread child, int displayIndex, int rowCount)
    {
        var status = ChatSubagentPresentation.ClassifyHandoffChild(child);
        // Queued, Working and AwaitingSubagents all read as "Running", and Background has its own
        // text. Ended shows the Done text, and any other status uses ReactorChatSubagents'
        // wording.
        string statusText = status switch
        {
            ChatSubagentStatus.Queued or ChatSubagentStatus.Working or ChatSubagentStatus.AwaitingSubagents =>
                ReactorQuestionPanel.L("Chat_Subagents_Running", "Running"),
            ChatSubagentStatus.Background => ReactorQuestionPanel.L("Chat_SubagentWait_Background", "Running in background"),
            ChatSubagentStatus.Ended => ReactorChatSubagents.StatusText(ChatSubagentStatus.Done),
            _ => ReactorChatSubagents.StatusText(status),
        };
        // Only Working and AwaitingSubagents get the accent brush, so a Queued child reads
        // "Running" but keeps the secondary brush. Failed uses the critical brush.
        string statusBrush = status is ChatSubagentStatus.Working or ChatSubagentStatus.AwaitingSubagents
            ? "AccentTextFillColorPrimaryBrush"
            : status == ChatSubagentStatus.Failed
                ? "SystemFillColorCriticalBrush"
                : "ChatSecondaryTextBrush";
        // A null predicate counts as "cannot open", and a null open callback rules out a link
        // whatever the predicate says.
        bool canOpen = Props.OnOpenSession is not null && (Props.CanOpenHandoffSession?.Invoke(child.Id) ?? false);
        // When the title is a link it gets the accent brush, which marks it as clickable.
        var title = Microsoft.UI.Reactor.ElementExtensions.Foreground(
            Microsoft.UI.Reactor.ElementExtensions.TextWrapping(
                Microsoft.UI.Reactor.ElementExtensions.FontSize(
                    Microsoft.UI.Reactor.Factories.TextBlock(child.Title),
                    13),
                TextWrapping.Wrap),
            Theme.Ref(canOpen ? "AccentTextFillColorPrimaryBrush" : "ChatTextBrush"));
        // The button's padding and minimum sizes are zeroed so it lines up with plain titles. Its
        // tab index is the display index, its automation name is the title and its status is the
        // status text. IsEnabled receives canOpen, which is always true on this branch.
        Element control = canOpen
            ? Microsoft.UI.Reactor.ElementExtensions.AutomationId(
                Microsoft.UI.Reactor.ElementExtensions.ItemStatus(
                    Microsoft.UI.Reactor.ElementExtensions.AutomationName(
                        Microsoft.UI.Reactor.ElementExtensions.Set(
                            Microsoft.UI.Reactor.ElementExtensions.IsEnabled(
                                Microsoft.UI.Reactor.ElementExtensions.HAlign(
                                    Microsoft.UI.Reactor.ElementExtensions.MinWidth(
                                        Microsoft.UI.Reactor.ElementExtensions.MinHeight(
                                            Microsoft.UI.Reactor.ElementExtensions.Padding(
                                                Microsoft.UI.Reactor.ElementExtensions.SubtleButton(
                                                    Microsoft.UI.Reactor.Factories.Button(
                                                        title,
                                                        () =>
                                                        {
                                                            // The predicate is a live delegate, so it is asked
                                                            // again at click time, and the open callback runs
                                                            // only on a true result.
                                                            if (Props.CanOpenHandoffSession?.Invoke(child.Id) == true)
                                                                Props.OnOpenSession?.Invoke(child.Id);
                                                        })),
                                                0),
                                            0),
                                        0),
                                    Microsoft.UI.Xaml.HorizontalAlignment.Left),
                                canOpen),
                            button => button.TabIndex = displayIndex),
                        child.Title),
                    statusText),
                "ChatSubagentWaitLink_" + child.Id)
            : Microsoft.UI.Reactor.ElementExtensions.ItemStatus(
                Microsoft.UI.Reactor.ElementExtensions.AutomationId(title, "ChatSubagentWaitName_" + child.Id),
                statusText);
        // Position is one-based: the first of three sessions is reported as 1 of 3.
        control = Microsoft.UI.Reactor.ElementExtensions.PositionInSet(control, displayIndex + 1, rowCount);
        // The pill is capped at 240 wide and wraps its text. It sits 8 to the right of the title
        // and both are vertically centred. The outer row also carries the status text and a
        // per-session row automation id.
        return Microsoft.UI.Reactor.ElementExtensions.ItemStatus(
            Microsoft.UI.Reactor.ElementExtensions.AutomationId(
                Microsoft.UI.Reactor.Factories.Grid(
                    [Microsoft.UI.Reactor.Core.GridSize.Star(1), Microsoft.UI.Reactor.Core.GridSize.Auto],
                    [Microsoft.UI.Reactor.Core.GridSize.Auto],
                    [
                        Microsoft.UI.Reactor.ElementExtensions.VAlign(
                            Microsoft.UI.Reactor.GridExtensions.Grid(control, 0, 0),
                            Microsoft.UI.Xaml.VerticalAlignment.Center),
                        Microsoft.UI.Reactor.GridExtensions.Grid(
                            Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                Microsoft.UI.Reactor.ElementExtensions.Margin(
                                    Microsoft.UI.Reactor.ElementExtensions.MaxWidth(
                                        Microsoft.UI.Reactor.ElementExtensions.Padding(
                                            Microsoft.UI.Reactor.ElementExtensions.CornerRadius(
                                                Microsoft.UI.Reactor.ElementExtensions.BorderThickness(
                                                    Microsoft.UI.Reactor.ElementExtensions.BorderBrush(
                                                        Microsoft.UI.Reactor.Factories.Border(
                                                            Microsoft.UI.Reactor.ElementExtensions.Foreground(
                                                                Microsoft.UI.Reactor.ElementExtensions.TextWrapping(
                                                                    Microsoft.UI.Reactor.ElementExtensions.FontSize(
                                                                        Microsoft.UI.Reactor.Factories.TextBlock(statusText),
                                                                        12),
                                                                    TextWrapping.Wrap),
                                                                Theme.Ref(statusBrush))),
                                                        Theme.Ref("ChatStrokeBrush")),
                                                    1),
                                                ChatVisuals.SurfaceRadius),
                                            4, 0),
                                        240),
                                    8, 0, 0, 0),
                                Microsoft.UI.Xaml.VerticalAlignment.Center),
                            0,
                            1)
                    ]),
                "ChatSubagentWaitRow_" + child.Id),
            statusText);
    }
}

/// <summary>
/// Hosts the wait list. The generated ChatSubagentWaitTabScopeElement wraps it so Render can place
/// the rows grid in its Content.
/// </summary>
internal sealed class ChatSubagentWaitTabScope : Microsoft.UI.Xaml.Controls.ContentControl
{
    public ChatSubagentWaitTabScope()
    {
        // Stretch lets the rows grid fill the bordered width, so each row's star column pushes its
        // pill to the right edge.
        HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        // The container itself never takes focus, so tabbing moves straight to the link buttons
        // inside.
        IsTabStop = false;
        // The Raw view keeps this wrapper out of the UI Automation content and control views, so
        // assistive tools reach the rows directly.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    }
}

[Microsoft.UI.Reactor.Wrappers.GenerateReactorWrapper(typeof(ChatSubagentWaitTabScope), AutoDiscover = false, RegisterAssembly = false)]
[Microsoft.UI.Reactor.Wrappers.WrapContent("Content")]
internal sealed partial record ChatSubagentWaitTabScopeElement;
