using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelvaVia.Connection.LocalAi;
using SelvaVia.Shared;
using SelvaVia.Shared.Themes;
using EvdeVio.Presentation;

namespace EvdeVio.Services;

/// <summary>The app's settings, kept as one JSON file in the app's data folder.</summary>
internal sealed class SettingsManager
{
    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

    [JsonIgnore]
    public string FilePath { get; private set; } = string.Empty;

    public bool HubNavPaneOpen { get; set; } = true;
    public bool ShowCompletedSessions { get; set; }
    public SettingsData Sandbox { get; set; } = new();
    /// <summary>Node mode: this PC also joins the gateway as a node and serves its file commands.</summary>
    public bool NodeMode { get; set; }
    /// <summary>How the voice is used: off, push-to-talk or voice chat.</summary>
    public VoiceMode VoiceMode { get; set; }
    /// <summary>A Kokoro or ElevenLabs voice id for reading aloud, sent with the gateway's tts.speak.</summary>
    public string? ReadAloudVoice { get; set; }
    /// <summary>The app's theme, backdrop and whether it follows the connected gateway's theme.</summary>
    public AppearanceSettings Appearance { get; set; } = AppearanceSettings.Default;
    public LocalAiRuntimeSettings LocalAi { get; set; } = new();
    /// <summary>The pinned sidebar pages, per gateway scope (<see cref="PinnedPages.ScopeKey"/>).</summary>
    public Dictionary<string, string[]> Pins { get; set; } = [];

    /// <summary>The gateway's pins; the shipped defaults until some are stored for it.</summary>
    public ImmutableArray<string> GetPins(string? gatewayId) =>
        Pins.TryGetValue(PinnedPages.ScopeKey(gatewayId), out var pins) ? PinnedPages.Normalize(pins) : PinnedPages.DefaultPins;

    /// <summary>Stores the gateway's pins and saves.</summary>
    public void SetPins(string? gatewayId, IEnumerable<string> pins)
    {
        Pins[PinnedPages.ScopeKey(gatewayId)] = [.. pins];
        Save();
    }

    /// <summary>Raised after each successful Save.</summary>
    public event EventHandler? Saved;

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static SettingsManager Load(string path)
    {
        SettingsManager? settings = null;
        try
        {
            if (File.Exists(path))
                settings = JsonSerializer.Deserialize<SettingsManager>(File.ReadAllText(path), FileOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        settings ??= new SettingsManager();
        settings.FilePath = path;
        return settings;
    }

    /// <summary>Throws InvalidOperationException when the file cannot be written.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, FileOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException($"Settings could not be saved to {FilePath}: {ex.Message}", ex);
        }
        Saved?.Invoke(this, EventArgs.Empty);
    }
}
