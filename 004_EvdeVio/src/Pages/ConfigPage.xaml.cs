/*
 * Fetches the configuration with config.get and keeps it as a JsonObject baseline along with its
 * hash, and shows it indented in an editable text box. Save parses the edited text, diffs it
 * against the baseline with MergePatch, and sends only that patch with the base hash. A successful
 * save reloads, so the baseline and hash follow what the gateway now holds. A failed save leaves
 * the edits in the box.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using EvdeVio.Helpers;
using EvdeVio.Presentation;

namespace EvdeVio.Pages;

/// <summary>
/// The gateway's configuration as JSON (config.get); a save sends the edits as a merge patch
/// against the hash it was loaded with.
/// </summary>
public sealed partial class ConfigPage : Page
{
    private const int TimeoutMs = 15_000;
    private static App CurrentApp => (App)Application.Current;
    /// <summary>
    /// The last loaded configuration, which is the "before" side of every diff. It stays null until
    /// a load yields a JSON object.
    /// </summary>
    private JsonObject? _loaded;
    /// <summary>
    /// The hash sent with each patch, taken from the same config.get response as _loaded.
    /// </summary>
    private string? _baseHash;

    public ConfigPage()
    {
        InitializeComponent();
        TitleText.Text = LocalizationHelper.GetString("Config_Title");
        SaveButton.Content = LocalizationHelper.GetString("Config_Save");
        ReloadButton.Content = LocalizationHelper.GetString("Config_Reload");
    }

    /// <summary>
    /// Fire-and-forget: LoadAsync reports its own errors in StatusText.
    /// </summary>
    internal void Initialize() => _ = LoadAsync();

    /// <summary>Selects the key a search result points at ("a.b.c" selects "c").</summary>
    internal void RevealSearchPath(string path)
    {
        // Searches for the quoted last segment, for example "a.b.c" gives "\"c\"". The first match
        // anywhere in the text is selected, even if it belongs to another parent.
        var key = "\"" + path.Split('.')[^1] + "\"";
        var index = ConfigText.Text.IndexOf(key, StringComparison.Ordinal);
        if (index < 0) return;
        ConfigText.Focus(FocusState.Programmatic);
        ConfigText.Select(index, key.Length);
    }

    private async Task LoadAsync()
    {
        if (CurrentApp.GatewayClient is not { } client)
        {
            StatusText.Text = LocalizationHelper.GetString("Config_NotConnected");
            return;
        }
        try
        {
            var envelope = await client.SendWizardRequestAsync("config.get", new Dictionary<string, object?>(), TimeoutMs);
            // The TryRead result is not checked. If reading the config element then throws, the
            // catch shows the message.
            GatewayConfigEnvelope.TryRead(envelope, out var config, out _baseHash);
            // A root that is not an object leaves _loaded null and the box empty, and Save then
            // does nothing.
            _loaded = JsonNode.Parse(config.GetRawText()) as JsonObject;
            ConfigText.Text = _loaded?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? string.Empty;
            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Nothing is sent until a configuration has been loaded.
        if (CurrentApp.GatewayClient is not { } client || _loaded is null) return;
        JsonObject edited;
        try
        {
            // Text of "null" or of a non-object value is turned into a JsonException, so it shows
            // in StatusText like a syntax error.
            edited = JsonNode.Parse(ConfigText.Text) as JsonObject ?? throw new JsonException(LocalizationHelper.GetString("Config_NotAnObject"));
        }
        catch (JsonException ex)
        {
            StatusText.Text = ex.Message;
            return;
        }
        var patch = JsonSerializer.SerializeToElement(MergePatch(_loaded, edited));
        var result = await client.PatchConfigDetailedAsync(patch, _baseHash, TimeoutMs);
        StatusText.Text = result.Ok ? LocalizationHelper.GetString("Config_Saved") : result.Error ?? string.Empty;
        if (result.Ok) await LoadAsync();
    }

    private void OnReloadClick(object sender, RoutedEventArgs e) => _ = LoadAsync();

    /// <summary>The changes from before to after: changed values, and null for removed keys.</summary>
    internal static JsonObject MergePatch(JsonObject before, JsonObject after)
    {
        var patch = new JsonObject();
        // A key dropped from the edit is sent as null, which a JSON merge patch reads as delete.
        foreach (var (key, value) in before)
        {
            if (!after.ContainsKey(key)) patch[key] = null;
        }
        foreach (var (key, value) in after)
        {
            // When both sides are objects, the diff recurses so that only changed leaves are sent.
            // An empty inner diff is left out.
            if (before[key] is JsonObject old && value is JsonObject now)
            {
                var inner = MergePatch(old, now);
                if (inner.Count > 0) patch[key] = inner;
            }
            else if (!JsonNode.DeepEquals(before[key], value) || !before.ContainsKey(key))
            {
                // Cloned because the node still belongs to after, and a JsonNode can have only one
                // parent.
                patch[key] = value?.DeepClone();
            }
        }
        return patch;
    }
}
