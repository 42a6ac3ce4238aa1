/*
 * Gateway contract the chat panel uses for task suggestions: capability flags, invalidation and
 * status events, and epoch-tagged async calls to list, accept and dismiss suggestions. Default
 * members report no cloud support, make the identity event a no-op and read no operator identity.
 */
using Microsoft.UI.Xaml;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

internal interface IChatTaskSuggestionGateway
{
    long? TaskConnectionEpoch { get; }
    bool TaskSuggestionsSupported { get; }
    bool TaskAcceptanceSupported { get; }
    bool TaskCloudSupported => false;
    bool TaskAdministratorRequired { get; }
    bool TaskDismissalSupported { get; }
    event EventHandler? TaskSuggestionsInvalidated;
    event EventHandler? TaskOperatorIdentityInvalidated { add { } remove { } }
    event EventHandler<ConnectionStatus>? StatusChanged;
    Task<GatewayTaskSuggestionList> ListTaskSuggestionsAsync(long epoch);
    Task<string?> ReadTaskOperatorIdentityAsync(long epoch) => Task.FromResult<string?>(null);
    Task<string?> AcceptTaskSuggestionAsync(GatewayTaskAcceptance request, long epoch);
    Task<bool> DismissTaskSuggestionAsync(string id, long epoch);
    Task RequestSessionsAsync();
}
