/*
 * Mirrors a PermissionsPageViewModel into the page's controls and sends the node mode toggle back
 * to it. Each time the DataContext changes, the page stops listening to the old model's
 * PropertyChanged and starts listening to the new one. Any property change redraws every control
 * from the model.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvdeVio.Presentation;

namespace EvdeVio.Pages;

/// <summary>
/// The permissions page over its view model (the DataContext the page activator sets): node mode,
/// the node's connection and commands, the sandbox status and the exec approvals.
/// </summary>
public sealed partial class PermissionsPage : Page
{
    private PermissionsPageViewModel? _viewModel;

    public PermissionsPage()
    {
        this.InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as PermissionsPageViewModel);
    }

    /// <summary>Brings the setting a search result names into view.</summary>
    public void RevealSearchSetting(string focus)
    {
        // Focus text that contains "approval", in any letter case, goes to the approvals list. Any
        // other text goes to the node mode toggle.
        FrameworkElement target = focus.Contains("approval", StringComparison.OrdinalIgnoreCase) ? ApprovalsList : NodeModeToggle;
        target.StartBringIntoView();
        if (target is Control control) control.Focus(FocusState.Programmatic);
    }

    private void Attach(PermissionsPageViewModel? viewModel)
    {
        // Unsubscribing first stops a replaced model from still redrawing this page.
        if (_viewModel is not null) _viewModel.PropertyChanged -= OnViewModelChanged;
        _viewModel = viewModel;
        if (viewModel is not null) viewModel.PropertyChanged += OnViewModelChanged;
        Render();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e) => Render();

    private void Render()
    {
        if (_viewModel is not { } model) return;
        // Single throws unless Capabilities holds exactly one entry for each key read here.
        NodeModeToggle.IsOn = model.Capabilities.Single(c => c.Key == PermissionsCapabilityKey.NodeMode).IsOn;
        var files = model.Capabilities.Single(c => c.Key == PermissionsCapabilityKey.FileAccess).IsOn;
        NodeText.Text = $"Node: {model.NodeState}, {model.NodePairingStatus}; file commands {(files ? "served" : "off")}: {string.Join(", ", model.NodeCommands)}";
        SandboxText.Text = $"Sandbox: {model.SandboxStatus}";
        ApprovalsList.ItemsSource = model.ExecApprovals;
    }

    private void OnNodeModeToggled(object sender, RoutedEventArgs e) =>
        _viewModel?.SetCapability(PermissionsCapabilityKey.NodeMode, NodeModeToggle.IsOn);
}
