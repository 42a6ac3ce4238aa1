/*
 * Eight tool activity categories; Command is the enum's default value.
 */
namespace EvdeVio.Chat;

public enum ChatToolActivityCategory
{
    Command,
    Read,
    Edit,
    Write,
    Search,
    Fetch,
    Subagent,
    Generic,
}
