/*
 * Keeps the exec approvals pending on one attached operator client. Attaching swaps the event
 * subscriptions and empties the list, then asks the gateway for the current list in the background
 * and merges it in. Every change replaces the whole list under a lock and raises Changed outside
 * it. Updates from any client other than the attached one are dropped.
 */
namespace SelvaVia.Shared.ExecApprovals;

/// <summary>
/// Follows one operator client's exec approval events: the ones pending when it is attached and those
/// requested later are listed until resolved. Attaching another client starts over.
/// </summary>
public sealed class ExecApprovalsPresentationStore : IExecApprovalsPresentationStore
{
    private readonly object _gate = new();
    private IOperatorGatewayClient? _client;
    private IReadOnlyList<GatewayPendingApproval> _pending = [];

    /// <summary>
    /// Readers get whichever complete list was last published without taking the lock, because the
    /// list is only ever swapped and never edited.
    /// </summary>
    public IReadOnlyList<GatewayPendingApproval> Pending => Volatile.Read(ref _pending);

    public event EventHandler? Changed;

    public void Attach(IOperatorGatewayClient? client)
    {
        lock (_gate)
        {
            if (_client is not null)
            {
                _client.PendingApprovalRequested -= OnRequested;
                _client.PendingApprovalResolved -= OnResolved;
            }
            _client = client;
            if (client is not null)
            {
                client.PendingApprovalRequested += OnRequested;
                client.PendingApprovalResolved += OnResolved;
            }
            _pending = [];
        }
        Changed?.Invoke(this, EventArgs.Empty);
        // The fetch is not awaited, so Attach returns at once and events can arrive before its
        // result does.
        if (client is not null) _ = ReadPendingAsync(client);
    }

    private async Task ReadPendingAsync(IOperatorGatewayClient client)
    {
        IReadOnlyList<GatewayPendingApproval> listed;
        try
        {
            listed = GatewayPendingApprovalParser.ParseList(GatewayApprovalKind.Exec, await client.SendWizardRequestAsync(
                GatewayPendingApprovalParser.ListMethod(GatewayApprovalKind.Exec), null, SelvaViaGatewayClient.DefaultTimeoutMs).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            return;
        }
        // Passing client as the sender drops the result if another client was attached in the
        // meantime. Listed entries go first unless an event already added their id. Example:
        // listed A and B, with an event-supplied B already pending, gives A and then the event's
        // B.
        Update(client, pending => [.. listed.Where(a => pending.All(p => p.Id != a.Id)), .. pending]);
    }

    private void OnRequested(object? sender, GatewayPendingApproval approval)
    {
        // Other approval kinds are ignored. A repeated id is replaced and moved to the end.
        if (approval.Kind == GatewayApprovalKind.Exec)
            Update(sender, pending => [.. pending.Where(a => a.Id != approval.Id), approval]);
    }

    private void OnResolved(object? sender, string id) => Update(sender, pending => [.. pending.Where(a => a.Id != id)]);

    private void Update(object? sender, Func<IReadOnlyList<GatewayPendingApproval>, IReadOnlyList<GatewayPendingApproval>> change)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(sender, _client)) return;
            _pending = change(_pending);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
