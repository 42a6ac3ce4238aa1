/*
 * Builds the chat zero-state. Header shows the agent's avatar, name and a subtitle, sized from the
 * viewport width. Secondary lists either recent threads or suggested prompts beneath it. Recent
 * rows and suggestions both go through Choice, which makes a stretched, borderless button and
 * passes the pick back through the caller's callback, as a thread id or the localized prompt text.
 * The disabled flag or a missing callback turns the buttons off rather than hiding them.
 */
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Chat;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Chat;

internal static class ReactorChatWelcome
{
    internal static Element Header(WorkspaceAgent agent, double viewportWidth)
    {
        // The same size goes to the native avatar's Update call and to its layout Size, so the
        // drawn avatar and its box stay equal.
        var avatarSize = ChatVisuals.WelcomeAvatarSize(viewportWidth);
        return VStack(8,
            NativeChatWelcomeAvatarElement.NativeChatWelcomeAvatar().Set(avatar => avatar.Update(agent, avatarSize, null))
                .Size(avatarSize, avatarSize)
                .HAlign(global::Microsoft.UI.Xaml.HorizontalAlignment.Center)
                .Margin(0, 0, 0, 8)
                .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw)
                .AutomationId("ChatWelcomeAvatar"),
            TextBlock(agent.Name)
                .FontSize(24)
                .FontWeight(FontWeights.SemiBold)
                .TextWrapping(global::Microsoft.UI.Xaml.TextWrapping.Wrap)
                .TextAlignment(global::Microsoft.UI.Xaml.TextAlignment.Center)
                .HAlign(global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch)
                .AutomationId("ChatWelcomeAgent"),
            TextBlock(LocalizationHelper.GetString("Chat_ZeroState_WelcomeSubtitle"))
                .FontSize(14)
                .Foreground(Theme.Ref("ChatSecondaryTextBrush"))
                .TextWrapping(global::Microsoft.UI.Xaml.TextWrapping.Wrap)
                .TextAlignment(global::Microsoft.UI.Xaml.TextAlignment.Center)
                .HAlign(global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch)
                .AutomationId("ChatWelcomeHint"))
            .Margin(0, 0, 0, 16)
            .HAlign(global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch);
    }

    internal static Element Secondary(
        IReadOnlyList<ChatThread> recents,
        Action<string> onRecentPicked,
        Action<string> onSuggestionPicked,
        bool disabled,
        bool askSelvaViaAvailable = false)
    {
        var children = new List<Element>();
        // Recents and suggestions are exclusive. Suggestions appear only when there are no recent
        // threads, so the Recent heading never stands alone over an empty list.
        if (recents.Count > 0)
        {
            children.Add(TextBlock(LocalizationHelper.GetString("Chat_ZeroState_RecentChats"))
                .FontWeight(FontWeights.SemiBold)
                .FontSize(14)
                .Margin(0, 0, 0, 4));
            // Each thread becomes one RecentChat row, kept in the order the list gives.
            children.AddRange(recents.Select(thread => RecentChat(thread, onRecentPicked, disabled)));
        }
        else
        {
            // Which suggestions are offered depends on askSelvaViaAvailable.
            foreach (var (identifier, resourceKey) in ChatWelcomePresentation.Suggestions(askSelvaViaAvailable))
            {
                // The prompt is resolved once and captured, so the callback receives the same
                // localized text the button shows.
                var prompt = LocalizationHelper.GetString(resourceKey);
                // A suggestion is enabled only when the welcome is not disabled and a callback
                // exists. The identifier serves as the element key and as part of the automation
                // id.
                children.Add(Choice(prompt, "ChatSuggestion_" + identifier, () => onSuggestionPicked?.Invoke(prompt), !disabled && onSuggestionPicked != null).WithKey(identifier));
            }
        }
        // The list is capped at 768 wide but otherwise stretches with its container.
        return VStack(8, children.ToArray()).MaxWidth(768).HAlign(global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch).AutomationId("ChatWelcomeSecondary");
    }

    private static Element RecentChat(ChatThread thread, Action<string> onRecentPicked, bool disabled)
    {
        // lastUsed is the short text shown in the row. lastActive is the full local timestamp,
        // used only for help text and the tooltip, and is empty when UpdatedAt is null.
        var lastUsed = ChatWelcomePresentation.LastUsed(thread.UpdatedAt, DateTimeOffset.UtcNow);
        // ToString("g") formats with the current culture's short date and time pattern.
        var lastActive = thread.UpdatedAt is { } updatedAt ? LocalizationHelper.Format("WorkspaceShell_SessionMenu_LastActiveFormat", updatedAt.ToLocalTime().ToString("g")) : "";
        // lastActive is passed into Choice's lastUsed parameter, so the help text and tooltip
        // carry the full timestamp, while the grid shows the short lastUsed text.
        return Choice(thread.DisplayTitle, "ChatRecent_" + thread.Id, () => onRecentPicked?.Invoke(thread.Id), !disabled && onRecentPicked != null, Grid(
            [GridSize.Star(1), GridSize.Auto],
            [GridSize.Auto],
            TextBlock(thread.DisplayTitle).FontSize(13).TextTrimming(global::Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis).TextAlignment(global::Microsoft.UI.Xaml.TextAlignment.Left).VAlign(global::Microsoft.UI.Xaml.VerticalAlignment.Center)
                .Grid(0, 0, 1, 1).AutomationId("ChatRecentTitle_" + thread.Id),
            TextBlock(lastUsed).FontSize(12).Foreground(Theme.Ref("ChatSecondaryTextBrush")).Margin(lastUsed.Length > 0 ? 12 : 0, 0, 0, 0).HAlign(global::Microsoft.UI.Xaml.HorizontalAlignment.Right).VAlign(global::Microsoft.UI.Xaml.VerticalAlignment.Center)
                .Grid(0, 1, 1, 1).AutomationId("ChatRecentTime_" + thread.Id)),
            lastActive)
            .Padding(12, 8).WithKey(thread.Id);
    }

    /// <summary>
    /// Plain text becomes a wrapping TextBlock button. Custom content is stretched horizontally so
    /// that a grid inside it can push its Auto column to the right edge.
    /// </summary>
    private static Element Choice(string text, string id, Action action, bool enabled, Element? content = null, string? lastUsed = null)
    {
        var button = content != null
            ? Button(content, action).HorizontalContentAlignment(global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch)
            : Button(TextBlock(text).TextWrapping(global::Microsoft.UI.Xaml.TextWrapping.Wrap), action);
        // The shared toolbar button resources are applied first, and ButtonBackground is then
        // overridden with a secondary fill brush.
        var choice = button.IsEnabled(enabled).MinHeight(40).BorderThickness(0)
            .Resources(resources => { ChatVisuals.ToolbarButtonResources(resources); resources.Set("ButtonBackground", Theme.Ref("ControlAltFillColorSecondaryBrush")); })
            .HAlign(global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch)
            .AutomationId(id)
            .AutomationName(text);
        // Help text and tooltip are set only for content buttons. The tooltip is the text alone
        // when lastUsed is null or empty; otherwise it is the text, a line break, then lastUsed.
        return content == null ? choice : choice.HelpText(lastUsed ?? "").ToolTip(string.IsNullOrEmpty(lastUsed) ? text : text + "\n" + lastUsed);
    }
}
