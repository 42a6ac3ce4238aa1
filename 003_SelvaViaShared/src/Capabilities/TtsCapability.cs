namespace SelvaVia.Shared.Capabilities;

/// <summary>The text-to-speech providers: the gateway's tts.speak, local Kokoro voices and ElevenLabs.</summary>
internal static class TtsCapability
{
    public const string Gateway = "gateway";
    public const string Kokoro = "kokoro";
    public const string ElevenLabs = "elevenlabs";

    /// <summary>
    /// The requested provider wins over the configured one; names ignore case and surrounding
    /// blanks, and an unknown or missing name falls back to the gateway.
    /// </summary>
    public static string ResolveProvider(string? requested, string? configured)
    {
        var name = (string.IsNullOrWhiteSpace(requested) ? configured : requested)?.Trim().ToLowerInvariant();
        return name is Kokoro or ElevenLabs ? name : Gateway;
    }
}
