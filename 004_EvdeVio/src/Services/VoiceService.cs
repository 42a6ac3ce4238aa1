using EvdeVio.Chat;
using NAudio.Wave;
using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>
/// The voice settings (voice mode, read-aloud voice) and the read-aloud playback: speech from the
/// gateway's tts.speak for the operator client the App hands on, played through NAudio.
/// </summary>
internal sealed class VoiceService(SettingsManager settings) : IDisposable
{
    public GatewaySpeechPlayback Playback { get; } = new(voice: () => settings.ReadAloudVoice);

    public VoiceMode Mode => settings.VoiceMode;

    public string? ReadAloudVoice => settings.ReadAloudVoice;

    /// <summary>Throws InvalidOperationException when the settings cannot be saved.</summary>
    public void Apply(VoiceMode mode, string? readAloudVoice)
    {
        settings.VoiceMode = mode;
        settings.ReadAloudVoice = string.IsNullOrWhiteSpace(readAloudVoice) ? null : readAloudVoice.Trim();
        settings.Save();
    }

    public void SetClient(IOperatorGatewayClient? client) => Playback.SetClient(client);

    /// <summary>Reads the text aloud; the outcome arrives through Playback.Changed.</summary>
    public Task SpeakAsync(string text) => Playback.SpeakAsync(text, manual: true, PlayAsync);

    private static async Task PlayAsync(GatewaySpeechAudio audio, CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream(audio.Bytes);
        using WaveStream reader = audio.MimeType == "audio/mpeg" ? new Mp3FileReader(stream) : new WaveFileReader(stream);
        using var output = new WaveOutEvent();
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        output.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is { } error) stopped.TrySetException(error);
            else stopped.TrySetResult();
        };
        output.Init(reader);
        output.Play();
        using (cancellationToken.Register(output.Stop))
            await stopped.Task;
    }

    public void Dispose() => Playback.Dispose();
}
