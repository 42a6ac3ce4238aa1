namespace SelvaVia.Shared.Audio;

internal sealed record KokoroVoicePack(string PackId, string LanguagePrefix);

/// <summary>
/// The Kokoro voice packs, one per language. A Kokoro voice id starts with its language letter and
/// the voice's gender letter ("af_heart" is American English), which names its pack.
/// </summary>
internal static class KokoroModelManager
{
    private static readonly KokoroVoicePack[] Packs =
    [
        new("en-us", "a"), new("en-gb", "b"), new("es", "e"), new("fr", "f"), new("hi", "h"),
        new("it", "i"), new("ja", "j"), new("pt-br", "p"), new("zh", "z"),
    ];

    public static KokoroVoicePack? FindPackForVoice(string? voiceId)
        => voiceId is { Length: > 3 } && voiceId[1] is 'f' or 'm' && voiceId[2] == '_'
            ? Packs.FirstOrDefault(pack => voiceId.StartsWith(pack.LanguagePrefix, StringComparison.Ordinal))
            : null;

    /// <summary>This app starts no pack downloads of its own, so none is ever in flight.</summary>
    public static bool IsDownloadInProgress(string packId) => false;
}
