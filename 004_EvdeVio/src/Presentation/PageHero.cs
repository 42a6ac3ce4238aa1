/*
 * Builds the shared hero section of status pages: a title header with an actions area, a
 * responsive grid of two to four summary tiles, and small tone-coloured attention badges. Each
 * builder wraps its containers in WithMotion, which attaches a setter that runs ConfigureMotion on
 * the native control. That setter adds reposition and entrance transitions only when both the
 * caller and the system allow animation. RevealAndHighlight works on live elements: it scrolls a
 * target into view, focuses it or its first focusable descendant, and flashes a fading accent
 * background. Highlights tracks at most one running storyboard per element, so a repeated call
 * replaces an earlier flash.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Animation;
using Microsoft.UI.Reactor.Core;
using EvdeVio.Helpers;
using Windows.UI.ViewManagement;
using WinColor = global::Windows.UI.Color;

namespace EvdeVio.Presentation;

/// <summary>Shared status-page hero markup, motion, focus, and tone mapping.</summary>
public static class PageHero
{
    /// <summary>
    /// Also used as the 12-pixel font size for badge text, badge glyphs, tile labels and the tile
    /// chevron, so changing it resizes that text too.
    /// </summary>
    private const double TileGap = 12;
    private const double HighlightDurationMs = 1200;
    /// <summary>
    /// Maps each element to its running highlight storyboard. It is weak-keyed, so entries don't
    /// keep discarded elements alive. RevealAndHighlight clears an element's entry before adding a
    /// new one, because Add rejects a key that is already present.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Storyboard> Highlights = new();

    public static Element Header(
        string automationId,
        string glyph,
        string title,
        string titleAutomationId,
        Element answerLine,
        Element? detailLine,
        Element actions,
        bool narrow,
        bool reducedMotion,
        bool highContrast = false,
        string? glyphAutomationId = null,
        Element? captionLine = null,
        string? pageTag = null,
        bool titleIsTabStop = false)
    {
        // Null optional lines become Empty elements, so the stack always holds four children in
        // the same slots. The title is limited to two lines with an ellipsis, and its tooltip
        // carries the full text.
        var text = Factories.VStack(4, [
                Factories.TextBlock(title)
                    .Set(native => native.Style = (Style)Application.Current.Resources["TitleTextBlockStyle"])
                    .FontSize(28)
                    .FontWeight(FontWeights.SemiBold)
                    .TextWrapping(TextWrapping.WrapWholeWords)
                    .MaxLines(2)
                    .TextTrimming(TextTrimming.CharacterEllipsis)
                    .ToolTip(title)
                    .AutomationId(titleAutomationId)
                    .IsTabStop(titleIsTabStop)
                    .HeadingLevel(AutomationHeadingLevel.Level1),
                answerLine,
                detailLine ?? Factories.Empty(),
                captionLine ?? Factories.Empty(),
            ]);
        // The actions sit in their own single-cell grid, so they get their own reposition
        // transition when the layout below moves them.
        var trailing = WithMotion(Factories.Grid(
            [GridSize.Auto],
            [GridSize.Auto],
            [actions]), reducedMotion);
        // When narrow, the text spans both columns in row 0 and the actions drop to row 1,
        // left-aligned under a 12-pixel gap. Otherwise the actions take the Auto column on the
        // right, vertically centred, and the text keeps a 16-pixel right margin.
        var inner = Factories.Grid(
            [GridSize.Star(1), GridSize.Auto],
            [GridSize.Auto, GridSize.Auto],
            [
                text.Margin(0, 0, narrow ? 0 : 16, 0).Grid(row: 0, column: 0, rowSpan: 1, columnSpan: narrow ? 2 : 1),
                trailing.Margin(0, narrow ? 12 : 0, 0, 0)
                    .Grid(row: narrow ? 1 : 0, column: narrow ? 0 : 1, rowSpan: 1, columnSpan: narrow ? 2 : 1)
                    .HAlign(narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right)
                    .VAlign(narrow ? VerticalAlignment.Top : VerticalAlignment.Center),
            ]);
        // Motion is applied to the inner grid and again to the outer border, so both levels
        // animate their own position changes.
        return WithMotion(Factories.Border(WithMotion(inner.AutomationId($"{automationId}Grid"), reducedMotion))
            .AutomationName(title)
            .AutomationId(automationId), reducedMotion);
    }

    public static Element SummaryTiles(
        string automationId,
        string pageName,
        IReadOnlyList<PageHeroTile> tiles,
        double pageWidth,
        bool reducedMotion,
        bool highContrast = false)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        // Only counts from 2 to 4 are accepted. Anything else throws before any layout is built.
        if (tiles.Count is < 2 or > 4)
            throw new ArgumentOutOfRangeException(nameof(tiles), "Page hero summaries need two to four tiles.");

        // Column count depends on width: at 760 or more each tile gets its own column, below 380
        // there is one column, otherwise two. For example, 3 tiles at 500 give 2 columns, and the
        // ceiling division below gives (3+1)/2 = 2 rows.
        var columns = pageWidth >= 760 ? tiles.Count : pageWidth < 380 ? 1 : 2;
        var rows = (tiles.Count + columns - 1) / columns;
        var children = new List<Element>(tiles.Count);
        for (var index = 0; index < tiles.Count; index++)
        {
            var row = index / columns;
            var column = index % columns;
            // Only a lone last tile in a two-column layout spans both columns. With 3 tiles, index
            // 2 lands in row 1, column 0 with span 2, so no half-empty row is left.
            var span = columns == 2 && tiles.Count % 2 == 1 && index == tiles.Count - 1 ? 2 : 1;
            // Each inner edge gets half the gap, so two neighbours add up to 12 pixels. Outer
            // edges and full-width tiles get 0. With 4 tiles in 4 columns, index 1 gets 6 on the
            // left and 6 on the right.
            var left = column == 0 || span == 2 ? 0.0 : TileGap / 2;
            var right = span == 2 || column == columns - 1 ? 0.0 : TileGap / 2;
            var tile = Tile(tiles[index], highContrast)
                .Margin(left, row == 0 ? 0.0 : TileGap / 2, right, row == rows - 1 ? 0.0 : TileGap / 2);
            // The tile's AutomationId doubles as its reconciliation key.
            children.Add(tile.Grid(row: row, column: column, rowSpan: 1, columnSpan: span)
                .VAlign(VerticalAlignment.Stretch)
                .WithKey(tiles[index].AutomationId));
        }

        return WithMotion(Factories.Grid(
            [.. Enumerable.Repeat(GridSize.Star(1), columns)],
            [.. Enumerable.Repeat(GridSize.Auto, rows)],
            [.. children])
            .AutomationName(pageName)
            .AutomationId(automationId), reducedMotion);
    }

    public static Element AttentionBadge(string automationId, string text, string accessibleReason, string glyph, PageHeroTone tone, bool reducedMotion, string? reconciliationKey = null)
    {
        // BadgeTone supplies separate brushes for the icon, the text and the pill fill.
        var (foreground, textForeground, background) = BadgeTone(tone);
        // A height of 20 with a corner radius of 10 makes a pill. The accessible name appends the
        // reason only when it is not blank.
        var badge = Factories.Border(Factories.HStack(4, [
                Glyph(glyph, TileGap, foreground),
                Factories.TextBlock(text)
                    .FontSize(TileGap)
                    .FontWeight(FontWeights.SemiBold)
                    .Foreground(textForeground)
                    .TextWrapping(TextWrapping.NoWrap),
            ]))
            .Height(20)
            .Padding(8, 0)
            .CornerRadius(10)
            .Background(background)
            .ToolTip(accessibleReason)
            .AutomationName(string.IsNullOrWhiteSpace(accessibleReason) ? text : $"{text}. {accessibleReason}")
            .ItemStatus(accessibleReason)
            .AutomationId(automationId)
            .WithKey(reconciliationKey ?? automationId);
        // The fade is added only when animation is allowed.
        if (!AnimationsEnabled(reducedMotion)) return badge;
        return badge
            .Transition(Microsoft.UI.Reactor.Animation.Transition.Fade, Curve.Ease(160, Easing.Decelerate));
    }

    public static Element WithMotion(Element element, bool reducedMotion, bool staggerChildren = true)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Dispatches on the runtime type to the typed overloads. Any element other than a border,
        // grid or stack throws NotSupportedException.
        return element switch
        {
            BorderElement border => WithMotion(border, reducedMotion, staggerChildren),
            GridElement grid => WithMotion(grid, reducedMotion, staggerChildren),
            StackElement stack => WithMotion(stack, reducedMotion, staggerChildren),
            _ => throw new NotSupportedException(
                $"PageHero motion requires a Border, Grid, or StackPanel element, not {element.GetType().Name}."),
        };
    }

    /// <summary>
    /// The typed overloads register a native setter, so ConfigureMotion runs on the real control
    /// and sees the current system animation setting.
    /// </summary>
    public static BorderElement WithMotion(BorderElement element, bool reducedMotion, bool staggerChildren = true) =>
        element.Set(native => ConfigureMotion(native, reducedMotion, staggerChildren));

    public static GridElement WithMotion(GridElement element, bool reducedMotion, bool staggerChildren = true) =>
        element.Set(native => ConfigureMotion(native, reducedMotion, staggerChildren));

    public static StackElement WithMotion(StackElement element, bool reducedMotion, bool staggerChildren = true) =>
        element.Set(native => ConfigureMotion(native, reducedMotion, staggerChildren));

    /// <summary>Reveal a row or tile by its concrete target.</summary>
    public static void RevealAndHighlight(FrameworkElement target, bool reducedMotion)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Ends any earlier highlight first. This both restarts the flash and frees the table slot
        // for the Add below.
        StopHighlight(target);
        var animate = AnimationsEnabled(reducedMotion);
        target.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = animate });
        TryFocus(target);
        // Scrolling and focus always happen. The flash is skipped when animations are off, when
        // system high contrast is on, or when GetBackground finds no Control or Border background.
        if (!animate || new AccessibilitySettings().HighContrast || GetBackground(target) is null) return;

        // One fill-held discrete animation plus a fade over the same duration,
        // torn down together when the storyboard completes.
        var resolved = EvdeVio.FunctionalUI.Core.Theme.ResolveColor("AccentFillColorDefault", target.ActualTheme);
        // An alpha of 46 out of 255 gives a faint, translucent wash of the theme's accent colour.
        var highlight = new SolidColorBrush(WinColor.FromArgb(46, resolved.R, resolved.G, resolved.B));
        var duration = TimeSpan.FromMilliseconds(HighlightDurationMs);
        // A single discrete keyframe at time zero swaps Background to the highlight brush, and
        // HoldEnd keeps it there for the full 1200 ms.
        var colorAnimation = new ObjectAnimationUsingKeyFrames { Duration = duration, FillBehavior = FillBehavior.HoldEnd };
        colorAnimation.KeyFrames.Add(new DiscreteObjectKeyFrame { KeyTime = TimeSpan.Zero, Value = highlight });
        Storyboard.SetTarget(colorAnimation, target);
        Storyboard.SetTargetProperty(colorAnimation, nameof(Panel.Background));

        // While the background is held, the brush's own opacity falls from 1 to 0 over the same
        // duration, so the wash fades out.
        var fade = new DoubleAnimation { From = 1, To = 0, Duration = duration };
        var storyboard = new Storyboard();
        Highlights.Add(target, storyboard);
        Storyboard.SetTarget(fade, highlight);
        Storyboard.SetTargetProperty(fade, nameof(SolidColorBrush.Opacity));
        storyboard.Children.Add(colorAnimation);
        storyboard.Children.Add(fade);
        // Only acts if this storyboard is still the registered one. A newer highlight on the same
        // target may have replaced it, and that newer flash must not be stopped early.
        storyboard.Completed += (_, _) =>
        {
            if (Highlights.TryGetValue(target, out var active) && ReferenceEquals(active, storyboard)) StopHighlight(target);
        };
        storyboard.Begin();
    }

    private static void StopHighlight(FrameworkElement target)
    {
        // Does nothing when the target has no active highlight. Otherwise it drops the entry, then
        // stops the storyboard, which releases the held Background value.
        if (!Highlights.TryGetValue(target, out var storyboard)) return;
        Highlights.Remove(target);
        storyboard.Stop();
    }

    /// <summary>
    /// Idempotent: each collection is replaced only when it differs from the wanted shape, so
    /// running the setter again leaves existing transitions alone.
    /// </summary>
    private static void ConfigureMotion(FrameworkElement native, bool reducedMotion, bool staggerChildren)
    {
        var animate = AnimationsEnabled(reducedMotion);
        if (animate)
        {
            var transitions = native.Transitions;
            // With animation on, the element should hold exactly one RepositionThemeTransition.
            if (transitions is not { Count: 1 } || transitions[0] is not RepositionThemeTransition)
                native.Transitions = [new RepositionThemeTransition()];
        }
        else if (native.Transitions is not { Count: 0 })
        {
            native.Transitions = [];
        }

        // Borders stop here, because only panels have children transitions.
        if (native is not Panel panel) return;
        if (animate)
        {
            // Staggering wants a staggered EntranceThemeTransition first and an
            // AddDeleteThemeTransition last, which is 2 entries. Without staggering it wants just
            // the AddDeleteThemeTransition, which is 1 entry.
            var desiredCount = staggerChildren ? 2 : 1;
            if (panel.ChildrenTransitions?.Count != desiredCount ||
                (staggerChildren && panel.ChildrenTransitions[0] is not EntranceThemeTransition { IsStaggeringEnabled: true }) ||
                panel.ChildrenTransitions[^1] is not AddDeleteThemeTransition)
            {
                panel.ChildrenTransitions = staggerChildren
                    ? [new EntranceThemeTransition { IsStaggeringEnabled = true }, new AddDeleteThemeTransition()]
                    : [new AddDeleteThemeTransition()];
            }
        }
        else if (panel.ChildrenTransitions is not { Count: 0 })
        {
            panel.ChildrenTransitions = [];
        }
    }

    private static Element Tile(PageHeroTile tile, bool highContrast)
    {
        var (foreground, background) = Tone(tile.Tone);
        // A status-dot tile shows a 10-pixel tone-coloured dot inside a 16-pixel tinted ring.
        // Other tiles show their glyph in the tone colour.
        Element indicator = tile.StatusDot
            ? Factories.Border(Factories.Border(Factories.Empty())
                    .Size(10, 10)
                    .CornerRadius(5)
                    .Background(foreground))
                .Size(16, 16)
                .CornerRadius(8)
                .Background(background)
                .Center()
                .AutomationId($"{tile.AutomationId}:StatusDot")
            : Glyph(tile.Glyph, 16, foreground).Center();

        // The 36-pixel cell with a corner radius of 18 draws a circular tinted well, and the
        // indicator is layered over it.
        var iconWell = Factories.Grid([GridSize.Px(36)], [GridSize.Px(36)], [
            Factories.Border(Factories.Empty())
                .CornerRadius(18)
                .Background(background)
                .AutomationId($"{tile.AutomationId}:IconWell"),
            indicator,
        ]);
        var details = Factories.VStack(4, [
            Factories.TextBlock(tile.Label).FontSize(TileGap).Foreground(Theme.SecondaryText)
                .TextWrapping(TextWrapping.WrapWholeWords).MaxLines(2),
            Factories.TextBlock(tile.Value).FontSize(20).FontWeight(FontWeights.SemiBold)
                .Foreground(!highContrast && tile.Tone == PageHeroTone.Critical ? foreground : Theme.PrimaryText)
                .TextWrapping(TextWrapping.WrapWholeWords).MaxLines(2),
        ]);

        // When no explicit name is given, the accessible name is "Label: Value".
        var accessibleName = tile.AutomationName ?? $"{tile.Label}: {tile.Value}";
        // Invokable tiles get a third 16-pixel column holding a chevron glyph.
        var content = Factories.Grid(
            tile.OnInvoked is null
                ? [GridSize.Px(48), GridSize.Star(1)]
                : [GridSize.Px(48), GridSize.Star(1), GridSize.Px(16)],
            [GridSize.Auto],
            [
                iconWell.Margin(0, 0, TileGap, 0).Grid(row: 0, column: 0).VAlign(VerticalAlignment.Top),
                details.Grid(row: 0, column: 1).VAlign(VerticalAlignment.Center),
                tile.OnInvoked is null ? Factories.Empty() : Glyph("\uE76C", TileGap, Theme.SecondaryText)
                    .Center()
                    .Grid(row: 0, column: 2),
            ]);
        // Tiles without a handler are static bordered cards. IsEnabled applies only to the Button
        // form below.
        if (tile.OnInvoked is null)
        {
            return Factories.Border(content)
                .Padding(16, 14)
                .CornerRadius(8)
                .Background(Theme.CardBackground)
                .BorderBrush(Theme.Ref("CardStrokeColorDefaultBrush"))
                .BorderThickness(1)
                .AutomationName(accessibleName)
                .AutomationId(tile.AutomationId);
        }
        return Factories.Button(content, tile.OnInvoked)
            .Padding(16, 14)
            .HAlign(HorizontalAlignment.Stretch)
            .HorizontalContentAlignment(HorizontalAlignment.Stretch)
            .CornerRadius(8)
            .Background(Theme.CardBackground)
            .BorderBrush(Theme.Ref("CardStrokeColorDefaultBrush"))
            .BorderThickness(1)
            .IsEnabled(tile.IsEnabled)
            .ToolTip(accessibleName)
            .AutomationName(accessibleName)
            .AutomationId(tile.AutomationId);
    }

    /// <summary>
    /// Maps a tone to an icon brush and a fill brush. Any unlisted tone gets secondary text on a
    /// subtle fill.
    /// </summary>
    private static (ThemeRef Foreground, ThemeRef Background) Tone(PageHeroTone tone) => tone switch
    {
        PageHeroTone.Accent => (Theme.Ref("AccentTextFillColorPrimaryBrush"), Theme.Ref("AccentFillColorTertiaryBrush")),
        PageHeroTone.Success => (Theme.Ref("SystemFillColorSuccessBrush"), Theme.Ref("InfoBarSuccessSeverityBackgroundBrush")),
        PageHeroTone.Caution => (Theme.Ref("SystemFillColorCautionBrush"), Theme.Ref("InfoBarWarningSeverityBackgroundBrush")),
        PageHeroTone.Critical => (Theme.Ref("SystemFillColorCriticalBrush"), Theme.Ref("InfoBarErrorSeverityBackgroundBrush")),
        _ => (Theme.SecondaryText, Theme.Ref("SubtleFillColorSecondaryBrush")),
    };

    /// <summary>
    /// Accent and Critical badges use the tone colour for the text as well. Caution keeps primary
    /// text on its warning fill. The remaining tones reuse Tone's pair, with its foreground used
    /// for both icon and text.
    /// </summary>
    private static (ThemeRef Foreground, ThemeRef TextForeground, ThemeRef Background) BadgeTone(PageHeroTone tone) => tone switch
    {
        PageHeroTone.Accent => (Theme.Ref("AccentTextFillColorPrimaryBrush"), Theme.Ref("AccentTextFillColorPrimaryBrush"), Theme.Ref("AccentFillColorTertiaryBrush")),
        PageHeroTone.Caution => (Theme.Ref("SystemFillColorCautionBrush"), Theme.PrimaryText, Theme.Ref("InfoBarWarningSeverityBackgroundBrush")),
        PageHeroTone.Critical => (Theme.Ref("SystemFillColorCriticalBrush"), Theme.Ref("SystemFillColorCriticalBrush"), Theme.Ref("InfoBarErrorSeverityBackgroundBrush")),
        _ => (Tone(tone).Foreground, Tone(tone).Foreground, Tone(tone).Background),
    };

    /// <summary>
    /// Both the caller's reduced-motion flag and the system animation setting must allow motion. A
    /// fresh UISettings is read on each call.
    /// </summary>
    private static bool AnimationsEnabled(bool reducedMotion) =>
        !reducedMotion && new UISettings().AnimationsEnabled;

    /// <summary>
    /// The Raw accessibility view keeps icon-font characters out of what assistive technology
    /// reads.
    /// </summary>
    private static TextBlockElement Glyph(string glyph, double size, ThemeRef foreground) =>
        Factories.TextBlock(glyph)
            .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
            .FontSize(size)
            .Foreground(foreground)
            .AccessibilityView(AccessibilityView.Raw)
            .VAlign(VerticalAlignment.Center);

    /// <summary>
    /// Depth-first, parent before children, skipping any subtree whose root isn't Visible. It
    /// returns true at the first enabled tab-stop control that accepts programmatic focus. For
    /// example, a hidden row yields false, while a visible row containing a button focuses that
    /// button.
    /// </summary>
    private static bool TryFocus(DependencyObject root)
    {
        if (root is UIElement visual && visual.Visibility != Visibility.Visible) return false;
        if (root is Control control && control.IsEnabled && control.IsTabStop &&
            control.Focus(FocusState.Programmatic)) return true;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            if (TryFocus(VisualTreeHelper.GetChild(root, index))) return true;
        return false;
    }

    /// <summary>
    /// Only Control and Border backgrounds are read. Any other element type yields null, which
    /// turns off the flash.
    /// </summary>
    private static Brush? GetBackground(FrameworkElement target) => target switch
    {
        Control control => control.Background,
        Border border => border.Background,
        _ => null,
    };
}
