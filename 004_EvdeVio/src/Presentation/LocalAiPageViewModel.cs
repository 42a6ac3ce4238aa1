using System.ComponentModel;
using SelvaVia.Connection.LocalAi;
using SelvaVia.Shared.Inference.Catalog;

namespace EvdeVio.Presentation;

/// <summary>
/// View model of the local AI page: the runtime's snapshot, the model files to choose from, start,
/// stop, and switching to another model with its progress. It follows the runtime only while active.
/// </summary>
internal sealed class LocalAiPageViewModel : INavigationAware, INotifyPropertyChanged
{
    private readonly ILocalAiRuntime _runtime;
    private readonly ILocalAiModelSwitcher _switcher;
    private readonly IUiDispatcher _dispatcher;
    private bool _active;

    public LocalAiPageViewModel(ILocalAiRuntime runtime, ILocalAiModelSwitcher switcher, IUiDispatcher dispatcher)
    {
        _runtime = runtime;
        _switcher = switcher;
        _dispatcher = dispatcher;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public LocalAiRuntimeSnapshot Snapshot => _runtime.Snapshot;

    public IReadOnlyList<LocalAiModelOption> Models => [.. Snapshot.ModelEvidence.Models.Select(model => new LocalAiModelOption(
        model.Id,
        model.Name ?? model.Id,
        model.SizeBytes,
        (int)(model.ContextLength ?? 0),
        KvCachePrecision.F16,
        IsRecommended: false,
        IsCurrent: model.Id == Snapshot.ModelId))];

    public string? SelectedModelId { get; set; }
    public bool IsBusy { get; private set; }
    public LocalAiModelSwitchProgress? SwitchProgress { get; private set; }

    public bool CanStart => !IsBusy && Snapshot is { State: LocalAiRuntimeState.Installed, ModelEvidence.State: LocalAiModelAvailabilityState.AvailableSelected };
    public bool CanStop => !IsBusy && Snapshot.State == LocalAiRuntimeState.Owned;
    public bool CanSwitch => !IsBusy && SelectedModelId is { } id && id != Snapshot.ModelId && Models.Any(model => model.ModelId == id);

    public void Activate(object? parameter)
    {
        if (!_active)
            _runtime.StateChanged += OnStateChanged;
        _active = true;
        _ = _runtime.RefreshAsync();
    }

    public void Deactivate()
    {
        _runtime.StateChanged -= OnStateChanged;
        _active = false;
    }

    public Task StartAsync() => RunAsync(_runtime.EnsureStartedAsync);

    public Task StopAsync() => RunAsync(_runtime.StopAsync);

    public Task SwitchAsync() => SelectedModelId is { } modelId
        ? RunAsync(cancellationToken => _switcher.SwitchModelAsync(
            modelId,
            new CoalescingSwitchProgress(_dispatcher, progress =>
            {
                SwitchProgress = progress;
                Notify();
            }),
            cancellationToken))
        : Task.CompletedTask;

    private async Task RunAsync(Func<CancellationToken, Task<LocalAiRuntimeSnapshot>> work)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        Notify();
        try { await work(CancellationToken.None); }
        finally
        {
            IsBusy = false;
            Notify();
        }
    }

    private void OnStateChanged(object? sender, LocalAiRuntimeSnapshotChangedEventArgs e)
    {
        if (_dispatcher.HasThreadAccess)
            Notify();
        else
            _dispatcher.TryEnqueue(Notify);
    }

    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
