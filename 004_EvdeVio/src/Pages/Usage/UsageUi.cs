/*
 * Gathers the shared building blocks of the usage pages: theme brush references, localized text
 * and number formatting, a stable color palette, and small element builders for cards, sections,
 * bars, pills, avatars and buttons. The formatting helpers chain together: Tokens, Cost and
 * AnalysisCost format through UsageFormat with the current culture, then pass through AtLeast,
 * which wraps the text in a localized "at least" pattern when the figure is only a lower bound.
 * Palette colors are chosen by index, and PaletteIndex hashes a string key so the same label
 * always gets the same color. Section puts its header and body in a Card when framed. The class
 * holds no mutable state; its fields are assigned once at type initialization.
 */
using System.Globalization;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.GridExtensions;
using SelvaVia.Shared.Usage;
using EvdeVio.Helpers;
using EvdeVio.Presentation.Usage;
using LocalizationHelper = EvdeVio.Helpers.LocalizationHelper;

namespace EvdeVio.Pages.Usage;

/// <summary>The presentation layer's terminology over the CSS design system.</summary>
internal static class UsageUi
{
    /// <summary>
    /// CardPadding is also used outside padding: it sets the section title's font size and the
    /// spacing in Section and Pair.
    /// </summary>
    public const double CardRadius = 8, CardPadding = 16;
    /// <summary>
    /// Both palette arrays are built with this many entries from resource names numbered from 1,
    /// and every palette lookup wraps modulo this size.
    /// </summary>
    public const int PaletteSize = 6;

    public static readonly ThemeRef CardFill = Theme.Ref("CardBackgroundFillColorDefaultBrush");
    public static readonly ThemeRef CardStroke = Theme.Ref("CardStrokeColorDefaultBrush");
    public static readonly ThemeRef SecondaryText = Theme.Ref("TextFillColorSecondaryBrush");
    public static readonly ThemeRef TertiaryText = Theme.Ref("TextFillColorTertiaryBrush");
    public static readonly ThemeRef Track = Theme.Ref("SubtleFillColorSecondaryBrush");
    /// <summary>
    /// Accent is the first palette brush, so it matches Palette(0).
    /// </summary>
    public static readonly ThemeRef Accent = Theme.Ref("UsagePalette1Brush");
    public static readonly ThemeRef AccentText = Theme.Ref("AccentTextFillColorPrimaryBrush");
    public static readonly ThemeRef Success = Theme.Ref("SystemFillColorSuccessBrush");
    public static readonly ThemeRef Caution = Theme.Ref("SystemFillColorCautionBrush");
    public static readonly ThemeRef Critical = Theme.Ref("SystemFillColorCriticalBrush");
    public static readonly ThemeRef CautionBackground = Theme.Ref("SystemFillColorCautionBackgroundBrush");
    public static readonly ThemeRef Other = Theme.Ref("ControlStrongStrokeColorDefaultBrush");
    /// <summary>
    /// Index 0 holds UsagePalette1Brush, so a palette index is one less than the number in the
    /// resource name.
    /// </summary>
    private static readonly ThemeRef[] PaletteFills = Enumerable.Range(1, PaletteSize).Select(i => Theme.Ref($"UsagePalette{i}Brush")).ToArray();
    private static readonly ThemeRef[] PaletteTints = Enumerable.Range(1, PaletteSize).Select(i => Theme.Ref($"UsagePalette{i}TintBrush")).ToArray();

    public static readonly ThemeRef CautionTint = Theme.Ref("ConnectionCapabilityPillCautionBrush");
    public static readonly ThemeRef CriticalTint = Theme.Ref("ConnectionCapabilityPillCriticalBrush");

    /// <summary>
    /// Read on every access, so a later change to the current culture reaches all formatting done
    /// after it.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.CurrentCulture;

    public static string S(string key) => LocalizationHelper.GetString(key);
    public static string F(string key, params object[] args) => LocalizationHelper.Format(key, args);
    /// <summary>
    /// A non-empty Error text from the read wins. Otherwise Unsupported and NoAnalysisProvider
    /// build their key from the enum member name, e.g. "Usage_ReadError_Unsupported", and every
    /// other failure shares "Usage_ReadError_Failed". Renaming those enum members changes which key
    /// is looked up.
    /// </summary>
    public static string ReadError<T>(UsageRead<T> read) where T : class =>
        !string.IsNullOrEmpty(read.Error)
            ? read.Error!
            : S(read.Failure is UsageReadStatus.Unsupported or UsageReadStatus.NoAnalysisProvider
                ? "Usage_ReadError_" + read.Failure
                : "Usage_ReadError_Failed");
    /// <summary>
    /// With lowerBound true, "1,200" is passed into the localized Usage_AtLeastFormat pattern. With
    /// false, the text comes back unchanged.
    /// </summary>
    public static string AtLeast(string value, bool lowerBound) => lowerBound ? F("Usage_AtLeastFormat", value) : value;
    public static string Tokens(long tokens, bool lowerBound = false) => AtLeast(UsageFormat.Tokens(tokens, Culture), lowerBound);
    /// <summary>
    /// When the totals do not report the field, the cell shows the localized empty-value dash
    /// rather than a misleading zero.
    /// </summary>
    public static string ReportedTokens(UsageTotals totals, string field, long value)
        => totals.HasValue(field) ? Tokens(value, totals.IsLowerBound) : Dash;
    /// <summary>
    /// Cost passes 2 to UsageFormat.Cost, while AnalysisCost leaves the formatting to
    /// UsageFormat.AnalysisCost.
    /// </summary>
    public static string Cost(double cost, bool lowerBound = false) => AtLeast(UsageFormat.Cost(cost, Culture, 2), lowerBound);
    public static string AnalysisCost(double cost, bool lowerBound = false) => AtLeast(UsageFormat.AnalysisCost(cost, Culture), lowerBound);
    /// <summary>
    /// Every metric other than Cost shows tokens, so any metric added later falls back to token
    /// formatting.
    /// </summary>
    public static string Metric(UsageMetric metric, long tokens, double cost, bool lowerBound = false) =>
        metric != UsageMetric.Cost ? Tokens(tokens, lowerBound) : AnalysisCost(cost, lowerBound);
    public static string Count(long value) => UsageFormat.Count(value, Culture);
    /// <summary>
    /// The singular key is chosen by appending "One" only when count is exactly 1. For example, key
    /// "Usage_Sessions" with 1 uses "Usage_SessionsOne", while 0 or 2 use "Usage_Sessions". The
    /// count is formatted for the culture before it is inserted.
    /// </summary>
    public static string FN(string key, long count) => F(count == 1 ? key + "One" : key, Count(count));
    /// <summary>
    /// Looked up on each access rather than cached.
    /// </summary>
    public static string Dash => S("Usage_EmptyValue");

    /// <summary>
    /// The double modulo keeps negative indices in range. With 6 entries, index -1 gives (-1 % 6 +
    /// 6) % 6 = 5 and index 7 gives 1.
    /// </summary>
    public static ThemeRef Palette(int index) => PaletteFills[((index % PaletteSize) + PaletteSize) % PaletteSize];
    public static ThemeRef PaletteTint(int index) => PaletteTints[((index % PaletteSize) + PaletteSize) % PaletteSize];
    /// <summary>Deterministic FNV-1a; stable where string.GetHashCode is randomized per process.</summary>
    public static int PaletteIndex(string key)
    {
        // Null or empty keys all map to palette 0.
        if (string.IsNullOrEmpty(key)) return 0;
        // 2166136261 and 16777619 are the 32-bit FNV-1a offset basis and prime. Lowercasing first
        // gives "Alpha" and "alpha" the same color. The multiplication depends on uint wrapping on
        // overflow.
        uint hash = 2166136261;
        foreach (char c in key.ToLowerInvariant()) hash = (hash ^ c) * 16777619;
        // The remainder is always from 0 to PaletteSize - 1, so the cast to int cannot be
        // negative.
        return (int)(hash % PaletteSize);
    }

    /// <summary>The usage-row icon: a CSS .icon-badge circle carrying a colored glyph.</summary>
    public static Element IconBadge(string glyph, int palette, double size = 32) =>
        Factories.Border(Factories.TextBlock(glyph).FontFamily(FluentIconCatalog.SymbolThemeFontFamily).FontSize(Math.Round(size * 0.5)).Foreground(Palette(palette)).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
            .AccessibilityHidden()).Size(size, size).CornerRadius(Math.Round(size * 0.28)).Background(PaletteTint(palette)).AccessibilityView(AccessibilityView.Raw);

    /// <summary>.session-avatar: initials chip, palette color picked deterministically from the seed.</summary>
    public static Element Avatar(string label, string? colorKey = null, double size = 28) =>
        Factories.Border(Factories.TextBlock(Initials(label)).FontSize(Math.Round(size * 0.4)).FontWeight(FontWeights.SemiBold)
            .Foreground(Palette(PaletteIndex(colorKey ?? label))).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
            .AccessibilityHidden()).Size(size, size).CornerRadius(size / 2).Background(PaletteTint(PaletteIndex(colorKey ?? label))).AccessibilityView(AccessibilityView.Raw);

    public static string Initials(string name)
    {
        // Pieces that do not start with a letter or digit are dropped. For example, "data-import
        // job" yields data, import and job, and "#tag x" keeps only x.
        var words = name.Split([' ', '-', '_', '/', ':', '.'], StringSplitOptions.RemoveEmptyEntries).Where(w => char.IsLetterOrDigit(w[0])).ToArray();
        // Two or more words take the first character of the first two, e.g. "evdevio"
        // becomes "OC". One word takes its first character. If no word qualifies, e.g. "--" or
        // "#!", the result is "?".
        return words.Length switch { 0 when name.Length > 0 && char.IsLetterOrDigit(name[0]) => name[..1].ToUpperInvariant(), 0 => "?", 1 => words[0][..1].ToUpperInvariant(), _ => $"{words[0][0]}{words[1][0]}".ToUpperInvariant() };
    }

    /// <summary>.cost-card / .usage-section card surface, stretched to the full width.</summary>
    public static Element Card(Element content, string automationId) =>
        Factories.Border(content).Padding(CardPadding).CornerRadius(CardRadius).Background(CardFill).WithBorder(CardStroke, 1)
            .HAlign(HorizontalAlignment.Stretch).AutomationId(automationId);

    /// <summary>.usage-section header row: framed cards by default, a flat headed section without frame.</summary>
    public static Element Section(string title, string? subtitle, Element? actions, Element body, string automationId,
        bool framed = true, bool stackActions = false)
    {
        // The title wraps to at most two lines with an ellipsis, and its tooltip carries the full
        // text. When subtitle is null, null is passed in its place.
        Element header = Factories.VStack(2,
            Factories.TextBlock(title).FontSize(CardPadding).FontWeight(FontWeights.SemiBold).TextWrapping(TextWrapping.WrapWholeWords)
               .MaxLines(2).TextTrimming(TextTrimming.CharacterEllipsis).HeadingLevel(AutomationHeadingLevel.Level2).ToolTip(title).AutomationId(automationId + "Title"),
            subtitle is null ? null : Factories.TextBlock(subtitle).FontSize(12).Foreground(SecondaryText).TextWrapping(TextWrapping.WrapWholeWords));
        // Without actions, the header stands alone. With stackActions, one star column and two
        // auto rows place the actions under the title with an 8 top margin. Otherwise two columns
        // place them at the right with a 12 left margin.
        Element headerRow = actions is null ? header : Grid(
            stackActions ? [GridSize.Star(1)] : [GridSize.Star(1), GridSize.Auto],
            stackActions ? [GridSize.Auto, GridSize.Auto] : [GridSize.Auto],
            header.VAlign(VerticalAlignment.Center).Grid(0, 0), actions.VAlign(VerticalAlignment.Center)
                .Margin(stackActions ? 0 : 12, stackActions ? 8 : 0, 0, 0).Grid(stackActions ? 1 : 0, stackActions ? 0 : 1));
        // An unframed section has no card surface and uses 12 spacing. In both cases the outer
        // element is given automationId.
        return (framed
            ? Card(Factories.VStack(CardPadding, headerRow, body), automationId + "Card")
            : Factories.VStack(12, headerRow, body)).AutomationId(automationId);
    }

    /// <summary>Two sections side by side when the window's wide, stacked in a narrow one (CSS grid-2col).</summary>
    public static Element Pair(bool sideBySide, Element left, Element right, string id) =>
        (Grid(sideBySide ? [GridSize.Star(1), GridSize.Star(1)] : [GridSize.Star(1)],
            sideBySide ? [GridSize.Auto] : [GridSize.Auto, GridSize.Auto],
            left.VAlign(VerticalAlignment.Top).Grid(0, 0).WithKey("left"),
            right.VAlign(VerticalAlignment.Top).Grid(sideBySide ? 0 : 1, sideBySide ? 1 : 0).WithKey("right"))
            with { ColumnSpacing = sideBySide ? CardPadding : 0, RowSpacing = sideBySide ? 0 : CardPadding })
            .AutomationId(id);

    /// <summary>CSS .muted: left-aligned secondary explanatory note under a card.</summary>
    public static TextBlockElement Note(string text) =>
        Factories.TextBlock(text).FontSize(12).Foreground(SecondaryText).TextWrapping(TextWrapping.WrapWholeWords).HAlign(HorizontalAlignment.Left).MaxWidth(640);

    /// <summary>CSS .empty-text: small secondary explanation where a table would be (read reason or empty state).</summary>
    public static Element EmptyText(string text, string automationId) =>
        Factories.TextBlock(text).FontSize(13).Foreground(SecondaryText).TextWrapping(TextWrapping.WrapWholeWords).Margin(0, 4, 0, 4).AutomationId(automationId);

    /// <summary>CSS .reader-error (red) / .unavailable-block (yellow): full-width state banner inside a card.</summary>
    public static Element Banner(string title, string message, InfoBarSeverity severity, string automationId,
        string? actionText = null, Action? action = null) =>
        (Factories.InfoBar(title, message)
            with { Severity = severity, IsOpen = true, IsClosable = false, ActionButtonContent = actionText, OnActionButtonClick = action })
            .HAlign(HorizontalAlignment.Stretch).AutomationId(automationId);

    /// <summary>.mix-bar (w-full h-2 rounded-full): proportional stacked bar; zero/unknown parts drop out.</summary>
    public static Element StackedBar(IReadOnlyList<(double Portion, ThemeRef Fill)> parts, double height = 10)
    {
        // Zero and negative portions are removed here, so they never get a column.
        var drawn = parts.Where(p => p.Portion > 0).ToList();
        // With nothing to draw, an empty rounded track in the Track brush is shown at the same
        // height.
        if (drawn.Count == 0)
            return Factories.Border(null).Height(height).CornerRadius(height / 2).Background(Track).AccessibilityView(AccessibilityView.Raw);
        // Each part becomes a star column weighted by its portion, so portions need not add up to
        // 1. For example, portions 3 and 1 fill 75% and 25%. The "part:" keys count only the drawn
        // parts.
        return Factories.Border(Grid([.. drawn.Select(p => GridSize.Star(p.Portion))], [GridSize.Px(height)],
            drawn.Select((p, i) => (Element)Factories.Border(null).Background(p.Fill).Grid(0, i).WithKey("part:" + i)).ToArray()))
            .Height(height).CornerRadius(height / 2).AccessibilityView(AccessibilityView.Raw);
    }

    /// <summary>.cost-legend item: swatch + secondary label (+ strong value).</summary>
    public static Element LegendItem(string label, ThemeRef fill, string? value = null) =>
        Factories.HStack(6,
            Factories.Border(null).Size(10, 10).CornerRadius(2).Background(fill).VAlign(VerticalAlignment.Center),
            Factories.TextBlock(label).FontSize(12).Foreground(SecondaryText).VAlign(VerticalAlignment.Center),
            value is null ? null : Factories.TextBlock(value).FontSize(12).FontWeight(FontWeights.SemiBold).VAlign(VerticalAlignment.Center));

    /// <summary>.session-count-pill: single-line, ellipsized count badge with surface-contrast ink.</summary>
    public static Element Pill(string text, string automationId, bool critical = false) =>
        Factories.Border(Factories.TextBlock(text).FontSize(12).TextWrapping(TextWrapping.NoWrap)
            .MaxWidth(220).TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(text).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
            .Foreground(critical ? Critical : Theme.Ref("TextFillColorPrimaryBrush"))).Padding(8, 2)
            .MinHeight(24).MinWidth(24).CornerRadius(12).Background(critical ? CriticalTint : Theme.Ref("UsageCountPillBrush")).VAlign(VerticalAlignment.Center).AutomationId(automationId);

    /// <summary>Header polish: today renders as a time; older days compare local calendar dates.</summary>
    public static string FriendlyDate(DateTimeOffset at, bool olderTime = false) =>
        UsageFormat.FriendlyDate(at.LocalDateTime, DateTime.Now, Culture, S("Usage_Preset_Today"), olderTime);

    /// <summary>
    /// The accessible name is always the label text, even when a glyph is shown.
    /// </summary>
    public static Element SubtleButton(string text, Action onClick, string automationId, string? glyph = null)
    {
        // Without a glyph, the content is just the 13px label.
        Element content = glyph is null ? Factories.TextBlock(text).FontSize(13)
            // CSS .action-chip uses the platform sizes: 12px codicons, 13px label.
            : Factories.HStack(6, Factories.TextBlock(glyph).FontSize(12).FontFamily(FluentIconCatalog.SymbolThemeFontFamily).VAlign(VerticalAlignment.Center),
                Factories.TextBlock(text).FontSize(13).VAlign(VerticalAlignment.Center));
        // Setting AutomationName to the text keeps the glyph character out of the accessible name.
        return Factories.Button(content, onClick).SubtleButton().AutomationName(text).AutomationId(automationId);
    }

    /// <summary>.icon-btn / .icon-btn--page: symbol-font glyph, tooltip = accessible name. Page icons = 16px (Codicon size).</summary>
    public static Element IconButton(string glyph, string name, Action onClick, string automationId, bool enabled = true, bool pageAction = false)
    {
        // The button shows only a glyph, so name serves as both the tooltip and the accessible
        // name. Page actions use a 16 glyph and other buttons use 14.
        ButtonElement button = Factories.Button(Factories.TextBlock(glyph).FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
            .FontSize(pageAction ? 16 : 14), onClick).SubtleButton().IsEnabled(enabled).AutomationId(automationId)
            .ToolTip(name).AutomationName(name);
        // Page actions are fixed at 32 by 32 with zero padding, and other icon buttons keep the
        // default button size.
        return pageAction ? button.Size(32, 32).Padding(0) : button;
    }
}
