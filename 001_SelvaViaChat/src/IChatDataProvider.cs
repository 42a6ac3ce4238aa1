using SelvaVia.Shared;

namespace SelvaVia.Chat;

public interface IChatDataProvider
{
    string DisplayName { get; }

    IChatPlacementGateway? PlacementGateway => null;

    event EventHandler<ChatDataChangedEventArgs>? Changed;
    event EventHandler<ChatProviderNotificationEventArgs>? NotificationRequested;

    Task<ChatDataSnapshot> LoadAsync(CancellationToken cancellationToken = default);
    Task SendMessageAsync(string? threadId, string message, CancellationToken cancellationToken = default);
    Task StopResponseAsync(string? threadId, CancellationToken cancellationToken = default);
    Task SetThreadSuspendedAsync(string? threadId, bool suspended, CancellationToken cancellationToken = default);
    Task DeleteThreadAsync(string? threadId, CancellationToken cancellationToken = default);
    Task SetModelAsync(string? threadId, string? model, CancellationToken cancellationToken = default);
    Task SetThinkingLevelAsync(string? threadId, string? thinkingLevel, CancellationToken cancellationToken = default);
    Task SetPermissionModeAsync(string? threadId, bool allowAll, CancellationToken cancellationToken = default);
    Task RespondToPermissionAsync(string? threadId, string? requestId, string action, CancellationToken cancellationToken = default);
}
