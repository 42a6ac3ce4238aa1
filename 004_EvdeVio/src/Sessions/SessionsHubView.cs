/*
 * Static builders that return Reactor element trees for the sessions hub: glyph icons, buttons,
 * badges, pills, avatars, tiles, cards, headings and menu items. Color ids such as "blue" become
 * theme resource keys through Strong and Tint, which use SessionsHubPresentation.Pascal. Purely
 * decorative pieces are marked with the Raw accessibility view so screen readers skip them.
 * Interactive and informative pieces carry automation names, tooltips or automation ids instead.
 */
using Microsoft.UI.Reactor.Core;
using CoreTheme = Microsoft.UI.Reactor.Core.Theme;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Sessions;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.GridExtensions;
using EvdeVio.Helpers;

namespace EvdeVio.Sessions;

internal static class SessionsHubView
{
    public static Element Glyph(string glyph, double size = 16, ThemeRef? foreground = null)
    {
        // Text scaling is turned off so the glyph keeps its given size under system text scaling,
        // and the Raw view keeps the icon character out of the automation tree.
        Element element = TextBlock(glyph)
            .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
            .FontSize(size)
            .Set(static block => block.IsTextScaleFactorEnabled = false)
            .AccessibilityView(AccessibilityView.Raw);
        // Without a foreground, the glyph keeps the color it inherits from its container.
        return foreground is { } color ? element.Foreground(color) : element;
    }

    public static Element CommandButton(string glyph, string label, Action onClick, bool enabled = true, string? automationId = null, bool accent = false, string? tooltip = null)
    {
        // The visible label also becomes the automation name, so screen readers announce the same
        // text.
        var button = Button(
                HStack(8, Glyph(glyph, 14).VAlign(VerticalAlignment.Center), TextBlock(label).VAlign(VerticalAlignment.Center)),
                onClick)
            .AutomationName(label);
        if (accent)
        {
            button = button.AccentButton();
        }

        // With no tooltip given, the label is reused. A missing automation id becomes an empty
        // string.
        return button
            .IsEnabled(enabled)
            .ToolTip(tooltip ?? label)
            .AutomationId(automationId ?? "");
    }

    public static Element WithMutationHelp(Element control, SessionsHubState state, string actionTooltip)
    {
        // When rows cannot be changed, the tooltip and help text explain why instead of describing
        // the action. The control's enabled state is left to the caller.
        string tip = state.CanMutateRows ? actionTooltip : SessionsHubPresentation.T("RosterNotCurrent");
        return control.ToolTip(tip).HelpText(tip);
    }

    public static Element IconButton(string glyph, string label, Action onClick, bool enabled = true, string? automationId = null)
    {
        // An icon-only button has no visible text, so the label is the only source of its
        // automation name and tooltip.
        return Button(Glyph(glyph, 14), onClick)
            .SubtleButton()
            .IsEnabled(enabled)
            .AutomationName(label)
            .ToolTip(label)
            .Padding(8, 6)
            .AutomationId(automationId ?? "");
    }

    public static Element Badge(string text, ThemeRef background, ThemeRef foreground, string? automationId = null)
    {
        // Long badge text is cut with an ellipsis rather than wrapped, so the badge stays one line
        // high.
        return Border(TextBlock(text).FontSize(12).Foreground(foreground).TextTrimming(TextTrimming.CharacterEllipsis))
            .Background(background)
            .CornerRadius(4)
            .Padding(6, 1)
            .VAlign(VerticalAlignment.Center)
            .AutomationId(automationId ?? "");
    }

    public static Element NeutralBadge(string text, string? automationId = null)
        => Badge(text, CoreTheme.Ref("SubtleFillColorSecondaryBrush"), CoreTheme.SecondaryText, automationId);

    public static Element EmptyState(string glyph, string title, string body, Element? action = null, string? automationId = null, string colorId = "blue")
    {
        // The 80×80 border with corner radius 40 forms a circle behind the glyph. The optional
        // action is centered under the text, and Empty() takes its place when none is given.
        return VStack(8,
                Border(Glyph(glyph, 32, Strong(colorId)).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                    .Size(80, 80)
                    .CornerRadius(40)
                    .Background(Tint(colorId))
                    .HAlign(HorizontalAlignment.Center)
                    .Margin(0, 0, 0, 8),
                TextBlock(title).FontSize(16).FontWeight(FontWeights.SemiBold).HAlign(HorizontalAlignment.Center).TextAlignment(TextAlignment.Center),
                TextBlock(body).FontSize(13).Foreground(CoreTheme.SecondaryText).HAlign(HorizontalAlignment.Center).TextAlignment(TextAlignment.Center).TextWrapping(TextWrapping.Wrap).MaxWidth(420),
                action is null ? Empty() : action.HAlign(HorizontalAlignment.Center).Margin(0, 8, 0, 0))
            .HAlign(HorizontalAlignment.Center)
            .VAlign(VerticalAlignment.Center)
            .Margin(0, 48, 0, 48)
            .LiveRegion(AutomationLiveSetting.Polite)
            .AutomationId(automationId ?? "SessionsHubEmpty");
    }

    /// <summary>
    /// Builds the theme key from the color id, so "blue" resolves "SessionColorBlueBrush" here and
    /// "SessionColorBlueTintBrush" in Tint.
    /// </summary>
    public static ThemeRef Strong(string colorId) => CoreTheme.Ref("SessionColor" + SessionsHubPresentation.Pascal(colorId) + "Brush");
    public static ThemeRef Tint(string colorId) => CoreTheme.Ref("SessionColor" + SessionsHubPresentation.Pascal(colorId) + "TintBrush");

    public static Element Avatar(string? emoji, string name, string colorId, double size)
    {
        // A blank or whitespace-only emoji counts as missing, so the avatar shows initials from
        // the name instead.
        bool hasEmoji = !string.IsNullOrWhiteSpace(emoji);
        return Border(
                TextBlock(hasEmoji ? emoji.Trim() : SessionAppearance.Initials(name))
                    .FontSize(Math.Round(size * (hasEmoji ? 0.5 : 0.38)))
                    .FontWeight(FontWeights.SemiBold)
                    .Foreground(Strong(colorId))
                    .Set(static block => block.IsTextScaleFactorEnabled = false)
                    .HAlign(HorizontalAlignment.Center)
                    .VAlign(VerticalAlignment.Center))
            .Size(size, size)
            .CornerRadius(size / 2)
            .Background(Tint(colorId))
            .VAlign(VerticalAlignment.Center)
            .AccessibilityView(AccessibilityView.Raw);
    }

    public static Element AgentAvatar(SessionsHubAgent? agent, string? fallbackName, double size)
        => Avatar(agent?.Emoji, agent?.Name ?? fallbackName, SessionAppearance.PaletteColor(agent?.Id ?? fallbackName)!, size);

    public static Element Pill(string text, string colorId, string? glyph = null, string? automationId = null)
    {
        var children = new List<Element>();
        // The optional glyph goes before the text, in the same strong color.
        if (glyph is not null)
        {
            children.Add(Glyph(glyph, 11, Strong(colorId)).VAlign(VerticalAlignment.Center));
        }

        children.Add(
            TextBlock(text)
                .FontSize(12)
                .FontWeight(FontWeights.SemiBold)
                .Foreground(Strong(colorId))
                .TextTrimming(TextTrimming.CharacterEllipsis)
                .VAlign(VerticalAlignment.Center));
        // The padding has one more unit at the bottom than at the top.
        return Border(HStack(4, children.ToArray()))
            .Background(Tint(colorId))
            .CornerRadius(10)
            .Padding(8, 1, 8, 2)
            .VAlign(VerticalAlignment.Center)
            .AutomationId(automationId ?? "");
    }

    /// <summary>
    /// A decorative filled circle of the strong color; it contains nothing and is hidden from
    /// automation.
    /// </summary>
    public static Element ColorDot(string colorId, double size = 10)
        => Border(Empty()).Size(size, size).CornerRadius(size / 2).Background(Strong(colorId)).VAlign(VerticalAlignment.Center).AccessibilityView(AccessibilityView.Raw);

    public static Element IconTile(string glyph, string colorId, double size = 36)
        => Border(Glyph(glyph, Math.Round(size * 0.45), Strong(colorId)).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
            .Size(size, size)
            .CornerRadius(size / 4)
            .Background(Tint(colorId))
            .VAlign(VerticalAlignment.Center)
            .AccessibilityView(AccessibilityView.Raw);

    public static Element StatTile(string glyph, string colorId, string value, string label, string automationId)
        => Card(Grid(
                new[] { GridSize.Auto, GridSize.Star() },
                new[] { GridSize.Auto },
                IconTile(glyph, colorId, 40).Grid(0, 0),
                VStack(0,
                        TextBlock(value).FontSize(22).FontWeight(FontWeights.SemiBold).Set(static block => block.IsTextScaleFactorEnabled = false),
                        TextBlock(label).FontSize(12).Foreground(CoreTheme.SecondaryText).TextTrimming(TextTrimming.CharacterEllipsis))
                    .VAlign(VerticalAlignment.Center)
                    .Margin(12, 0, 0, 0)
                    .Grid(0, 1)),
                14, 10)
            .AutomationName(value + " " + label)
            .AutomationId(automationId);

    /// <summary>
    /// This overload builds a card with no padding.
    /// </summary>
    public static Element Card(Element child) => Card(child, 0, 0);
    public static Element Card(Element child, double horizontalPadding, double verticalPadding)
        => Border(child)
            .Padding(horizontalPadding, verticalPadding)
            .Background(CoreTheme.Ref("CardBackgroundFillColorDefaultBrush"))
            .WithBorder(CoreTheme.CardStroke, 1)
            .CornerRadius(8);

    public static Element Stage(Element child, string? automationId = null)
        => Border(child)
            .Padding(16)
            .Background(CoreTheme.Ref("CardBackgroundFillColorDefaultBrush"))
            .WithBorder(CoreTheme.CardStroke, 1)
            .CornerRadius(12)
            .AutomationId(automationId ?? "");

    /// <summary>
    /// The title is marked as a level-2 heading for navigation. The optional count becomes a pill
    /// formatted with the current culture, and Empty() takes its place when the count is null.
    /// </summary>
    public static Element SectionTitle(string title, int? count = null, string? automationId = null, string countColor = "blue")
        => HStack(8,
                TextBlock(title).FontSize(20).FontWeight(FontWeights.SemiBold).VAlign(VerticalAlignment.Center).HeadingLevel(AutomationHeadingLevel.Level2),
                count is null ? Empty() : Pill(count.Value.ToString(System.Globalization.CultureInfo.CurrentCulture), countColor))
            .VAlign(VerticalAlignment.Center)
            .AutomationId(automationId ?? "");

    public static void TagItems(SelectorBar bar, string prefix, params IReadOnlyList<string> ids)
    {
        // Items and ids are paired by index until the shorter list ends, so extra items stay
        // untagged and extra ids are ignored.
        for (int i = 0; i < bar.Items.Count && i < ids.Count; i++)
        {
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(bar.Items[i], prefix + ids[i]);
        }
    }

    /// <summary>
    /// The with expression gives a copy of the menu item data with an optional font icon and the
    /// enabled flag set.
    /// </summary>
    public static MenuFlyoutItemData Item(string text, string? glyph, Action onClick, bool enabled = true)
        => MenuItem(text, onClick) with
        {
            IconElement = glyph is null ? null : FontIcon(glyph),
            IsEnabled = enabled,
        };
}
