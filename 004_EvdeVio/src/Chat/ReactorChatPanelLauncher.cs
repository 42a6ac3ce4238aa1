/*
 * Builds the conversation panel launcher, a scrollable vertical list of buttons that each open one
 * panel through the ChatConversationPanelState passed in. The Files and Subagents entries appear
 * only when panels.AreSubagentsReady is true, and the Dashboard entry only when a dashboard target
 * is given. When none of them apply, a wrapped placeholder message is shown instead. Entry builds
 * each button, and every click lambda captures the revision or dashboard from the render that
 * created it.
 */
namespace EvdeVio.Chat;

using Microsoft.UI.Reactor.Core;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.Factories;
using U = Microsoft.UI.Xaml;
using C = Microsoft.UI.Xaml.Controls;
using UT = Microsoft.UI.Text;
using WS = Microsoft.UI.Xaml.Automation.Peers;
using CT = Microsoft.UI.Xaml.Controls.Primitives;
using MD = Microsoft.UI.Xaml.Media;
using WU = Microsoft.UI;
using Reactor = Microsoft.UI.Reactor;
using EvdeVio.Helpers;

internal static class ReactorChatPanelLauncher
{
    internal static Element Render(
        ChatConversationPanelState panels,
        long revision,
        SelvaVia.Shared.Dashboards.BoardSessionTarget? dashboard)
    {
        var entries = new List<Element>();
        // Both entries depend on the same readiness flag. The lambdas capture this render's
        // revision, so a click passes the value seen when the list was built, not a later one.
        if (panels.AreSubagentsReady)
        {
            entries.Add(Entry(
                "\uE8DA",
                L("Chat_Files_Title", "Files"),
                L("Chat_Panel_LauncherFiles", "Files this session edited or read."),
                "ConversationPanelLauncherFiles",
                () => panels.OpenFiles(revision)));
            entries.Add(Entry(
                "\uE99A",
                L("Chat_Subagents_Title", "Subagents"),
                L("Chat_Panel_LauncherSubagents", "Follow delegated work from this conversation."),
                "ConversationPanelLauncherSubagents",
                () => panels.OpenSubagents(revision)));
        }
        if (dashboard != null)
        {
            entries.Add(Entry(
                "\uF246",
                L("Chat_Panel_Dashboard", "Dashboard"),
                L("Chat_Panel_LauncherDashboard", "Widgets and tabs this session published."),
                "ConversationPanelLauncherDashboard",
                () => panels.OpenDashboard(dashboard)));
        }
        // Counted before the placeholder is added, because afterwards the list always holds one
        // element; the flag also drives IsTabStop below.
        var empty = entries.Count == 0;
        if (empty)
        {
            entries.Add(
                TextBlock(L("Chat_Panel_LauncherEmpty", "No panels are available for this conversation yet."))
                    .TextWrapping(U.TextWrapping.Wrap)
                    .Set(ChatVisuals.StyleSecondaryText)
                    .Margin(8, 0)
                    .AutomationId("ConversationPanelLauncherEmpty"));
        }
        // The viewer takes keyboard focus only when it shows the placeholder, since otherwise the
        // buttons are the focus targets. Turning off horizontal scrolling makes descriptions wrap
        // to the panel width.
        return ScrollViewer(VStack(4, entries.ToArray()).Margin(4, 8))
            .AutomationName(L("Chat_Panel_Launcher", "Explore panels"))
            .AutomationId("ConversationPanelLauncher")
            .IsTabStop(empty)
            .Set(scroll => scroll.HorizontalScrollBarVisibility = U.Controls.ScrollBarVisibility.Disabled);
    }

    /// <summary>
    /// Lays out an auto-width glyph column beside a star column holding the title and description.
    /// The glyph is set to Raw so assistive tools read the title and help text instead. Each
    /// automation id is distinct among the three entries and also serves as the element key, so
    /// buttons keep their identity when another entry appears or disappears.
    /// </summary>
    private static Element Entry(
        string glyph,
        string title,
        string description,
        string automationId,
        Action open) =>
        Button(Grid(
            [Reactor.Core.GridSize.Auto, Reactor.Core.GridSize.Star(1)],
            [Reactor.Core.GridSize.Auto],
            TextBlock(glyph)
                .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
                .FontSize(16)
                .VAlign(U.VerticalAlignment.Top)
                .Margin(0, 2, 0, 0)
                .AccessibilityView(WS.AccessibilityView.Raw)
                .Grid(0, 0, 1, 1),
            VStack(2,
                TextBlock(title).FontSize(14),
                TextBlock(description)
                    .FontSize(12)
                    .TextWrapping(U.TextWrapping.Wrap)
                    .Set(ChatVisuals.StyleSecondaryText))
                .Margin(12, 0, 0, 0)
                .Grid(0, 1, 1, 1)),
            () => open())
          .Resources(ChatVisuals.ToolbarButtonResources)
          .HAlign(U.HorizontalAlignment.Stretch)
          .HorizontalContentAlignment(U.HorizontalAlignment.Stretch)
          .Padding(8)
          .AutomationName(title)
          .HelpText(description)
          .AutomationId(automationId)
          .WithKey(automationId);

    private static string L(string key, string fallback) => ReactorQuestionPanel.L(key, fallback);
}
