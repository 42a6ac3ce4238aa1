using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.ExecApprovals;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>
/// The permissions page: node mode and what the node serves, the node's connection and pairing,
/// the sandbox status and the exec approvals waiting on this PC. Changes from the sources are
/// applied on the UI thread.
/// </summary>
internal sealed class PermissionsPageViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IPermissionsPageRuntimeSource _runtime;
    private readonly SettingsManager _settings;
    private readonly IExecApprovalsPresentationStore _approvals;
    private readonly SandboxStatusStore _sandbox;
    private readonly IUiDispatcher _dispatcher;

    public PermissionsPageViewModel(IPermissionsPageRuntimeSource runtime, SettingsManager settings,
        IExecApprovalsPresentationStore approvals, SandboxStatusStore sandbox, IUiDispatcher dispatcher)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _approvals = approvals ?? throw new ArgumentNullException(nameof(approvals));
        _sandbox = sandbox ?? throw new ArgumentNullException(nameof(sandbox));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _runtime.Changed += OnRuntimeChanged;
        _approvals.Changed += OnSourceChanged;
        _sandbox.Changed += OnSandboxChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<PermissionsCapabilityState> Capabilities
    {
        get
        {
            var node = _runtime.Snapshot;
            // File access is on while the paired node serves the file commands; the folders it
            // reaches are set on the sandbox page.
            var files = _settings.NodeMode && node.NodeState == RoleConnectionState.Connected
                && node.NodePairingStatus == PairingStatus.Paired && node.NodeCommands.Count > 0;
            return
            [
                new(PermissionsCapabilityKey.NodeMode, _settings.NodeMode, true),
                new(PermissionsCapabilityKey.FileAccess, files, false),
            ];
        }
    }

    public RoleConnectionState NodeState => _runtime.Snapshot.NodeState;
    public PairingStatus NodePairingStatus => _runtime.Snapshot.NodePairingStatus;
    public IReadOnlyList<string> NodeCommands => _runtime.Snapshot.NodeCommands;
    public SandboxStatus SandboxStatus => _sandbox.Current.Status;
    public IReadOnlyList<GatewayPendingApproval> ExecApprovals => _approvals.Pending;

    /// <summary>Only node mode takes input; the save lets the app start or stop the node.</summary>
    public void SetCapability(PermissionsCapabilityKey key, bool on)
    {
        if (key != PermissionsCapabilityKey.NodeMode || _settings.NodeMode == on) return;
        _settings.NodeMode = on;
        _settings.Save();
        OnPropertyChanged(nameof(Capabilities));
    }

    public void Dispose()
    {
        _runtime.Changed -= OnRuntimeChanged;
        _approvals.Changed -= OnSourceChanged;
        _sandbox.Changed -= OnSandboxChanged;
    }

    private void OnRuntimeChanged(object? sender, PermissionsRuntimeSourceChangedEventArgs e) => Refresh();

    private void OnSourceChanged(object? sender, EventArgs e) => Refresh();

    private void OnSandboxChanged(object? sender, SandboxStatusSnapshot e) => Refresh();

    private void Refresh()
    {
        if (_dispatcher.HasThreadAccess) OnPropertyChanged(null);
        else _dispatcher.TryEnqueue(() => OnPropertyChanged(null));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
