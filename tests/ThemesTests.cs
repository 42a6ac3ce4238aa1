/*
 * Covers the theme model. CssColor accepts only certain CSS color syntax. Token definitions expand
 * into per-mode palettes with derived fields. Stored selections resolve only when valid and
 * legible. Following a gateway adopts only builtin theme ids this device knows. Tokens and
 * Definition build the JSON shape that GatewayThemeProtocol parses.
 */
using System.Text.Json;
using SelvaVia.Shared.Themes;
using Xunit;

namespace SelvaVia.Tests;

public sealed class ThemesTests
{
    /// <summary>
    /// Short hex expands and eight-digit hex keeps its alpha. Percentages and 0.5 alpha both scale
    /// to 0x80, and hsl hues wrap, so -240 equals 120. The space syntax accepts bare hsl numbers,
    /// but the comma syntax needs percent signs. Mixing percent and number channels is rejected, as
    /// are an extra alpha, an overflowing number, a missing parenthesis, named colors other than
    /// transparent, five hex digits and blank input.
    /// </summary>
    [Theory]
    [InlineData("#FFF", "#ffffff")]
    [InlineData("#11223344", "#11223344")]
    [InlineData("transparent", "#00000000")]
    [InlineData("rgb(255 0 0 / 50%)", "#ff000080")]
    [InlineData("RGBA(0, 128, 255, 0.5)", "#0080ff80")]
    [InlineData("rgb(100%, 50%, 0%)", "#ff8000")]
    [InlineData("hsl(120 100% 50%)", "#00ff00")]
    [InlineData("hsl(-240, 100%, 50%)", "#00ff00")]
    [InlineData("hsl(0.5turn 100 50)", "#00ffff")]
    [InlineData("color(srgb 1 0 0 / 0.25)", "#ff000040")]
    [InlineData("oklab(1 0 0)", "#ffffff")]
    [InlineData("lab(0% 0 0)", "#000000")]
    [InlineData("rgb(50%, 128, 0)", null)]
    [InlineData("hsl(120, 100, 50)", null)]
    [InlineData("hsl(120 100% 50% / 1 2)", null)]
    [InlineData("rgb(1e999 0 0)", null)]
    [InlineData("rgb(0 0 0", null)]
    [InlineData("blue", null)]
    [InlineData("#12345", null)]
    [InlineData(" ", null)]
    public void CssColorReadsSupportedSyntaxOnly(string css, string? hex)
    {
        // The parse result must match whether a hex is expected, and the color is compared only
        // when parsing succeeded.
        Assert.Equal(hex is not null, CssColor.TryParse(css, out var color));
        if (hex is not null) Assert.Equal(hex, color.ToHex());
    }

    private static Dictionary<string, string> Tokens(string background, string foreground, string accent = "#3366ff") =>
        GatewayThemeProtocol.ColorKeys.ToDictionary(
            key => key,
            key => key.EndsWith("foreground", StringComparison.Ordinal) ? foreground
                : key is "accent" or "primary" or "ring" ? accent
                : key == "destructive" ? "#cc0000"
                : background);

    /// <summary>
    /// A null mode serializes as JSON null, as for a theme with only a light mode.
    /// </summary>
    private static JsonElement Definition(Dictionary<string, string>? light, Dictionary<string, string>? dark = null) =>
        JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["name"] = "Paper", ["light"] = light, ["dark"] = dark });

    [Fact]
    public void PaletteExpansionPinsFieldsToCanonicalTokensPerMode()
    {
        // Overriding card while leaving the other background tokens shows which fields come
        // straight from tokens and which are derived.
        var light = Tokens("#ffffff", "#111111");
        light["card"] = "#f0f0f0";
        var dark = Tokens("#101010", "#eeeeee");
        dark["font-sans"] = "Lora, serif";
        // The parse error becomes the assertion message.
        Assert.True(GatewayThemeProtocol.TryParseDefinition(Definition(light, dark), out var definition, out var error), error);

        var day = ThemePaletteExpander.Expand(definition!.Light!, ThemeColorMode.Light);
        // Content is derived just off the background, while card keeps its own token. Danger
        // repeats destructive. Hover darkens the accent in light mode but lightens it in dark mode
        // (next assertion), and the subtle accent adds alpha 1a in light and 29 in dark.
        Assert.Equal(
            ("#ffffff", "#fefefe", "#f0f0f0", "#111111", "#cc0000", "#cc0000", "#2a54d1", "#3366ff1a", "#166534", ThemeColorMode.Light),
            (day.Canvas.ToHex(), day.Content.ToHex(), day.Card.ToHex(), day.Text.ToHex(), day.Destructive.ToHex(),
                day.Danger.ToHex(), day.AccentHover.ToHex(), day.AccentSubtle.ToHex(), day.Ok.ToHex(), day.Mode));
        // With no font tokens, all three fonts fall back to fixed defaults.
        Assert.Equal(("Inter", "Inter", "JetBrains Mono"), (day.BodyFont.Primary, day.ChatFont.Primary, day.MonoFont.Primary));

        var night = ThemePaletteExpander.Expand(definition.Dark!, ThemeColorMode.Dark);
        // The dark font-sans list sets the body and chat font to its first family.
        Assert.Equal(
            ("#5882ff", "#3366ff29", "#22c55e", "Lora", "Lora"),
            (night.AccentHover.ToHex(), night.AccentSubtle.ToHex(), night.Ok.ToHex(), night.BodyFont.Primary, night.ChatFont.Primary));
    }

    [Fact]
    public void StoredUserThemeResolvesOnlyWhenLegible()
    {
        // A user theme with only a light mode is pinned to light, so asking for dark returns that
        // same light palette.
        var selection = new ThemeSelection { Id = "paper", Name = "Mine", Source = "user", Definition = Definition(Tokens("#ffffff", "#111111")) };
        var theme = AppearanceResolver.Resolve(selection)!;
        Assert.Equal(("Mine", GatewayThemeSource.User, ThemeColorMode.Light, "custom"),
            (theme.Name, theme.Source, theme.PinnedMode, ThemeBackgrounds.ArtworkFamily(theme)));
        Assert.Same(theme.Light, theme.PaletteFor(ThemeColorMode.Dark));

        // Gray-on-gray text fails the legibility check. Source matching is case-sensitive, and a
        // missing definition also resolves to null.
        Assert.Null(AppearanceResolver.Resolve(selection with { Definition = Definition(Tokens("#777777", "#888888")) }));
        Assert.Null(AppearanceResolver.Resolve(selection with { Source = "User" }));
        Assert.Null(AppearanceResolver.Resolve(selection with { Definition = null }));
    }

    [Fact]
    public void StoredAppearanceDefaultsToBuiltinThemeAndDefaultBackground()
    {
        // A stored theme with no Source defaults to builtin, and its artwork family is its id.
        var settings = JsonSerializer.Deserialize<AppearanceSettings>("""{"Theme":{"Id":"dash"},"UseMica":false}""")!;
        Assert.Equal(("builtin", false), (settings.Theme.Source, settings.UseMica));
        var theme = AppearanceResolver.ResolveTheme(settings)!;
        Assert.Equal(("dash", GatewayThemeSource.Builtin, "dash"), (theme.Id, theme.Source, ThemeBackgrounds.ArtworkFamily(theme)));
        Assert.Equal(BackgroundPreference.Default, AppearanceSettings.Default.Background);
        Assert.Equal(BackgroundPreference.Default, AppearanceResolver.ActiveBackground(settings));
    }

    [Fact]
    public void FollowingAdoptsOnlyBuiltinThemesThisDeviceKnows()
    {
        var following = AppearanceSettings.Default with { FollowGatewayTheme = true };
        GatewayThemeDescriptor Builtin(string id) =>
            new(id, id, null, GatewayThemeSource.Builtin, [ThemeColorMode.Light, ThemeColorMode.Dark], null);

        // The gateway URL is passed through unchanged when a known builtin theme is adopted.
        var followed = AppearanceResolver.Follow(following, Builtin("knot"), null, "ws://127.0.0.1:18789");
        Assert.Equal("knot", followed.FollowedTheme.Id);
        Assert.Equal("knot", AppearanceResolver.ActiveSelection(followed)!.Id);
        // An id this device does not know, or following turned off, returns the very same settings
        // instance.
        Assert.Same(following, AppearanceResolver.Follow(following, Builtin("from-a-newer-gateway"), null, "gw"));
        Assert.Same(AppearanceSettings.Default, AppearanceResolver.Follow(AppearanceSettings.Default, Builtin("knot"), null, "gw"));
    }
}
