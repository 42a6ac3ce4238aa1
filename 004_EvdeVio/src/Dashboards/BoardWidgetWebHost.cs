/*
 * Shows one board widget in a WinUI control by hosting a WebView2 that navigates to a relay page
 * served from a virtual host, while the widget's HTML is fetched separately by a shared loader.
 * The relay page and the host trade JSON web messages: the page reports readiness, the host sends
 * the sandbox URL, the document and theme tokens, and the page reports render completion, content
 * height and frame errors. Update decides from each incoming request whether to restart, retry or
 * keep the current content. Restart tears down and begins a new generation, and timers and async
 * callbacks compare a captured generation with _generation so that work from an earlier attempt is
 * dropped. Failures are retried on timers with doubling backoff, a retry policy decides when to
 * stop, and status changes reach the owner through StateChanged.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using SelvaVia.Shared.Dashboards;

namespace EvdeVio.Dashboards;

internal sealed class BoardWidgetWebHost : Control
{
    /// <summary>
    /// Created once with a null argument and shared by every instance of the control.
    /// </summary>
    static readonly BoardWidgetDocumentLoader s_loader = new(null);
    /// <summary>
    /// Escalates Loading to Slow if nothing has completed after ten seconds.
    /// </summary>
    static readonly TimeSpan s_slowNotice = TimeSpan.FromSeconds(10);

    ContentPresenter? _contentRoot;
    Panel? _themeTokens;
    WebView2? _webView;
    Task? _webViewInit;
    CoreWebView2Environment? _environment;
    Uri? _frameUrl, _sandboxUrl;
    string? _relayUrl;
    string _documentKey = "", _nonce = "";
    BoardWidgetWebHostRequest? _request;
    /// <summary>
    /// Incremented by Teardown and again by Restart; async work captures it and gives up when it no
    /// longer matches.
    /// </summary>
    int _generation;
    /// <summary>
    /// Set only when the relay page confirms the proxy for the current sandbox URL; a document or
    /// theme tokens are posted only while it is true.
    /// </summary>
    bool _isLoaded, _proxyReady;
    /// <summary>
    /// Holds a fetched document until the proxy is ready, so the fetch and the relay handshake can
    /// finish in either order.
    /// </summary>
    string? _pendingHtml;
    readonly BoardWidgetRenderDeadline _renderDeadline;
    CancellationTokenSource? _loadCancellation;
    DispatcherQueueTimer? _slowTimer, _deadlineTimer, _frameRetryTimer, _documentRetryTimer;
    /// <summary>
    /// Both counters feed BoardWidgetRetryPolicy: frame attempts count relay navigations since the
    /// last reset, and crash restarts count WebView2 process failures.
    /// </summary>
    int _frameAttempts, _crashRestarts;
    static readonly TimeSpan s_initialRetryDelay = TimeSpan.FromSeconds(1);
    static readonly TimeSpan s_maxRetryDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Backoff runs 1, 2, 4, 8, 16 and then 30 seconds, because NextDelay caps the doubling at
    /// s_maxRetryDelay.
    /// </summary>
    TimeSpan _frameRetryDelay = s_initialRetryDelay;
    TimeSpan _documentRetryDelay = s_initialRetryDelay;
    BoardWidgetWebHostState? _state;

    public BoardWidgetWebHost()
    {
        // The deadline object asks ScheduleRenderDeadline for its timer and calls OnRenderTimedOut
        // if a render never reports completion.
        _renderDeadline = new(ScheduleRenderDeadline, OnRenderTimedOut);
        Template = (ControlTemplate)Microsoft.UI.Xaml.Application.Current.Resources["BoardWidgetWebHostTemplate"];
        IsTabStop = false;
        // Loading starts fresh with a zero attempt count; unloading also closes the WebView2, so
        // the next load creates a new one.
        Loaded += (_, _) => { _isLoaded = true; _frameAttempts = 0; Restart(); };
        Unloaded += (_, _) => { _isLoaded = false; Teardown(closeWebView: true); };
        ActualThemeChanged += (_, _) => PostTheme();
    }

    public Action<BoardWidgetWebHostState>? StateChanged { get; set; }
    public Action<double>? ContentHeightChanged { get; set; }

    public void Update(BoardWidgetWebHostRequest request)
    {
        var previousUrl = _request?.Widget.FrameUrl;
        var previousAttempt = _request?.Attempt ?? 0;
        var previouslyCurrent = _request?.DocumentCurrent ?? true;
        // The previous request is captured before _request is replaced, because every branch below
        // compares the new request with it.
        var previous = _request;
        var ownerChanged = previous is not null &&
            (previous.ConnectionOwner != request.ConnectionOwner || previous.ConnectionRevision != request.ConnectionRevision);
        _request = request;
        // While the document is not current, whatever is on screen stays; only an owner or
        // revision change on a widget that is not Ready resets it to Loading.
        if (!request.DocumentCurrent)
        {
            if (ownerChanged && _state?.Status != BoardWidgetWebHostStatus.Ready)
            {
                Teardown(closeWebView: true);
                Report(BoardWidgetWebHostStatus.Loading);
            }
            return;
        }
        var key = request.DocumentKey;
        // A new document key discards crash counts and backoff, so a different document starts
        // with the full retry budget.
        if (key != _documentKey)
        {
            _documentKey = key;
            _crashRestarts = 0;
            ResetBackoff();
            Restart();
        }
        else if ((ownerChanged || !previouslyCurrent) && _state?.Status != BoardWidgetWebHostStatus.Ready)
        {
            Restart();
        }
        else if (request.Attempt != previousAttempt)
        {
            Retry();
        }
        else if (_state?.Status == BoardWidgetWebHostStatus.Unauthorized && !string.Equals(previousUrl, request.Widget.FrameUrl, StringComparison.Ordinal))
        {
            Restart();
        }
    }

    public void Retry()
    {
        _crashRestarts = 0;
        ResetBackoff();
        Restart();
    }

    void ResetBackoff()
    {
        _frameRetryDelay = s_initialRetryDelay;
        _documentRetryDelay = s_initialRetryDelay;
        _frameAttempts = 0;
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _contentRoot = GetTemplateChild("ContentRoot") as ContentPresenter;
        _themeTokens = GetTemplateChild("ThemeTokens") as Panel;
        // When the template is applied again, an existing WebView2 is moved into the new presenter
        // instead of being recreated.
        if (_webView is not null && _contentRoot is not null) _contentRoot.Content = _webView;
        Restart();
    }

    void Restart()
    {
        Teardown(closeWebView: false);
        // Nothing starts until the control is loaded, the template has supplied ContentRoot, and
        // the request is current for both document and owner.
        if (!_isLoaded || _contentRoot is null || _request is not { DocumentCurrent: true, OwnerCurrent: true }) return;
        _ = StartAsync(++_generation);
    }

    async Task StartAsync(int generation)
    {
        var request = _request!;
        if (!BoardWidgetUrlPolicy.TryResolveFrameUrl(request.Widget.FrameUrl, request.GatewayOrigin, out var frameUrl))
        {
            Report(BoardWidgetWebHostStatus.Failed, Helpers.LocalizationHelper.GetString("Dashboards_Widget_ContentUnavailable"));
            return;
        }
        if (!BoardWidgetUrlPolicy.TryResolveSandboxUrl(request.Widget.SandboxUrl, request.Widget.SandboxPort, request.Widget.SandboxOrigin,
                request.GatewayOrigin, BoardWidgetHostPage.PageUri, out var sandboxBase))
        {
            Report(BoardWidgetWebHostStatus.Failed, Helpers.LocalizationHelper.GetString("Dashboards_Widget_SandboxUnavailable"));
            return;
        }
        _frameUrl = frameUrl;
        // The theme travels in the fragment, for example #theme=dark, so the sandbox can start in
        // the right theme before any message arrives.
        _sandboxUrl = new UriBuilder(sandboxBase) { Fragment = $"theme={(IsDark ? "dark" : "light")}" }.Uri;
        Report(BoardWidgetWebHostStatus.Loading);
        StartTimers(generation);
        // Timers and the document fetch start before WebView2 initialization, so the download
        // overlaps with browser startup.
        LoadDocument(generation);
        try { await EnsureWebViewAsync(); }
        catch (Exception ex)
        {
            // A failure belonging to a superseded attempt is ignored, since a newer attempt owns
            // the control now.
            if (generation != _generation) return;
            EvdeVio.Services.Logger.Warn($"[Dashboards] widget WebView2 initialization failed: {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}");
            Teardown(closeWebView: true);
            Report(BoardWidgetWebHostStatus.Failed, Helpers.LocalizationHelper.GetString("Dashboards_Widget_WebViewUnavailable"));
            return;
        }
        // Everything may have changed during the await, so the generation, owner and core are
        // checked again before navigating.
        if (generation != _generation || !request.OwnerCurrent || _webView?.CoreWebView2 is not { } core) return;
        _nonce = BoardWidgetHostPage.NewNonce();
        // The generation in the query, for example ?r=7, makes each relay URL unique, so requests
        // and messages from an older navigation no longer match _relayUrl.
        _relayUrl = $"http://selvavia-board-host.invalid/widget-host.html?r={generation}";
        _frameAttempts++;
        PostTheme();
        try { core.Navigate(_relayUrl); }
        catch (Exception ex)
        {
            EvdeVio.Services.Logger.Warn($"[Dashboards] widget relay navigation failed: {ex.Message}");
            RetryFrame();
        }
    }

    Task EnsureWebViewAsync()
    {
        // A failed or cancelled initialization cannot be reused, so that WebView2 is closed and a
        // new one is built below.
        if (_webViewInit is { IsFaulted: true } or { IsCanceled: true }) CloseWebView();
        if (_webView is null)
        {
            _webView = new WebView2 { DefaultBackgroundColor = Microsoft.UI.Colors.Transparent };
            if (_contentRoot is not null) _contentRoot.Content = _webView;
        }
        // The initialization task is cached, so callers during startup all await the same one.
        return _webViewInit ??= InitializeWebViewAsync(_webView);
    }

    async Task InitializeWebViewAsync(WebView2 webView)
    {
        _environment = await BoardWebViewEnvironment.GetAsync();
        await webView.EnsureCoreWebView2Async(_environment, BoardWebViewEnvironment.CreateControllerOptions(_environment, "selvavia-board-widgets"));
        // If the WebView2 was replaced or closed while initializing, the old instance is left
        // without handlers.
        if (webView != _webView) return;
        var core = webView.CoreWebView2;
        BoardWebViewEnvironment.ApplyLockedDownSettings(core.Settings);
        BoardWebViewEnvironment.DenyAmbientCapabilities(core);
        // Any navigation to something other than the relay page is cancelled, and new windows are
        // swallowed.
        core.NavigationStarting += (_, args) => { if (!BoardWidgetHostPage.IsPageNavigation(args.Uri)) args.Cancel = true; };
        core.NewWindowRequested += (_, args) => args.Handled = true;
        core.AddWebResourceRequestedFilter("http://selvavia-board-host.invalid/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnWebResourceRequested;
        core.WebMessageReceived += OnWebMessageReceived;
        core.ProcessFailed += (_, args) =>
        {
            var kind = args.ProcessFailedKind;
            // The failure kind is copied and handled on the dispatcher together with the WebView2
            // it came from, so late events for a closed instance are ignored.
            DispatcherQueue.TryEnqueue(() => OnProcessFailed(webView, kind));
        };
    }

    void OnProcessFailed(WebView2 webView, CoreWebView2ProcessFailedKind kind)
    {
        if (webView != _webView) return;
        switch (kind)
        {
            // A browser process exit leaves the WebView2 unusable, so it is closed and the retry
            // builds a new one; render failures only renavigate.
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                CloseWebView();
                RetryFrame(crashed: true);
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
            case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                RetryFrame(crashed: true);
                break;
        }
    }

    void OnWebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (_environment is null) return;
        // Only the exact current relay URL is answered with the page; every other request on the
        // virtual host gets an uncached 404.
        if (_relayUrl is null || !string.Equals(args.Request.Uri, _relayUrl, StringComparison.Ordinal) || _sandboxUrl is null)
        {
            args.Response = _environment.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store");
            return;
        }
        var bytes = System.Text.Encoding.UTF8.GetBytes(BoardWidgetHostPage.BuildHtml(_nonce));
        // The page and its Content-Security-Policy use the same nonce, and the policy names the
        // sandbox origin.
        var headers = $"Content-Type: text/html; charset=utf-8\r\nContent-Security-Policy: {BoardWidgetHostPage.ContentSecurityPolicy(_nonce, BoardWidgetUrlPolicy.OriginString(_sandboxUrl))}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff";
        args.Response = _environment.CreateWebResourceResponse(new MemoryStream(bytes).AsRandomAccessStream(), 200, "OK", headers);
    }

    void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages are accepted only for a current request and only from the current relay URL,
        // which drops traffic from earlier generations.
        if (_request is not { DocumentCurrent: true, OwnerCurrent: true } ||
            _relayUrl is null || !string.Equals(args.Source, _relayUrl, StringComparison.Ordinal)) return;
        switch (BoardWidgetHostPage.Parse(args.WebMessageAsJson))
        {
            case BoardWidgetHostMessage.PageReady:
                if (_sandboxUrl is null || _request is null) return;
                PostJson(BoardWidgetHostPage.InitMessage(_sandboxUrl, _request.Widget.Label)); break;
            // The proxy must echo the exact sandbox URL; once it does, the navigation deadline is
            // cancelled and the pending document, if any, is sent.
            case BoardWidgetHostMessage.ProxyReady(var sandboxUrl):
                if (_sandboxUrl is null || !string.Equals(sandboxUrl, _sandboxUrl.AbsoluteUri, StringComparison.Ordinal)) return;
                _proxyReady = true;
                _deadlineTimer?.Stop(); _deadlineTimer = null;
                _frameAttempts = 0;
                PostTheme(); DeliverDocument(); break;
            case BoardWidgetHostMessage.ResourceLoaded(var renderId):
                // Only the render id that the deadline is waiting for counts; a stale or unknown
                // id leaves the state unchanged.
                if (!_renderDeadline.TryComplete(renderId)) return;
                StopTimers();
                _frameRetryTimer?.Stop();
                _frameRetryTimer = null;
                ResetBackoff();
                // Success stops every timer and resets backoff, so a later failure starts retrying
                // from one second.
                PostTheme(); Report(BoardWidgetWebHostStatus.Ready); break;
            case BoardWidgetHostMessage.ContentSize(var height): ContentHeightChanged?.Invoke(height); break;
            case BoardWidgetHostMessage.FrameError: RetryFrame(); break;
        }
    }

    void LoadDocument(int generation)
    {
        var frameUrl = _frameUrl!;
        // A newer load replaces the older one, whose token is cancelled so its result is
        // discarded.
        _loadCancellation?.Cancel();
        var cancellation = _loadCancellation = new CancellationTokenSource();
        // The fetch runs on the thread pool; each outcome is sent back to the dispatcher and
        // rechecked against generation, cancellation and owner before it touches any state.
        _ = Task.Run(async () =>
        {
            try
            {
                var html = await s_loader.LoadAsync(frameUrl, cancellation.Token).ConfigureAwait(false);
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation != _generation || cancellation.IsCancellationRequested || _request?.OwnerCurrent != true) return;
                    _pendingHtml = html;
                    DeliverDocument();
                });
            }
            catch (OperationCanceledException) { }
            catch (BoardWidgetDocumentException ex) when (ex.Failure == BoardWidgetDocumentFailure.TransientGateway)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation != _generation || cancellation.IsCancellationRequested || _request?.OwnerCurrent != true) return;
                    Report(BoardWidgetWebHostStatus.Slow, ex.Message);
                    ScheduleDocumentRetry(() => LoadDocument(generation));
                });
            }
            catch (BoardWidgetDocumentException ex)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation != _generation || cancellation.IsCancellationRequested || _request?.OwnerCurrent != true) return;
                    // Unauthorized and other failures both stop the timers, but they report
                    // different statuses, so Update can treat Unauthorized specially.
                    if (ex.Failure == BoardWidgetDocumentFailure.Unauthorized)
                    {
                        StopTimers();
                        Report(BoardWidgetWebHostStatus.Unauthorized, ex.Message);
                    }
                    else
                    {
                        StopTimers();
                        Report(BoardWidgetWebHostStatus.Failed, ex.Message);
                    }
                });
            }
        });
    }

    void DeliverDocument()
    {
        // Called both when the HTML arrives and when the proxy becomes ready; only the second of
        // the two actually posts.
        if (_request is not { DocumentCurrent: true, OwnerCurrent: true } || !_proxyReady || _pendingHtml is null) return;
        // Each delivery gets a fresh render id, and the deadline is armed with it before posting
        // so ResourceLoaded can complete it.
        var renderId = Guid.NewGuid().ToString("N");
        var html = _pendingHtml;
        // Clearing the pending document means it is posted at most once per load.
        _pendingHtml = null;
        _renderDeadline.Start(renderId);
        PostJson(BoardWidgetHostPage.ResourceReadyMessage(html, renderId));
    }

    void StartTimers(int generation)
    {
        _slowTimer = DispatcherQueue.CreateTimer(); _slowTimer.Interval = s_slowNotice; _slowTimer.IsRepeating = false;
        // The slow notice only replaces Loading; a state that has already moved on is left alone.
        _slowTimer.Tick += (_, _) => { if (generation == _generation && _state?.Status == BoardWidgetWebHostStatus.Loading) Report(BoardWidgetWebHostStatus.Slow); };
        _slowTimer.Start();
        _deadlineTimer = DispatcherQueue.CreateTimer(); _deadlineTimer.Interval = BoardWidgetDocumentLoader.DefaultTimeout; _deadlineTimer.IsRepeating = false;
        // If the relay proxy has not confirmed within the loader's default timeout, the frame is
        // retried.
        _deadlineTimer.Tick += (_, _) => { if (generation != _generation) return; if (!_proxyReady) RetryFrame(); };
        _deadlineTimer.Start();
    }

    /// <summary>
    /// Adapts a one-shot dispatcher timer to the deadline object; disposing the returned lease
    /// stops the timer.
    /// </summary>
    IDisposable ScheduleRenderDeadline(TimeSpan delay, Action expired)
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = delay;
        timer.IsRepeating = false;
        timer.Tick += (_, _) => expired();
        timer.Start();
        return new RenderTimerLease(timer);
    }

    void OnRenderTimedOut()
    {
        // A render timeout is final: the WebView2 is closed and no retry is scheduled.
        Teardown(closeWebView: true);
        Report(BoardWidgetWebHostStatus.Failed, Helpers.LocalizationHelper.GetString("Dashboards_Widget_RenderTimeout"));
    }

    sealed class RenderTimerLease(DispatcherQueueTimer timer) : IDisposable
    {
        public void Dispose() => timer.Stop();
    }

    void RetryFrame(bool crashed = false)
    {
        // While a retry is already pending, further failure signals are ignored, so one attempt
        // schedules at most one restart.
        if (!_isLoaded || _request is null || _frameRetryTimer is not null) return;
        if (crashed) { _crashRestarts++; _frameAttempts = 0; }
        // The policy returns a terminal status when the budget is spent, or null to keep retrying.
        var terminal = BoardWidgetRetryPolicy.TerminalStatus(crashed, _frameAttempts, _crashRestarts);
        if (terminal is { } status)
        {
            Teardown(closeWebView: true);
            Report(status, status == BoardWidgetWebHostStatus.Failed
                ? Helpers.LocalizationHelper.GetString("Dashboards_Widget_StoppedResponding") : null);
            return;
        }
        // The restart runs after the current delay, and the delay then doubles for the next
        // failure.
        _frameRetryTimer = Schedule(_frameRetryTimer, _frameRetryDelay, Restart);
        _frameRetryDelay = NextDelay(_frameRetryDelay);
    }

    void ScheduleDocumentRetry(Action retry) { _documentRetryTimer = Schedule(_documentRetryTimer, _documentRetryDelay, retry); _documentRetryDelay = NextDelay(_documentRetryDelay); }

    DispatcherQueueTimer Schedule(DispatcherQueueTimer? previous, TimeSpan delay, Action retry)
    {
        previous?.Stop();
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = delay;
        timer.IsRepeating = false;
        // The generation is captured when scheduling, so a tick after a teardown or a newer start
        // does nothing.
        var generation = _generation;
        timer.Tick += (_, _) => { if (generation == _generation && _isLoaded) retry(); };
        timer.Start();
        return timer;
    }

    static TimeSpan NextDelay(TimeSpan delay) =>
        TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, s_maxRetryDelay.Ticks));

    void PostTheme()
    {
        if (_webView?.CoreWebView2 is not { } core) return;
        // The preferred color scheme is applied as soon as a core exists; the token message waits
        // until the proxy is ready.
        core.Profile.PreferredColorScheme = IsDark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
        if (!_proxyReady) return;
        PostJson(BoardWidgetHostPage.ThemeMessage(IsDark, ReadThemeTokens()));
    }

    void PostJson(string json)
    {
        // Posting failures are logged and swallowed, so a closing WebView2 does not throw into the
        // caller.
        try { _webView?.CoreWebView2?.PostWebMessageAsJson(json); }
        catch (Exception ex) { EvdeVio.Services.Logger.Warn($"[Dashboards] widget relay post failed: {ex.Message}"); }
    }

    bool IsDark => ActualTheme == ElementTheme.Dark;

    Dictionary<string, string> ReadThemeTokens()
    {
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        // Tokens come from Rectangles in the ThemeTokens panel that have a string Tag and a solid
        // fill; other children are skipped.
        if (_themeTokens is not null) foreach (var element in _themeTokens.Children)
        {
            if (element is Microsoft.UI.Xaml.Shapes.Rectangle { Tag: string key, Fill: SolidColorBrush brush })
                tokens[key] = Css(brush.Color, brush.Opacity);
        }
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("OverlayCornerRadius", out var radiusObj) && radiusObj is CornerRadius radius)
            tokens["radius"] = $"{radius.TopLeft:0}px";
        tokens["radius-full"] = "9999px";
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ContentControlThemeFontFamily", out var fontObj) && fontObj is FontFamily font)
            tokens["font-body"] = $"\"{font.Source}\", \"Segoe UI\", sans-serif";
        tokens["font-mono"] = "\"Cascadia Mono\", Consolas, monospace";
        return tokens;
    }

    static string Css(global::Windows.UI.Color color, double opacity)
    {
        // The color's alpha is multiplied by the brush opacity, for example A=128 with opacity 0.5
        // gives 0.251.
        var alpha = color.A / 255.0 * opacity;
        return $"rgba({color.R},{color.G},{color.B},{alpha.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)})";
    }

    void Report(BoardWidgetWebHostStatus status, string? detail = null)
    {
        var next = new BoardWidgetWebHostState(status, detail);
        // A state equal to the current one is not raised again; Teardown clears _state so the next
        // report always fires.
        if (next == _state) return;
        _state = next;
        StateChanged?.Invoke(next);
    }

    void StopTimers()
    {
        _renderDeadline.Cancel();
        _slowTimer?.Stop(); _deadlineTimer?.Stop(); _slowTimer = _deadlineTimer = null;
    }

    void Teardown(bool closeWebView)
    {
        // Advancing the generation invalidates every timer tick and fetch callback that captured
        // the old value.
        _generation++;
        _relayUrl = null;
        _loadCancellation?.Cancel(); _loadCancellation = null;
        StopTimers();
        _frameRetryTimer?.Stop(); _frameRetryTimer = null;
        _documentRetryTimer?.Stop(); _documentRetryTimer = null;
        _proxyReady = false; _pendingHtml = null; _state = null;
        if (closeWebView) CloseWebView();
    }

    void CloseWebView()
    {
        // The cached initialization is dropped so the next EnsureWebViewAsync initializes the new
        // control rather than awaiting the old task.
        _webViewInit = null;
        if (_webView is null) return;
        var old = _webView; _webView = null;
        // The presenter is cleared only if it still shows this instance, so a newer WebView2 stays
        // attached.
        if (_contentRoot is not null && ReferenceEquals(_contentRoot.Content, old)) _contentRoot.Content = null;
        try { old.Close(); }
        catch (Exception ex) { EvdeVio.Services.Logger.Warn($"[Dashboards] widget WebView2 close failed: {ex.Message}"); }
    }
}
