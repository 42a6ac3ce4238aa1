/*
 * File preview outcomes; Unavailable is the enum's default value.
 */
namespace EvdeVio.Chat;

internal enum ChatWorkspaceFileStatus
{
    Unavailable,
    Loaded,
    Missing,
    NotPreviewable,
    Unsupported,
    Stale,
}
