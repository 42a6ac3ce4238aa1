using System.Net;
using System.Net.Http;
using EvdeVio.Helpers;

namespace EvdeVio.Dashboards;

internal enum BoardWidgetDocumentFailure
{
    /// <summary>The gateway rejected the widget's view ticket; a fresh board read renews it.</summary>
    Unauthorized,
    /// <summary>The gateway could not answer for now; the host retries with backoff.</summary>
    TransientGateway,
    /// <summary>The gateway has no such document, or it is not a page the host can show.</summary>
    Unavailable,
}

internal sealed class BoardWidgetDocumentException(BoardWidgetDocumentFailure failure, string message) : Exception(message)
{
    public BoardWidgetDocumentFailure Failure { get; } = failure;
}

/// <summary>
/// Reads a widget's HTML document from its gateway frame URL (already resolved against the
/// gateway by <see cref="SelvaVia.Shared.Dashboards.BoardWidgetUrlPolicy.TryResolveFrameUrl"/>),
/// for the host to hand to its relay page as a resource-ready message.
/// </summary>
internal sealed class BoardWidgetDocumentLoader(HttpMessageHandler? handler)
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);
    private const int MaxDocumentBytes = 4 * 1024 * 1024;

    private readonly HttpClient _http = new(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = DefaultTimeout };

    public async Task<string> LoadAsync(Uri frameUrl, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.GetAsync(frameUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException)
        {
            throw new BoardWidgetDocumentException(BoardWidgetDocumentFailure.TransientGateway, LocalizationHelper.GetString("Dashboards_Widget_Slow"));
        }
        using (response)
        {
            var failure = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => BoardWidgetDocumentFailure.Unauthorized,
                HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => BoardWidgetDocumentFailure.TransientGateway,
                >= HttpStatusCode.InternalServerError => BoardWidgetDocumentFailure.TransientGateway,
                _ when !response.IsSuccessStatusCode => BoardWidgetDocumentFailure.Unavailable,
                _ when response.Content.Headers.ContentType?.MediaType != "text/html"
                       || response.Content.Headers.ContentLength > MaxDocumentBytes => BoardWidgetDocumentFailure.Unavailable,
                _ => (BoardWidgetDocumentFailure?)null,
            };
            if (failure is { } reason)
                throw new BoardWidgetDocumentException(reason, LocalizationHelper.GetString(reason == BoardWidgetDocumentFailure.Unauthorized
                    ? "Dashboards_Widget_AuthorizationFailed" : reason == BoardWidgetDocumentFailure.TransientGateway
                    ? "Dashboards_Widget_Slow" : "Dashboards_Widget_ContentUnavailable"));
            var html = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (html.Length > MaxDocumentBytes)
                throw new BoardWidgetDocumentException(BoardWidgetDocumentFailure.Unavailable, LocalizationHelper.GetString("Dashboards_Widget_ContentUnavailable"));
            return html;
        }
    }
}
