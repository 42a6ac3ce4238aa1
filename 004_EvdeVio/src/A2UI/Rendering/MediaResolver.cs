/*
 * Turns an image source string into a XAML bitmap. ReadAsync takes the bytes from a data URL or
 * downloads them over HTTPS from a host added through AllowHost, capping either at MaxBytes.
 * LoadImageAsync then decodes those bytes into a BitmapImage through an in-memory stream. Allowed
 * hosts stay for the resolver's lifetime, and one HttpClient serves every download until Dispose
 * releases it.
 */
using System.Collections.Concurrent;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SelvaVia.Shared;

namespace EvdeVio.A2UI.Rendering;

/// <summary>
/// Loads images for rendered content: data URLs always, HTTPS only from hosts allowed first, and
/// never more than MaxBytes.
/// </summary>
internal sealed class MediaResolver(ISelvaViaLogger logger) : IDisposable
{
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; the cap applies both to a decoded data URL and to a
    /// downloaded body.
    /// </summary>
    internal const int MaxBytes = 10 * 1024 * 1024;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Keys compare without regard to case, so a host written as "Cdn" matches a URL's "cdn"; only
    /// a key's presence matters, and the stored value is always true.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _allowedHosts = new(StringComparer.OrdinalIgnoreCase);

    internal void AllowHost(string host) => _allowedHosts[host] = true;

    internal async Task<ImageSource> LoadImageAsync(string source, CancellationToken cancellationToken)
    {
        var bytes = await ReadAsync(source, cancellationToken);
        var bitmap = new BitmapImage();
        // The memory stream stays open until SetSourceAsync has finished reading it.
        using var stream = new MemoryStream(bytes);
        await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
        return bitmap;
    }

    private async Task<byte[]> ReadAsync(string source, CancellationToken cancellationToken)
    {
        if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // Data URLs skip the host check; the shared decoder enforces the same byte cap, and a
            // failed decode becomes InvalidDataException.
            return EvdeVio.Chat.ChatImagePreviewCache.TryDecodeBoundedBase64(source, MaxBytes, out var decoded)
                ? decoded
                : throw new InvalidDataException("The image data URL is malformed or too large.");
        }

        // A relative or unparseable string, any scheme other than https, and a host not added
        // through AllowHost are all refused; when parsing fails, uri is null and the log says "no
        // host".
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !_allowedHosts.ContainsKey(uri.Host))
        {
            logger.Warn($"[Media] Refused an image from a host that is not allowed ({(uri?.Host ?? "no host")}).");
            throw new UnauthorizedAccessException("The image host is not allowed.");
        }

        // Reading only the headers first lets the size checks run before the body is buffered.
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // This rejects a body early when its declared length is over the cap; with no
        // Content-Length header the comparison is false, and the loop below enforces the cap
        // instead.
        if (response.Content.Headers.ContentLength > MaxBytes) throw new InvalidDataException("The image is too large.");
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(chunk, cancellationToken)) > 0)
        {
            // The check runs before each write: with 10,450,000 bytes buffered and a full
            // 81,920-byte chunk read, the total would be 10,531,920, which is over 10,485,760, so
            // the download stops.
            if (buffer.Length + read > MaxBytes) throw new InvalidDataException("The image is too large.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    public void Dispose() => _http.Dispose();
}
