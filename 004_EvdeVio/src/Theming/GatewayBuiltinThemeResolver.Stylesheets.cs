using System.Net.Http;
using SelvaVia.Shared;
using SelvaVia.Shared.Themes;

namespace EvdeVio.Theming;

internal sealed partial class GatewayBuiltinThemeResolver
{
    private static readonly HttpClient s_http = new();

    /// <summary>
    /// Reads the Control UI's stylesheets from the Gateway, takes the cached probe of the same
    /// stylesheets or probes them, and publishes the set for this connection. A connection that
    /// serves none, or any failure, publishes the bundled table.
    /// </summary>
    private async Task ResolveAsync(IOperatorGatewayClient client, int generation, IReadOnlyList<string> ids,
        CancellationToken connection)
    {
        ServedThemeCacheEntry? entry = null;
        string outcome;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(connection);
        timeout.CancelAfter(TimeoutMs());
        try
        {
            if (client is not SelvaViaGatewayClient { GatewayHttpOrigin: { } origin })
                outcome = "the connection serves no Control UI";
            else if (await ServedThemeStylesheetReader.ReadIndexAsync(Reader(origin), timeout.Token) is not { } index ||
                await ServedThemeStylesheetReader.ReadAsync(Reader(origin), index, ids, timeout.Token) is not { } sheets)
                outcome = "the Control UI stylesheets could not be read";
            else if (Cached(sheets.Key, ids) is { } cached)
            {
                entry = cached;
                outcome = "cached";
            }
            else
            {
                var probe = ThemeProbe.Parse(await _probe.ResolveAsync(
                    ServedThemeStylesheetReader.BuildProbeDocument(sheets), ids, timeout.Token));
                entry = new ServedThemeCacheEntry(sheets.Key, probe, Descriptors())
                {
                    Complete = sheets.MissingThemeIds.IsEmpty && probe.Failures.IsEmpty,
                };
                outcome = "probed";
            }
        }
        catch (OperationCanceledException) when (connection.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            outcome = $"resolving failed ({ex.GetType().Name})";
        }
        Publish(generation, entry, outcome);
    }

    /// <summary>Reads a Control UI file of the content type within the byte limit; anything else reads as null.</summary>
    private static ControlUiTextReader Reader(Uri origin) => async (path, contentType, maxBytes, cancellationToken) =>
    {
        using var response = await s_http.GetAsync(new Uri(origin, path), HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != contentType ||
            response.Content.Headers.ContentLength > maxBytes)
            return null;
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        return body.Length > maxBytes ? null : System.Text.Encoding.UTF8.GetString(body);
    };
}
