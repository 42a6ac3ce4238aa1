/*
 * Adapts a gateway client to the task suggestion gateway interface by forwarding every property,
 * event and call unchanged. The list, accept and dismiss calls take a connection epoch, which the
 * caller reads from TaskConnectionEpoch and the client receives as given.
 */
using SelvaVia.Shared;

namespace EvdeVio.Chat;

internal sealed class ChatTaskSuggestionGateway(SelvaViaGatewayClient client) : IChatTaskSuggestionGateway
{
    public long? TaskConnectionEpoch => client.TaskConnectionEpoch;
    public bool TaskSuggestionsSupported => client.TaskSuggestionsSupported;
    public bool TaskAcceptanceSupported => client.TaskAcceptanceSupported;
    public bool TaskAdministratorRequired => client.TaskAdministratorRequired;
    public bool TaskDismissalSupported => client.TaskDismissalSupported;
    /// <summary>
    /// These accessors subscribe straight to the client's event, so handlers see the client as
    /// sender, not this adapter. Removal must pass the same delegate.
    /// </summary>
    public event EventHandler? TaskSuggestionsInvalidated { add => client.TaskSuggestionsInvalidated += value; remove => client.TaskSuggestionsInvalidated -= value; }
    public event EventHandler<ConnectionStatus>? StatusChanged { add => client.StatusChanged += value; remove => client.StatusChanged -= value; }
    public Task<GatewayTaskSuggestionList> ListTaskSuggestionsAsync(long epoch) => client.ListTaskSuggestionsAsync(epoch);
    public Task<string?> AcceptTaskSuggestionAsync(GatewayTaskAcceptance request, long epoch) => client.AcceptTaskSuggestionAsync(request, epoch);
    public Task<bool> DismissTaskSuggestionAsync(string id, long epoch) => client.DismissTaskSuggestionAsync(id, epoch);
    public Task RequestSessionsAsync() => client.RequestSessionsAsync();
}
