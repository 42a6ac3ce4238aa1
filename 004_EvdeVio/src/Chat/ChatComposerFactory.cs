/*
 * Builds a chat composer session for a provider: a runtime port wraps the provider, a view model
 * is bound to the UI dispatcher and starting mute state, and a controller joins them with the host
 * actions and an optional placement controller. The session gets the view model, controller and
 * host actions, plus the settings and sandbox status stores that the factory holds for every
 * session.
 */
using SelvaVia.Chat;
using SelvaVia.Shared;
using EvdeVio.Presentation;

namespace EvdeVio.Chat;

/// <summary>
/// Creates window sessions backed by one shared UI-thread composer brain.
/// Sessions own their provider registration and lifetime, not brain state.
/// </summary>
internal sealed class ChatComposerFactory : IChatComposerFactory
{
    private readonly IUiDispatcher _dispatcher;
    private readonly ISettingsStore _settingsStore;
    private readonly SandboxStatusStore _sandboxStatus;

    public ChatComposerFactory(
        IUiDispatcher dispatcher,
        ISettingsStore settingsStore,
        SandboxStatusStore sandboxStatus)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _sandboxStatus = sandboxStatus ?? throw new ArgumentNullException(nameof(sandboxStatus));
    }

    public ChatComposerSession Create(
        IChatDataProvider provider,
        ChatComposerHostActions hostActions,
        bool initialSpeakerMuted)
    {
        // Null provider or host actions fail here, before any part of the session is built.
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(hostActions);

        var runtime = new ChatComposerRuntimePort(provider);
        var viewModel = new ChatComposerViewModel(_dispatcher, initialSpeakerMuted);
        // A placement controller exists only when the provider exposes a placement gateway;
        // otherwise the controller and session both receive null.
        ChatPlacementController? placementController = provider.PlacementGateway is { } gateway
            ? new ChatPlacementController(gateway, _dispatcher, null)
            : null;
        var controller = new ChatComposerController(
            viewModel,
            runtime,
            hostActions,
            placementController);

        return new ChatComposerSession(
            viewModel,
            controller,
            hostActions,
            _settingsStore,
            _sandboxStatus,
            placementController);
    }
}
