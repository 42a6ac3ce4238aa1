using System;
using SelvaVia.Shared.Audio;
using SelvaVia.Shared.Capabilities;
using Windows.Networking.Connectivity;

namespace EvdeVio.Services;

/// <summary>
/// Pure gate + pack-selection logic for opportunistic Kokoro prefetch.
/// </summary>
internal static class KokoroPrefetchPolicy
{
    /// <summary>
    /// Returns the pack id to prefetch, or null when prefetch would not help
    /// (wrong provider / toggle off / should-download off / already on disk /
    /// download in flight / metered connection).
    /// </summary>
    public static string? SelectPackToPrefetch(
        string? provider,
        string? voiceId,
        bool ttsEnabled,
        bool autoDownload,
        Func<string, bool> isPackDownloaded,
        Func<bool> isMeteredConnection)
    {
        // Cheapest checks run first; the network query comes last, only when a pack would actually
        // be fetched.
        if (!ttsEnabled || !autoDownload)
        {
            return null;
        }

        var resolved = TtsCapability.ResolveProvider(null, provider);
        if (!string.Equals(resolved, "kokoro", StringComparison.Ordinal))
        {
            return null;
        }

        // A voice with no matching pack leaves nothing to prefetch.
        var pack = KokoroModelManager.FindPackForVoice(voiceId);
        if (pack == null)
        {
            return null;
        }

        // Skipping in-flight packs avoids starting a second download of the same pack.
        if (isPackDownloaded(pack.PackId) || KokoroModelManager.IsDownloadInProgress(pack.PackId))
        {
            return null;
        }

        if (isMeteredConnection())
        {
            return null;
        }

        return pack.PackId;
    }
}
