using System;

namespace SelvaVia.Chat;

/// <summary>
/// Correlation payload for provider-originated user feedback, keyed by <see cref="ThreadId"/>.
/// </summary>
public record ChatProviderNotification(
    ChatProviderNotificationKind Kind,
    string ThreadId,
    string Title,
    string? Message = null,
    string? ToolName = null);

/// <summary>
/// Wraps one notification. Message and ToolName may be null, so handlers must not rely on them.
/// </summary>
public sealed class ChatProviderNotificationEventArgs : EventArgs
{
    public ChatProviderNotificationEventArgs(ChatProviderNotification notification)
    {
        Notification = notification;
    }

    public ChatProviderNotification Notification { get; }
}
