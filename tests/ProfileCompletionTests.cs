/*
 * Drives the profile auto-fill coordinator against StubGateway and checks when it copies the
 * Windows account's name and photo into the gateway owner's profile. AutoFillAsync registers a
 * setup-managed gateway as active, connects through GatewayConnectionManager, runs the coordinator
 * once, then reads the profile back with a users.self request. The cases are an empty profile, a
 * complete one, another user's profile, an unavailable account, and a name set on the server
 * between preparation and save.
 */
using System.Text.Json;
using EvdeVio.Services;
using SelvaVia.Connection;
using SelvaVia.Shared;
using Xunit;

namespace SelvaVia.Tests;

public sealed class ProfileCompletionTests
{
    /// <summary>
    /// Returns the same fixed result on every read, so each test decides exactly what the account
    /// provider reports.
    /// </summary>
    private sealed class Account(AccountIdentityResult result) : IWindowsAccountIdentityProvider
    {
        public Task<AccountIdentityResult> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(result);
    }

    /// <summary>
    /// The account name carries surrounding spaces so the tests can check that the saved display
    /// name is trimmed.
    /// </summary>
    private static readonly AccountIdentityResult Ada = new(AccountFieldStatus.Available, "  Ada Lovelace ",
        AccountFieldStatus.Available, new AccountPhotoDraft([0xFF, 0xD8, 0xFF, 0xD9], "image/jpeg"));

    /// <summary>
    /// Connects to a setup-managed gateway as the App does and runs the auto-fill coordinator on the
    /// new client; returns what it reported and the gateway profile afterwards.
    /// </summary>
    private static async Task<(ProfileAutoFillResult Result, JsonElement Profile)> AutoFillAsync(AccountIdentityResult account, string? seed = null)
    {
        await using var gateway = await StubGateway.StartAsync(seed);
        var directory = Directory.CreateTempSubdirectory().FullName;
        var registry = new GatewayRegistry(Path.Combine(directory, "gateways.json"));
        registry.Save(new GatewayRecord { Id = "local", Url = gateway.Url, SetupManagedDistroName = "SelvaVia" });
        registry.SetActive("local");
        await using var manager = new GatewayConnectionManager(registry, new DeviceIdentityStore(Path.Combine(directory, "device.json")));
        await manager.ConnectActiveAsync();
        // The coordinator reports through this callback; the non-null assertion on return relies
        // on ObserveAsync having reported by the time it completes.
        ProfileAutoFillResult? reported = null;
        var coordinator = new ProfileAutoFillCoordinator(() => ProfileCompletionContext.Capture(manager, registry),
            new Account(account), result => reported = result, new EvdeVio.AppLogger());

        await coordinator.ObserveAsync();

        // Reads the profile from the gateway itself rather than trusting the reported result.
        var self = await manager.OperatorClient!.SendWizardRequestAsync("users.self", new { }, 5000);
        return (reported!, self.GetProperty("profile"));
    }

    [Fact]
    public async Task AProfileWithoutANameGetsTheAccountsNameAndPhoto()
    {
        var (result, profile) = await AutoFillAsync(Ada);

        Assert.Equal(new ProfileSaveResult(ProfileStep.Saved, ProfileStep.Saved), result.Save);
        Assert.True(result.MayHaveChanged);
        Assert.Equal("Ada Lovelace", profile.GetProperty("displayName").GetString());
        Assert.True(profile.GetProperty("hasAvatar").GetBoolean());
    }

    [Fact]
    public async Task AProfileWithANameAndPhotoIsLeftAlone()
    {
        var (result, profile) = await AutoFillAsync(Ada, """{"profile": {"id": "gateway-owner", "displayName": "Grace", "hasAvatar": true}}""");

        Assert.Equal(ProfileOffer.NotNeeded, result.Offer);
        Assert.Null(result.Save);
        Assert.Equal("Grace", profile.GetProperty("displayName").GetString());
    }

    [Fact]
    public async Task AnotherUsersProfileIsNotFilled()
    {
        // The seeded profile id differs from the owner id, so no offer is made and no name is
        // written.
        var (result, profile) = await AutoFillAsync(Ada, """{"profile": {"id": "someone"}}""");

        Assert.Equal(ProfileOffer.NotNeeded, result.Offer);
        Assert.False(profile.TryGetProperty("displayName", out _));
    }

    [Fact]
    public async Task AnUnavailableAccountIsReportedAndWritesNothing()
    {
        // An unsupported account is still offered, but nothing is saved and no retry is flagged.
        var (result, profile) = await AutoFillAsync(AccountIdentityResult.Unavailable(AccountFieldStatus.Unsupported));

        Assert.Equal(ProfileOffer.Offer, result.Offer);
        Assert.Null(result.Save);
        Assert.False(result.RetryLater);
        Assert.False(profile.TryGetProperty("displayName", out _));
    }

    [Fact]
    public async Task ANameSetMeanwhileIsKept()
    {
        await using var gateway = await StubGateway.StartAsync("""{"profile": {"id": "gateway-owner", "displayName": "Grace"}}""");
        await using var client = new SelvaViaGatewayClient(gateway.Url, null, null);
        await client.ConnectAsync();
        var context = new ProfileCompletionContext("local", client);
        var service = new ProfileCompletionService(() => context, new Account(Ada));
        // The preparation says the profile may be filled, while the gateway already holds a name;
        // SaveAsync finds it, keeps it, does not attempt the photo, and still counts the save as
        // complete.
        var preparation = new ProfilePreparation(ProfileOffer.Offer, ProfileCompletionService.OwnerProfileId, true, true, Ada, "local", client);

        var save = await service.SaveAsync(preparation, "Ada", null, CancellationToken.None);

        Assert.Equal(new ProfileSaveResult(ProfileStep.AlreadySet, ProfileStep.NotAttempted), save);
        Assert.True(save.IsComplete);
    }
}
