/*
 * Translates a resolved theme palette into the resource keys the app overrides: brush colors, an
 * accent color ramp, opacities and XAML font sources, plus corner radii. Accent-coloured text keys
 * go through a contrast check. For palettes with a personal accent, that check swaps in the
 * palette text color when the accent reads too poorly on its worst window surface. The two key
 * sets at the end name which app and framework brushes follow the accent.
 */
using System.Collections.Generic;
using SelvaVia.Shared.Themes;

namespace EvdeVio.Theming;

/// <summary>
/// Dictionaries are keyed by resource name with ordinal comparison, and the font members hold XAML
/// font source strings.
/// </summary>
internal sealed record ThemeProjection(
    IReadOnlyDictionary<string, ThemeColor> Brushes,
    IReadOnlyDictionary<string, double> Opacities,
    IReadOnlyDictionary<string, ThemeColor> Colors,
    string BodyFontSource,
    string ChatFontSource,
    string MonoFontSource);

internal static class ThemeResourceProjection
{
    /// <summary>
    /// The small radius feeds control corners and the medium radius feeds overlays.
    /// </summary>
    public static IReadOnlyDictionary<string, double> CornerRadii(ThemeRadii radii) =>
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["ControlCornerRadius"] = radii.Small,
            ["OverlayCornerRadius"] = radii.Medium,
        };

    public static ThemeProjection Project(ResolvedThemePalette p)
    {
        // Returns the color unchanged unless the palette has a personal accent. Otherwise it
        // measures the color's worst contrast across the canvas, the shell over the canvas, and
        // the card over each. It swaps in the text color only if that worst case is below the
        // minimum and text does better. For example, an accent whose worst score is 2.1 against a
        // 4.5 minimum, with text scoring 12, yields the text color.
        ThemeColor OnSurface(ThemeColor color, double minimumContrast)
        {
            if (!p.HasPersonalAccent) return color;
            var canvas = p.WindowCanvas;
            var shell = p.Shell.Over(canvas);
            double Minimum(ThemeColor ink)
            {
                // The ink is composited over the surface first, so translucent inks are judged as
                // they would render.
                double On(ThemeColor surface) => ThemeLegibility.Contrast(ink.Over(surface), surface);
                return Math.Min(Math.Min(On(canvas), On(shell)), Math.Min(On(p.Card.Over(canvas)), On(p.Card.Over(shell))));
            }
            var current = Minimum(color);
            return current < minimumContrast && Minimum(p.Text) > current ? p.Text : color;
        }
        // Computed once and reused for the primary and secondary accent text, sandbox and claw
        // keys. The tertiary accent text uses the hover accent, and the focus ring and selected
        // stroke use the 3.0 minimum.
        var accentText = OnSurface(p.Accent, 4.5);
        // Translucent variants come from one palette color with reduced alpha. For example,
        // tertiary text is muted at 0.8 alpha and disabled text at 0.5.
        var brushes = new Dictionary<string, ThemeColor>(StringComparer.Ordinal)
        {
            ["SolidBackgroundFillColorBaseBrush"] = p.WindowCanvas,
            ["SolidBackgroundFillColorBaseAltBrush"] = p.Content,
            ["SolidBackgroundFillColorSecondaryBrush"] = p.Surface,
            ["SolidBackgroundFillColorTertiaryBrush"] = p.Content,
            ["SolidBackgroundFillColorQuarternaryBrush"] = p.Card,
            ["LayerFillColorDefaultBrush"] = p.Shell,
            ["LayerFillColorAltBrush"] = p.Surface,
            ["CardBackgroundFillColorDefaultBrush"] = p.Card,
            ["CardBackgroundFillColorSecondaryBrush"] = p.Surface,
            ["TextFillColorPrimaryBrush"] = p.Text,
            ["TextFillColorSecondaryBrush"] = p.Muted,
            ["TextFillColorTertiaryBrush"] = p.Muted.WithAlpha(0.8),
            ["TextFillColorDisabledBrush"] = p.Muted.WithAlpha(0.5),
            ["AccentFillColorDefaultBrush"] = p.Primary,
            ["AccentFillColorSecondaryBrush"] = p.Primary.WithAlpha(0.9),
            ["AccentFillColorTertiaryBrush"] = p.Primary.WithAlpha(0.8),
            ["AccentTextFillColorPrimaryBrush"] = accentText,
            ["AccentTextFillColorSecondaryBrush"] = accentText,
            ["AccentTextFillColorTertiaryBrush"] = OnSurface(p.AccentHover, 4.5),
            ["TextOnAccentFillColorPrimaryBrush"] = p.PrimaryForeground,
            ["TextOnAccentFillColorSecondaryBrush"] = p.PrimaryForeground.WithAlpha(0.7),
            ["VoiceAccentForegroundBrush"] = p.PrimaryForeground,
            ["CardStrokeColorDefaultBrush"] = p.Border,
            ["ControlStrokeColorDefaultBrush"] = p.Border,
            ["ControlStrokeColorSecondaryBrush"] = p.BorderStrong,
            ["DividerStrokeColorDefaultBrush"] = p.Border,
            ["SurfaceStrokeColorDefaultBrush"] = p.BorderStrong,
            ["FocusStrokeColorOuterBrush"] = OnSurface(p.Ring, 3.0),
            ["SystemFillColorSuccessBrush"] = p.Ok,
            ["SystemFillColorCautionBrush"] = p.Warn,
            ["SystemFillColorCriticalBrush"] = p.Danger,
            ["SystemFillColorAttentionBrush"] = p.Info,
            ["ChatComposerBrush"] = p.ComposerFill,
            ["ChatCardBrush"] = p.Card,
            ["ChatTaskCardBrush"] = p.Card,
            ["ChatTaskPathBrush"] = p.Surface,
            ["ChatTaskPromptBrush"] = p.Content,
            ["ChatStrokeBrush"] = p.Border,
            ["ChatTextBrush"] = p.Text,
            ["ChatStrongTextBrush"] = p.TextStrong,
            ["ChatSecondaryTextBrush"] = p.Muted,
            ["ChatCommandOutputBrush"] = p.Text,
            ["ChatToolActionHoverForegroundBrush"] = p.TextStrong,
            ["ChatProseTextBrush"] = p.Text,
            ["ChatMutedTextBrush"] = p.Muted.WithAlpha(0.8),
            ["ChatSyntaxCommentBrush"] = p.Muted,
            ["ChatSandboxOnBrush"] = accentText,
            ["ChatClawBrush"] = accentText,
            ["ChatQuestionSelectedBrush"] = p.Accent,
            ["ChatUserBrush"] = p.UserBubble,
            ["ChatQuestionSelectedStrokeBrush"] = OnSurface(p.Accent, 3.0),
            ["ChatQuestionCardStrokeBrush"] = p.Border,
            ["ChatUserTextBrush"] = p.Text,
            ["ChatCopySuccessBrush"] = p.Ok,
        };

        // The ramp mixes the primary with white for the Light steps and with black for the Dark
        // steps, at weights 0.85, 0.70 and 0.55 for steps 1 to 3.
        var colors = new Dictionary<string, ThemeColor>(StringComparer.Ordinal)
        {
            ["SystemAccentColor"] = p.Primary,
            ["SystemAccentColorLight1"] = p.Primary.Mix(ThemeColor.White, 0.85),
            ["SystemAccentColorLight2"] = p.Primary.Mix(ThemeColor.White, 0.70),
            ["SystemAccentColorLight3"] = p.Primary.Mix(ThemeColor.White, 0.55),
            ["SystemAccentColorDark1"] = p.Primary.Mix(ThemeColor.Black, 0.85),
            ["SystemAccentColorDark2"] = p.Primary.Mix(ThemeColor.Black, 0.70),
            ["SystemAccentColorDark3"] = p.Primary.Mix(ThemeColor.Black, 0.55),
            ["AccentFillColorDefault"] = p.Primary,
        };

        // Only the user bubble gets an explicit opacity, pinned at fully opaque.
        var opacities = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["ChatUserBrush"] = 1.0,
        };

        // Chat text shares the UI font role with body text, and only the mono font uses the code
        // role.
        return new(
            brushes,
            opacities,
            colors,
            ThemeFontMapper.ToXamlSource(p.BodyFont, ThemeFontMapper.Role.Ui),
            ThemeFontMapper.ToXamlSource(p.ChatFont, ThemeFontMapper.Role.Ui),
            ThemeFontMapper.ToXamlSource(p.MonoFont, ThemeFontMapper.Role.Code));
    }

    /// <summary>
    /// App-defined brush keys tied to the accent. Some of them, such as the chat sandbox, claw,
    /// question-selected and user keys, are also written by Project.
    /// </summary>
    internal static readonly IReadOnlySet<string> AccentBoundAppKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "SetupIndicatorAccentBrush", "UsageChartCacheReadBrush", "UsagePalette1Brush", "UsageChartBarBrush",
        "UsagePalette1TintBrush", "NavigationViewSelectionIndicatorForeground", "VoiceAccentBrush",
        "AutomationsHeroBrush", "AutomationsHeroStrokeBrush", "SystemsPendingTintBrush", "SystemsLoadBrush",
        "SystemsLoadTintBrush", "ChatSandboxOnBrush", "ChatClawBrush", "ChatQuestionSelectedBrush",
        "ChatQuestionSelectedStrokeBrush", "ChatUserBrush",
    };

    /// <summary>
    /// Framework keys tied to the accent, including the attention fill. Project writes every one of
    /// them.
    /// </summary>
    internal static readonly IReadOnlySet<string> AccentBoundFrameworkKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "AccentFillColorDefaultBrush", "AccentFillColorSecondaryBrush", "AccentFillColorTertiaryBrush",
        "AccentTextFillColorPrimaryBrush", "AccentTextFillColorSecondaryBrush", "AccentTextFillColorTertiaryBrush",
        "SystemFillColorAttentionBrush",
    };
}
