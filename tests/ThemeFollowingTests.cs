/*
 * Runs gateway theme following end to end against a gateway seeded with one user theme, "paper",
 * and an accent preference of "theme". The toggle is saved through the settings view model.
 * GatewayThemeFollower then takes the catalog's current theme and writes it into saved settings,
 * and the projected light palette is checked. A later accent preference sent to the gateway is
 * re-resolved into the accent brush.
 */
using System.Text.Json;
using EvdeVio.Presentation;
using EvdeVio.Services;
using EvdeVio.Theming;
using SelvaVia.Shared;
using SelvaVia.Shared.Themes;
using Xunit;

namespace SelvaVia.Tests;

public sealed class ThemeFollowingTests
{
    /// <summary>
    /// Every protocol color key gets a value: foreground keys get the foreground color, accent,
    /// primary and ring one blue, destructive one red, and all others the background, which gives a
    /// legible definition.
    /// </summary>
    private static Dictionary<string, string> Tokens(string background, string foreground) =>
        GatewayThemeProtocol.ColorKeys.ToDictionary(
            key => key,
            key => key.EndsWith("foreground", StringComparison.Ordinal) ? foreground
                : key is "accent" or "primary" or "ring" ? "#3366ff"
                : key == "destructive" ? "#cc0000"
                : background);

    /// <summary>
    /// The "theme" value for ui.accent keeps the theme's own blue as the initial accent.
    /// </summary>
    private static string Seed() => JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["themes"] = new[]
        {
            new Dictionary<string, object>
            {
                ["id"] = "paper", ["name"] = "Paper", ["source"] = "user", ["modes"] = new[] { "light", "dark" },
                ["definition"] = new { name = "Paper", light = Tokens("#ffffff", "#111111"), dark = Tokens("#101010", "#eeeeee") },
            },
        },
        ["currentTheme"] = "paper",
        ["prefs"] = new Dictionary<string, string> { ["ui.accent"] = "theme" },
    });

    [Fact]
    public async Task TheFollowToggleIsSavedAndTheFollowerResolvesTheGatewayThemeIntoTheProjectedPaletteAndReResolvesOnInvalidation()
    {
        await using var gateway = await StubGateway.StartAsync(Seed());
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        var catalog = new GatewayThemeCatalog(new UiThreadDispatcher(ui));
        var settings = SettingsManager.Load(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json"));
        new SettingsPageViewModel(settings).FollowGatewayTheme = true;
        // Reloading from disk confirms the toggle was saved, not just set in memory.
        Assert.True(SettingsManager.Load(settings.FilePath).Appearance.FollowGatewayTheme);
        var followedChanges = 0;
        // The setter saves each appearance it receives, so the file on disk shows what the
        // follower adopted; the counter records each change notification.
        using var follower = new GatewayThemeFollower(catalog, () => settings.Appearance,
            value => { settings.Appearance = value; settings.Save(); }, () => followedChanges++);
        // The connection is set after the follower exists, so the catalog's load reaches it.
        catalog.SetConnection(client, "gateway-1");

        await Wait.Eventually(() => SettingsManager.Load(settings.FilePath).Appearance.FollowedTheme?.Id == "paper");
        var appearance = settings.Appearance;
        var palette = ThemeResourceProjection.Project(AppearanceResolver.ResolveTheme(appearance)!.PaletteFor(ThemeColorMode.Light));
        Assert.Equal(("#ffffff", "#111111", "#3366ff"), (palette.Brushes["SolidBackgroundFillColorBaseBrush"].ToHex(),
            palette.Brushes["TextFillColorPrimaryBrush"].ToHex(), palette.Brushes["AccentFillColorDefaultBrush"].ToHex()));
        Assert.True(followedChanges > 0);

        // A preference change on the gateway invalidates the followed data. The new accent
        // replaces the accent brush while the text brush keeps the theme's value.
        await client.SendWizardRequestAsync("users.prefs.set", new { entries = new Dictionary<string, string> { ["ui.accent"] = "#aa3300" } }, 5000);
        await Wait.Eventually(() => settings.Appearance.FollowedAccent == "#aa3300");
        var accented = ThemeResourceProjection.Project(AppearanceResolver.ResolveTheme(settings.Appearance)!.PaletteFor(ThemeColorMode.Light));
        Assert.Equal(("#aa3300", "#111111"), (accented.Brushes["AccentFillColorDefaultBrush"].ToHex(),
            accented.Brushes["TextFillColorPrimaryBrush"].ToHex()));
    }
}
