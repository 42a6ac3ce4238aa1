/*
 * Turns the pairing lists held in AppState into one list of approvals and resolves them over the
 * gateway. It listens to AppState's PropertyChanged, which arrives through the UI dispatcher, and
 * raises ApprovalsChanged when either pairing list is replaced. Current is rebuilt from both lists
 * on each read, node requests first.
 */
using SelvaVia.Shared;
using EvdeVio.Systems;

namespace EvdeVio.Services;

/// <summary>
/// The pending node and device pairing requests the app state holds, as approvals the operator
/// approves or rejects through the gateway.
/// </summary>
internal sealed class PairingApprovalCoordinator
{
    private const int RequestTimeoutMs = 15_000;
    private readonly AppState _state;
    private readonly Func<IOperatorGatewayClient?> _client;

    public PairingApprovalCoordinator(AppState state, Func<IOperatorGatewayClient?> client)
    {
        _state = state;
        _client = client;
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.NodePairList) or nameof(AppState.DevicePairList))
                ApprovalsChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? ApprovalsChanged;

    /// <summary>
    /// A list not read yet counts as empty; node requests always get the role "node".
    /// </summary>
    public IReadOnlyList<PendingApproval> Current =>
    [
        .. (_state.NodePairList?.Pending ?? []).Select(request => new PendingApproval
        {
            Kind = PairingApprovalKind.Node, RequestId = request.RequestId, DeviceId = request.NodeId,
            DisplayName = request.DisplayName, Platform = request.Platform, Role = "node",
        }),
        .. (_state.DevicePairList?.Pending ?? []).Select(request => new PendingApproval
        {
            Kind = PairingApprovalKind.Device, RequestId = request.RequestId, DeviceId = request.DeviceId,
            DisplayName = request.DisplayName, Platform = request.Platform, Role = request.Role,
        }),
    ];

    public Task RefreshFromGatewayAsync() => _state.RefreshPairingAsync();

    public Task ApproveAsync(PendingApproval approval) => ResolveAsync(approval, "approve");

    public Task RejectAsync(PendingApproval approval) => ResolveAsync(approval, "reject");

    /// <summary>The lists are read again afterwards, so the resolved request leaves Current.</summary>
    private async Task ResolveAsync(PendingApproval approval, string decision)
    {
        var client = _client() ?? throw new InvalidOperationException("Not connected to a gateway.");
        // A device approval calls device.pair.approve, a node rejection node.pair.reject.
        var method = (approval.Kind == PairingApprovalKind.Node ? "node" : "device") + ".pair." + decision;
        await client.SendWizardRequestAsync(method, new Dictionary<string, object?> { ["requestId"] = approval.RequestId }, RequestTimeoutMs)
            .ConfigureAwait(false);
        // Reached only after the decision request succeeded; a failing request throws to the
        // caller without a refresh.
        await RefreshFromGatewayAsync().ConfigureAwait(false);
    }
}
