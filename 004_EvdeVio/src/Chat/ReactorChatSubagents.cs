/*
 * Renders a chat pane that lists subagent threads in "Running" and "Finished" groups, and a pill
 * that sums those threads up and opens that pane. Both components subscribe to the shared panel
 * state's Changed event and push a new throwaway state value so they re-render. Rows come from
 * ChatSubagentPresentation.Project, which is given the current UTC time at each render. The pane
 * runs a one-second dispatcher timer only while elapsed times can change on screen. The pill
 * removes itself when there is nothing worth showing.
 */
using System.Globalization;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using static Microsoft.UI.Reactor.Factories;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Chat;
using EvdeVio.Helpers;

namespace EvdeVio.Chat;

/// <summary>
/// Pane component; all display text goes through L, so every label is looked up by key with an
/// English fallback.
/// </summary>
internal sealed class ReactorChatSubagents : Component<ReactorChatSubagentsProps>
{
    static readonly TimeSpan ElapsedRefreshInterval = TimeSpan.FromSeconds(1);

    public override Element Render()
    {
        // The tick value is read only to seed the timer's counter; each setTick forces a
        // re-render, which re-projects rows against a fresh UtcNow so elapsed text advances.
        var (tick, setTick) = UseState(0L);
        // The revision value is discarded; calling the setter exists only to force a re-render
        // when the panel state changes.
        var (_, setPanelRevision) = UseState(0L);
        var panels = Props.Panels;
        UseEffect(() =>
        {
            // The counter lives inside the effect, so each subscription starts at 0 and every
            // event yields a new, larger value that the state hook treats as a change.
            long revision = 0;
            void OnChanged() => setPanelRevision(++revision);
            panels.Changed += OnChanged;
            return () => panels.Changed -= OnChanged;
        }, panels);
        var rows = ChatSubagentPresentation.Project(Props.Children, DateTimeOffset.UtcNow);
        // Ticking needs the pane shown, the "subagents" tab selected, and at least one running row
        // that is not queued and has a CreatedAt; otherwise no visible elapsed time would move.
        bool ticking = panels.Presented
            && panels.Selected == "subagents"
            && rows.Running.Any(row => row.Status != ChatSubagentStatus.Queued
                && row.Thread.CreatedAt.HasValue);
        // Keyed on ticking, so when it turns false the cleanup stops the timer, and when it turns
        // true a new timer starts; the non-ticking branch returns a no-op cleanup.
        UseEffect(() =>
        {
            if (!ticking) return () => { };
            // The timer comes from the current thread's dispatcher queue, so Tick fires on the UI
            // thread that renders this component.
            var timer = global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
            timer.Interval = ElapsedRefreshInterval;
            // Seeding from the current tick keeps values increasing across timer restarts, e.g.
            // tick 5 gives 6, 7, 8.
            long count = tick;
            void OnTick(global::Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args) => setTick(++count);
            timer.Tick += OnTick;
            timer.Start();
            return () =>
            {
                timer.Stop();
                timer.Tick -= OnTick;
            };
        }, ticking);
        string title = L("Chat_Subagents_Title", "Subagents");
        // With zero rows a wrapped hint shows; otherwise both groups are built, and Group hides
        // whichever one is empty.
        Element content = rows.Total == 0
            ? TextBlock(L("Chat_Subagents_Empty", "No subagents in the current session list.")).TextWrapping(TextWrapping.Wrap).Set(ChatVisuals.StyleSecondaryText).Margin(12)
            : VStack(8,
                Group("Running", L("Chat_Subagents_Running", "Running"), rows.Running),
                Group("Finished", L("Chat_Run_Finished", "Finished"), rows.Finished));
        // Horizontal scrolling is disabled so that long titles and summaries are trimmed with
        // ellipses rather than widening the list.
        return Border(ScrollViewer(content.Margin(8)).Set(scroll => scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled).AutomationId("ChatSubagentsList"))
            .AutomationId("ChatSubagentsPane")
            .AutomationName(title);
    }

    /// <summary>
    /// Builds one section: a level-3 heading with a count badge, then the rows; the key id keeps
    /// each section's identity stable when the other one appears or vanishes.
    /// </summary>
    static Element Group(
        string id,
        string heading,
        IReadOnlyList<ChatSubagentRow> rows)
    {
        if (rows.Count == 0) return Empty();
        return VStack(4,
            HStack(8,
                TextBlock(heading)
                    .FontSize(12)
                    .FontWeight(FontWeights.SemiBold)
                    .Set(ChatVisuals.StyleSecondaryText)
                    .VAlign(VerticalAlignment.Center),
                Border(TextBlock(rows.Count.ToString(CultureInfo.CurrentCulture)).FontSize(12).Set(ChatVisuals.StyleSecondaryText))
                    .Padding(7, 0)
                    .CornerRadius(9)
                    .Background(Theme.Ref("SubtleFillColorSecondaryBrush"))
                .VAlign(VerticalAlignment.Center))
            .Margin(8, 4)
            .HeadingLevel(AutomationHeadingLevel.Level3)
            .AutomationId("ChatSubagentsGroup_" + id)
            .AutomationName($"{heading}: {rows.Count}"),
            VStack(0, rows.Select(Row).ToArray()))
            .WithKey(id);
    }

    static Element Row(ChatSubagentRow row)
    {
        var thread = row.Thread;
        string status = StatusText(row.Status);
        // Activity is appended only while running and non-blank, e.g. "Working · " followed by the
        // activity text; finished rows show the bare status.
        string summary = row.IsRunning && !string.IsNullOrWhiteSpace(thread.CurrentActivity)
            ? status + " · " + thread.CurrentActivity
            : status;
        // A null Elapsed becomes an empty string, which leaves the right column blank and drops
        // out of the accessible name.
        string elapsed = row.Elapsed is { } elapsedTime
            ? ChatRunProgressProjection.ElapsedMilliseconds(elapsedTime.TotalMilliseconds)
            : "";
        bool failed = row.Status == ChatSubagentStatus.Failed;
        // The status line is hidden only for a row that is not running and whose status is Done.
        bool showStatusText = row.IsRunning || row.Status != ChatSubagentStatus.Done;
        // Empty parts are skipped, so title "Build", summary "Queued" and no elapsed give "Build,
        // Queued".
        string accessibleName = string.Join(", ", new[] { thread.Title, summary, elapsed }
            .Where(part => part.Length > 0));
        // Three columns: avatar, a text stack that takes the leftover width, and elapsed time;
        // running rows get a taller minimum height.
        return Grid(new[] { GridSize.Auto, GridSize.Star(1), GridSize.Auto }, new[] { GridSize.Auto },
            Avatar(row).Grid(column: 0),
            VStack(2,
                    TextBlock(thread.Title)
                        .FontSize(14)
                        .FontWeight(FontWeights.SemiBold)
                        .Foreground(Theme.Ref("ChatTextBrush"))
                        .TextTrimming(TextTrimming.CharacterEllipsis)
                        .ToolTip(thread.Title),
                    showStatusText
                        ? TextBlock(summary)
                            .FontSize(12)
                            .Foreground(Theme.Ref(
                                failed ? "SystemFillColorCriticalBrush" : "ChatSecondaryTextBrush"))
                            .TextTrimming(TextTrimming.CharacterEllipsis)
                            .ToolTip(summary)
                        : Empty())
                .VAlign(VerticalAlignment.Center)
                .Margin(12, 0).Grid(column: 1),
            TextBlock(elapsed)
                .FontSize(12)
                .Set(ChatVisuals.StyleSecondaryText)
                .VAlign(VerticalAlignment.Center)
                .Grid(column: 2))
            .MinHeight(row.IsRunning ? 56 : 40)
            .Padding(8, 4)
            .AutomationName(accessibleName)
            .ItemStatus(status)
            .AutomationId("ChatSubagent_" + thread.Id)
            .WithKey(thread.Id);
    }

    static Element Avatar(ChatSubagentRow row)
    {
        // Running avatars are 32 wide and the others 24, e.g. 32 gives a 36-wide host, so the
        // 16-wide badge anchored bottom-right overlaps the circle's corner.
        double size = row.IsRunning ? 32 : 24;
        string backgroundBrush = row.Status switch
        {
            ChatSubagentStatus.Done => "SystemFillColorSuccessBackgroundBrush",
            ChatSubagentStatus.Failed => "SystemFillColorCriticalBackgroundBrush",
            _ => "SubtleFillColorSecondaryBrush",
        };
        // Working and waiting-for-subagents show a spinner, Done and Failed show a glyph, and
        // every other status gets no badge at all.
        Element? glyph = row.Status switch
        {
            ChatSubagentStatus.Working or ChatSubagentStatus.AwaitingSubagents => ChatVisuals.SubagentSpinner(10),
            ChatSubagentStatus.Done => Glyph("\uE73E", "SystemFillColorSuccessBrush"),
            ChatSubagentStatus.Failed => Glyph("\uEA39", "SystemFillColorCriticalBrush"),
            _ => null,
        };
        double hostSize = size + 4;
        // The circle sits top-left and the badge bottom-right in one cell; the whole avatar is
        // hidden from automation because the row's name and ItemStatus already carry the status.
        return Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
            Border(
                    TextBlock("\uE99A")
                        .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
                        .FontSize(row.IsRunning ? 16 : 12)
                        .Foreground(Theme.Ref("ChatTextBrush"))
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center))
                .Size(size, size)
                .CornerRadius(size / 2)
                .Background(Theme.Ref(backgroundBrush))
                .HAlign(HorizontalAlignment.Left)
                .VAlign(VerticalAlignment.Top),
            glyph is null ? Empty()
                : Border(glyph.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                    .Size(16, 16)
                    .CornerRadius(8)
                    .Background(Theme.Ref("ChatCardBrush"))
                    .BorderBrush(Theme.Ref("ChatStrokeBrush"))
                    .BorderThickness(1)
                    .HAlign(HorizontalAlignment.Right)
                    .VAlign(VerticalAlignment.Bottom))
            .Size(hostSize, hostSize)
            .VAlign(VerticalAlignment.Center)
            .AccessibilityView(AccessibilityView.Raw);
    }

    static Element Glyph(string glyph, string brush) =>
        TextBlock(glyph)
            .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
            .FontSize(10)
            .Foreground(Theme.Ref(brush));

    /// <summary>
    /// Maps each status to localized text; the default arm covers Done and any value without its
    /// own arm.
    /// </summary>
    internal static string StatusText(ChatSubagentStatus status) => status switch
    {
        ChatSubagentStatus.Queued => L("Chat_Subagents_Queued", "Queued"),
        ChatSubagentStatus.Working => L("Chat_Run_Working", "Working"),
        ChatSubagentStatus.AwaitingAnswer => L("Chat_Run_Answer", "Waiting for your answer"),
        ChatSubagentStatus.AwaitingApproval => L("Chat_Subagents_AwaitingApproval", "Waiting for approval"),
        ChatSubagentStatus.AwaitingSubagents => L("Chat_Run_Subagents", "Waiting for subagents"),
        ChatSubagentStatus.Paused => L("Chat_Subagents_Paused", "Paused"),
        ChatSubagentStatus.Background => L("Chat_Subagents_Background", "Background"),
        ChatSubagentStatus.Stopped => L("Chat_Subagents_Stopped", "Stopped"),
        ChatSubagentStatus.Failed => L("Chat_Subagents_Failed", "Failed"),
        ChatSubagentStatus.Ended => L("Chat_Run_Finished", "Finished"),
        _ => L("Chat_Subagents_Done", "Done"),
    };

    /// <summary>
    /// Delegates to ReactorQuestionPanel.L with the same resource key and fallback.
    /// </summary>
    static string L(string key, string fallback) => ReactorQuestionPanel.L(key, fallback);
}

/// <summary>
/// The pill gets the same shared panel state plus the child threads that it counts.
/// </summary>
internal sealed record ReactorChatSubagentsPillProps(
    ChatConversationPanelState Panels,
    IReadOnlyList<ChatThread> Children);

internal sealed class ReactorChatSubagentsPill : Component<ReactorChatSubagentsPillProps>
{
    public override Element Render()
    {
        var (_, setRevision) = UseState(0L);
        var (_, setThemeRevision) = UseState(0L);
        // The theme counter lives in a ref because the watcher callback is registered once on
        // mount and must keep incrementing the latest value, not a captured copy.
        var themeRevision = UseRef(0L);
        // High contrast is re-read at each render, so the setThemeRevision re-render from a theme
        // change picks up the new mode.
        bool highContrast = ChatThemeChanges.IsHighContrast();
        var panels = Props.Panels;
        UseEffect(() =>
        {
            long revision = 0;
            void OnChanged() => setRevision(++revision);
            panels.Changed += OnChanged;
            return () => panels.Changed -= OnChanged;
        }, panels);
        // All hooks run before this early return, so the hook order is the same on every render.
        if (Props.Children.Count == 0 || !panels.AreSubagentsReady) return Empty();
        var rows = ChatSubagentPresentation.Project(Props.Children, DateTimeOffset.UtcNow);
        // With nothing running, the pill stays only if the "subagents" tab is already among the
        // panel's tabs.
        if (rows.RunningCount == 0 && !panels.Tabs.Contains("subagents"))
            return Empty();
        int running = rows.RunningCount;
        string name = L("Chat_Subagents_Title", "Subagents");
        string count = rows.Total.ToString(CultureInfo.CurrentCulture);
        // The badge shows rows.Total, while the help text splits it, e.g. 2 running and 3 finished
        // gives "Subagents: 2 running, 3 finished".
        string helpTitle = string.Format(L("Chat_Subagents_PillName", "Subagents: {0} running, {1} finished"), running, rows.Finished.Count);
        Element icon = running > 0
            ? ChatVisuals.SubagentSpinner(14).AccessibilityView(AccessibilityView.Raw).AutomationId("ChatSubagentsPillSpinner")
            : ChatPanelPill.Muted(TextBlock("\uE99A").FontFamily(FluentIconCatalog.SymbolThemeFontFamily).FontSize(14), highContrast).AccessibilityView(AccessibilityView.Raw);
        // The revision is captured at render time, so a click passes OpenSubagents the panel
        // revision the pill was drawn from.
        long revisionAtRender = panels.Revision;
        return ChatPanelPill.Render(icon, name, count, "ChatSubagentsPillCount", helpTitle, "ChatSubagentsPill",
            highContrast, () => panels.OpenSubagents(revisionAtRender))
            .OnMount(control => ChatThemeChanges.Watch(control, () =>
            {
                ++themeRevision.Current;
                setThemeRevision(themeRevision.Current);
            }))
            .OnUnmount(control => ChatThemeChanges.Unwatch(control));
    }

    static string L(string key, string fallback) => ReactorQuestionPanel.L(key, fallback);
}
