/*
 * Binds a chat composer's view model, controller, host actions and optional placement controller
 * to a settings store and a sandbox-status store, pushing each store's current value and later
 * changes into the view model. Callers feed it input snapshots and three visibility flags, and the
 * composer is shown only while all three flags are true. Disposal runs once, unhooks both store
 * events and disposes the controller, placement and view model.
 */
using SelvaVia.Shared;
using EvdeVio.Presentation;
using System;
using System.Threading;

namespace EvdeVio.Chat;

public sealed class ChatComposerSession : IDisposable
{
    private readonly ISettingsStore _settingsStore;
    private readonly SandboxStatusStore _sandboxStatus;
    /// <summary>
    /// Holds 0 or 1. Dispose sets it atomically, and ApplyInputs and RequestInputFocus check it so
    /// they do nothing afterwards.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Increases with each applied input set, so the first inputs carry revision 1 and the next
    /// carry 2.
    /// </summary>
    private long _inputRevision;

    internal event Action? InputFocusRequested;
    internal bool IsInputFocusPending { get; private set; }

    internal ChatComposerSession(
        ChatComposerViewModel viewModel,
        ChatComposerController controller,
        ChatComposerHostActions hostActions,
        ISettingsStore settingsStore,
        SandboxStatusStore sandboxStatus,
        ChatPlacementController? placement = null)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        Controller = controller ?? throw new ArgumentNullException(nameof(controller));
        HostActions = hostActions ?? throw new ArgumentNullException(nameof(hostActions));
        Placement = placement;
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _sandboxStatus = sandboxStatus ?? throw new ArgumentNullException(nameof(sandboxStatus));
        _settingsStore.Changed += OnSettingsChanged;
        _sandboxStatus.Changed += OnSandboxStatusChanged;
        // Runs after subscribing, so the view model starts from the current snapshots instead of
        // waiting for the first change event.
        ViewModel.ApplySandboxSettings(_settingsStore.Current);
        ViewModel.ApplySandboxStatus(_sandboxStatus.Current);
    }

    internal ChatComposerViewModel ViewModel { get; }
    internal ChatComposerController Controller { get; }
    internal ChatComposerHostActions HostActions { get; }
    internal ChatPlacementController? Placement { get; }
    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs args) =>
        ViewModel.ApplySandboxSettings(args.Snapshot);

    private void OnSandboxStatusChanged(object? sender, SandboxStatusSnapshot snapshot) =>
        ViewModel.ApplySandboxStatus(snapshot);

    internal void ApplyInputs(ChatComposerInputs inputs)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var previousInputs = ViewModel.Inputs;
        var previousThreadId = previousInputs?.CurrentThread.Id;
        _composerVisible = inputs.IsVisible;
        ApplyVisibility();

        ViewModel.ApplyInputs(inputs with
        {
            Revision = Interlocked.Increment(ref _inputRevision),
        });

        // Admits the thread only when the new target is not new and something changed: it is the
        // first input, the previous target was new, or the thread id differs. For example, a
        // previous new target followed by thread "a" admits "a".
        if (!inputs.PlacementTargetIsNew &&
            (previousInputs is null ||
            previousInputs.PlacementTargetIsNew ||
            !string.Equals(previousThreadId, inputs.CurrentThread.Id, StringComparison.Ordinal)))
        {
            Controller.AdmitMaterializedSession(inputs.CurrentThread.Id);
        }

        Placement?.ApplyInputs(inputs);

        // On the first call previousThreadId is null, so any non-null thread id counts as a change
        // and raises the speech target callback.
        if (!string.Equals(previousThreadId, inputs.CurrentThread.Id, StringComparison.Ordinal))
        {
            HostActions.SpeechTargetChanged?.Invoke(inputs.CurrentThread.Id);
        }
    }

    internal void SetHostVisible(bool visible)
    {
        _hostVisible = visible;
        ApplyVisibility();
        // Hiding the host drops any pending focus request and resets the voice transcript and
        // audio level.
        if (!visible)
        {
            IsInputFocusPending = false;
            ViewModel.SetVoiceTranscript(null);
            ViewModel.SetVoiceAudioLevel(0);
        }
    }

    internal void RequestInputFocus()
    {
        // Focus requests are ignored after disposal or while the host is hidden. The handler is
        // expected to call CompleteInputFocus to clear the pending flag.
        if (Volatile.Read(ref _disposed) != 0 || !_hostVisible)
        {
            return;
        }

        IsInputFocusPending = true;
        InputFocusRequested?.Invoke();
    }

    internal void CompleteInputFocus()
    {
        IsInputFocusPending = false;
    }

    internal void SetConversationVisible(bool visible)
    {
        _conversationVisible = visible;
        ApplyVisibility();
    }

    private void ApplyVisibility()
    {
        Controller.SetComposerVisible(
            _hostVisible &&
            _composerVisible &&
            _conversationVisible);
    }

    /// <summary>
    /// All three flags default to true, so the composer is visible until a caller hides it.
    /// </summary>
    private bool _hostVisible = true;
    private bool _composerVisible = true;
    private bool _conversationVisible = true;

    public void Dispose()
    {
        // The atomic exchange lets only the first Dispose call run the teardown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _settingsStore.Changed -= OnSettingsChanged;
        IsInputFocusPending = false;
        InputFocusRequested = null;
        _sandboxStatus.Changed -= OnSandboxStatusChanged;
        Controller.Dispose();
        Placement?.Dispose();
        ViewModel.Dispose();
    }
}
