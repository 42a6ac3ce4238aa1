namespace SelvaVia.Shared.ExecApprovals;

/// <summary>The exec approvals the gateway is waiting on, as the pages show them.</summary>
public interface IExecApprovalsPresentationStore
{
    IReadOnlyList<GatewayPendingApproval> Pending { get; }

    event EventHandler? Changed;
}
