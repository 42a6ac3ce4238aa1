/*
 * Builds the shared dashboard UI pieces: a vertical-only scroll viewer, small icon and chat
 * buttons, icon-font glyph text, and a centered status panel. The status panel has a badge, a
 * heading, an optional detail line and an optional action. Disconnected and Unavailable fill that
 * panel with localized text and preset art. Everything is stateless and returns fresh elements, so
 * callers can compose the results freely.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvdeVio.Helpers;
using EvdeVio.Presentation;

namespace EvdeVio.Dashboards;

internal static class DashboardsStates
{
    /// <summary>
    /// Horizontal scrolling is disabled, so content is measured against the viewport width and
    /// wraps instead of growing sideways; the vertical bar appears only when content overflows.
    /// </summary>
    public static ScrollViewerElement VerticalScroll(Element content) =>
        Factories.ScrollViewer(content) with
        {
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Enabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

    /// <summary>
    /// IconButton sets the generic label as both tooltip and automation name, and the later
    /// AutomationName call overrides only the name, so screen readers can tell apart chat buttons
    /// for different titles.
    /// </summary>
    public static Element ChatButton(string title, Action open, string id) =>
        IconButton("\uE8BD", LocalizationHelper.GetString("Dashboards_OpenChat"), open, id)
            .AutomationName(LocalizationHelper.Format("Dashboards_OpenChatFor", title));

    /// <summary>
    /// The brush is a theme resource key resolved through Theme.Ref. The Raw accessibility view
    /// keeps the decorative glyph out of what screen readers read.
    /// </summary>
    public static TextBlockElement Glyph(string glyph, double size, string brush = "TextFillColorSecondaryBrush") =>
        Factories.TextBlock(glyph)
            .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
            .FontSize(size)
            .Foreground(Theme.Ref(brush))
            .AccessibilityView(AccessibilityView.Raw);

    /// <summary>
    /// Art precedence: an explicit art element wins; otherwise alert picks the critical glyph
    /// badge, otherwise the hue badge. For example, Unavailable passes null art, alert false and a
    /// purple hue, so it gets a hue badge.
    /// </summary>
    public static Element Status(
        string id,
        string glyph,
        string title,
        string detail,
        Element action = null,
        bool alert = false,
        Element art = null,
        int hue = 0)
    {
        var children = new List<Element>
        {
            (art ?? (alert
                    ? (Element)DashboardsArt.GlyphBadge(glyph, "SystemFillColorCriticalBrush", "SystemFillColorCriticalBackgroundBrush", 72)
                    : DashboardsArt.HueBadge(glyph, hue, 72)))
                .HAlign(HorizontalAlignment.Center)
                .Margin(0, 0, 0, 4),
            Factories.TextBlock(title)
                .FontSize(20)
                .SemiBold()
                .TextWrapping(TextWrapping.WrapWholeWords)
                .TextAlignment(TextAlignment.Center)
                .HeadingLevel(AutomationHeadingLevel.Level2)
                .AutomationId(id + "Title"),
        };

        // Null, empty or whitespace-only detail adds no text block, so no blank gap is left in the
        // stack.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            children.Add(Factories.TextBlock(detail)
                .FontSize(14)
                .Foreground(Theme.Ref("TextFillColorSecondaryBrush"))
                .TextWrapping(TextWrapping.WrapWholeWords)
                .TextAlignment(TextAlignment.Center)
                .MaxWidth(440)
                .AutomationId(id + "Detail"));
        }

        if (action is not null)
        {
            // The caller's action element is centered and pushed 8 below the text, on top of the
            // stack's 12 spacing.
            children.Add(action.HAlign(HorizontalAlignment.Center).Margin(0, 8, 0, 0));
        }

        // Alerts use an assertive live region so the change interrupts screen readers; other
        // states are announced politely.
        return Factories.VStack(12, children.ToArray())
            .HAlign(HorizontalAlignment.Center)
            .VAlign(VerticalAlignment.Center)
            .Margin(24, 48)
            .LiveRegion(alert ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite)
            .AutomationId(id);
    }

    /// <summary>
    /// Passes alert as false but supplies the critical badge as art, so the panel looks critical
    /// while being announced politely.
    /// </summary>
    public static Element Disconnected(DashboardsPageState state)
    {
        // The delegate is read once, so the null check and the button's handler use the same
        // value.
        var openConnection = state.OpenConnection;
        return Status(
            "DashboardsDisconnected",
            "\uF384",
            LocalizationHelper.GetString("Dashboards_Disconnected_Title"),
            LocalizationHelper.GetString("Dashboards_Disconnected_Detail"),
            openConnection != null
                ? Factories.Button(LocalizationHelper.GetString("Dashboards_Disconnected_Action"), openConnection)
                    .AccentButton()
                    .AutomationName(LocalizationHelper.GetString("Dashboards_Disconnected_Action"))
                    .AutomationId("DashboardsOpenConnection")
                : null,
            false,
            DashboardsArt.GlyphBadge("\uF384", "SystemFillColorCriticalBrush", "SystemFillColorCriticalBackgroundBrush", 72),
            0);
    }

    public static Element Unavailable() =>
        Status(
            "DashboardsUnavailable",
            "\uE72E",
            LocalizationHelper.GetString("Dashboards_Unavailable_Title"),
            LocalizationHelper.GetString("Dashboards_Unavailable_Detail"),
            null,
            false,
            null,
            DashboardHues.Purple);

    /// <summary>
    /// A fixed 32 by 32 subtle button with no padding. The label becomes both tooltip and
    /// automation name.
    /// </summary>
    public static ButtonElement IconButton(string glyph, string label, Action onClick, string automationId) =>
        Factories.Button(Factories.Icon(Factories.FontIcon(glyph, null, null)), onClick)
            .SubtleButton()
            .Size(32, 32)
            .Padding(0)
            .ToolTip(label)
            .AutomationName(label)
            .AutomationId(automationId);
}
