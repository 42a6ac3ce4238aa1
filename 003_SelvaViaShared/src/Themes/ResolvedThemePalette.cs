/*
 * Holds one fully resolved theme: colors, three font stacks, corner radii and the color mode,
 * fixed at construction because every property is init-only and most are required. The derived
 * colors at the end are not stored; they are recomputed on each read from the stored values and
 * branch on Mode, so a copy made with a with-expression picks up the new inputs.
 */
namespace SelvaVia.Shared.Themes;

public sealed record ResolvedThemePalette
{
    public required ThemeColor Canvas { get; init; }
    public required ThemeColor Content { get; init; }
    public required ThemeColor Surface { get; init; }
    public required ThemeColor Card { get; init; }
    public required ThemeColor Popover { get; init; }
    public required ThemeColor Hover { get; init; }
    public required ThemeColor Text { get; init; }
    public required ThemeColor TextStrong { get; init; }
    public required ThemeColor Muted { get; init; }
    public required ThemeColor Border { get; init; }
    public required ThemeColor BorderStrong { get; init; }
    public required ThemeColor Accent { get; init; }
    /// <summary>
    /// Not required, so it is false unless set.
    /// </summary>
    public bool HasPersonalAccent { get; init; }
    public required ThemeColor AccentHover { get; init; }
    public required ThemeColor AccentForeground { get; init; }
    public required ThemeColor Primary { get; init; }
    public required ThemeColor PrimaryForeground { get; init; }
    public required ThemeColor Ring { get; init; }
    public required ThemeColor Destructive { get; init; }
    public required ThemeColor Danger { get; init; }
    public required ThemeColor Ok { get; init; }
    public required ThemeColor Warn { get; init; }
    public required ThemeColor Info { get; init; }
    public required ThemeColor ComposerSurface { get; init; }
    public required ThemeColor InlineCode { get; init; }
    public required ThemeColor Elevated { get; init; }
    public required ThemeColor Panel { get; init; }
    public required ThemeColor AccentSubtle { get; init; }
    public required ThemeFontStack BodyFont { get; init; }
    public required ThemeFontStack ChatFont { get; init; }
    public required ThemeFontStack MonoFont { get; init; }
    /// <summary>
    /// Optional; when unset it uses the shared ThemeRadii.Default instance.
    /// </summary>
    public ThemeRadii Radii { get; init; } = ThemeRadii.Default;
    public required ThemeColorMode Mode { get; init; }

    /// <summary>
    /// Only Dark takes the first branch; any other Mode value takes the light branch built from
    /// Panel and white.
    /// </summary>
    public ThemeColor Sidebar => Mode == ThemeColorMode.Dark
        ? Canvas.Mix(Elevated, 0.96)
        : Panel.Mix(ThemeColor.White, 0.98);
    /// <summary>
    /// Built on Sidebar, so it also follows Mode.
    /// </summary>
    public ThemeColor WindowCanvas => Sidebar.Over(ThemeColor.Black);
    public ThemeColor Shell => Content;
    /// <summary>
    /// Dark mode uses AccentSubtle as is; other modes mix Accent with Canvas at 0.15.
    /// </summary>
    public ThemeColor UserBubble => Mode == ThemeColorMode.Dark ? AccentSubtle : Accent.Mix(Canvas, 0.15);
    /// <summary>
    /// Keeps ComposerSurface's color with alpha set to 0.78.
    /// </summary>
    public ThemeColor ComposerFill => ComposerSurface.WithAlpha(0.78);
}
