/*
 * Lifecycle statuses for a chat thread; Created is the zero default.
 */
namespace SelvaVia.Chat;

public enum ChatThreadStatus
{
    Created,
    Running,
    Suspended,
    Ended,
    Idle
}
