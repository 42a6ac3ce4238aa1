using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Chat;
using EvdeVio.Presentation;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Chat;

/// <summary>
/// Hosts the chat root for the workspace window's home (the gateway provider) and Ask SelvaVia
/// (its provider) destinations: a composer for the provider, replies read aloud through the
/// gateway's speech, the agent's questions and task suggestions over the App's client, and the
/// dashboard binding of the App.
/// </summary>
internal sealed class WorkspaceChatView : UserControl, IDisposable
{
    private readonly ReactorHostControl _host = new();
    private readonly GatewaySpeechPlayback _speech = new(voice: () => ((App)Application.Current).VoiceService?.ReadAloudVoice);
    private readonly ChatDashboardBinding _dashboards = new();
    private ChatComposerSession? _composer;
    private ChatQuestionCoordinator? _questions;
    private ChatTaskSuggestionCoordinator? _taskSuggestions;
    private IChatDataProvider? _provider;
    private string? _sessionKey;
    private EventHandler<SelvaVia.Connection.OperatorClientChangedEventArgs>? _clientChanged;

    /// <summary>The chat's conversation panels, whose tabs may join the window's title row.</summary>
    internal ChatConversationPanelState Panels { get; } = new();

    public WorkspaceChatView()
    {
        Content = _host;
    }

    /// <summary>Shows the provider's chat, opened on the session when one is given.</summary>
    internal void Show(IChatDataProvider provider, string? sessionKey)
    {
        var app = (App)Application.Current;
        _composer?.Dispose();
        _composer = null;
        (_provider, _sessionKey) = (provider, sessionKey);
        if (_clientChanged is null && app.ConnectionManager is { } connections)
            connections.OperatorClientChanged += _clientChanged = (_, _) => DispatcherQueue.TryEnqueue(Mount);
        _dashboards.Attach(app);
        if (app.PendingChatDashboardSessionKey is { } dashboard && dashboard == sessionKey)
        {
            app.PendingChatDashboardSessionKey = null;
            _dashboards.RequestOpen(dashboard);
        }
        Mount();
    }

    /// <summary>
    /// Mounts the chat over the App's current client, again on each new one: the composer (whose placement is the
    /// provider's current one), the speech, the agent's questions and the task suggestions follow it, and the chat stays
    /// on the thread it shows.
    /// </summary>
    private void Mount()
    {
        if (_provider is not { } provider) return;
        var app = (App)Application.Current;
        var threadId = _composer?.ViewModel.Inputs?.CurrentThread.Id ?? _sessionKey;
        _composer?.Dispose();
        var composer = _composer = app.Services!.GetRequiredService<IChatComposerFactory>()
            .Create(provider, new ChatComposerHostActions { SpeechTargetChanged = _speech.SetTarget }, initialSpeakerMuted: false);
        _speech.SetClient(app.GatewayClient);
        _questions?.Dispose();
        _taskSuggestions?.Dispose();
        var client = app.GatewayClient as SelvaVia.Shared.SelvaViaGatewayClient;
        _questions = client is null ? null : new ChatQuestionCoordinator(client);
        _taskSuggestions = client is null ? null : new ChatTaskSuggestionCoordinator(new ChatTaskSuggestionGateway(client));
        _questions?.Start();
        _taskSuggestions?.Start();
        var props = new SelvaViaReactorChatRootProps(provider, composer, threadId,
            OnReadAloud: text => _speech.SpeakAsync(text, manual: true, PlayAsync),
            OnStopSpeaking: _speech.Stop)
        {
            Dashboards = _dashboards,
            Panels = Panels,
            AskSelvaViaAvailable = provider is AskSelvaViaChatDataProvider,
            Questions = _questions,
            TaskSuggestions = _taskSuggestions,
        };
        _host.Mount(_ => Component<SelvaViaReactorChatRoot, SelvaViaReactorChatRootProps>(props));
    }

    /// <summary>Plays synthesized speech through the system media player until it ends or is cancelled.</summary>
    private static async Task PlayAsync(SelvaVia.Shared.GatewaySpeechAudio audio, CancellationToken cancellationToken)
    {
        using var stream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(global::System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(audio.Bytes));
        stream.Seek(0);
        using var player = new global::Windows.Media.Playback.MediaPlayer();
        var ended = new TaskCompletionSource();
        player.MediaEnded += (_, _) => ended.TrySetResult();
        player.MediaFailed += (_, args) => ended.TrySetException(new InvalidOperationException(args.ErrorMessage));
        player.Source = global::Windows.Media.Core.MediaSource.CreateFromStream(stream, audio.MimeType);
        player.Play();
        await using (cancellationToken.Register(() => { player.Pause(); ended.TrySetCanceled(cancellationToken); }))
            await ended.Task;
    }

    public void Dispose()
    {
        _provider = null;
        if (_clientChanged is not null && ((App)Application.Current).ConnectionManager is { } connections)
            connections.OperatorClientChanged -= _clientChanged;
        _host.Dispose();
        _composer?.Dispose();
        _questions?.Dispose();
        _taskSuggestions?.Dispose();
        _dashboards.Detach();
        _speech.Dispose();
    }
}
