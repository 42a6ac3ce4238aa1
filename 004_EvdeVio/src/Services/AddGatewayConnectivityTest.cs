/*
 * Runs a delayed HTTP reachability check against a gateway URL and cancels any earlier check
 * whenever a new one is scheduled. Schedule stops the previous token source and starts RunAsync.
 * RunAsync waits out the debounce, raises the testing callback and rewrites the ws/wss URL to
 * http/https. It tries the base URL, falls back to "/health" when that yields no success response,
 * and reports one outcome. Each testing and completion callback fires only while the token is
 * uncanceled and the form is open, and Current holds the latest probe's task.
 */
using System.Net.Http;
using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>
/// Debounced, cancelable HTTP probe for the Add-Gateway wizard's Test button.
/// Each Schedule call stops the previous probe and Current captures the new Task.
/// </summary>
public sealed class AddGatewayConnectivityTest
{
    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(600);
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(5);

    private readonly Func<bool> _isFormOpen;
    private readonly Action _onTesting;
    private readonly Action<GatewayProbeOutcome, int?> _onCompleted;
    private readonly Action<string>? _warn;
    private readonly Func<HttpClient> _createClient;
    private readonly TimeSpan _debounce;
    private CancellationTokenSource? _cts;

    public AddGatewayConnectivityTest(
        Func<bool> isFormOpen,
        Action onTesting,
        Action<GatewayProbeOutcome, int?> onCompleted,
        Action<string>? warn = null,
        Func<HttpClient>? createClient = null,
        TimeSpan? debounce = null)
    {
        _isFormOpen = isFormOpen;
        _onTesting = onTesting;
        _onCompleted = onCompleted;
        _warn = warn;
        // The default client times out after 5 seconds, while a caller-supplied factory keeps its
        // own settings; each probe creates and disposes its own client from it.
        _createClient = createClient ?? (() => new HttpClient { Timeout = DefaultRequestTimeout });
        _debounce = debounce ?? DefaultDebounce;
    }

    /// <summary>
    /// Task for the most recently scheduled probe.
    /// </summary>
    public Task Current { get; private set; } = Task.CompletedTask;

    public bool Schedule(string rawUrl)
    {
        // Stopping first means a blank URL or a closed form still cancels an in-flight probe, so a
        // stale result cannot land after the input changes.
        Stop();
        if (!_isFormOpen() || string.IsNullOrWhiteSpace(rawUrl))
        {
            return false;
        }

        // Stop has already disposed the old source; this one stays owned here until the next
        // Schedule or Stop call.
        _cts = new CancellationTokenSource();
        Current = RunAsync(rawUrl, _cts.Token);
        return true;
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private bool ShouldReport(CancellationToken ct) =>
        !ct.IsCancellationRequested && _isFormOpen();

    private async Task RunAsync(string rawUrl, CancellationToken ct)
    {
        try
        {
            if (_debounce > TimeSpan.Zero)
            {
                // A cancel during the wait throws OperationCanceledException, which is swallowed
                // below, so rapid edits within 600 ms only probe the last value.
                await Task.Delay(_debounce, ct);
            }

            if (!ShouldReport(ct))
            {
                return;
            }

            _onTesting();

            var normalized = GatewayUrlHelper.NormalizeForWebSocket(rawUrl);
            var httpUrl = normalized
                .Replace("ws://", "http://")
                .Replace("wss://", "https://")
                .TrimEnd('/');

            using var http = _createClient();
            var baseResponse = await TryGetAsync(http, httpUrl, ct);

            int? baseErrorStatus = null;
            // A null response (transport failure) skips this block, but a non-success status is
            // kept so it can still be reported if the /health fallback also yields nothing.
            if (baseResponse is { IsSuccessStatusCode: false })
            {
                baseErrorStatus = (int)baseResponse.StatusCode;
                baseResponse.Dispose();
                baseResponse = null;
            }

            if (!ShouldReport(ct))
            {
                baseResponse?.Dispose();
                return;
            }

            // /health is only requested when the base URL gave no successful response; otherwise
            // the base response is reused and disposed here.
            using var final = baseResponse ?? await TryGetAsync(http, httpUrl + "/health", ct);
            if (!ShouldReport(ct))
            {
                return;
            }

            // If the base returns 404 and /health throws, the result is ErrorStatus 404. If
            // /health instead returns 503, the last branch reports 503.
            if (final is null && baseErrorStatus.HasValue)
            {
                _onCompleted(GatewayProbeOutcome.ErrorStatus, baseErrorStatus);
            }
            else if (final is null)
            {
                _onCompleted(GatewayProbeOutcome.Unreachable, null);
            }
            else if (final.IsSuccessStatusCode)
            {
                _onCompleted(GatewayProbeOutcome.Reachable, null);
            }
            else
            {
                _onCompleted(GatewayProbeOutcome.ErrorStatus, (int)final.StatusCode);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Other exceptions, such as from normalization or a callback, are logged and turned
            // into Failed, but only if the result is still relevant.
            _warn?.Invoke($"Gateway connectivity test failed for {GatewayUrlHelper.SanitizeForDisplay(rawUrl)}: {ex.Message}");
            if (ShouldReport(ct))
            {
                _onCompleted(GatewayProbeOutcome.Failed, null);
            }
        }
    }

    private async Task<HttpResponseMessage?> TryGetAsync(HttpClient http, string url, CancellationToken ct)
    {
        try
        {
            return await http.GetAsync(url, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates. An HttpClient timeout raises
            // OperationCanceledException with ct uncanceled, so it falls to the next catch and
            // becomes a null response.
            throw;
        }
        catch (Exception ex)
        {
            _warn?.Invoke($"Gateway connectivity probe failed for {GatewayUrlHelper.SanitizeForDisplay(url)}: {ex.Message}");
            return null;
        }
    }
}
