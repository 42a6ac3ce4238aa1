/*
 * Enums for chat activity states and provider notification kinds.
 */
namespace SelvaVia.Chat;

public enum ChatActivity
{
    Idle,
    Working,
    AwaitingInput,
    AwaitingPermission,
    Error,
    Thinking,
    /// <summary>
    /// Aliases reuse earlier values and compare equal to them.
    /// </summary>
    None = Idle,
    Streaming = Working,
    Question = AwaitingInput,
    Permission = AwaitingPermission
}

public enum ChatProviderNotificationKind
{
    TurnComplete,
    PermissionRequested,
    Error
}
