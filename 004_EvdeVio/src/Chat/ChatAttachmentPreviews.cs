using System.Collections.Concurrent;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace EvdeVio.Chat;

/// <summary>An attachment as the timeline shows it; only an image it may read has a cached preview.</summary>
internal sealed record ChatAttachmentPresentation(string PreviewCacheKey, bool CanAccessPreviewCache);

/// <summary>The decoded bytes of image attachments the chat has shown, by preview key.</summary>
internal static class ChatImagePreviewCache
{
    private static readonly ConcurrentDictionary<string, byte[]> s_previews = new(StringComparer.Ordinal);

    internal static bool TryGet(string key, out byte[] bytes) => s_previews.TryGetValue(key, out bytes!);

    /// <summary>
    /// Decodes base64 content (a data URL's payload too) when it holds at most maxBytes; larger or
    /// malformed content gives false without decoding.
    /// </summary>
    internal static bool TryDecodeBoundedBase64(string content, int maxBytes, out byte[] bytes)
    {
        bytes = [];
        var comma = content.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? content.IndexOf(',') : -1;
        var payload = comma >= 0 ? content.AsSpan(comma + 1).Trim() : content.AsSpan().Trim();
        if ((long)payload.Length * 3 / 4 > maxBytes) return false;
        var buffer = new byte[payload.Length * 3 / 4 + 3];
        if (!Convert.TryFromBase64Chars(payload, buffer, out var written) || written > maxBytes) return false;
        bytes = buffer[..written];
        return true;
    }
}

internal static class ChatAttachmentBitmapDecoder
{
    /// <summary>A bitmap decoded at the given width, or null when the bytes are not an image WinUI reads.</summary>
    internal static ImageSource? TryDecode(byte[] content, uint decodeWidth)
    {
        try
        {
            var bitmap = new BitmapImage { DecodePixelWidth = (int)decodeWidth, DecodePixelType = DecodePixelType.Logical };
            using var stream = new MemoryStream(content);
            bitmap.SetSource(stream.AsRandomAccessStream());
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
