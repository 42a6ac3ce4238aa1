using EvdeVio.Presentation;

namespace EvdeVio.Chat;

/// <summary>
/// The composer's state on the UI thread: the text being written, whether it shows and is sending,
/// the last send error, voice feedback and the sandbox state shown beside it. Changed is raised on
/// the UI thread.
/// </summary>
internal sealed class ChatComposerViewModel : IDisposable
{
    private readonly IUiDispatcher _dispatcher;
    private bool _disposed;

    public ChatComposerViewModel(IUiDispatcher dispatcher, bool initialSpeakerMuted)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        SpeakerMuted = initialSpeakerMuted;
    }

    internal event Action? Changed;

    internal ChatComposerInputs? Inputs { get; private set; }
    internal string Text { get; private set; } = "";
    internal bool IsVisible { get; private set; } = true;
    internal bool IsSending { get; private set; }
    internal string? Error { get; private set; }
    internal bool SpeakerMuted { get; private set; }
    internal string? VoiceTranscript { get; private set; }
    internal double VoiceAudioLevel { get; private set; }
    internal SettingsSnapshot? SandboxSettings { get; private set; }
    internal SandboxStatusSnapshot? SandboxStatus { get; private set; }

    internal void ApplyInputs(ChatComposerInputs inputs) => Update(() => Inputs = inputs);

    internal void ApplySandboxSettings(SettingsSnapshot snapshot) => Update(() => SandboxSettings = snapshot);

    internal void ApplySandboxStatus(SandboxStatusSnapshot snapshot) => Update(() => SandboxStatus = snapshot);

    internal void SetText(string text) => Update(() => Text = text ?? "");

    internal void SetVisible(bool visible) => Update(() => IsVisible = visible);

    internal void SetSending(bool sending) => Update(() => IsSending = sending);

    internal void SetError(string? error) => Update(() => Error = error);

    internal void SetSpeakerMuted(bool muted) => Update(() => SpeakerMuted = muted);

    internal void SetVoiceTranscript(string? transcript) => Update(() => VoiceTranscript = transcript);

    internal void SetVoiceAudioLevel(double level) => Update(() => VoiceAudioLevel = level);

    /// <summary>Changes run on the UI thread; from another thread they are queued there.</summary>
    private void Update(Action change)
    {
        if (!_dispatcher.HasThreadAccess)
        {
            _dispatcher.TryEnqueue(() => Update(change));
            return;
        }
        if (_disposed) return;
        change();
        Changed?.Invoke();
    }

    public void Dispose()
    {
        _disposed = true;
        Changed = null;
    }
}
