/*
 * Tests speech playback and the voice service against a stub gateway, and tests the Kokoro
 * prefetch policy as a pure function. Each speech test starts a StubGateway and connects a
 * SelvaViaGatewayClient to it. It gives that client to the playback or voice service before
 * speaking. The callback passed to SpeakAsync receives the synthesized audio in place of a player.
 * Settings tests load SettingsManager from a fresh temporary folder, so that a second Load can
 * read back what was saved.
 */
using EvdeVio.Chat;
using EvdeVio.Services;
using SelvaVia.Shared;
using Xunit;

namespace SelvaVia.Tests;

public sealed class VoiceTests
{
    [Fact]
    public async Task AReplyIsReadAloudWithTheGatewaysSpeech()
    {
        await using var gateway = await StubGateway.StartAsync();
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var playback = new GatewaySpeechPlayback();
        playback.SetClient(client);
        var phases = new List<GatewaySpeechPhase>();
        // Changed fires on each state change, and collecting the phases lets the test check their
        // order.
        playback.Changed += state => phases.Add(state.Phase);
        GatewaySpeechAudio? played = null;

        // The callback takes the place of the audio player and only keeps the audio it is handed.
        await playback.SpeakAsync("Hello there", manual: true, (audio, _) =>
        {
            played = audio;
            return Task.CompletedTask;
        });

        Assert.Equal([GatewaySpeechPhase.Synthesizing, GatewaySpeechPhase.Playing, GatewaySpeechPhase.Completed], phases);
        Assert.Equal(("audio/wav", "stub-tone"), (played!.MimeType, played.Provider));
        // 60 ms of 8 kHz 8-bit audio for each of the 11 characters, after the 44-byte header.
        Assert.Equal(44 + 11 * 480, played.Bytes.Length);
    }

    [Fact]
    public async Task AnAutomaticReplyForAnotherConversationIsNotRead()
    {
        await using var gateway = await StubGateway.StartAsync();
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var playback = new GatewaySpeechPlayback();
        playback.SetClient(client);
        // With a target set, an automatic (manual: false) reply is read only when its
        // responseTarget matches, so only the second of the two calls below plays.
        playback.SetTarget("agent:main:main");
        var played = 0;

        await playback.SpeakAsync("Hi", manual: false, (_, _) => { played++; return Task.CompletedTask; }, responseTarget: "agent:main:other");
        await playback.SpeakAsync("Hi", manual: false, (_, _) => { played++; return Task.CompletedTask; }, responseTarget: "agent:main:main");

        Assert.Equal(1, played);
    }

    [Fact]
    public async Task TheSavedReadAloudVoiceGoesWithTheSpeechRequest()
    {
        await using var gateway = await StubGateway.StartAsync();
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        // The settings file sits in a new temporary folder, so each run starts from settings that
        // only this test writes.
        using var voice = new VoiceService(SettingsManager.Load(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json")));
        voice.SetClient(client);
        var played = new List<byte[]>();
        Task SpeakAsync() => voice.Playback.SpeakAsync("Hi", manual: true, (audio, _) => { played.Add(audio.Bytes); return Task.CompletedTask; });

        await SpeakAsync();
        // Changing the read-aloud voice between the two calls must change the audio the stub
        // returns, which shows that the voice is sent with the speech request.
        voice.Apply(VoiceMode.Inactive, "af_heart");
        await SpeakAsync();

        Assert.Equal(2, played.Count);
        Assert.NotEqual(played[0], played[1]);
    }

    [Fact]
    public void TheVoiceModeAndReadAloudVoiceAreSavedAndOpeningTheVoicePageKeepsThem()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        using var voice = new VoiceService(SettingsManager.Load(path));

        // The spaces around the voice name are expected to be trimmed before saving.
        voice.Apply(VoiceMode.PushToTalk, "  af_heart ");
        // The voice page fills its voice box, then its mode box, whose selection change saves both boxes.
        voice.Apply(voice.Mode, voice.ReadAloudVoice ?? "");

        // A second Load from the same path reads what the service wrote to disk, not its in-memory
        // state.
        var saved = SettingsManager.Load(path);
        Assert.Equal((VoiceMode.PushToTalk, "af_heart"), (saved.VoiceMode, saved.ReadAloudVoice));
    }
}

public sealed class KokoroPrefetchPolicyTests
{
    /// <summary>
    /// The defaults describe the case that should prefetch, and each test call changes one
    /// argument. The two delegates report whether a pack is already downloaded and whether the
    /// connection is metered.
    /// </summary>
    private static string? Select(string? provider = "kokoro", string? voice = "af_heart", bool enabled = true, bool autoDownload = true,
        bool downloaded = false, bool metered = false)
        => KokoroPrefetchPolicy.SelectPackToPrefetch(provider, voice, enabled, autoDownload, _ => downloaded, () => metered);

    [Fact]
    public void TheVoicesPackIsPrefetchedOnlyWhenKokoroIsOnAndThePackIsMissingOverAFreeConnection()
    {
        Assert.Equal("en-us", Select());
        // The provider name is matched after trimming and ignoring case. The voice decides the
        // pack: bm_george picks en-gb, where af_heart picks en-us.
        Assert.Equal("en-gb", Select(provider: " Kokoro ", voice: "bm_george"));
        Assert.Null(Select(provider: "gateway"));
        Assert.Null(Select(provider: null));
        Assert.Null(Select(enabled: false));
        Assert.Null(Select(autoDownload: false));
        // A voice name without the underscore-prefixed form selects no pack.
        Assert.Null(Select(voice: "heart"));
        Assert.Null(Select(downloaded: true));
        Assert.Null(Select(metered: true));
    }

    [Fact]
    public void TheNetworkIsAskedOnlyWhenAPackWouldBeFetched()
    {
        var asked = 0;
        // The metered check comes last: an already downloaded pack, or a provider other than
        // Kokoro, returns before the network delegate is ever called.
        KokoroPrefetchPolicy.SelectPackToPrefetch("kokoro", "af_heart", true, true, _ => true, () => { asked++; return false; });
        KokoroPrefetchPolicy.SelectPackToPrefetch("gateway", "af_heart", true, true, _ => false, () => { asked++; return false; });
        Assert.Equal(0, asked);
    }
}
