/*
 * Works with the VoiceService passed to Initialize. It fills the voice and mode boxes from the
 * service, writes edits back through Apply, and reads a localized sample aloud with SpeakAsync.
 * The status text follows the service's playback state. The playback subscription is removed on
 * Unloaded and whenever a different service is passed in.
 */
using EvdeVio.Chat;
using EvdeVio.Helpers;
using EvdeVio.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvdeVio.Pages;

/// <summary>The voice mode and the read-aloud voice, saved in the settings, and a sample read aloud through the gateway.</summary>
public sealed partial class VoiceSettingsPage : Page
{
    private VoiceService? _voice;

    public VoiceSettingsPage()
    {
        InitializeComponent();
        Unloaded += (_, _) =>
        {
            if (_voice is not null) _voice.Playback.Changed -= OnPlaybackChanged;
        };
    }

    internal void Initialize(VoiceService? voice)
    {
        // The previous service is unhooked first, so a page initialized twice gets only one status
        // update per change.
        if (_voice is not null) _voice.Playback.Changed -= OnPlaybackChanged;
        _voice = voice;
        // A null service disables the whole page.
        IsEnabled = voice is not null;
        if (voice is null) return;
        voice.Playback.Changed += OnPlaybackChanged;
        VoiceBox.Text = voice.ReadAloudVoice ?? "";
        // The mode box holds VoiceMode names as strings, which is why the mode is parsed back from
        // a string below.
        ModeBox.SelectedItem = voice.Mode.ToString();
    }

    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        // Both boxes share this handler. Changes are ignored until a mode string is selected.
        if (_voice is null || ModeBox.SelectedItem is not string mode) return;
        try
        {
            // An InvalidOperationException from Apply is shown in the status text instead of being
            // thrown.
            _voice.Apply(Enum.Parse<VoiceMode>(mode), VoiceBox.Text);
        }
        catch (InvalidOperationException ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void OnSampleClick(object sender, RoutedEventArgs e)
        => _ = _voice?.SpeakAsync(LocalizationHelper.GetString("VoiceSettings_Sample"));

    private void OnPlaybackChanged(GatewaySpeechPlaybackState state)
        => DispatcherQueue.TryEnqueue(() => StatusText.Text = GatewaySpeechPresentation.Format(state, LocalizationHelper.GetString));
}
