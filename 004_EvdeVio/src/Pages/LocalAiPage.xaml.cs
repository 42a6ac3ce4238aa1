/*
 * Mirrors a LocalAiPageViewModel onto the page's controls. Whenever the DataContext changes, the
 * PropertyChanged handler moves to the new view model. Any property change rebuilds every control
 * from the view model. A model picked in the selector goes back to the view model's
 * SelectedModelId. Start, stop and switch run through AsyncEventHandlerGuard.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Connection.LocalAi;
using SelvaVia.Shared;
using EvdeVio.Presentation;

namespace EvdeVio.Pages;

/// <summary>The page of the `local-ai` tag; its DataContext is a LocalAiPageViewModel.</summary>
public sealed partial class LocalAiPage : Page
{
    private LocalAiPageViewModel? _viewModel;
    /// <summary>
    /// Set while the selector is rebuilt, so the selection events that rebuilding raises are not
    /// treated as user picks.
    /// </summary>
    private bool _suppressSelection;

    public LocalAiPage()
    {
        InitializeComponent();
        DataContextChanged += (_, args) =>
        {
            // The old view model is unhooked first, so a replaced view model no longer redraws the
            // page.
            if (_viewModel != null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = args.NewValue as LocalAiPageViewModel;
            if (_viewModel != null)
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            RefreshFromViewModel();
        };
        Unloaded += (_, _) =>
        {
            if (_viewModel != null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        };
    }

    /// <summary>
    /// The property name is ignored, and any change redraws everything.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e) => RefreshFromViewModel();

    private void RefreshFromViewModel()
    {
        if (_viewModel is not { } vm) return;
        var snapshot = vm.Snapshot;
        // Any state other than Owned or Installed falls through to the not-set-up text.
        RuntimeCard.Description = snapshot.State switch
        {
            LocalAiRuntimeState.Owned => $"Running {snapshot.ModelId} at {snapshot.Endpoint}",
            LocalAiRuntimeState.Installed => "Stopped",
            _ => "Not set up: no local AI server is named in the settings",
        };
        DetailText.Text = snapshot.Detail ?? string.Empty;
        DetailText.Visibility = snapshot.Detail is null ? Visibility.Collapsed : Visibility.Visible;
        StartButton.IsEnabled = vm.CanStart;
        StopButton.IsEnabled = vm.CanStop;
        BusyIndicator.IsActive = vm.IsBusy;
        BusyIndicator.Visibility = vm.IsBusy ? Visibility.Visible : Visibility.Collapsed;

        // Clearing the items and setting SelectedItem both raise SelectionChanged. Without this
        // flag, those events would overwrite the user's pending SelectedModelId.
        _suppressSelection = true;
        ModelSelector.Items.Clear();
        foreach (var model in vm.Models)
        {
            ModelSelector.Items.Add(new ComboBoxItem
            {
                Tag = model.ModelId,
                Content = model.IsCurrent ? $"{model.DisplayName} (current)" : model.DisplayName,
            });
        }
        // A pending choice wins over the running model. If no item's Tag matches, the selection is
        // left empty.
        ModelSelector.SelectedItem = ModelSelector.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (string)item.Tag == (vm.SelectedModelId ?? snapshot.ModelId));
        _suppressSelection = false;
        SwitchModelButton.IsEnabled = vm.CanSwitch;

        // For example, ModelId "x", Phase P and Detail "d" show as "x: P (d)". The parenthesised
        // part is dropped when Detail is null.
        SwitchProgressText.Text = vm.SwitchProgress is { } progress
            ? $"{progress.ModelId}: {progress.Phase}" + (progress.Detail is null ? string.Empty : $" ({progress.Detail})")
            : string.Empty;
        SwitchProgressText.Visibility = vm.SwitchProgress is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnModelSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection || _viewModel is null) return;
        // Only items with a string Tag, which are the model ids added above, are passed on.
        if (ModelSelector.SelectedItem is ComboBoxItem { Tag: string id })
        {
            _viewModel.SelectedModelId = id;
            // The button state is updated here directly rather than waiting for the next full
            // redraw.
            SwitchModelButton.IsEnabled = _viewModel.CanSwitch;
        }
    }

    private void OnStart(object sender, RoutedEventArgs e) => Run(vm => vm.StartAsync(), nameof(OnStart));

    private void OnStop(object sender, RoutedEventArgs e) => Run(vm => vm.StopAsync(), nameof(OnStop));

    private void OnSwitchModel(object sender, RoutedEventArgs e) => Run(vm => vm.SwitchAsync(), nameof(OnSwitchModel));

    /// <summary>
    /// With no view model the click does nothing. The guard receives an AppLogger and the handler's
    /// name as context.
    /// </summary>
    private void Run(Func<LocalAiPageViewModel, Task> work, string context)
    {
        if (_viewModel is { } vm)
            AsyncEventHandlerGuard.Run(() => work(vm), new AppLogger(), context);
    }
}
