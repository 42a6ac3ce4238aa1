/*
 * Outcomes of loading tool output; Stale is the default value.
 */
namespace EvdeVio.Chat;

public enum ChatToolOutputStatus
{
    Stale,
    Unavailable,
    Error,
    Loaded,
}
