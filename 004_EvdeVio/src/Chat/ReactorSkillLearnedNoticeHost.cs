/*
 * Renders a "Learned" notice that lists skill changes and offers an undo through an optional
 * ChatSkillUndoTracker. Undo status is read from the tracker on every render; the component keeps
 * no copy of it. When an undo task completes, a continuation bumps a version counter to force a
 * fresh render, and a mounted flag stops that continuation from touching state after unmount. The
 * notice shows, in turn, an Undo button, a spinner while pending, an "Undone" confirmation, or an
 * error line after failure.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Layout;
using Windows.UI.Text;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

internal sealed record ReactorSkillLearnedNoticeProps(ChatSkillChangeNotice Notice, ChatSkillUndoTracker? Tracker, string EntryId, double LabelWidth);

internal sealed class ReactorSkillLearnedNotice : Component<ReactorSkillLearnedNoticeProps>
{
    public override Element Render()
    {
        var props = Props;
        var notice = props.Notice;
        var tracker = props.Tracker;
        // version exists only to trigger re-renders; versionRef holds the latest count so a late
        // continuation increments from the current value rather than one captured by an older
        // render.
        var (version, setVersion) = UseState(0);
        var versionRef = UseRef(0);
        var mounted = UseRef(true);
        // The continuation runs on the thread pool once the task finishes, whatever its outcome,
        // and only bumps the version while the component is still mounted.
        void Bind(Task<ChatSkillUndoStatus>? task) => task?.ContinueWith(_ =>
        {
            if (mounted.Current)
                setVersion(++versionRef.Current);
        }, TaskScheduler.Default);
        UseEffect(() =>
        {
            mounted.Current = true;
            // The cleanup clears the flag so continuations that finish later skip setVersion.
            return () => mounted.Current = false;
        });
        // Re-attaches to an undo already in flight whenever notice or tracker changes, so a
        // re-created component still refreshes when that task ends.
        UseEffect(() => Bind(tracker?.PendingTask(notice)), notice, tracker);

        // With no tracker the status is Idle, so no undo control appears.
        var status = tracker?.StatusOf(notice) ?? ChatSkillUndoStatus.Idle;
        var undone = status == ChatSkillUndoStatus.Undone;
        var pending = status == ChatSkillUndoStatus.Pending;
        var learned = ReactorChatNotices.L("Chat_SkillLearned_Label", "Learned");
        var automationSuffix = ReactorChatNotices.AutomationSuffix(props.EntryId);
        var items = new List<Element>
        {
            ReactorChatNotices.Glyph("\uEA80", "TextFillColorSecondaryBrush").WithKey("icon"),
            ReactorChatNotices.Muted(learned, "TextFillColorSecondaryBrush").FontWeight(FontWeights.SemiBold).WithKey("label"),
        };
        foreach (var skill in notice.Skills)
            items.Add(Skill(skill, undone).WithKey("skill:" + skill.Action + ":" + skill.Name));
        if (undone)
        {
            items.Add(Factories.HStack(4,
                    ReactorChatNotices.Glyph("\uE73E", "SystemFillColorSuccessBrush"),
                    ReactorChatNotices.Muted(ReactorChatNotices.L("Chat_SkillLearned_Undone", "Undone"), "SystemFillColorSuccessBrush").FontWeight(FontWeights.SemiBold))
                .Margin(6, 0, 0, 0)
                .AutomationId("ChatSkillUndone_" + automationSuffix)
                .LiveRegion(AutomationLiveSetting.Polite)
                .WithKey("undone"));
        }
        else if (tracker?.CanUndo == true || pending)
        {
            var label = pending ? ReactorChatNotices.L("Chat_SkillLearned_Undoing", "Undoing…") : ReactorChatNotices.L("Chat_SkillLearned_Undo", "Undo");
            items.Add(Factories.Button(Factories.HStack(4,
                        pending
                            ? ChatVisuals.SubagentSpinner(12).WithKey("spinner")
                            : ReactorChatNotices.Glyph("\uE7A7", "TextFillColorSecondaryBrush").WithKey("icon"),
                        ReactorChatNotices.Muted(label, "TextFillColorSecondaryBrush").FontWeight(FontWeights.SemiBold).WithKey("label")), () =>
                {
                    // Status is checked again at click time because the rendered status may be
                    // stale, so a second undo is not started while one is pending.
                    if (tracker is not null && tracker.StatusOf(notice) != ChatSkillUndoStatus.Pending)
                    {
                        Bind(tracker.UndoAsync(notice));
                        // Bumping right away makes the next render pick up the Pending status
                        // without waiting for the task.
                        setVersion(++versionRef.Current);
                    }
                })
                .SubtleButton()
                .Padding(6, 2)
                .MinHeight(0)
                .MinWidth(0)
                .Margin(6, 0, 0, 0)
                .IsEnabled(!pending)
                .Opacity(pending ? 0.6 : 1)
                .AutomationName(label)
                .AutomationId("ChatSkillUndo_" + automationSuffix)
                .WithKey("undo"));
        }
        // Items wrap onto extra rows rather than overflow LabelWidth.
        var line = ReactorChatNotices.Ruled((Factories.FlexRow(items.ToArray()) with
            {
                Wrap = FlexWrap.Wrap,
                ColumnGap = 6,
                RowGap = 2,
                AlignItems = FlexAlign.Center,
            })
            .MaxWidth(props.LabelWidth));
        // Only the Failed status shows the error, announced assertively; otherwise an empty
        // element keeps the keyed "error" slot.
        var error = status == ChatSkillUndoStatus.Failed
            ? ReactorChatNotices.Muted(ReactorChatNotices.L("Chat_SkillLearned_UndoError", "Couldn’t undo the skill change. Try again."), "SystemFillColorCriticalBrush")
                .TextAlignment(TextAlignment.Center)
                .HAlign(HorizontalAlignment.Center)
                .MaxWidth(props.LabelWidth)
                .Margin(0, 6, 0, 0)
                .AutomationId("ChatSkillUndoError_" + automationSuffix)
                .LiveRegion(AutomationLiveSetting.Assertive)
            : Factories.Empty();
        return Factories.VStack(0, line.WithKey("line"), error.WithKey("error"))
            .Margin(0, 8)
            .AutomationName(learned)
            .AutomationId("ChatSkillLearned_" + automationSuffix);
    }

    private static Element Skill(ChatSkillChange skill, bool undone)
    {
        // The dot and verb are hidden from automation as raw views; the row's automation name
        // comes from SkillAccessibleName instead. After an undo, the name is greyed and struck
        // through, and the tooltip falls back to the plain name when no tooltip text exists.
        return Factories.HStack(4,
                ReactorChatNotices.Muted("·", "TextFillColorSecondaryBrush").AccessibilityView(AccessibilityView.Raw),
                ReactorChatNotices.Muted(ChatNoticePresentation.SkillVerb(skill.Action, ReactorChatNotices.L), "TextFillColorSecondaryBrush").AccessibilityView(AccessibilityView.Raw),
                ChatVisuals.FollowCodeFont(Factories.TextBlock(skill.Name)
                    .FontFamily(ChatVisuals.CodeFontFamily)
                    .FontSize(12)
                    .Foreground(Theme.Ref(undone ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush"))
                    .TextDecorations(undone ? TextDecorations.Strikethrough : TextDecorations.None)
                    .TextWrapping(TextWrapping.NoWrap)
                    .TextTrimming(TextTrimming.CharacterEllipsis)
                    .MaxWidth(ReactorChatNotices.NameMaxWidth)
                    .VAlign(VerticalAlignment.Center)
                    .ToolTip(ChatNoticePresentation.SkillToolTip(skill) ?? skill.Name)
                    .AccessibilityView(AccessibilityView.Raw)))
            .AutomationName(ChatNoticePresentation.SkillAccessibleName(skill, ReactorChatNotices.L));
    }
}
