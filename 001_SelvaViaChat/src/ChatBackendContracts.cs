namespace SelvaVia.Chat;

/// <summary>
/// An unset ChatActivity field holds Idle, because the first member is the zero value.
/// </summary>
public enum ChatActivity
{
    Idle,
    Working,
    AwaitingInput,
    AwaitingPermission,
    Error
}

public enum ChatProviderNotificationKind
{
    TurnComplete,
    PermissionRequested,
    Error
}
