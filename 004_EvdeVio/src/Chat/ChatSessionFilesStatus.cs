/*
 * Load states of a session's file list; Idle is the default.
 */
namespace EvdeVio.Chat;

internal enum ChatSessionFilesStatus
{
    Idle,
    Unsupported,
    Loading,
    Loaded,
    Failed,
}
