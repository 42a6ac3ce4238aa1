/*
 * Tool row verbs, mostly as progressive, past and base forms of one action.
 */
namespace EvdeVio.Chat;

internal enum ChatToolRowVerb
{
    Read,
    Searched,
    Fetched,
    Creating,
    Created,
    Create,
    Deleting,
    Deleted,
    Delete,
    Changing,
    Changed,
    Change,
    Writing,
    Wrote,
    Write,
    Editing,
    Edited,
    Edit,
}
