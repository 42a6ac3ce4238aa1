/*
 * Exercises the app's update check. Each test writes a release list to a temp JSON file, names it
 * in an environment variable the release backend reads, and runs UpdateChecker through
 * UpdateBackendLoader. Versions are built from the running assembly's version, so "newer" stays
 * true whatever version is built. Other tests cover a backend that fails to load and the
 * suppression rule tied to the gateway's update channel.
 */
using EvdeVio.Services;
using Xunit;

namespace SelvaVia.Tests;

public sealed class UpdateCheckTests
{
    /// <summary>
    /// The backend assembly's version counts as the running one; releases are tagged relative to
    /// it.
    /// </summary>
    private static readonly Version Running = typeof(UpdatumUpdateBackend).Assembly.GetName().Version!;

    /// <summary>Runs the App's update check against a release list written to a file the Updatum stand-in reads.</summary>
    private static async Task<UpdateChecker> CheckAsync(params (string Tag, string Body)[] releases)
    {
        var list = Path.GetTempFileName();
        // Each release becomes an object with tag_name, name and body; name repeats the tag.
        await File.WriteAllTextAsync(list, System.Text.Json.JsonSerializer.Serialize(
            releases.Select(release => new Dictionary<string, string> { ["tag_name"] = release.Tag, ["name"] = release.Tag, ["body"] = release.Body })));
        Environment.SetEnvironmentVariable("UPDATUM_RELEASE_LIST", list);
        try
        {
            var checker = new UpdateChecker(new UpdateBackendLoader(ReleaseUpdateBackendFactory.Create));
            await checker.CheckAsync();
            return checker;
        }
        finally
        {
            // The variable is cleared even when the check throws, so later tests do not read this
            // list.
            Environment.SetEnvironmentVariable("UPDATUM_RELEASE_LIST", null);
        }
    }

    [Fact]
    public async Task ANewerReleaseIsFoundAndShownAsAnUpdate()
    {
        // Raising the major version makes the release newer whatever minor or build the running
        // version has.
        var newer = new Version(Running.Major + 1, 0, 0);
        var checker = await CheckAsync(($"v{Running}", "Current."), ($"v{newer}", "Fixes a security issue."));

        Assert.True(checker.Info.IsUpdateAvailable);
        Assert.Equal($"v{newer}", checker.Outcome!.SelectedRelease!.Tag);
        // The word "security" in the body classifies the release as a security release.
        Assert.Equal(ReleaseSecurityClassification.Security, UpdateReleasePolicy.Classify(checker.Outcome.SelectedRelease));
    }

    [Fact]
    public async Task OnlyTheRunningVersionIsNoUpdate()
    {
        var checker = await CheckAsync(($"v{Running}", "Current."));

        Assert.False(checker.Info.IsUpdateAvailable);
        Assert.Null(checker.Outcome!.SelectedRelease);
    }

    [Fact]
    public async Task ABackendThatCannotLoadIsNoUpdateAndIsNotTriedAgain()
    {
        var tries = 0;
        var loader = new UpdateBackendLoader(() =>
        {
            tries++;
            // The loader records this failure and, as the assertions show, calls the factory only
            // once across both checks.
            throw new FileNotFoundException("missing", "Updatum, Version=1.0.0.0");
        });
        var checker = new UpdateChecker(loader);

        await checker.CheckAsync();
        await checker.CheckAsync();

        Assert.False(checker.Info.IsUpdateAvailable);
        Assert.Equal(1, tries);
        Assert.NotNull(loader.Failure);
    }

    [Fact]
    public void OnlyAnOrdinaryReleaseUnderTheGatewaysExtendedStableChannelIsSuppressed()
    {
        // The channel matches despite its different case.
        var status = new SelvaVia.Shared.GatewayUpdateStatus { EffectiveChannel = "Extended-Stable" };
        var ordinary = new UpdateCheckOutcome(true, new UpdateReleaseCandidate("v9.0.0", "Faster start."));

        // Only the ordinary release on that channel is suppressed. A security release, any other
        // channel, or an outcome with no selected release is not.
        Assert.True(CompanionUpdateSuppressionPolicy.ShouldSuppress(status, ordinary));
        Assert.False(CompanionUpdateSuppressionPolicy.ShouldSuppress(status, ordinary with { SelectedRelease = new("v9.0.0", "Security fix.") }));
        Assert.False(CompanionUpdateSuppressionPolicy.ShouldSuppress(new() { EffectiveChannel = "stable" }, ordinary));
        Assert.False(CompanionUpdateSuppressionPolicy.ShouldSuppress(status, new UpdateCheckOutcome(true)));
    }
}
