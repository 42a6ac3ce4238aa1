/*
 * Checks that pinned pages are stored per gateway id and survive a reload: surrounding spaces in
 * the id are ignored, a null id and the empty id share one entry, and a gateway with no saved pins
 * reads back the default dashboards pin.
 */
using EvdeVio.Presentation;
using EvdeVio.Services;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>The workspace rail's pinned pages: stored per gateway in the settings file.</summary>
public sealed class PinnedPagesTests
{
    [Fact]
    public void PinsAreSavedPerGatewayAndRestoredWithTheDefaultsForAGatewayWithoutPins()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        var settings = SettingsManager.Load(path);
        Assert.Equal<string>(["dashboards"], settings.GetPins("gw-a"));

        settings.SetPins(" gw-a ", PinnedPages.Toggle(settings.GetPins("gw-a"), "cron", pinned: true));
        settings.SetPins(null, PinnedPages.Toggle(settings.GetPins(null), "dashboards", pinned: false));

        // Loading again from the same path proves the pins were written to the file, not only held
        // in memory.
        var reloaded = SettingsManager.Load(path);
        Assert.Equal<string>(["dashboards", "cron"], reloaded.GetPins("gw-a"));
        Assert.Empty(reloaded.GetPins(""));
        Assert.Equal<string>(["dashboards"], reloaded.GetPins("gw-b"));
    }
}
